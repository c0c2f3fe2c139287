using System;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    internal class EZVersion : IComparable<EZVersion>
    {
        private int m_Major;
        public int Major
        {
            get { return m_Major; }
        }
        private int m_Minor;
        public int Minor
        {
            get { return m_Minor; }
        }
        private int m_Build;
        public int Build
        {
            get { return m_Build; }
        }
        private int m_Revision;
        public int Revision
        {
            get { return m_Revision; }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public EZVersion()
        {
        }
        /// <summary>
        /// Constructor with the version expressed as a static string
        /// </summary>
        /// <param name="VersionAsString">static string version (ie 2.3.0.0)</param>
        public EZVersion(string VersionAsString)
        {
            string[] arrStr = VersionAsString.Split(new char[] { '.' });
            if (arrStr.Length > 0)
            {
                // A part that does not parse becomes 0, so "2.x.1" gives 2.0.1.0.
                int.TryParse(arrStr[0], out m_Major);
            }
            if (arrStr.Length > 1)
            {
                int.TryParse(arrStr[1], out m_Minor);
            }
            if (arrStr.Length > 2)
            {
                int.TryParse(arrStr[2], out m_Build);
            }
            if (arrStr.Length > 3)
            {
                int.TryParse(arrStr[3], out m_Revision);
            }
        }
        /// <summary>
        /// Converts the version to a static string
        /// </summary>
        /// <returns>static string version (ie 2.3.0.0)</returns>
        public override string ToString()
        {
            return m_Major.ToString() + "." + m_Minor.ToString() + "." + m_Build.ToString() + "." + m_Revision.ToString();
        }

        #region IComparable Members
        /// <summary>
        /// Perfoms the comparison of the current version with one sent to it (IComparable interface implementation)
        /// </summary>
        /// <param name="Other">the version to compare against</param>
        /// <returns>0 if both are the same, -1 if the present version is lower than the one passed and 1 in the imposite case</returns>
        public int CompareTo(EZVersion Other)
        {
            // Any version is higher than a null one.
            if (Other == null)
            {
                return 1;
            }
            // The first field that differs decides the result; later fields are only compared when
            // all earlier ones are equal.
            if (m_Major > Other.m_Major)
            {
                return 1;
            }
            if (m_Major < Other.m_Major)
            {
                return -1;
            }
            if (m_Minor > Other.m_Minor)
            {
                return 1;
            }
            if (m_Minor < Other.m_Minor)
            {
                return -1;
            }
            if (m_Build > Other.m_Build)
            {
                return 1;
            }
            if (m_Build < Other.m_Build)
            {
                return -1;
            }
            if (m_Revision > Other.m_Revision)
            {
                return 1;
            }
            if (m_Revision < Other.m_Revision)
            {
                return -1;
            }
            return 0;
        }

        #endregion

        #region Operator Overloading
        /// <summary>
        /// Operator overload
        /// </summary>
        public static bool operator <(EZVersion e1, EZVersion e2)
        {
            // The left operand must not be null because CompareTo is called on it. A null right
            // operand counts as lower.
            return e1.CompareTo(e2) < 0 ? true : false;
        }
        /// <summary>
        /// Operator overload
        /// </summary>
        public static bool operator >(EZVersion e1, EZVersion e2)
        {
            return e1.CompareTo(e2) > 0 ? true : false;
        }
        /// <summary>
        /// Operator overload
        /// </summary>
        public static bool operator <=(EZVersion e1, EZVersion e2)
        {
            return e1.CompareTo(e2) <= 0 ? true : false;
        }
        /// <summary>
        /// Operator overload
        /// </summary>
        public static bool operator >=(EZVersion e1, EZVersion e2)
        {
            return e1.CompareTo(e2) >= 0 ? true : false;
        }
        #endregion
    }
}

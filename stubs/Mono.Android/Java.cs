// Stand-in for the Java types of Mono.Android (Java.Lang, Java.IO, Java.Util, Java.Interop) that the project calls.
using System;
using System.IO;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Does nothing here, while Mono.Android's Dispose releases the Java peer.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}

namespace Java.Interop
{
    public class JavaException : Exception
    {
        public JavaException(string message) : base(message)
        {
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }

        public bool CreateNewFile()
        {
            if (System.IO.File.Exists(AbsolutePath))
                return false;
            System.IO.File.Create(AbsolutePath).Dispose();
            return true;
        }
    }
}

namespace Java.Util
{
    public class UUID : Java.Lang.Object
    {
        readonly Guid m_Value;

        UUID(Guid value)
        {
            m_Value = value;
        }

        public static UUID FromString(string name) => new UUID(Guid.Parse(name));

        public override string ToString() => m_Value.ToString();
    }
}

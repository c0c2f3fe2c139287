/*
 * Reads receiver metadata (model, DOPs, accuracies, satellite count and solution type) from a
 * string dictionary of mock-location extras. MockLocationExtraParser is the entry point. Its
 * Initialize selects the EOS parser when a "mockProvider" key is present and returns whether one
 * was chosen. Each getter forwards to that parser, or returns a neutral default (empty string, 0
 * or ceGNSS) when none was chosen. Missing keys and unparseable values produce the same defaults,
 * so a caller cannot tell a reading of zero from absent data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torvoza.Mobile.Library.GNSSDriver;

namespace Torvoza.Mobile.Application.EZCollector.GNSS
{
    internal abstract class MockLocationExtraParserAbstract
    {
        /// <summary>
        /// Holds the caller's dictionary by reference, so later changes to it are seen by the
        /// getters.
        /// </summary>
        protected Dictionary<string, string> locationExtras;

        internal MockLocationExtraParserAbstract(Dictionary<string, string> mockExtras)
        {
            locationExtras = mockExtras;
        }

        internal abstract string GetReceiverModel();
        internal abstract double GetHdop();
        internal abstract double GetPdop();
        internal abstract double GetHorizontalAccuracy();
        internal abstract double GetVerticalAccuracy();
        internal abstract int GetNbUsedSatellites();
        internal abstract GNSSSolutionTypeEnum GetSolutionType();
    }

    internal class MockLocationParserEOS : MockLocationExtraParserAbstract
    {

        internal MockLocationParserEOS(Dictionary<string, string> mockExtras) : base(mockExtras)
        {
        }

        internal override double GetHdop()
        {
            if(locationExtras.ContainsKey("hdop"))
            {
                // Parsed with the invariant culture, so a dot is the decimal separator on any
                // device. For example, "1.2" gives 1.2, while "1,2" fails to parse and 0 is
                // returned.
                if(double.TryParse(locationExtras["hdop"], NumberStyles.Float, CultureInfo.InvariantCulture, out double hdop))
                    return hdop;
            }

            return 0;
        }

        internal override double GetHorizontalAccuracy()
        {
            if(locationExtras.ContainsKey("hrms"))
            {
                if(double.TryParse(locationExtras["hrms"], NumberStyles.Float, CultureInfo.InvariantCulture, out double hrms))
                    return hrms;
            }

            return 0;
        }

        internal override double GetPdop()
        {
            if(locationExtras.ContainsKey("pdop"))
            {
                if(double.TryParse(locationExtras["pdop"], NumberStyles.Float, CultureInfo.InvariantCulture, out double pdop))
                    return pdop;
            }

            return 0;
        }

        internal override string GetReceiverModel()
        {
            // The value is returned as stored, with no trimming or checks.
            if(locationExtras.ContainsKey("receiverModel"))
                return locationExtras["receiverModel"];

            return "";
        }

        internal override double GetVerticalAccuracy()
        {
            if(locationExtras.ContainsKey("vrms"))
            {
                if(double.TryParse(locationExtras["vrms"], NumberStyles.Float, CultureInfo.InvariantCulture, out double vrms))
                    return vrms;
            }

            return 0;
        }

        internal override int GetNbUsedSatellites()
        {
            if(locationExtras.ContainsKey("satellites"))
            {
                // Parsed with the current culture and the default integer style, unlike the double
                // values. A value such as "12.0" fails to parse and gives 0.
                if(Int32.TryParse(locationExtras["satellites"], out int nbSat))
                    return nbSat;
            }
            return 0;
        }

        /// <summary>
        /// Unknown codes such as 0 or 3, unparseable text and a missing key all fall back to
        /// ceGNSS. For example, "2" maps to ceDGNSS.
        /// </summary>
        internal override GNSSSolutionTypeEnum GetSolutionType()
        {
            if(locationExtras.ContainsKey("diffStatus"))
            {
                if(Int32.TryParse(locationExtras["diffStatus"], out int diffStatus))
                {
                    //diffStatus is the GGA fix quality: 4 is RTK fixed, 5 is RTK float
                    switch(diffStatus)
                    {
                        case 1:
                            return GNSSSolutionTypeEnum.ceGNSS;
                        case 2:
                            return GNSSSolutionTypeEnum.ceDGNSS;
                        case 4:
                            return GNSSSolutionTypeEnum.ceRTKFixed;
                        case 5:
                            return GNSSSolutionTypeEnum.ceRTKFloat;
                        default:
                            return GNSSSolutionTypeEnum.ceGNSS;
                    }
                }
            }

            return GNSSSolutionTypeEnum.ceGNSS;
        }
    }

    public class MockLocationExtraParser
    {
        public bool Initialized { get; private set; }
        private MockLocationExtraParserAbstract m_Parser;

        
        /// <summary>
        /// Resets Initialized first, so a failed re-initialization disables the getters even after
        /// an earlier success. Throws if mockExtras is null, because ContainsKey is called on it.
        /// </summary>
        public bool Initialize(Dictionary<string, string> mockExtras)
        {
            Initialized = false;
            if(mockExtras.ContainsKey("mockProvider"))
            {
                m_Parser = new MockLocationParserEOS(mockExtras);
                Initialized = true;
            }

            return Initialized;
        }

        /// <summary>
        /// Like every getter below, this returns its default until Initialize has succeeded.
        /// </summary>
        public string GetReceiverModel()
        {
            if(Initialized)
                return m_Parser.GetReceiverModel();
            return "";
        }

        public double GetHdop()
        {
            if(Initialized)
                return m_Parser.GetHdop();

            return 0d;
        }

        public double GetPdop()
        {
            if(Initialized)
                return m_Parser.GetPdop();

            return 0d;
        }

        public double GetHorizontalAccuracy()
        {
            if(Initialized)
                return m_Parser.GetHorizontalAccuracy();

            return 0d;
        }

        public double GetVerticalAccuracy()
        {
            if(Initialized)
                return m_Parser.GetVerticalAccuracy();

            return 0d;
        }

        public int GetNbUsedSatellites()
        {
            if(Initialized)
                return m_Parser.GetNbUsedSatellites();

            return 0;
        }

        public GNSSSolutionTypeEnum GetSolutionType()
        {
            if(Initialized)
                return m_Parser.GetSolutionType();

            return GNSSSolutionTypeEnum.ceGNSS;
        }
    }
}

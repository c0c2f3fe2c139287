/*
 * Turns SI measurements (meters, square meters, meters per second) into display strings in a
 * chosen unit, using localized labels from the Units resources and the current culture's number
 * format. The label methods map unit enum values to long or short text. The private super-unit
 * helpers decide when a length or speed reads better in a larger unit, and StripEmptyDecimals
 * removes trailing zeros. FormatLength, FormatSpeed and FormatArea each convert the value, pick a
 * label per OutputType, apply a fixed-point format and optionally strip zeros.
 */
using System;
using System.Globalization;
using Torvoza.Mobile.Include.Unit;
using Torvoza.Mobile.Application.EZCollector.Resources;

namespace Torvoza.Mobile.Application.EZCollector.Helpers
{
    class UnitFormatHelper
    {
        /// <summary>
        /// NoUnit matches no case in the formatters, so the label stays empty. ShortSuperUnit is
        /// handled exactly like ShortUnit and does not by itself switch to a larger unit.
        /// </summary>
        public enum OutputType
        {
            NoUnit,
            ShortUnit,
            LongUnit,
            ShortSuperUnit
        }


        /// <summary>
        /// Units not listed fall through to an empty string; the formatters then append only a
        /// space.
        /// </summary>
        public static string GetLengthUnitLong(Unit_Length unit)
        {
            switch (unit)
            {
                case Unit_Length.Meter: return Units.Length_Meter;
                case Unit_Length.Kilometer: return Units.Length_KM;
                case Unit_Length.US_Survey_Feet: return Units.Length_US_Survey_Feet;
                case Unit_Length.Feet: return Units.Length_Feet;
                case Unit_Length.Yard: return Units.Length_Yard;
                case Unit_Length.Mile: return Units.Length_Mile;
                case Unit_Length.Nautical_Mile: return Units.Length_Nautical_Mile;
                case Unit_Length.Fathom: return Units.Length_Fathom;
                case Unit_Length.Furlong: return Units.Length_Furlong;
                case Unit_Length.Chain: return Units.Length_Chain;
                case Unit_Length.cm: return Units.Length_cm;
                case Unit_Length.mm: return Units.Length_mm;
                case Unit_Length.Inches: return Units.Length_Inches;
            }
            return string.Empty;
        }

        public static string GetLengthUnitShort(Unit_Length unit)
        {
            switch (unit)
            {
                case Unit_Length.Meter: return Units.Length_Symbol_Meter;
                case Unit_Length.Kilometer: return Units.Length_Symbol_KM;
                case Unit_Length.US_Survey_Feet: return Units.Length_Symbol_US_Survey_Feet_Chars;
                case Unit_Length.Feet: return Units.Length_Symbol_Feet_Chars;
                case Unit_Length.Yard: return Units.Length_Symbol_Yard;
                case Unit_Length.Mile: return Units.Length_Symbol_Mile;
                case Unit_Length.Nautical_Mile: return Units.Length_Symbol_Nautical_Mile;
                case Unit_Length.Fathom: return Units.Length_Symbol_Fathom;
                case Unit_Length.Furlong: return Units.Length_Symbol_Furlong;
                case Unit_Length.Chain: return Units.Length_Symbol_Chain;
                case Unit_Length.cm: return Units.Length_Symbol_cm;
                case Unit_Length.mm: return Units.Length_Symbol_mm;
                case Unit_Length.Inches: return Units.Length_Symbol_Inches;
            }
            return string.Empty;
        }

        /// <summary>
        /// Joins both labels as the long name followed by the symbol in parentheses. An unlisted
        /// unit yields " ()".
        /// </summary>
        public static string GetAreaUnitLongAndShort(Unit_Area unit)
        {
            return GetAreaUnitLong(unit) + " (" + GetAreaUnitShort(unit) + ")";
        }

        public static string GetAreaUnitLong(Unit_Area unit)
        {
            switch (unit)
            {
                case Unit_Area.Meters_2: return Units.Area_Meters_2;
                case Unit_Area.Hectare: return Units.Area_Hectare;
                case Unit_Area.KM_2: return Units.Area_KM_2;
                case Unit_Area.Feet_2: return Units.Area_Feet_2;
                case Unit_Area.US_Feet_2: return Units.Area_US_Feet_2;
                case Unit_Area.Yard_2: return Units.Area_Yard_2;
                case Unit_Area.Acre: return Units.Area_Acre;
                case Unit_Area.Miles_2: return Units.Area_Miles_2;
                case Unit_Area.Inches_2: return Units.Area_Inches_2;
                case Unit_Area.US_Townships: return Units.Area_US_Townships;
                case Unit_Area.Ares: return Units.Area_Ares;
                case Unit_Area.cm_2: return Units.Area_cm_2;
                case Unit_Area.mm_2: return Units.Area_mm_2;
            }
            return string.Empty;
        }

        public static string GetAreaUnitShort(Unit_Area unit)
        {
            switch (unit)
            {
                case Unit_Area.Meters_2: return Units.Area_Symbol_Meters_2;
                case Unit_Area.Hectare: return Units.Area_Symbol_Hectare;
                case Unit_Area.KM_2: return Units.Area_Symbol_KM_2;
                case Unit_Area.Feet_2: return Units.Area_Symbol_Feet_2;
                case Unit_Area.US_Feet_2: return Units.Area_Symbol_US_Feet_2;
                case Unit_Area.Yard_2: return Units.Area_Symbol_Yard_2;
                case Unit_Area.Acre: return Units.Area_Symbol_Acre;
                case Unit_Area.Miles_2: return Units.Area_Symbol_Miles_2;
                case Unit_Area.Inches_2: return Units.Area_Symbol_Inches_2;
                case Unit_Area.US_Townships: return Units.Area_Symbol_US_Townships;
                case Unit_Area.Ares: return Units.Area_Symbol_Ares;
                case Unit_Area.cm_2: return Units.Area_Symbol_cm_2;
                case Unit_Area.mm_2: return Units.Area_Symbol_mm_2;
            }
            return string.Empty;
        }

        public static string GetSpeedUnitLong(Unit_Speed unit)
        {
            switch (unit)
            {
                case Unit_Speed.Meter_s: return Units.Speed_Meter_s;
                case Unit_Speed.Km_h: return Units.Speed_KM_h;
                case Unit_Speed.Feet_s: return Units.Speed_Feet_s;
                case Unit_Speed.Mile_h: return Units.Speed_Mile_h;
                case Unit_Speed.Knots: return Units.Speed_Knots;
            }
            return string.Empty;
        }

        public static string GetSpeedUnitShort(Unit_Speed unit)
        {
            switch (unit)
            {
                case Unit_Speed.Meter_s: return Units.Speed_Symbol_Meter_s;
                case Unit_Speed.Km_h: return Units.Speed_Symbol_KM_h;
                case Unit_Speed.Feet_s: return Units.Speed_Symbol_Feet_s;
                case Unit_Speed.Mile_h: return Units.Speed_Symbol_MPH;
                case Unit_Speed.Knots: return Units.Speed_Symbol_Knots;
            }
            return string.Empty;
        }

        /// <summary>
        /// True when the value, converted to the larger unit, exceeds 1. For example, 1500 m is 1.5
        /// km and switches, while exactly 1000 m is 1 km and stays in meters.
        /// </summary>
        private static bool stboShouldUseSuperUnit(double dValue, Unit_Length baseUnit)
        {
            Unit_Length superUnit = steGetSuperUnit(baseUnit);
            if (superUnit == baseUnit)
            {
                return false;       // equal so don't bother calculating
            }

            return LengthConvert.UnitToUnit(baseUnit, superUnit, dValue) > 1;
        }

        /// <summary>
        /// Speed uses a threshold of 2 in the larger unit. 1 m/s is 3.6 km/h and switches, while
        /// 0.5 m/s is 1.8 km/h and stays in m/s.
        /// </summary>
        private static bool stboShouldUseSuperUnit(double dValue, Unit_Speed baseUnit)
        {
            Unit_Speed superUnit = steGetSuperUnit(baseUnit);
            if (superUnit == baseUnit)
            {
                return false;       // equal so don't bother calculating
            }

            return SpeedConvert.UnitToUnit(baseUnit, superUnit, dValue) >= 2;
        }

        /// <summary>
        /// Both foot kinds go to miles and meters go to kilometers. Every other unit maps to
        /// itself, which the callers treat as having no larger unit.
        /// </summary>
        private static Unit_Length steGetSuperUnit(Unit_Length baseUnit)
        {
            switch (baseUnit)
            {
                case Unit_Length.Feet:
                case Unit_Length.US_Survey_Feet:
                    return Unit_Length.Mile;
                case Unit_Length.Meter:
                    return Unit_Length.Kilometer;
                default:
                    return baseUnit;
            }
        }

        /// <summary>
        /// Feet per second goes to miles per hour and meters per second to kilometers per hour; the
        /// rest map to themselves.
        /// </summary>
        private static Unit_Speed steGetSuperUnit(Unit_Speed baseUnit)
        {
            switch (baseUnit)
            {
                case Unit_Speed.Feet_s:
                    return Unit_Speed.Mile_h;
                case Unit_Speed.Meter_s:
                    return Unit_Speed.Km_h;
                default:
                    return baseUnit;
            }
        }
        /// <summary>
        /// Removes trailing zeros after the current culture's decimal separator, then any separator
        /// left dangling. So "12.500" becomes "12.5" and "3.000" becomes "3".
        /// </summary>
        private static string StripEmptyDecimals(string strSource)
        {
            // The separator check keeps whole numbers intact; without it "1200" would be trimmed
            // to "12". It must use the same culture as the ToString calls in the formatters.
            if (strSource.IndexOf(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) > 0)
            {
                string strHolder = strSource.TrimEnd(new char[] { '0' });

                // When every decimal was zero, the separator is left at the end and is cut here.
                if (strHolder.EndsWith(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))
                {
                    strHolder = strHolder.Substring(0, strHolder.Length - 1);
                }

                return strHolder;
            }
            else
            {
                return strSource;
            }
        }

        /// <summary>
        /// Get a length formatted for display in the given unit
        /// </summary>
        public static string FormatLength(double metersValue, Unit_Length outputUnit, int iDecimals = 3, OutputType outputAs = OutputType.ShortUnit, bool useSuperUnitIfNeeded = false, bool stripDecimalsIfZero = false)
        {
            // The super-unit test expects the value already expressed in the requested unit, so
            // the conversion happens before the test.
            Unit_Length curUnitOfPreference = outputUnit;
            double dWorkingValue = LengthConvert.SIToUnit(outputUnit, metersValue);

            // Lengths switch only when the caller asks. With the flag false, the requested unit is
            // kept whatever the size.
            if (useSuperUnitIfNeeded && stboShouldUseSuperUnit(dWorkingValue, outputUnit))
            {
                curUnitOfPreference = steGetSuperUnit(outputUnit);
                dWorkingValue = LengthConvert.SIToUnit(curUnitOfPreference, metersValue);
            }

            string unitName = string.Empty;
            switch (outputAs)
            {
                case OutputType.ShortUnit:
                case OutputType.ShortSuperUnit:
                    // The label follows the unit actually used, so after a switch a short request
                    // shows the kilometer or mile symbol.
                    unitName = " " + GetLengthUnitShort(curUnitOfPreference);
                    break;
                case OutputType.LongUnit:
                    unitName = " " + GetLengthUnitLong(curUnitOfPreference);
                    break;
            }

            // Builds a fixed-point format such as F3, giving exactly that many decimals with
            // rounding; 1.23456 with 3 becomes 1.235, with the separator per culture.
            string format = "F" + iDecimals.ToString();
            string strValue = dWorkingValue.ToString(format, CultureInfo.CurrentCulture);

            if (stripDecimalsIfZero)
            {
                return StripEmptyDecimals(strValue) + unitName;
            }
            else
            {
                // Without stripping, the text always carries exactly iDecimals decimals, trailing
                // zeros included.
                return strValue + unitName;
            }
        }

        /// <summary>
        /// Get an area formatted for display in the given unit
        /// </summary>
        public static string FormatArea(double metersSquareValue, Unit_Area outputUnit, int iDecimals = -1, OutputType outputAs = OutputType.ShortUnit, bool stripDecimalsIfZero = false)
        {
            // Areas have no larger unit, so the value always stays in outputUnit and
            // ShortSuperUnit just shows its short label.
            double convertedValue = AreaConvert.SIToUnit(outputUnit, metersSquareValue);

            // A negative iDecimals, the default, picks the decimals from the magnitude. Values of
            // 1000 or more, such as 12345, get 0 decimals.
            if (iDecimals < 0)
            {
                // Zero is special-cased because Log10(0) is negative infinity. It takes the middle
                // branch and gets 3 decimals, "0.000".
                double log10 = (convertedValue == 0) ? 0 : Math.Floor(Math.Log10(Math.Abs(convertedValue)));
                if (log10 >= 3)
                {
                    iDecimals = 0;
                }
                else if (log10 >= 0)
                {
                    // From 1 up to just under 1000, about four significant digits are kept: 5 gets
                    // 3 decimals (5.000) and 45.6 gets 2 (45.60).
                    iDecimals = 3 - (int)log10;
                }
                else
                {
                    // Below 1, the decimals are the exponent's magnitude plus 2, leaving three
                    // significant digits. For example, 0.0042 has floor log10 of -3 and gets 5
                    // decimals (0.00420).
                    iDecimals = (int)Math.Abs(log10) + 2;
                }
            }

            string unitName = string.Empty;
            switch (outputAs)
            {
                case OutputType.ShortUnit:
                case OutputType.ShortSuperUnit:
                    unitName = " " + GetAreaUnitShort(outputUnit);
                    break;
                case OutputType.LongUnit:
                    unitName = " " + GetAreaUnitLong(outputUnit);
                    break;
            }

            string format = "F" + iDecimals.ToString();
            string strValue = convertedValue.ToString(format, CultureInfo.CurrentCulture);

            if (stripDecimalsIfZero)
            {
                return StripEmptyDecimals(strValue) + unitName;
            }
            else
            {
                return strValue + unitName;
            }
        }

        /// <summary>
        /// Get a speed formatted for display in the given unit
        /// </summary>
        public static string FormatSpeed(double metersPerSecondValue, Unit_Speed outputUnit, int iDecimals = 3, OutputType outputAs = OutputType.ShortUnit, bool stripDecimalsIfZero = false)
        {
            Unit_Speed curUnitOfPreference = outputUnit;
            // Unlike FormatLength, speeds always move to the larger unit when the threshold is
            // met; there is no flag to turn this off.
            double dWorkingValue = SpeedConvert.SIToUnit(outputUnit, metersPerSecondValue);

            if (stboShouldUseSuperUnit(dWorkingValue, outputUnit))
            {
                curUnitOfPreference = steGetSuperUnit(outputUnit);
                dWorkingValue = SpeedConvert.SIToUnit(curUnitOfPreference, metersPerSecondValue);
            }

            string unitName = string.Empty;
            switch (outputAs)
            {
                case OutputType.ShortUnit:
                case OutputType.ShortSuperUnit:
                    unitName = " " + GetSpeedUnitShort(curUnitOfPreference);
                    break;
                case OutputType.LongUnit:
                    unitName = " " + GetSpeedUnitLong(curUnitOfPreference);
                    break;
            }

            string format = "F" + iDecimals.ToString();
            // Speed decimals default to 3 and are not chosen by magnitude as they are for areas.
            string strValue = dWorkingValue.ToString(format, CultureInfo.CurrentCulture);

            if (stripDecimalsIfZero)
            {
                // Stripping runs before the label is appended, so with 3 decimals "2.500" becomes
                // "2.5" followed by the unit.
                return StripEmptyDecimals(strValue) + unitName;
            }
            else
            {
                return strValue + unitName;
            }
        }
    }
}

/*
 * Converts lengths, areas and speeds between units by way of the SI unit of each quantity. Each
 * class holds a table of how many SI units one unit is worth, indexed by the enum value minus one.
 * Enum values must therefore start at 1 and follow the table order. UnitToUnit goes from the
 * source unit to SI and from SI to the target in one expression.
 */
namespace Torvoza.Mobile.Include.Unit
{
    public class LengthConvert
    {
        /// <summary>
        /// Chain and survey chain share one factor, and the two unlabelled entries sit between them
        /// and UL_Inch, so inserting an entry shifts every later unit.
        /// </summary>
        static double[] stLengthFactors = {   1.0,			// UL_Meter
											  1000.0,		// UL_Kilometer									  
											  0.304800609601,// UL_USSurveyFoot
                                              0.3048,		// UL_InternationalFoot
											  0.9144,		// UL_Yard
											  1609.344,	// UL_SurveyMile
											  1852.0,		// UL_NauticalMile
											  1.8288,	  	// UL_Fathom
                                              20.1168,     // UL_Chain
                                              20.1168,     // UL_SurveyChain
                                              0.01,
                                              0.001,
                                              0.0254       // UL_Inch
		};


        public static double UnitToUnit(Unit_Length eFrom, Unit_Length eTo, double value)
        {
            // From a unit with factor 1000.0 to one with factor 0.3048, a value of 1 gives 1 ×
            // 1000 / 0.3048 ≈ 3280.84.
            return value * GetFactor(eFrom) / GetFactor(eTo);
        }

        public static double UnitToSI(Unit_Length eFrom, double value)
        {
            return value * GetFactor(eFrom);
        }

        public static double SIToUnit(Unit_Length eTo, double value)
        {
            return value / GetFactor(eTo);
        }

        private static double GetFactor(Unit_Length eUnit)
        {
            // An enum value of 0, or one above the table length, throws IndexOutOfRangeException.
            return stLengthFactors[(int)eUnit - 1];
        }
    }

    public class AreaConvert
    {
        /// <summary>
        /// Factor 1.0 comes first, so enum value 1 is the SI unit; as with lengths, the table order
        /// must match Unit_Area.
        /// </summary>
        static double[] stAreaFactors = {    1.0,
											 10000.0,
											 1000000.0,
											 0.09290304,
                                             0.0929034116,
                                             0.83612736,
											 4046.85642,
											 2589988.11,
											 0.00064516,
                                             93239572.0,
                                             100.0,
                                             0.0001,
                                             0.000001
        };

        public static double UnitToUnit(Unit_Area eFrom, Unit_Area eTo, double value)
        {
            return value * GetFactor(eFrom) / GetFactor(eTo);
        }

        public static double UnitToSI(Unit_Area eFrom, double value)
        {
            return value * GetFactor(eFrom);
        }

        public static double SIToUnit(Unit_Area eTo, double value)
        {
            return value / GetFactor(eTo);
        }

        private static double GetFactor(Unit_Area eUnit)
        {
            return stAreaFactors[(int)eUnit - 1];
        }
    }

    public class SpeedConvert
    {
        /// <summary>
        /// Same layout as the other tables: value 1 maps to factor 1.0, the SI speed unit.
        /// </summary>
        static double[] stSpeedFactors = { 1.0,
											0.277777778,
											0.3048,
											0.44704,
											0.514444444 
		};

        public static double UnitToUnit(Unit_Speed eFrom, Unit_Speed eTo, double value)
        {
            return value * GetFactor(eFrom) / GetFactor(eTo);
        }

        public static double UnitToSI(Unit_Speed eFrom, double value)
        {
            return value * GetFactor(eFrom);
        }

        public static double SIToUnit(Unit_Speed eTo, double value)
        {
            return value / GetFactor(eTo);
        }

        private static double GetFactor(Unit_Speed eUnit)
        {
            return stSpeedFactors[(int)eUnit - 1];
        }
    }
}

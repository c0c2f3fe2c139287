/*
 * Builds the built-in correction table that EPSGDatumCorrect searches. Each supported datum gets
 * one EPSGDatumCorrectionParams holding translations, arc-second rotations, scale, their yearly
 * rates and the reference year, plus name fragments and EPSG ids for matching. Entries are
 * appended in a fixed order. Because lookup stops at the first match, that order decides which
 * entry wins when several could match.
 */
using System.Collections.Generic;

namespace Torvoza.Common.RefSys
{
	class EPSGDatumCorrectionFile
	{
		/// <summary>
		/// List order is both the search order and the index that the debug path of
		/// EPSGDatumCorrect selects by, so 0 is the NAD83(CSRS) entry.
		/// </summary>
		internal List<EPSGDatumCorrectionParams> Corrections { get; } = new List<EPSGDatumCorrectionParams>();

		internal static EPSGDatumCorrectionFile GenerateDefault()
		{
			EPSGDatumCorrectionFile DefaultFile = new EPSGDatumCorrectionFile();

			//Loads default params
			{
				EPSGDatumCorrectionParams Params = new EPSGDatumCorrectionParams()
				{
					X = -0.9956,
					Y = 1.9013,
					Z = 0.5214,
					rXSec = -0.025915,
					rYSec = -0.009426,
					rZSec = -0.011599,
					Scale = 0.999999999385,
					DX = -0.0007, // m/year
					DY = 0.0007,
					DZ = -0.0005,
					rDXSec = -0.000067, // sec/year
					rDYSec = 0.000757,
					rDZSec = 0.000051,
					DScale = 1.82e-10,//per year
					RefYear = 1997.0,
				};
				// This entry must stay ahead of the general NAD83 one: "NAD83(CSRS)" contains
				// "NAD83", so the later entry would otherwise claim CSRS datums.
				Params.Authority.Add(6140); //NAD83(CSRS)
				Params.EPSGPrefixToSearchFor.Add("NAD83(CSRS)");
				Params.EPSGPrefixToSearchFor.Add("NAD83_Canadian_Spatial_Reference_System");
				Params.EPSGPrefixToSearchFor.Add("D_NAD83_Canadian_Spatial_Reference_System");
				Params.SimplifiedName = "NAD83(CSRS)";
				DefaultFile.Corrections.Add(Params);
			}

			{
				// Almost the same values as the entry above, differing only in the extra digits of
				// Z, Scale and DScale.
				EPSGDatumCorrectionParams Params = new EPSGDatumCorrectionParams()
				{
					X = -0.9956,
					Y = 1.9013,
					Z = 0.521501,
					rXSec = -0.025915,
					rYSec = -0.009426,
					rZSec = -0.011599,
					Scale = 0.99999999938496,
					DX = -0.0007, // m/year
					DY = 0.0007,
					DZ = -0.0005,
					rDXSec = -0.000067, // sec/year
					rDYSec = 0.000757,
					rDZSec = 0.000051,
					DScale = 0.00000000018201,//per year
					RefYear = 1997.0,
				};
				Params.Authority.Add(6152);//North_American_Datum_of_1983
				Params.Authority.Add(6759);//D_North_American_Datum_1983
				Params.Authority.Add(1116);//NAD83
				Params.Authority.Add(1133);//North_American_Datum_1983ARC_System_1875_Grid_zone_7S
				// Any datum text containing "NAD83" that the CSRS entry didn't claim falls to this
				// entry.
				Params.EPSGPrefixToSearchFor.Add("NAD83");
				Params.EPSGPrefixToSearchFor.Add("North_American_Datum_of_1983");
				Params.EPSGPrefixToSearchFor.Add("North_American_Datum_1983");
				Params.EPSGPrefixToSearchFor.Add("D_North_American_Datum_1983");
				Params.SimplifiedName = "NAD83";
				DefaultFile.Corrections.Add(Params);
			}

			{
				// Translation-only at RefYear, but its rotation rates are non-zero, so rotations
				// grow with time. In 2020, 31 years on, rX = 0.000081 × 31 = 0.002511″.
				EPSGDatumCorrectionParams Params = new EPSGDatumCorrectionParams()
				{
					X = -0.054,
					Y = -0.051,
					Z = 0.048,
					rXSec = 0,
					rYSec = 0,
					rZSec = 0,
					Scale = 1.0,
					DX = 0, // m/year
					DY = 0,
					DZ = 0,
					rDXSec = 0.000081, // sec/year
					rDYSec = 0.00049,
					rDZSec = -0.000792,
					DScale = 0,//per year
					RefYear = 1989.0,
				};
				Params.Authority.Add(6126);//European_Terrestrial_Reference_System_1989
				Params.Authority.Add(6258);//European_Terrestrial_Reference_System_1989_ensemble
				Params.EPSGPrefixToSearchFor.Add("European_Terrestrial_Reference_System_1989");
				Params.SimplifiedName = "ETRS89";
				DefaultFile.Corrections.Add(Params);
			}

			{
				// GDA94 entry with reference year 2000 and non-zero rates for every parameter.
				EPSGDatumCorrectionParams Params = new EPSGDatumCorrectionParams()
				{
					X = 0.0663,
					Y = 0.0050,
					Z = -0.0426,
					rXSec = -0.008814,
					rYSec = -0.009127,
					rZSec = -0.009042,
					Scale = 0.999999992064,
					DX = -0.0049,//m/year
					DY = -0.0039,
					DZ = -0.0049,
					rDXSec = -0.001616,//sec/year
					rDYSec = -0.0012,
					rDZSec = -0.001013,
					DScale = -0.00000000009600,//per year
					RefYear = 2000.0,
				};
				Params.Authority.Add(6283);//Geocentric_Datum_of_Australia_1994
				Params.EPSGPrefixToSearchFor.Add("Geocentric_Datum_of_Australia_1994");
				Params.SimplifiedName = "GDA94";
				DefaultFile.Corrections.Add(Params);
			}

			{
				// GDA2020 entry. Rotations start at zero in 2020 and change only through their
				// rates.
				EPSGDatumCorrectionParams Params = new EPSGDatumCorrectionParams()
				{
					X = 0.0017,
					Y = 0.0022,
					Z = -0.0451,
					rXSec = 0,
					rYSec = 0,
					rZSec = 0,
					Scale = 1.00000000322,
					DX = 0.0001,//m/year
					DY = 0.0001,
					DZ = -0.0019,
					rDXSec = -0.001503,//sec/year
					rDYSec = -0.001183,
					rDZSec = -0.001207,
					DScale = 0.00000000011,//per year
					RefYear = 2020.0,
				};
				Params.Authority.Add(1168);//Geocentric_Datum_of_Australia_2020
				Params.EPSGPrefixToSearchFor.Add("Geocentric_Datum_of_Australia_2020");
				Params.SimplifiedName = "GDA2020";
				DefaultFile.Corrections.Add(Params);
			}

			{
				// JGD2000 entry. Only DY, DZ, rDZSec and DScale have rates, so the other
				// parameters stay fixed over time.
				EPSGDatumCorrectionParams Params = new EPSGDatumCorrectionParams()
				{
					X = 0.078,
					Y = -0.505,
					Z = -0.253,
					rXSec = -0.0183,
					rYSec = 0.0003,
					rZSec = -0.007,
					Scale = 0.9999999899,
					DX = 0, // m/year
					DY = 0.0006,
					DZ = 0.0014,
					rDXSec = 0, // sec/year
					rDYSec = 0,
					rDZSec = 0.000020,
					DScale = -0.00000000001,//per year
					RefYear = 1997.0,
				};
				Params.Authority.Add(6612);//Japanese_Geodetic_Datum_2000
				Params.EPSGPrefixToSearchFor.Add("Japanese_Geodetic_Datum_2000");
				Params.SimplifiedName = "JGD2000";
				DefaultFile.Corrections.Add(Params);
			}

			{
				// Every rate is zero, so RefYear has no effect and the generated TOWGS84 term is
				// the same for every year.
				EPSGDatumCorrectionParams Params = new EPSGDatumCorrectionParams()
				{
					X = 0.0011395,
					Y = 0.0011395,
					Z = -0.020511,
					rXSec = 0,
					rYSec = 0,
					rZSec = 0,
					Scale = 1.0000000009116,
					DX = 0, // m/year
					DY = 0,
					DZ = 0,
					rDXSec = 0, // sec/year
					rDYSec = 0,
					rDZSec = 0,
					DScale = 0,//per year
					RefYear = 2011.395,
				};
				Params.Authority.Add(1128);//Japanese_Geodetic_Datum_2011
				Params.EPSGPrefixToSearchFor.Add("Japanese_Geodetic_Datum_2011");
				Params.SimplifiedName = "JGD2011";
				DefaultFile.Corrections.Add(Params);
			}

			{
				// CGCS2000 entry, matched by the "China_2000" fragment or id 1043.
				EPSGDatumCorrectionParams Params = new EPSGDatumCorrectionParams()
				{
					X = -0.0067,
					Y = -0.0043,
					Z = 0.0227,
					rXSec = 0,
					rYSec = 0,
					rZSec = 0.00006,
					Scale = 1.00000000158,
					DX = 0, // m/year
					DY = 0.0006,
					DZ = 0.0014,
					rDXSec = 0, // sec/year
					rDYSec = 0,
					rDZSec = 0.000020,
					DScale = 0.00000000001,//per year
					RefYear = 2000,
				};
				Params.Authority.Add(1043);//China_2000
				Params.EPSGPrefixToSearchFor.Add("China_2000");
				Params.SimplifiedName = "CGCS2000";
				DefaultFile.Corrections.Add(Params);
			}
			return DefaultFile;
		}
	}
}

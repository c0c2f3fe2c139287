/*
 * Rewrites the DATUM clause of an EPSG-style WKT string so that it carries a TOWGS84
 * seven-parameter term computed from the built-in correction table, then wraps that datum in a new
 * GEOGCS. EZSurvToEPSG_GCS is the entry point. It calls CorrectWKTFor15ParamsDatum, which locates
 * the datum with FindItem's bracket matching and takes the first table entry matching by name
 * fragment or EPSG id. It then strips AUTHORITY and any existing TOWGS84 clauses and appends the
 * generated term. Any failure yields an empty string.
 */
using System;
using System.Globalization;

namespace Torvoza.Common.RefSys
{
	class EPSGDatumCorrect
	{
		private readonly EPSGDatumCorrectionFile CorrectFile;
		internal object XmlIo { get; private set; }

		internal EPSGDatumCorrect()
		{
			CorrectFile = EPSGDatumCorrectionFile.GenerateDefault();
		}

		/// <summary>
		/// A forDebugId of 0 or more forces the table entry at that index and renames the datum to
		/// its SimplifiedName; otherwise the first matching entry is used. It returns empty when no
		/// DATUM is found or the debug path throws, and null when nothing matches or the normal
		/// path throws.
		/// </summary>
		private string CorrectWKTFor15ParamsDatum(string WKT, double dRefYear = 0, int forDebugId = -1)
		{
			string EPSGDatum = ExtractDatum(WKT);
			if (string.IsNullOrWhiteSpace(EPSGDatum))
				return string.Empty;
			if (forDebugId >= 0)
			{
				//For Debug we need to create a special case
				try
				{
					EPSGDatumCorrectionParams ParamToDebug = CorrectFile.Corrections[forDebugId];
					string ToWSG84 = ToWGS84Gen(ParamToDebug, dRefYear);

					string CorrectDatum = RemoveAuthority(EPSGDatum);
					CorrectDatum = RemoveToWGS84(CorrectDatum);
					// Drops the datum's final ']', appends ",TOWGS84[...]" and closes the bracket
					// again, so the new term sits inside the DATUM brackets.
					CorrectDatum = CorrectDatum.Substring(0, CorrectDatum.Length - 1) + "," + ToWSG84 + "]";
					string DatumName = ExtractDatumName(CorrectDatum);
					// Replace renames every occurrence of the old name inside the datum text.
					CorrectDatum = CorrectDatum.Replace(DatumName, ParamToDebug.SimplifiedName);
					return WKT.Replace(EPSGDatum, CorrectDatum);
				}
				catch
				{
				}
				return string.Empty;
			}
			else
			{
				int iDatumId = ExtractLastAuthorityID(EPSGDatum);
				try
				{
					foreach (EPSGDatumCorrectionParams Params in CorrectFile.Corrections)
					{
						if (Params.MatchWith(EPSGDatum, iDatumId))
						{
							string ToWSG84 = ToWGS84Gen(Params, dRefYear);

							string CorrectDatum = RemoveAuthority(EPSGDatum);
							CorrectDatum = RemoveToWGS84(CorrectDatum);
							CorrectDatum = CorrectDatum.Substring(0, CorrectDatum.Length - 1) + "," + ToWSG84 + "]";
							return WKT.Replace(EPSGDatum, CorrectDatum);
						}
					}
				}
				catch
				{
				}
			}
			return null;
		}

		/// <summary>
		/// Uses dRefYear when it is 1980 or later, otherwise the current calendar year. Each value
		/// is base + rate × (year − RefYear), the rotations are negated, and the scale is written
		/// as ppm, (scale − 1) × 1e6. For the NAD83(CSRS) entry in 2020 (23 years elapsed): X =
		/// −0.9956 − 0.0007×23 = −1.0117, and scale = 1 + 3.571e-9, which is 0.003571 ppm.
		/// </summary>
		private static string ToWGS84Gen(EPSGDatumCorrectionParams datumParams, double dRefYear = 0)
		{
			//Compute Date offset
			double iRefYear = Convert.ToDouble(DateTime.Now.Year);
			if (dRefYear >= 1980)
				iRefYear = dRefYear;

			double X = datumParams.X + (datumParams.DX * (iRefYear - datumParams.RefYear));
			double Y = datumParams.Y + (datumParams.DY * (iRefYear - datumParams.RefYear));
			double Z = datumParams.Z + (datumParams.DZ * (iRefYear - datumParams.RefYear));
			double rXSec = datumParams.rXSec + (datumParams.rDXSec * (iRefYear - datumParams.RefYear));
			double rYSec = datumParams.rYSec + (datumParams.rDYSec * (iRefYear - datumParams.RefYear));
			double rZSec = datumParams.rZSec + (datumParams.rDZSec * (iRefYear - datumParams.RefYear));
			double Scale = ((datumParams.Scale + (datumParams.DScale * (iRefYear - datumParams.RefYear))) - 1.0) * 1000000.0;

			// InvariantCulture keeps '.' as the decimal mark, so commas only separate values.
			return string.Format(CultureInfo.InvariantCulture, "TOWGS84[{0:f4},{1:f4},{2:f4},{3:f8},{4:f8},{5:f8},{6:f8}]", X, Y, Z, -rXSec, -rYSec, -rZSec, Scale);
		}

		internal static string ExtractDatum(string str)
		{
			return FindItem("DATUM", str);
		}

		private static string FindAuthority(string str)
		{
			return FindItem(",AUTHORITY", str);
		}

		/// <summary>
		/// Takes the last EPSG code, which in a WKT DATUM clause is the datum's own code after any
		/// nested SPHEROID code. It returns -1 when no code is found or it doesn't parse as an
		/// integer.
		/// </summary>
		private static int ExtractLastAuthorityID(string str)
		{
			int idx = str.LastIndexOf("AUTHORITY[\"EPSG\",\"", StringComparison.OrdinalIgnoreCase);
			if (idx > 0)
			{
				string AutoritySubstring = str.Substring(idx + ("AUTHORITY[\"EPSG\",\"".Length));
				int closingQuote = AutoritySubstring.IndexOf("\"", StringComparison.OrdinalIgnoreCase);
				if (closingQuote > 0)
				{
					if (int.TryParse(AutoritySubstring.Substring(0, closingQuote), out int Id))
						return Id;
				}
			}
			return -1;
		}

		/// <summary>
		/// Case-insensitive search for the first occurrence. It returns the text from the match
		/// through the bracket that closes its first '['. For example, ",AUTHORITY" in
		/// DATUM["X",AUTHORITY["EPSG","1"]] yields ,AUTHORITY["EPSG","1"]. It returns empty when
		/// there is no match, the match is at index 0, or the brackets never balance.
		/// </summary>
		private static string FindItem(string ToFind, string FindIn)
		{
			int idx = FindIn.IndexOf(ToFind, StringComparison.OrdinalIgnoreCase);
			if (idx > 0)
			{
				string toCheck = FindIn.Substring(idx);
				//find closing
				int bracketCount = 0;
				bool bHasOpenedOnce = false;
				for (int i = 0; i < toCheck.Length; i++)
				{
					if (toCheck[i] == '[')
					{
						bracketCount++;
						bHasOpenedOnce = true;
					}
					if (toCheck[i] == ']')
						bracketCount--;
					if (bHasOpenedOnce && bracketCount == 0)
						return toCheck.Substring(0, i + 1);
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Searching with the leading comma removes the separator along with the clause, so the
		/// remaining list stays well formed. The loop repeats until no AUTHORITY clause is left.
		/// </summary>
		private static string RemoveAuthority(string str)
		{
			string Current = str;
			string Auth = FindAuthority(Current);
			while (!string.IsNullOrEmpty(Auth))
			{
				Current = Current.Replace(Auth, string.Empty);
				Auth = FindAuthority(Current);
			}

			return Current;
		}
		private static string RemoveToWGS84(string str)
		{
			string Current = str;
			string Auth = FindItem(",TOWGS84", Current);
			while (!string.IsNullOrEmpty(Auth))
			{
				Current = Current.Replace(Auth, string.Empty);
				Auth = FindItem(",TOWGS84", Current);
			}

			return Current;
		}

		/// <summary>
		/// Returns the text between the first two double quotes. It is empty when the first quote
		/// is at index 0 or the name is empty.
		/// </summary>
		private static string ExtractDatumName(string WKTDatum)
		{
			int idx = WKTDatum.IndexOf('"');
			if (idx > 0)
			{
				string Substr = WKTDatum.Substring(idx + 1);
				int idx2 = Substr.IndexOf('"');
				if (idx2 > 0)
				{
					return Substr.Substring(0, idx2);
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// dYearRef is passed down to ToWGS84Gen, where values below 1980 mean the current year.
		/// </summary>
		internal string EZSurvToEPSG_GCS(string EPSG_WKT, double dYearRef, int forDebugId = -1)
		{
			string newWKT = CorrectWKTFor15ParamsDatum(EPSG_WKT, dYearRef, forDebugId);
			if (string.IsNullOrWhiteSpace(newWKT))
				return string.Empty;

			//Get the datum
			string CurrentDatum = ExtractDatum(newWKT);
			if (string.IsNullOrEmpty(CurrentDatum))
				return string.Empty;

			//Recreate the full WKT Datum
			return GenerateGCS("EZSurvToEPSG", CurrentDatum);
		}

		/// <summary>
		/// Adds a Greenwich prime meridian and a degree unit given as its size in radians.
		/// </summary>
		private static string GenerateGCS(string Name, string Datum)
		{
			return "GEOGCS[\"" + Name + "\"," + Datum + ",PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]";
		}

	}
}

/*
 * One row of the correction table: Helmert parameters with yearly rates and a reference year, plus
 * the name fragments and EPSG authority ids that select it.
 */
using System.Collections.Generic;

namespace Torvoza.Common.RefSys
{
	class EPSGDatumCorrectionParams
	{
		internal double X;
		internal double Y;
		internal double Z;

		internal double rXSec;
		internal double rYSec;
		internal double rZSec;

		internal double Scale;

		internal double DX;
		internal double DY;
		internal double DZ;

		internal double rDXSec;
		internal double rDYSec;
		internal double rDZSec;

		internal double DScale;
		internal double RefYear;

		internal List<string> EPSGPrefixToSearchFor { get; } = new List<string>();
		internal List<int> Authority { get; } = new List<int>();

		internal string SimplifiedName { get; set; }

		/// <summary>
		/// Name fragments are checked first with case-sensitive Contains, then the id, and either
		/// is enough. A short fragment such as "NAD83" therefore also matches any longer name that
		/// contains it.
		/// </summary>
		internal bool MatchWith(string Datum, int iAuthorityId)
		{
			foreach (string StrToSearch in EPSGPrefixToSearchFor)
			{
				if (Datum.Contains(StrToSearch))
					return true;
			}
			//If we haven't find a match, let's try the Id
			if(Authority.Contains(iAuthorityId))
				return true;

			return false;
		}
	}
}

/*
 * Resolves which datum shift parameters apply to a datum: Correspondances maps datum names
 * (WKT_Id) to shift identifiers, and Shifts holds the parameter sets under those identifiers. Both
 * lists start empty, so lookups on a fresh instance return null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvoza.Common.Dictionary;
using Torvoza.Common.RefSys;
using Newtonsoft.Json;

namespace Torvoza.Mobile.Application.EZCollector.DataModels
{
    class DatumShiftModel
    {
        public string Identifier { get; set; }
        public DatumShiftParams Parameters { get; set; }
    }

    class WKTDatumToDatumShiftModel
    {
        public string WKT_Id { get; set; }
        public string DatumShiftIdentifier { get; set; }
    }

    class DatumShiftInfo
    {
        public int Version { get; set; }
        public List<DatumShiftModel> Shifts { get; set; } = new List<DatumShiftModel>();
        public List<WKTDatumToDatumShiftModel> Correspondances { get; set; } = new List<WKTDatumToDatumShiftModel>();

        /// <summary>
        /// Returns null when the form has no reference system; otherwise resolves its DatumName.
        /// </summary>
        public DatumShiftModel Get(FeatureDefinition aForm)
        {
            if (aForm.ReferenceSystem != null)
            {
                return Get(aForm.ReferenceSystem.DatumName);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Two-step lookup where the first match wins in each list; returns null for a null or
        /// empty name, no matching correspondence, or no shift with the mapped identifier.
        /// </summary>
        public DatumShiftModel Get(string DatumName)
        {
            if(String.IsNullOrEmpty(DatumName))
            {
                return null;
            }
            //Find datum shift assigned to this form
            var foundCorrespondance = Correspondances.FirstOrDefault(c => c.WKT_Id == DatumName);

            if (foundCorrespondance != null)
            {
                return Shifts.FirstOrDefault(x => x.Identifier == foundCorrespondance.DatumShiftIdentifier);
            }
            else
            {
                return null;
            }
        }
    }
}

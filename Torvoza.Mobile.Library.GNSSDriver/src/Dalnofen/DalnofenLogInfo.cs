/*
 * Holds the result of DalnofenLogHelper.FindLog: the binary log id, the index of its '$' in the
 * buffer, and the total length including the 8-byte header and 4-byte footer.
 */
using System;

namespace Torvoza.Mobile.Library.GNSSDriver.Dalnofen
{
    internal class DalnofenLogInfo
    {

        internal Int16 Id
        {
            get;
            set;
        }

        internal Int32 StartIndex
        {
            get;
            set;
        }

        internal Int32 LogLength
        {
            get;
            set;
        }

        internal DalnofenLogInfo()
        {
        }

    }
}

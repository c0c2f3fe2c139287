/*
 * Holds the log entries of one sync run and its overall result, which starts as INCOMPLETE until a
 * caller sets it.
 */
using Torvoza.Mobile.Application.EZCollector.Web;
using System.Collections.Generic;


namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    public class SyncLog
    {
        public List<SyncLogItem> LogEntries { get; set; }

        public SyncResultEnum SyncResult { get; set; }

        public SyncLog()
        {
            LogEntries = new List<SyncLogItem>();
            SyncResult = SyncResultEnum.INCOMPLETE;
        }
    }
}

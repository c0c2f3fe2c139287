/*
 * Holds three lists of sessions, history items and trace positions. Each list is created empty, so
 * callers can add items to it without a null check.
 */
using System.Collections.Generic;

using Torvoza.Mobile.Application.EZCollector.DataModels;

namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    public class UploadDataFormat
    {
        public List<SessionItem> Sessions = new List<SessionItem>();
        public List<HistoryItem> History = new List<HistoryItem>();
        public List<TraceItem> Positions = new List<TraceItem>();
    }
}

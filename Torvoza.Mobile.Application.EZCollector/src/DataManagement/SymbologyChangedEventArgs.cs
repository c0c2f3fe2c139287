/*
 * Event data carrying the id of a changed form, for OnFormChanged.
 */
using System;

namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    public class SymbologyChangedEventArgs : EventArgs
    {
        public int FormId { get; set; }
    }
}

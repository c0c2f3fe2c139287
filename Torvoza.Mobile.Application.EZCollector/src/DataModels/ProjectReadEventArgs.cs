/*
 * Event data that reports whether the project changed.
 */
using System;

namespace Torvoza.Mobile.Application.EZCollector.DataModels
{
    public class ProjectReadEventArgs : EventArgs
    {
        public bool ProjectChanged { get; set; }

        public ProjectReadEventArgs() : base() { }
    }
}

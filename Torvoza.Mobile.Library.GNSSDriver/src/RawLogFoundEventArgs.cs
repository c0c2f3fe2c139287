/*
 * Event arguments that carry one RawLog in a settable Log property.
 */
using System;

namespace Torvoza.Mobile.Library.GNSSDriver {
    internal class RawLogFoundEventArgs : EventArgs {

        public RawLog Log {
            get;
            set;
        }

        public RawLogFoundEventArgs() {
        }
    }
}

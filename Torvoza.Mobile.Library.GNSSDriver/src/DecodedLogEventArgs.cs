/*
 * Event arguments that carry one DecodedLog through a settable Log property.
 */
using System;

namespace Torvoza.Mobile.Library.GNSSDriver {
    internal class DecodedLogEventArgs : EventArgs {

        public DecodedLog Log {
            get;
            set;
        }

        public DecodedLogEventArgs() {
        }
    }
}

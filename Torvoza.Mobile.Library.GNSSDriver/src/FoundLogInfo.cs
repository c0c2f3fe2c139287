/*
 * Carries four settable values for one log, a found flag, an ID, a start and a byte count, with no
 * checks or defaults beyond the type defaults.
 */
namespace Torvoza.Mobile.Library.GNSSDriver {
    internal class FoundLogInfo {

        public bool Found {
            get;
            set;
        }

        public int ID {
            get;
            set;
        }

        public int Start {
            get;
            set;
        }

        public int BytesInLog {
            get;
            set;
        }

        public FoundLogInfo() {
        }
    }
}

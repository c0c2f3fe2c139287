/*
 * A timed request for one binary log. GenerateCommand builds a $JBIN command and restarts the
 * timer. UpdateReceivedLog also restarts it whenever the requested log, or an optional parent log,
 * is decoded. NeedToSendCommand becomes true once neither has happened for longer than the
 * interval.
 */
using System;
using System.Text;
using System.Globalization;


namespace Torvoza.Mobile.Library.GNSSDriver.Dalnofen
{
    internal class HemiLogRequest : GNSSCommandAbstract
    {
        /// <summary>
        /// 0 means no parent. Any other value is a second log id whose arrival also counts as
        /// receiving this log.
        /// </summary>
        private Int16 ParentLogId;
        public HemiLogRequest(Int16 logId, Double secondsMaxBetweenReceptions, Int16 parentlogId = 0)
        {
            LogId = logId;
            TimeBetween2Logs = secondsMaxBetweenReceptions;
            ParentLogId = parentlogId;
        }

        public override bool NeedToSendCommand
        {
            get
            {
                return (DateTime.Now - lastProcessed).TotalSeconds > TimeBetween2Logs;
            }
        }

        public override byte[] GenerateCommand()
        {
            lastProcessed = DateTime.Now;
            // Invariant culture keeps the id free of locale formatting, so LogId 95 gives
            // "$JBIN,95,1".
            String command = String.Format(CultureInfo.InvariantCulture, "$JBIN,{0},1", LogId);  // Generate binary message ASCII command string
            Byte[] data = Encoding.UTF8.GetBytes(command);
            Byte[] full_command = new byte[data.Length + 4];    // Add preceding and trailing CRLF.
            full_command[0] = (Byte)'\r';
            full_command[1] = (Byte)'\n';
            Array.ConstrainedCopy(data, 0, full_command, 2, data.Length);
            full_command[data.Length + 2] = (Byte)'\r';
            full_command[data.Length + 3] = (Byte)'\n';

            return full_command; 
        }

        public override void UpdateReceivedLog(RawLog Log)
        {
            int driverID = Log.ID;
            // Driver ids that are not known binary logs map to 0. Because of the ParentLogId != 0
            // guard, such an id can never match as a parent.
            Int16 hemilogId = DalnofenLogHelper.HemiIdFromDriverLogID(driverID);
            if (hemilogId == LogId || (ParentLogId != 0 && hemilogId == ParentLogId))
            {
                lastProcessed = DateTime.Now;
            }
        }
    }
}

using System;
using System.Diagnostics;

namespace Torvoza.Mobile.Library.GNSSDriver.Novatel
{
    /// <summary>
    /// A novatel log request. create and will frequency & more info about what it does.
    /// Paremeterized version. At what interval to format it + SPECIFIC method to update
    /// lastProcessed
    /// </summary>
    internal class NovatelLogRequest : GNSSCommandAbstract
    {
        #region Constructor

        /// <summary>
        /// Novatel log
        /// </summary>
        /// <param name="logId">Log ID</param>
        /// <param name="secondsMaxBetweenReceptions">Seconds</param>
        public NovatelLogRequest(Int16 logId, double secondsMaxBetweenReceptions)
        {
            LogId = logId;
            TimeBetween2Logs = secondsMaxBetweenReceptions;
        }
        #endregion

        #region Data accessors

        /// <summary>
        /// The interval test is strictly greater than. With a 5 s interval, the request is due only
        /// after more than 5 s since it was last generated or its log last arrived.
        /// </summary>
        public override bool NeedToSendCommand
        {
            get
            {
                // if more than required seconds since last emission, or never
                // ask again
                return ((DateTime.Now - lastProcessed).TotalSeconds > TimeBetween2Logs);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Create the command
        /// </summary>
        public override byte[] GenerateCommand()
        {
            // save time of creation
            lastProcessed = DateTime.Now;
            Debug.WriteLine("Creating command at " + lastProcessed.ToString());
            // build command
            string strCommand = string.Concat("LOG BLUETOOTH ", _GetLogCommand);
            // The text is framed with CR LF on both sides. For example, "LOG BLUETOOTH VERSIONB"
            // is 22 bytes, which gives a 26-byte command.
            byte[] logString = System.Text.Encoding.UTF8.GetBytes(strCommand);
            byte[] command = new byte[logString.Length + 4];
            command[0] = 0x0D;
            command[1] = 0x0A;
            Array.ConstrainedCopy(logString, 0, command, 2, logString.Length);
            command[command.Length - 2] = 0x0D;
            command[command.Length - 1] = 0x0A;
            return command;
        }

        /// <summary>
        /// Update a log was received
        /// </summary>
        public override void UpdateReceivedLog(RawLog Log)
        {
            // if the same id, update
            if(NovatelLogHelper.NovatelIdFromDriverLogID(Log.ID) == LogId )
            lastProcessed = DateTime.Now;
        }

        /// <summary>
        /// Get the specific command for the requested novatel log
        /// </summary>
        private string _GetLogCommand
        {
            get
            {
                // ONTIME 1 requests the log every second. ONCHANGED requests it only when its
                // content changes. VERSIONB with no trigger requests it once.
                switch (LogId)
                {
                    case (NovatelLogHelper.csLog_RANGEB):       return "RANGEB ONTIME 1";
                    case (NovatelLogHelper.csLog_RANGECMPB):    return "RANGECMPB ONTIME 1";
                    case (NovatelLogHelper.csLog_RAWEPHEMB):    return "RAWEPHEMB ONCHANGED";
                    case (NovatelLogHelper.csLog_GLORAWPHEMB):  return "GLORAWPHEMB ONCHANGED";
                    case (NovatelLogHelper.csLog_BD2RAWEPHEMB): return "BD2RAWEPHEMB ONCHANGED";
                    case (NovatelLogHelper.csLog_VERSIONB):     return "VERSIONB";
                    case (NovatelLogHelper.csLog_BESTPOSB):     return "BESTPOSB ONTIME 1";
                    // An unknown id yields "LOG BLUETOOTH " with no log name.
                    default: return "";
                }
            }
        }
        #endregion
    }

    #region Novatel specific command manager

    /// <summary>
    /// Command manager for post processing with a novatel receiver
    /// </summary>
    internal class NovatelPPCommandManager : CommandManagerAbstract
    {
        /// <summary>
        /// Specifies the commands to manage
        /// </summary>
        protected override void GenerateCommands()
        {
            // base commands
            base.GenerateCommands();
            // RANGECMP needed for PP
            m_Commands.Add(new NovatelLogRequest(NovatelLogHelper.csLog_RANGECMPB, 5));

            // Every hour
            m_Commands.Add(new NovatelLogRequest(NovatelLogHelper.csLog_RAWEPHEMB, 60 * 60));
            m_Commands.Add(new NovatelLogRequest(NovatelLogHelper.csLog_GLORAWPHEMB, 60 * 60));
            m_Commands.Add(new NovatelLogRequest(NovatelLogHelper.csLog_BD2RAWEPHEMB, 60 * 60));
            // Every second
            m_Commands.Add(new NovatelLogRequest(NovatelLogHelper.csLog_BESTPOSB, 1));
            // Log info every hour
            m_Commands.Add(new NovatelLogRequest(NovatelLogHelper.csLog_VERSIONB, 60 * 60));
        }
    }
    #endregion
}

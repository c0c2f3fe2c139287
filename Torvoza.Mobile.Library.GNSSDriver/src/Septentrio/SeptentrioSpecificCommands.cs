/*
 * Builds the text commands that ask a Septentrio-family receiver to stream a given log, and tracks
 * when each log was last requested or received. Each request holds a log id and a maximum number
 * of seconds between receptions. NeedToSendCommand turns true once that time has passed since
 * lastProcessed. GenerateCommand and UpdateReceivedLog both reset lastProcessed, so a request is
 * not sent again while matching logs keep arriving. Any incoming id below 100 also counts as a
 * receipt for an NMEA request. SeptLogRequest picks its interface name from the connection type,
 * while AltusAPS3LogRequest always addresses COM3.
 */
using System;
using System.Globalization;
using System.Text;

namespace Torvoza.Mobile.Library.GNSSDriver.Septentrio
{
    /// <summary>
    /// A request log command for septentrio
    /// </summary>
    internal class SeptLogRequest : GNSSCommandAbstract
    {
        #region Members

        /// <summary>
        /// Only ceNetwork changes the command text, giving IPS1; any other value gives BT01.
        /// </summary>
        GNSSDriverConnectionType m_connectionType;

        #endregion

        #region Constructors

        /// <summary>
        /// For example, secondsMaxBetweenReceptions of 5 means the request fires again once more
        /// than 5 seconds pass without a matching log.
        /// </summary>
        public SeptLogRequest(Int16 logId, double secondsMaxBetweenReceptions, GNSSDriverConnectionType connectionType = GNSSDriverConnectionType.ceBluetooth)
        {
            LogId = logId;
            TimeBetween2Logs = secondsMaxBetweenReceptions;
            m_connectionType = connectionType;
        }
        #endregion

        #region Properties

        /// <summary>
        /// The comparison is strict. With TimeBetween2Logs of 3600, an elapsed time of 3600 s gives
        /// false and 3601 s gives true.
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

        #region Inherited methods

        /// <summary>
        /// Creates the request
        /// </summary>
        public override byte[] GenerateCommand()
        {
            // Stamping the time now stops the request from repeating every tick while the receiver
            // has not yet answered.
            lastProcessed = DateTime.Now;
            string command = "";

            string intf = "BT01";
            if(m_connectionType == GNSSDriverConnectionType.ceNetwork)
            {
                intf = "IPS1";
            }

            // The ids csLog_NMEA, csLog_AllNav and csLog_AllNav2 get fixed command strings. Every
            // other id is turned into a block name by GetMessageFromId.
            if (LogId == SeptentrioLogHelper.csLog_NMEA)
            {
                command = string.Format("sno, Stream1, " + intf + ", +GGA +GSA +GST +GSV +RMC +VTG,sec1");
            }

            else if (LogId == SeptentrioLogHelper.csLog_AllNav)
            {
                // AllNav and AllNav2 ask for the same four navigation blocks and differ only in
                // the leading command word.
                command = string.Format("esoc, " + intf + ", GPSNav+GLONav+GALNav+BDSNav");
            }

            else if (LogId == SeptentrioLogHelper.csLog_AllNav2)
            {
                command = string.Format("sso, " + intf + ", GPSNav+GLONav+GALNav+BDSNav");
            }

            else
                command = string.Format(CultureInfo.InvariantCulture, "sso, Stream1, " + intf + ",  +{0}, sec1", SeptentrioLogHelper.GetMessageFromId(LogId));

            // An ASCII command encodes to one byte per character, so the array length equals the
            // string length.
            byte[] logString = System.Text.Encoding.UTF8.GetBytes(command);

            // Four extra bytes hold a CR LF pair before the text and another after it. For
            // example, a 10-character command gives 14 bytes, with the text at indices 2 to 11.
            byte[] commandWithHeaders = new byte[logString.Length + 4];
            commandWithHeaders[0] = 0x0D;
            commandWithHeaders[1] = 0x0A;
            Array.ConstrainedCopy(logString, 0, commandWithHeaders, 2, logString.Length);
            commandWithHeaders[commandWithHeaders.Length - 2] = 0x0D;
            commandWithHeaders[commandWithHeaders.Length - 1] = 0x0A;

            return commandWithHeaders;
        }

        /// <summary>
        /// Updates based on new incoming log
        /// </summary>
        public override void UpdateReceivedLog(RawLog Log)
        {
            // if the same id, update
            if ((Int16)Log.ID < 100 && LogId == SeptentrioLogHelper.csLog_NMEA)
                lastProcessed = DateTime.Now;
            // if the same id, update
            if ((Int16)Log.ID == LogId)
                lastProcessed = DateTime.Now;

            // SeptentrioFinder masks ids to at most 8191, so the AllNav ids (10000 and 10001)
            // never match the equality check above. Receipt of any one of the four navigation
            // blocks stands in for them instead.
            if ((Int16)Log.ID == SeptentrioLogHelper.csLog_GpsNav ||
                (Int16)Log.ID == SeptentrioLogHelper.csLog_GloNav ||
                (Int16)Log.ID == SeptentrioLogHelper.csLog_GalNav ||
                (Int16)Log.ID == SeptentrioLogHelper.csLog_BeiNav )
            {
                if (LogId == SeptentrioLogHelper.csLog_AllNav || LogId == SeptentrioLogHelper.csLog_AllNav2)
                    lastProcessed = DateTime.Now;
            }
        }
        #endregion
    }

    /// <summary>
    /// A request log command for septentrio
    /// </summary>
    internal class AltusAPS3LogRequest : GNSSCommandAbstract
    {
        #region Constructors

        /// <summary>
        /// There is no connection type here; the interface in every command is COM3.
        /// </summary>
        public AltusAPS3LogRequest(Int16 logId, double secondsMaxBetweenReceptions)
        {
            LogId = logId;
            TimeBetween2Logs = secondsMaxBetweenReceptions;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Same strict "more than" rule as SeptLogRequest.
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

        #region Inherited methods

        /// <summary>
        /// Creates the request
        /// </summary>
        public override byte[] GenerateCommand()
        {
            // Resetting here keeps the request from being re-sent before its interval has elapsed.
            lastProcessed = DateTime.Now;
            string command = "";

            if (LogId == SeptentrioLogHelper.csLog_NMEA)
            {
                command = string.Format("SNO,STREAM1,COM3,GGA+GSA+GST+GSV+RMC+VTG,SEC1");
            }

            else if (LogId == SeptentrioLogHelper.csLog_AllNav)
            {
                // Unlike SeptLogRequest, only GPSNav and GLONav are requested for this receiver.
                command = string.Format("ESOC,COM3, GPSNav+GLONav");
            }

            else if (LogId == SeptentrioLogHelper.csLog_AllNav2)
            {
                command = string.Format("SSO,COM3, GPSNav+GLONav");
            }

            else
                command = string.Format(CultureInfo.InvariantCulture, "SSO,STREAM1,COM3, +{0}, SEC1", SeptentrioLogHelper.GetMessageFromId(LogId));

            byte[] logString = System.Text.Encoding.UTF8.GetBytes(command);

            // Same framing as SeptLogRequest: CR LF, then the text, then CR LF.
            byte[] commandWithHeaders = new byte[logString.Length + 4];
            commandWithHeaders[0] = 0x0D;
            commandWithHeaders[1] = 0x0A;
            Array.ConstrainedCopy(logString, 0, commandWithHeaders, 2, logString.Length);
            commandWithHeaders[commandWithHeaders.Length - 2] = 0x0D;
            commandWithHeaders[commandWithHeaders.Length - 1] = 0x0A;

            return commandWithHeaders;
        }

        /// <summary>
        /// Updates based on new incoming log
        /// </summary>
        public override void UpdateReceivedLog(RawLog Log)
        {
            // if the same id, update
            if ((Int16)Log.ID < 100 && LogId == SeptentrioLogHelper.csLog_NMEA)
                lastProcessed = DateTime.Now;
            // if the same id, update
            if ((Int16)Log.ID == LogId)
                lastProcessed = DateTime.Now;

            if ((Int16)Log.ID == SeptentrioLogHelper.csLog_GpsNav ||
                (Int16)Log.ID == SeptentrioLogHelper.csLog_GloNav ||
                (Int16)Log.ID == SeptentrioLogHelper.csLog_GalNav ||
                (Int16)Log.ID == SeptentrioLogHelper.csLog_BeiNav)
            {
                // Only an AllNav request is reset by navigation blocks here. An AllNav2 request is
                // re-sent on its own timer.
                if (LogId == SeptentrioLogHelper.csLog_AllNav)
                    lastProcessed = DateTime.Now;
            }
        }

        #endregion
    }
}

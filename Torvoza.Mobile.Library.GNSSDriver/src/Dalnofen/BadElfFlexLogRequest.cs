/*
 * Builds and times the writeSettings commands sent to the receiver as $PBEJS sentences. One
 * variant configures the session for iOS, and any other log id asks for raw output. The command
 * manager polls NeedToSendCommand and calls GenerateCommand when it is true. Decoded logs come
 * back through UpdateReceivedLog, which pushes the next send further out. The inherited
 * lastProcessed timestamp is the only clock, and both sending and receiving reset it.
 */
using System;
using System.Text;

namespace Torvoza.Mobile.Library.GNSSDriver.Dalnofen
{
    internal class BadElfFlexLogRequest : GNSSCommandAbstract
    {
        public BadElfFlexLogRequest(Int16 logId, Double secondsMaxBetweenReceptions)
        {
            LogId = logId;
            TimeBetween2Logs = secondsMaxBetweenReceptions;
        }

        public override bool NeedToSendCommand
        {
            get
            {
                // True once more than TimeBetween2Logs seconds have passed since lastProcessed.
                // With an interval of 5 s, a command sent at t=0 is due again after t=5 unless
                // something reset the timer in between.
                return (DateTime.Now - lastProcessed).TotalSeconds > TimeBetween2Logs;
            }
        }


        public override byte[] GenerateCommand()
        {
            // Stamped before the bytes are built, so the command is not reported as due again
            // until the interval has elapsed.
            lastProcessed = DateTime.Now;
            String command;
            Byte[] commandbytes;
            String Checksum;
            Int32 iCheckSum;
            if(LogId == DalnofenLogHelper.csLog_BadElfIosProtocol)
            {
                //configure bexf for iOS
                command = @"$PBEJS,{""method"":""writeSettings"",""params"":{""session.appName"":""OnPOZ Collect"",""session.appId"":""com.torvoza.onpozcollect"",""session.appVersion"":""1.4"",""session.appBuild:"":165, ""session.nmea"":true}}*";
                commandbytes = Encoding.UTF8.GetBytes(command);
                iCheckSum = 0;
                // XOR of every byte strictly between the leading '$' (index 0) and the trailing
                // '*' (last index), which is the NMEA-style checksum.
                for(int iIndex = 1; iIndex < commandbytes.Length - 1; iIndex++)
                {
                    iCheckSum ^= commandbytes[iIndex];
                }
                // Formatted as two uppercase hex digits, so 0x3A becomes "3A", and appended after
                // the '*'.
                Checksum = iCheckSum.ToString("X2");
                command += Checksum;
                // Re-encoded because appending the checksum changed the string. The new buffer has
                // two extra bytes for the CR LF terminator.
                commandbytes = Encoding.UTF8.GetBytes(command);
                Byte[] datatosend = new Byte[commandbytes.Length + 2];
                Array.ConstrainedCopy(commandbytes, 0, datatosend, 0, commandbytes.Length);
                datatosend[datatosend.Length - 2] = 0x0D;
                datatosend[datatosend.Length - 1] = 0x0A;
                return datatosend;
            }

            // Any LogId other than the iOS one sends the raw-output setting. Its checksum is
            // written into the literal rather than computed as in the branch above.
            command = @"$PBEJS,{""method"":""writeSettings"",""params"":{""session.raw"":""onpos""}}*76";
            Byte[] result = Encoding.UTF8.GetBytes(command);
            Byte[] finaldata = new Byte[result.Length + 2];
            Array.ConstrainedCopy(result, 0, finaldata, 0, result.Length);
            finaldata[finaldata.Length - 2] = 0x0D;
            finaldata[finaldata.Length - 1] = 0x0A;

            return finaldata;
        }

        public override void UpdateReceivedLog(RawLog Log)
        {
            int driverID = Log.ID;
            Int16 hemilogId = DalnofenLogHelper.HemiIdFromDriverLogID(driverID);
            if (hemilogId == LogId)
            {
                lastProcessed = DateTime.Now;
            }
            // For the raw-output request, a decoded observation or orbit log counts as
            // confirmation and restarts the timer, which delays the next send.
            switch(hemilogId)
            {
                case DalnofenLogHelper.csLog_AllObs:
                case DalnofenLogHelper.csLog_GlonassOrb:
                case DalnofenLogHelper.csLog_GpsOrb:
                case DalnofenLogHelper.csLog_GalileoOrb:
                case DalnofenLogHelper.csLog_BeidouOrb:
                    if (LogId == DalnofenLogHelper.csLog_BadElfAllRaw)
                    {//receiving these logs means raw output is already active.
                        lastProcessed = DateTime.Now;
                    }
                    break;
            }

        }

    }
}

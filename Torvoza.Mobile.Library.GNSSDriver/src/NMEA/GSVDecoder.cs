/*
 * Rebuilds a sky plot from a GSV sequence spread over several sentences, so unlike the other
 * decoders an instance keeps state between Decode calls. The first sentence of a sequence records
 * the announced message and satellite totals. Each following sentence is accepted only if it
 * continues that sequence. After the last sentence, if the count matches, the collected
 * SkyPlotInfo entries are emitted as one DecodedSkyPlot. A sentence that breaks the sequence
 * discards what was collected.
 */
using System.Collections.Generic;


namespace Torvoza.Mobile.Library.GNSSDriver.NMEA
{
    internal class GSVDecoder : ILogDecoder
    {
        /// <summary>
        /// These three counters describe the sequence being collected and are all zero after
        /// ResetStockedInfo; m_SkyPlotDetails holds the satellites gathered so far, and 15 is only
        /// its initial capacity.
        /// </summary>
        private int m_iExpectedMessagesInSequence;
        private int m_iLastReceivedSequenceNumber;
        private int m_iExpectedPRNs;
        private List<SkyPlotInfo> m_SkyPlotDetails = new List<SkyPlotInfo>(15);
        private void ResetStockedInfo()
        {
            m_SkyPlotDetails.Clear();
            m_iLastReceivedSequenceNumber = 0;
            m_iExpectedMessagesInSequence = 0;
            m_iExpectedPRNs = 0;
        }
        public bool CanDecode(RawLog InputLog)
        {
            NMEAHeaderInfo lineInfo = NMEALogHelper.GetInfoFromID(InputLog.ID);
            if (lineInfo.Unknown)
                return false;
            if (lineInfo.Prefix==0)
                return false;
            if (lineInfo.Suffix != NMEALogHelper.ciNMEA_SUFFIX_GSV_LogID)
                return false;
            if (!NMEALogHelper.HasLogStart(InputLog.Data) ||
                !NMEALogHelper.HasLogEnd(InputLog.Data))
                return false;
            return true;
        }

        public DecodedLog Decode(RawLog InputLog)
        {
            if (!CanDecode(InputLog))
                return null;
            NMEAHeaderInfo lineInfo = NMEALogHelper.GetInfoFromID(InputLog.ID);
            DecodedLog decLog = new DecodedLog();
            decLog.Raw = InputLog;
            NMEADecodeHelper decodeLine = new NMEADecodeHelper(InputLog);
            int iLastField = decodeLine.TotalFields;
            int iTotalMessage = decodeLine.GetInt(1, 0);
            int iSequenceNumber = decodeLine.GetInt(2, 0);
            int iNumSatellites = decodeLine.GetInt(3,0);
            // A sentence missing any of the three counters yields an empty log and leaves the
            // stored sequence untouched.
            if ((iTotalMessage==0)|| (iSequenceNumber==0)|| (iNumSatellites==0))
            {
                return decLog;
            }
            int iPRNInCurMessage = 0;

            //--New Sequence
            if ((iSequenceNumber==1))
            {
                m_SkyPlotDetails.Clear();
                m_iExpectedMessagesInSequence = iTotalMessage;
                m_iLastReceivedSequenceNumber = iSequenceNumber;
                m_iExpectedPRNs = iNumSatellites;
                
                // Each satellite takes four fields after the first four, so a 20-field line
                // carries (20 - 4) / 4 = 4 satellites and a 12-field line carries 2.
                iPRNInCurMessage = (iLastField - 4) / 4;
            }
            //-- Message part of sequence
            else if (iSequenceNumber > 1)
            {
                // Only the next sequence number with unchanged totals is accepted. A gap, a repeat
                // or a changed total resets the state and leaves the count at 0, so nothing from
                // this sentence is stored.
                if ((m_iExpectedMessagesInSequence == iTotalMessage) &&
                    (iSequenceNumber == (m_iLastReceivedSequenceNumber+1))&&
                    (m_iExpectedPRNs==iNumSatellites))
                {
                    iPRNInCurMessage = (iLastField - 4) / 4;
                    m_iLastReceivedSequenceNumber= iSequenceNumber;
                }
                else
                {
                    ResetStockedInfo();
                }
            }
            //--Process SV Data For this Message
            for(int iCurPRN=0;iCurPRN< iPRNInCurMessage; iCurPRN++)
            {
                int iField = 4 + (iCurPRN * 4);
                var PRNInfo = decodeLine.GetPRN(lineInfo.Prefix, iField);
                // Entries with PRN 0 or flagged Unknown are skipped, so the collected count can
                // fall short, and the sequence is then not emitted.
                if ((PRNInfo.PRN != 0)&& (!PRNInfo.Unknown))
                {
                    int iElevation = decodeLine.GetInt(iField + 1, 0);
                    int iAzimuth = decodeLine.GetInt(iField + 2, 0);
                    int iSNR = decodeLine.GetInt(iField + 3, 0);
                    SkyPlotInfo plot = new SkyPlotInfo(PRNInfo);
                    plot.AzimuthDegree = iAzimuth;
                    plot.ElevationDegree = iElevation;
                    plot.SNR= iSNR;
                    m_SkyPlotDetails.Add(plot);
                }
            }
           
            //--Is the Sequence Complete?
            if ((iSequenceNumber== iTotalMessage))
            {
                if (iNumSatellites== m_SkyPlotDetails.Count)
                {
                    if ((iTotalMessage == m_iExpectedMessagesInSequence) &&
                    (iSequenceNumber == m_iLastReceivedSequenceNumber)) {
                        DecodedSkyPlot skyPlotInfo = new DecodedSkyPlot(m_SkyPlotDetails);
                        decLog.Add(skyPlotInfo);
                        ResetStockedInfo();                        
                    }
                }
            }

            return decLog;
        }
    }
}

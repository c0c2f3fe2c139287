/*
 * Feeds either a byte stream or an internal location source into the shared decoding path. Stream
 * bytes are parsed by the log manager, and pending receiver commands are sent afterward. Internal
 * positions are turned into decoded time, position, deviation, speed and solution-type items
 * raised through DecodedInfo. The two paths share state: once stream data has been parsed,
 * internal positions only add deviations and extras while that data is less than three seconds
 * old. Each ProcessRawDataAsync call handles one stream receive or drains the internal positions
 * available at that moment.
 */
using System; 
using System.Threading.Tasks; 
using Torvoza.Common.GNSS; 
using Torvoza.Mobile.Library.GNSSDriver.Internal; 
namespace Torvoza.Mobile.Library.GNSSDriver 
{ 
    internal abstract class GNSSDriver_StreamOrInternalNMEA: GNSSDriverAbstract 
    { 
        /// <summary>
        /// Set by the first successful stream parse and never cleared here; it switches
        /// SplitPositionAndTransmit to supplement-only mode.
        /// </summary>
        private bool m_boNMEADataProcessedOnce; 
        public override async Task ProcessRawDataAsync(object GNSSSource) 
        { 
            try 
            { 
                // A source is checked against both types, and each path swallows its own failures
                // so one path cannot stop the other.
                IGNSSDataStream aStream = GNSSSource as IGNSSDataStream; 
                if(aStream != null) 
                { 
                    await ProcessStreamData(aStream); 
                } 
            } 
            catch 
            { 
            } 
 
            try 
            { 
                InternalGNSSAccess aLocationAccessor = GNSSSource as InternalGNSSAccess; 
                if(aLocationAccessor != null) 
                { 
                    await ProcessInternalData(aLocationAccessor); 
                } 
            } 
            catch 
            { 
            } 
        } 
 
        private async Task ProcessStreamData(IGNSSDataStream dataStream) 
        { 
            try 
            { 
                // Command timeouts are ticked on every call, even when the stream is disconnected.
                m_CommandManager.TickCommandsInTime(); 
                if(dataStream.Connected) 
                { 
                    IGNSSDataReceived aDataReceived=await dataStream.ReceiveAsync(); 
                    // Only OK receives that carry data are parsed; the time recorded here decides
                    // whether internal positions are sent as full fixes.
                    if(aDataReceived.Status==GNSSDataStatus.eOK && aDataReceived.Data!=null) 
                    {                        
                        m_LogManager.ParseStream(aDataReceived); 
                        m_boNMEADataProcessedOnce=true; 
                        m_LastNmeaTime=DateTime.Now; 
                    } 
                    // Pending commands go out only while connected, newest first, and each send is
                    // waited on synchronously before the next one starts.
                    while(m_CommandsToSendToReceiverStack.Count>0) 
                    { 
                        CommandRequiredEventArgs aArg=m_CommandsToSendToReceiverStack.Pop(); 
                        dataStream.SendAsync(aArg.Command).Wait(); 
                    } 
                } 
            } 
            catch 
            { 
            } 
        } 
 
        private DateTime m_LastNmeaTime=DateTime.MinValue; 
 
        private DateTime m_LastPositionReceiveTime=DateTime.MinValue; 
        private DateTime m_LastPositionTransmitTime=DateTime.MinValue; 
        private InternalPosition m_LastPositionReceived; 
        private void SplitPositionAndTransmit(InternalPosition ToSend) 
        { 
            if(m_boNMEADataProcessedOnce) 
            { 
                // For 3 s after the last stream parse, stream data is treated as the main source,
                // so only the accuracy-derived deviations and the extras are added.
                if((DateTime.Now-m_LastNmeaTime).TotalSeconds<3.0) 
                { 
                    if(ToSend.Accuracy>0.001) 
                    { 
                        // Accuracy is split evenly across two horizontal axes: an accuracy of 5
                        // gives sqrt(25/2) ≈ 3.54 for both latitude and longitude.
                        double devStd=Math.Sqrt(ToSend.Accuracy*ToSend.Accuracy / 2.0); 
                        DecodedStdDev aStds=new DecodedStdDev()
                        { 
                            Height = ToSend.AltitudeAccuracy, 
                            Latitude = devStd, 
                            Longitude = devStd 
                        }; 
                        DecodedInfo?.Invoke(this, new DecodedLogInfoEventArgs(aStds)); 
                    } 
 
                    if(ToSend.Extras!=null) 
                    { 
                        DecodedInfo?.Invoke(this, new DecodedLogInfoEventArgs(new MockLocationExtraData(ToSend.Extras))); 
                    } 
                } 
            } 
            else 
            { 
                // Without stream data the fix is sent as a complete solution, in this order: time,
                // position, deviation, speed, solution type, extras.
                DecodedRTKTime aTime = new DecodedRTKTime()
                { 
                    Time=GNSSTimeConverter.UTC2GNSS(ToSend.Timestamp.DateTime) 
                }; 
                // The single altitude value fills both the ellipsoidal height and the
                // mean-sea-level height.
                DecodedPosition aPos=new DecodedPosition()
                { 
                    LatitudeDegree=ToSend.Latitude, 
                    LongitudeDegree=ToSend.Longitude, 
                    EllipsoidalHeight=ToSend.Altitude, 
                    MSLHeight=ToSend.Altitude 
                }; 
 
                double devStd=0.0; 
                // An accuracy of 0.001 or less leaves devStd at 0, and the deviation item is then
                // not sent.
                if(ToSend.Accuracy>0.001) 
                {                    
                    devStd=Math.Sqrt(ToSend.Accuracy*ToSend.Accuracy / 2.0); 
                } 
 
                DecodedStdDev aStd=new DecodedStdDev()
                { 
                    Height = ToSend.AltitudeAccuracy, 
                    Latitude = devStd, 
                    Longitude = devStd 
                };
                DecodedSpeed aSpeed=new DecodedSpeed()
                { 
                    HorizontalDirectionDegree=ToSend.Heading, 
                    HorizontalMeterPerSecond=ToSend.Speed 
                }; 
                DecodedSolutionType aSolutionType=new DecodedSolutionType()
                { 
                    SolutionType=GNSSSolutionTypeEnum.ceGNSS 
                }; 
 
                DecodedInfo?.Invoke(this, new DecodedLogInfoEventArgs(aTime)); 
                DecodedInfo?.Invoke(this, new DecodedLogInfoEventArgs(aPos)); 
 
                if(devStd > 0.0) 
                { 
                    DecodedInfo?.Invoke(this, new DecodedLogInfoEventArgs(aStd)); 
                } 
 
                DecodedInfo?.Invoke(this, new DecodedLogInfoEventArgs(aSpeed)); 
                DecodedInfo?.Invoke(this, new DecodedLogInfoEventArgs(aSolutionType)); 
                 
                if(ToSend.Extras!=null) 
                { 
                    DecodedInfo?.Invoke(this, new DecodedLogInfoEventArgs(new MockLocationExtraData(ToSend.Extras))); 
                } 
            } 
        } 
 
        private async Task ProcessInternalData(InternalGNSSAccess Accessor) 
        { 
            await Task.Run(()=> 
            { 
                try 
                { 
                    // Drains every position the accessor returns; each one is sent, then kept as
                    // the latest fix, with its receive and transmit times set to now.
                    InternalPosition aPosition=Accessor.ReceivePosition(); 
                    while(aPosition!=null) 
                    { 
                        SplitPositionAndTransmit(aPosition); 
                        m_LastPositionReceived=aPosition; 
                        m_LastPositionReceiveTime=DateTime.Now; 
                        m_LastPositionTransmitTime=m_LastPositionReceiveTime; 
 
                        aPosition=Accessor.ReceivePosition(); 
                    } 
 
                    // If no new fix has arrived for more than 1250 ms, the last fix is re-sent at
                    // most once per second, with its timestamp moved forward by the time since the
                    // last send. For example, at 1.3 s after the last fix the shift is 1.3 s, and
                    // the next repeat needs another 1 s.
                    if(m_LastPositionReceived!=null) 
                    { 
                        DateTime aNow=DateTime.Now; 
                        if((aNow-m_LastPositionReceiveTime).TotalMilliseconds>1250.0) 
                        { 
                            TimeSpan aTemp=aNow-m_LastPositionTransmitTime; 
                            if(aTemp.TotalMilliseconds>=1000.0) 
                            { 
                                m_LastPositionReceived.Timestamp=m_LastPositionReceived.Timestamp.AddMilliseconds(aTemp.TotalMilliseconds); 
                                m_LastPositionTransmitTime=aNow; 
                                SplitPositionAndTransmit(m_LastPositionReceived); 
                            } 
                        } 
                    } 
                } 
                catch 
                { 
                } 
            }); 
        } 
    } 
} 

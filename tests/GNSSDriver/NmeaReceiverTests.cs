/*
 * Drives an NMEA-configured driver through a loopback ReceiverLink: each test writes NMEA text as
 * the receiver and then polls the collected DataEvent items by decoded type until the expected one
 * appears. One test sends a full epoch and checks every decoded value and the status sequence, one
 * checks line framing and checksum rejection, and one checks reconnection to a receiver that
 * starts listening late.
 */
using System.Linq;
using System.Threading;
using Torvoza.Common.GNSS;
using Torvoza.Mobile.Library.GNSSDriver;
using Xunit;
using static GNSSDriver.Tests.ReceiverLink;

namespace GNSSDriver.Tests
{
    public class NmeaReceiverTests
    {
        [Fact]
        public void AnEpochOfNmeaReachesTheDataEventAndTheStatusFollowsTheLink()
        {
            var link = new ReceiverLink(GNSSDriverReceiverType.ceNMEA);
            // The link is disposed at the end of this block, which disconnects the driver and
            // waits for ceDriverStopped, so the status check below sees the disconnect statuses
            // too.
            using (link)
            {
                // All seven sentences go out in one write, so the driver has to split the stream
                // into lines itself.
                link.Send(Nmea("GPGGA,123519.00,4807.0380,N,01131.0000,W,4,08,0.9,545.4,M,46.9,M,,")
                        + Nmea("GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,1.3,2.1")
                        + Nmea("GPGSV,2,1,05,04,45,120,42,05,30,200,38,09,60,310,45,12,15,045,30")
                        + Nmea("GPGSV,2,2,05,24,75,090,47")
                        + Nmea("GPRMC,123519.00,A,4807.0380,N,01131.0000,W,022.4,084.4,230326,003.1,W")
                        + Nmea("GPVTG,084.4,T,081.3,M,022.4,N,041.5,K,A")
                        + Nmea("GPGST,123519.00,0.5,0.9,0.6,45.0,0.012,0.015,0.030"));

                var position = link.WaitForData<DecodedPosition>();
                // ddmm.mmmm becomes degrees: 48 + 7.038/60 = 48.1173, and 11 + 31/60 = 11.516667,
                // which is negative because the hemisphere is W.
                Assert.Equal(48.1173, position.LatitudeDegree, 4);
                Assert.Equal(-11.516667, position.LongitudeDegree, 5);
                Assert.Equal(545.4, position.MSLHeight, 3);
                // The ellipsoidal height is the MSL height plus the GGA geoid separation: 545.4 +
                // 46.9 = 592.3. GGA quality 4 gives RTK fixed.
                Assert.Equal(592.3, position.EllipsoidalHeight, 3);
                Assert.Equal(GNSSSolutionTypeEnum.ceRTKFixed, link.WaitForData<DecodedSolutionType>().SolutionType);

                var stdDev = link.WaitForData<DecodedStdDev>();
                Assert.Equal((0.012, 0.015, 0.030), (stdDev.Latitude, stdDev.Longitude, stdDev.Height));

                var dops = link.WaitForData<DecodedDOPs>();
                Assert.Equal((2.5, 1.3, 2.1), (dops.PDOP, dops.HDOP, dops.VDOP));
                // The empty GSA slots are skipped, leaving five PRNs, which are sorted so that
                // output order does not matter.
                Assert.Equal(new ushort[] { 4, 5, 9, 12, 24 }, link.WaitForData<DecodedSatellitesList>().Satellites.Select(s => s.PRN).OrderBy(p => p));

                var sky = link.WaitForData<DecodedSkyPlot>().Satellites.ToList();
                // Both GSV sentences (1 of 2 and 2 of 2) must be merged into one sky plot of the
                // five announced satellites.
                Assert.Equal(5, sky.Count);
                var prn24 = sky.Single(s => s.PRN == 24);
                Assert.Equal((75.0, 90.0, 47f), (prn24.ElevationDegree, prn24.AzimuthDegree, prn24.SNR));

                var utc = GNSSTimeConverter.GNSS2UTC(link.WaitForData<DecodedRTKTime>().Time);
                Assert.Equal(new System.DateTime(2026, 3, 23, 12, 35, 19), utc);

                var speed = link.WaitForData<DecodedSpeed>();
                Assert.Equal(84.4, speed.HorizontalDirectionDegree, 3);
                // The RMC speed is in knots: 22.4 × 1852 / 3600 ≈ 11.524 m/s.
                Assert.Equal(22.4 * 1852 / 3600, speed.HorizontalMeterPerSecond, 3);
            }
            var order = new[] { GNSSDriverStatus.ceConnecting, GNSSDriverStatus.ceConnected, GNSSDriverStatus.ceDisconnecting, GNSSDriverStatus.ceDisconnected, GNSSDriverStatus.ceDriverStopped };
            // Where and Distinct keep the first appearance of each of the five statuses, so they
            // must first occur in this order. Other statuses and repeats are ignored.
            Assert.Equal(order, link.Statuses.Where(order.Contains).Distinct());
        }

        [Fact]
        public void ABadChecksumIsDroppedAndASentenceSplitAcrossReadsIsStillDecoded()
        {
            using (var link = new ReceiverLink(GNSSDriverReceiverType.ceNMEA))
            {
                string bad = Nmea("GPGGA,000001.00,1000.0000,N,02000.0000,E,1,05,1.0,10.0,M,0.0,M,,");
                // The last two checksum digits are replaced with "00", or with "01" when they
                // already were "00", so the checksum is always wrong.
                link.Send(bad.Substring(0, bad.Length - 4) + (bad.EndsWith("00\r\n") ? "01" : "00") + "\r\n");
                string good = Nmea("GPGGA,000002.00,3000.0000,S,04000.0000,E,5,05,1.0,10.0,M,0.0,M,,");
                // The good sentence arrives in two reads 300 ms apart, so the driver must keep the
                // partial line until the rest comes.
                link.Send(good.Substring(0, 25));
                Thread.Sleep(300);
                link.Send(good.Substring(25));

                var position = link.WaitForData<DecodedPosition>();
                Assert.Equal(-30.0, position.LatitudeDegree, 6);
                Assert.Equal(GNSSSolutionTypeEnum.ceRTKFloat, link.WaitForData<DecodedSolutionType>().SolutionType);
                // A latitude of 10.0 could only come from the corrupted sentence.
                Assert.DoesNotContain(link.Data.OfType<DecodedPosition>(), p => p.LatitudeDegree == 10.0);
            }
        }

        [Fact]
        public void AReceiverSwitchedOnAfterTheDriverStartedIsReachedOnALaterTry()
        {
            // With startsLate the listener is closed while the driver's first connection tries run
            // and reopens on the same port two seconds later.
            using (var link = new ReceiverLink(GNSSDriverReceiverType.ceNMEA, startsLate: true))
            {
                link.Send(Nmea("GPGGA,000003.00,2000.0000,N,01000.0000,E,4,05,1.0,10.0,M,0.0,M,,"));
                Assert.Equal(20.0, link.WaitForData<DecodedPosition>().LatitudeDegree, 6);
            }
        }
    }
}

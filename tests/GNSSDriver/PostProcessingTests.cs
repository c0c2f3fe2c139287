using System;
using System.IO;
using System.Linq;
using System.Text;
using Torvoza.Mobile.Library.GNSSDriver;
using Xunit;

namespace GNSSDriver.Tests
{
    // One test per post-processing receiver family, through the public API over the loopback network link:
    // the driver asks the receiver for its raw logs, and a valid raw log from the receiver comes out as PostProcessingData.
    public class PostProcessingTests
    {
        const ushort Week = 2300;
        const uint TowMs = 345600500;   // 345600.5 s into the week

        [Fact]
        public void HemisphereBin95OrbitLogIsPassedOnAsPostProcessingData()
        {
            using var link = new ReceiverLink(GNSSDriverReceiverType.ceDalnofenPP);
            ReceiverLink.WaitFor(() => link.SentByDriver().Contains("\r\n$JBIN,16,1\r\n"), "$JBIN,16,1 request");

            // Bin95 (GPS ephemeris), 128 data bytes: PRN u2, spare u2, time of week u4, subframes 1-3 as 30 u4 words.
            byte[] data = Le(w => { w.Write((ushort)5); w.Write((ushort)0); w.Write(TowMs / 1000); for (uint i = 0; i < 30; i++) w.Write(0x22C00000u + i * 0x1357); });
            // $BIN, block id u2, data length u2, data, checksum u2 (sum of the data bytes), CR LF.
            byte[] log = Le(w => { w.Write(Encoding.ASCII.GetBytes("$BIN")); w.Write((ushort)95); w.Write((ushort)data.Length); w.Write(data); w.Write(Sum16(data)); w.Write(Encoding.ASCII.GetBytes("\r\n")); });
            Assert.Equal(140, log.Length);

            link.Send(log);
            Assert.Equal(log, link.WaitForData<PostProcessingData>().Data);
        }

        [Fact]
        public void UbloxRxmRawxYieldsPostProcessingDataAndTime()
        {
            Assert.Equal(new byte[] { 0xB5, 0x62, 0x06, 0x01, 0x03, 0x00, 0xF0, 0x01, 0x00, 0xFB, 0x11 }, Ubx(0x06, 0x01, 0xF0, 0x01, 0x00)); // published "GLL off" frame
            using var link = new ReceiverLink(GNSSDriverReceiverType.ceUbloxM8PP);
            // CFG-MSG (06 01) rate 1 for RXM-RAWX, NAV-POSLLH, RXM-EPH, AID-EPH; compared as ASCII text, so 0xB5 reads '?'.
            foreach (var (cls, id) in new[] { (0x02, 0x15), (0x01, 0x02), (0x02, 0x31), (0x0B, 0x31) })
            {
                string cfgMsg = Encoding.ASCII.GetString(Ubx(0x06, 0x01, (byte)cls, (byte)id, 1));
                ReceiverLink.WaitFor(() => link.SentByDriver().Contains(cfgMsg), $"CFG-MSG {cls:X2}-{id:X2}");
            }

            // RXM-RAWX: rcvTow R8, week U2, leapS I1, numMeas U1, recStat X1, version U1, reserved U1[2], then 32 bytes per measurement.
            byte[] payload = Le(w =>
            {
                w.Write(TowMs / 1000.0); w.Write(Week); w.Write((sbyte)18); w.Write((byte)1); w.Write((byte)1); w.Write((byte)1); w.Write((ushort)0);
                w.Write(21456789.123); w.Write(112758420.25); w.Write(-1234.5f);                        // prMes, cpMes, doMes
                w.Write(new byte[] { 0, 5, 0, 0 }); w.Write((ushort)2000); w.Write(new byte[] { 45, 3, 2, 4, 0x0F, 0 }); // gnss/sv/sig/freq, locktime, cno, stdevs, trkStat
            });
            Assert.Equal(48, payload.Length);
            byte[] rawx = Ubx(0x02, 0x15, payload);

            link.Send(rawx);
            Assert.Equal(rawx, link.WaitForData<PostProcessingData>().Data);
            var time = link.WaitForData<DecodedPPTime>().Time;
            Assert.Equal(((int)Week, TowMs / 1000.0), (time.Week, time.Second));
        }

        [Fact]
        public void SeptentrioMeasEpochYieldsPostProcessingDataAndTime()
        {
            Assert.Equal(0x31C3, Crc16Ccitt(Encoding.ASCII.GetBytes("123456789"), 0, 9)); // CRC-16/XMODEM check value
            using var link = new ReceiverLink(GNSSDriverReceiverType.ceSeptentrioPP);
            ReceiverLink.WaitFor(() => link.SentByDriver().Contains("\r\nsso, Stream1, IPS1,  +MeasEpoch, sec1\r\n"), "sso MeasEpoch");
            ReceiverLink.WaitFor(() => link.SentByDriver().Contains("\r\nsno, Stream1, IPS1, "), "sno");

            // MeasEpoch rev 1: header ($@, CRC u2, ID u2 = number | revision << 13, Length u2 = whole block),
            // TOW u4 ms, WNc u2, N1, SB1Length, SB2Length, CommonFlags, CumClkJumps, reserved, then one 20-byte type-1 sub-block.
            byte[] block = Le(w =>
            {
                w.Write(Encoding.ASCII.GetBytes("$@")); w.Write((ushort)0); w.Write((ushort)(4027 | 1 << 13)); w.Write((ushort)40);
                w.Write(TowMs); w.Write(Week); w.Write(new byte[] { 1, 20, 0, 0, 0, 0 });
                w.Write(new byte[] { 3, 0, 5, 0 }); w.Write(2145678u); w.Write(-12345); w.Write((ushort)100); w.Write((sbyte)2); w.Write((byte)180); w.Write((ushort)60); w.Write((byte)4); w.Write((byte)0);
            });
            Assert.Equal(40, block.Length);
            BitConverter.GetBytes(Crc16Ccitt(block, 4, block.Length - 4)).CopyTo(block, 2); // CRC over ID, Length and body

            link.Send(block);
            Assert.Equal(block, link.WaitForData<PostProcessingData>().Data);
            var time = link.WaitForData<DecodedPPTime>().Time;
            Assert.Equal(((int)Week, TowMs / 1000.0), (time.Week, time.Second));
        }

        [Fact]
        public void NovatelRangecmpbYieldsPostProcessingDataAndTime()
        {
            Assert.Equal(0xCBF43926u, ~Crc32(Encoding.ASCII.GetBytes("123456789"), 0xFFFFFFFF)); // standard CRC-32 check value
            using var link = new ReceiverLink(GNSSDriverReceiverType.ceNovatelPP);
            ReceiverLink.WaitFor(() => link.SentByDriver().Contains("LOG BLUETOOTH RANGECMPB ONTIME 1"), "LOG BLUETOOTH RANGECMPB ONTIME 1");

            // RANGECMPB body: #obs u4 then one 24-byte compressed observation.
            byte[] body = Le(w => { w.Write(1u); for (int i = 0; i < 24; i++) w.Write((byte)(0x11 * i + 7)); });
            // 28-byte header: AA 44 12, header length, message id u2, message type, port, message length u2, sequence u2,
            // idle time, time status, week u2, ms u4, receiver status u4, reserved u2, software build u2; then body and CRC-32.
            byte[] log = Le(w =>
            {
                w.Write(new byte[] { 0xAA, 0x44, 0x12, 28 }); w.Write((ushort)140); w.Write((byte)0); w.Write((byte)0x20); w.Write((ushort)body.Length);
                w.Write((ushort)0); w.Write((byte)0x90); w.Write((byte)180); w.Write(Week); w.Write(TowMs); w.Write(0u); w.Write((ushort)0); w.Write((ushort)15000);
                w.Write(body);
            });
            log = log.Concat(BitConverter.GetBytes(Crc32(log, 0))).ToArray(); // NovAtel: initial value 0, no final XOR
            Assert.Equal(60, log.Length);

            link.Send(log);
            Assert.Equal(log, link.WaitForData<PostProcessingData>().Data);
            var time = link.WaitForData<DecodedPPTime>().Time;
            Assert.Equal(((int)Week, TowMs / 1000.0), (time.Week, time.Second));
        }

        // ---- helpers ----

        // Little-endian bytes written by a BinaryWriter.
        static byte[] Le(Action<BinaryWriter> write)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) write(writer);
            return stream.ToArray();
        }

        static ushort Sum16(byte[] bytes) => (ushort)bytes.Sum(b => b);

        // UBX frame: B5 62, class, id, length u2, payload, Fletcher-8 checksum CK_A CK_B over class..payload.
        static byte[] Ubx(byte cls, byte id, params byte[] payload)
        {
            byte[] frame = Le(w => { w.Write(new byte[] { 0xB5, 0x62, cls, id }); w.Write((ushort)payload.Length); w.Write(payload); w.Write((ushort)0); });
            byte a = 0, b = 0;
            for (int i = 2; i < frame.Length - 2; i++) { a += frame[i]; b += a; }
            frame[^2] = a; frame[^1] = b;
            return frame;
        }

        // CRC-16-CCITT, polynomial 0x1021, initial value 0 (SBF).
        static ushort Crc16Ccitt(byte[] bytes, int start, int count)
        {
            ushort crc = 0;
            for (int i = start; i < start + count; i++)
            {
                crc ^= (ushort)(bytes[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        // Reflected CRC-32, polynomial 0xEDB88320, no final XOR (NovAtel uses an initial value of 0).
        static uint Crc32(byte[] bytes, uint crc)
        {
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return crc;
        }
    }
}

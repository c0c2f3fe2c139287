/*
 * Locates, validates and identifies UBX binary frames in a byte buffer, and builds the command
 * frames that switch a log's output rate. A frame is two sync bytes, a 2-byte id, a 2-byte payload
 * length, the payload and a 2-byte checksum, so its total length is 8 plus the payload. UBX ids
 * are shifted by 1000 to form driver log IDs, and only the listed known ids pass either mapping.
 */
using Torvoza.Common.GNSS;
using System;

namespace Torvoza.Mobile.Library.GNSSDriver.Ubx
{
	class UbxLogInfo
	{
		internal short Id { get; set; }
		internal int StartIndex { get; set; }
		internal int LogLength { get; set; }
	}
	class UbxLogHelper
	{
		const byte cbUbxPrefix1 = 0xB5;
		const byte cbUbxPrefix2 = 0x62;
		const int ciSyncBytes = 2;
		const int ciLogIdOffset = 2;
		const int ciLogLengthOffset = 4;
		internal const int ciHeaderLength = 6;
		const int ciFooterLength = 2;
		const int ciMinLogLength = 8;

		/// <summary>
		/// The ids are read as little-endian shorts, so the second frame byte is the high byte. For
		/// example, 0x1002 appears in the stream as 0x02 then 0x10.
		/// </summary>
		internal const short csLog_RxmRaw = 0x1002;
		internal const short csLog_RxmEph = 0x3102;
		internal const short csLog_AidEph = 0x310B;
		internal const short csLog_PosLlh = 0x0201;
		internal const short csLog_RxmRawX = 0x1502;
		internal const short csLog_NavAopStatus = 0x6001;
		internal const short csLog_NavClock = 0x2201;
		internal const short csLog_NavSvInfo = 0x3001;
		internal const short csLog_NavPvt = 0x0701;
		internal const short csLog_NavSat = 0x3501;
		internal const short csLog_NavSol = 0x0601;
		internal const short csLog_NavOrb = 0x3401;
		internal const short csLog_NavStatus = 0x0301;

		internal const short csLog_BadElfSurv = 0x7F00;

		const int ciDriverIDOffset = 1000;

		internal static UbxLogInfo FindLog(byte[] data, int useableBytes)
		{
			for (int i = 0; i < useableBytes; i++)
			{
				if (i < data.Length - 1 && IsLogPrefixStart(data[i], data[i + 1]))
				{
					// If a frame header is present but its declared length runs past the valid
					// bytes, the scan stops and the partial frame waits for more data. For
					// example, a prefix at 90 with payload 28 gives length 36, and 126 > 100
					// usable bytes, so the result is null.
					if (HasLogStart(data, i, useableBytes) && i + GetLogLength(data, i) > useableBytes)
						return null;
					if (ChecksumIsValid(data, i, useableBytes))
					{
						short logID = GetLogId(data, i, useableBytes);
						int len = GetLogLength(data, i);
						// A frame with a valid checksum but an unknown id is skipped, and the scan
						// continues at the next byte.
						if (IsKnownLog(logID))
							return new UbxLogInfo() { Id = logID, StartIndex = i, LogLength = len };
					}
				}
			}
			return null;
		}

		private static bool IsKnownLog(short Id)
		{
			switch (Id)
			{
				case csLog_RxmRaw:
				case csLog_RxmEph:
				case csLog_AidEph:
				case csLog_PosLlh:
				case csLog_RxmRawX:
				case csLog_NavAopStatus:
				case csLog_NavClock:
				case csLog_NavSvInfo:
				case csLog_NavPvt:
				case csLog_NavSat:
				case csLog_NavSol:
				case csLog_NavOrb:
				case csLog_NavStatus:
					return true;
				default:
					break;
			}

			return false;
		}

		private static bool IsLogPrefixStart(byte b1, byte b2)
		{
			return b1 == cbUbxPrefix1 && b2 == cbUbxPrefix2;
		}
		private static bool HasLogStart(byte[] data, int start, int end)
		{
			// At least 8 bytes, counted inclusively from start to end, are needed for the smallest
			// frame with an empty payload.
			if ((end-start+1) < ciMinLogLength)
				return false;
			return data[start] == cbUbxPrefix1 && data[start + 1] == cbUbxPrefix2;
		}
		private static short GetLogId(byte[] data, int start, int end)
		{
			return BitConverter.ToInt16(data, start + ciLogIdOffset);
		}
		private static ushort GetPayloadLength(byte[] data, int start)
		{
			return BitConverter.ToUInt16(data, start + ciLogLengthOffset);
		}
		private static ushort GetLogChecksum(byte[] data, int start)
		{
			int iLength = GetLogLength(data, start);
			if (iLength <= 0)
				return 0;
			int end = start + iLength;
			return BitConverter.ToUInt16(data, end - ciFooterLength);
		}
		private static int GetLogLength(byte[] data, int start)
		{
			var iPayloadLength = GetPayloadLength(data, start);
			// For example, a 3-byte payload gives an 11-byte frame.
			return ciMinLogLength + Convert.ToInt32(iPayloadLength);
		}

		public static bool ChecksumIsValid(byte[] data, int start, int end)
		{
			if (!HasLogStart(data, start, end))
				return false;

			ushort ptComputedCS = ComputeChecksum(data, start);
			ushort ptCheckSum = GetLogChecksum(data, start);
			return (ptComputedCS == ptCheckSum);			
		}
		private static ushort ComputeChecksum(byte[] data, int start)
		{
			int iPayloadLength = GetPayloadLength(data, start);
			int iChecksumOffset = start + ciLogIdOffset;
			var result = new Byte[2];
			int iEnd = start + ciHeaderLength + iPayloadLength;
			// This is a two-byte running sum modulo 256 over the id, length and payload bytes,
			// which excludes the sync bytes. The first sum becomes the low byte, so it compares
			// directly with the stored checksum read the same way.
			for (int i = iChecksumOffset; i < iEnd; i++)
			{
				result[0] += data[i];
				result[1] += result[0];
			}
			ushort ptCheckSum = BitConverter.ToUInt16(result, 0);
			return ptCheckSum;
		}

		internal static int DriverLogIDFromUbxID(short id)
		{
			if (!IsKnownLog(id))
				return 0;
			// For example, PosLlh 0x0201 (513) maps to driver ID 1513. Unknown ids map to 0.
			return ciDriverIDOffset + Convert.ToInt32(id);
		}

		internal static short UbxIdFromDriverLogID(int id)
		{
			// IDs below the offset, and offsets that are not known UBX logs, give 0. That value
			// matches none of the known id constants.
			if (id < ciDriverIDOffset)
				return 0;
			short ubxId = Convert.ToInt16(id - ciDriverIDOffset);
			if (!IsKnownLog(ubxId))
				return 0;
			return ubxId;
		}

		internal static byte[] RequestUbxCommand(short logId, byte bRate)
		{
			// This builds a 12-byte frame with a 3-byte payload of the log id's two bytes followed
			// by the rate. Indices 9 to 11 are placeholders that are overwritten below.
			byte[] cmds = new byte[] {cbUbxPrefix1, cbUbxPrefix2,
															0x06, 0x01, 0x03, 0x00,
															(byte)logId, (byte)(logId >> 8),
															bRate,
															0x00, 0x00, 
															0x00
														 };

			// The checksum is computed over indices 2 to 8, which is why it is written before
			// index 11 is set.
			var ptCheckSum = ComputeChecksum(cmds, 0);
			// Update the command with the computed checksum.
			cmds[9] = (byte)ptCheckSum;
			cmds[10] = (byte)(ptCheckSum >> 8);
			cmds[11] = 0x0D;

			return cmds;
		}
	}
}

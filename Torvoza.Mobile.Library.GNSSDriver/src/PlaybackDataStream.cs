/*
 * Replays a fixed byte array as if it were a live GNSS data stream. Each ReceiveAsync call returns
 * the next chunk, and playback starts again from the beginning once the data is used up. Sending
 * always reports an error, so any commands the drivers push to this stream are dropped.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Torvoza.Mobile.Library.GNSSDriver
{
	class PlaybackDataStream : IGNSSDataStream
	{
		private byte[] m_Data;
		private int m_iDataPointer;
		private int m_iChunkSize;

		public PlaybackDataStream(byte[] Data, int outputSize = 2048)
		{
			m_Data = Data;
			m_iChunkSize = outputSize;
		}

		private int BytesLeft
		{
			get
			{
				// The last chunk can be shorter than the chunk size. For example, 5000 bytes with
				// the default 2048 give 2048, 2048 and then 904 bytes.
				return Math.Min(m_iChunkSize, (m_Data.Length - m_iDataPointer));
			}
		}

		public bool Connected
		{
			get
			{
				return m_Data != null;
			}
		}

		public async Task<IGNSSDataReceived> ReceiveAsync()
		{
			// This rewinds to the start when the data is exhausted, so playback loops forever. An
			// empty array stays at 0 after the rewind and returns eNoData.
			if (BytesLeft == 0)
				m_iDataPointer = 0;

			int iLength = BytesLeft;
			if (iLength <= 0)
				return new GNSSDataReceived(GNSSDataStatus.eNoData, null);

			byte[] data = new byte[iLength];
			Array.Copy(m_Data, m_iDataPointer, data, 0, iLength);
			m_iDataPointer += iLength;

			return new GNSSDataReceived(GNSSDataStatus.eOK, data);

		}

		public async Task<GNSSDataStatus> SendAsync(byte[] DataToSend)
		{
			return GNSSDataStatus.eError;
		}
	}
}

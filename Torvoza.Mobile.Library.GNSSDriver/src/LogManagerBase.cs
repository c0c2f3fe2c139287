using System;
using System.Collections.Generic;

namespace Torvoza.Mobile.Library.GNSSDriver
{
	internal class LogManagerBase
	{
		/// <summary>
		/// 16384 bytes by default. Input larger than half this size is split into chunks of half
		/// this size.
		/// </summary>
		private const int ciDefaultDataBufferSize = 16384;

		private List<ILogFinder> m_Finders = new List<ILogFinder>();
		private List<ILogDecoder> m_Decoders = new List<ILogDecoder>();

		private byte[] m_DataBuffer;
		private int m_iDataInBuffer;
		private int m_iDataBufferSize;

		/// <summary>
		/// These are public delegate fields, not events, so any holder can replace or invoke them.
		/// Check them for null before invoking.
		/// </summary>
		public EventHandler<RawLogFoundEventArgs> LogFound;
		public EventHandler<DecodedLogEventArgs> LogDecoded;

		/// <summary>
		/// Default Constructor
		/// </summary>
		/// <param name="bufferSize"></param>
		public LogManagerBase(int bufferSize = ciDefaultDataBufferSize)
		{
			m_iDataBufferSize = bufferSize;
			m_DataBuffer = new byte[m_iDataBufferSize];
		}

		/// <summary>
		/// Add a finder that will find logs in the GNSS data stream
		/// </summary>
		/// <param name="finder"></param>
		public void AddFinder(ILogFinder finder)
		{
			// Interface-typed == compares references, so the same instance is added only once.
			// Distinct instances of the same finder type are still both added.
			foreach (var filter in m_Finders)
				if (finder == filter)
					return;

			m_Finders.Add(finder);
		}

		/// <summary>
		/// Add a decoder for the decoder manager to manager data.
		/// </summary>
		/// <param name="decoder"></param>
		public void AddDecoder(ILogDecoder decoder)
		{
			foreach (var dec in m_Decoders)
				if (decoder == dec)
					return;

			m_Decoders.Add(decoder);
		}

		/// <summary>
		/// Send data to the log manager to have it internally decoded.
		/// It calls the LogFound event with the found raw log information and the LogDecoded event for the logs decoded from those raw logs.
		/// </summary>
		/// <param name="dataToParse"></param>
		public void ParseStream(IGNSSDataReceived dataToParse)
		{
			if (dataToParse.Data != null)
				ParseData(dataToParse.Data);
		}

		/// <summary>
		/// Keeps a rolling buffer across calls, so a log split over two reads is found once the
		/// rest arrives.
		/// </summary>
		private void ParseData(byte[] dataToParse)
		{
			if (dataToParse == null)
				return;


			if (dataToParse.Length == 0)
				return;

			// Oversized input is split and fed back in pieces. For example, 20000 bytes with a
			// 16384 buffer gives chunks of 8192, 8192 and 3616.
			if (dataToParse.Length > m_iDataBufferSize / 2)
			{
				int iToParse = dataToParse.Length;
				int iStart = 0;

				int iDataToParse = this.m_iDataBufferSize / 2;

				while (iToParse > 0)
				{
					if (iDataToParse > iToParse)
						iDataToParse = iToParse;

					byte[] data = new byte[iDataToParse];
					Array.Copy(dataToParse, iStart, data, 0, iDataToParse);

					iStart += iDataToParse;
					iToParse -= iDataToParse;

					this.ParseData(data);

				}

				return;
			}


			// If the new data would overflow, only the newest held bytes are kept, with 64 bytes
			// of slack. For example, 12000 held plus 5000 incoming keeps the last 11320.
			if (dataToParse.Length + m_iDataInBuffer > m_DataBuffer.Length)
			{
				int iNewLength = m_iDataBufferSize - dataToParse.Length - 64;


				if (iNewLength < 0)
					iNewLength = 0;

				Array.Copy(m_DataBuffer, m_iDataInBuffer - iNewLength, m_DataBuffer, 0, iNewLength);
				m_iDataInBuffer = iNewLength;
			}

			// Once the buffer is more than a third full, only the newest quarter of the held bytes
			// is kept. For example, 6000 held keeps 1500. This leaves at most a third of the
			// buffer held, plus at most half incoming, so the append below fits.
			if (m_iDataInBuffer * 3 > m_iDataBufferSize)
			{
				int iNewLength = m_iDataInBuffer / 4;
				Array.Copy(m_DataBuffer, m_iDataInBuffer - iNewLength, m_DataBuffer, 0, iNewLength);
				m_iDataInBuffer = iNewLength;
			}

			Array.Copy(dataToParse, 0, m_DataBuffer, m_iDataInBuffer, dataToParse.Length);
			m_iDataInBuffer += dataToParse.Length;

			bool bTryToFindLogs;

			do
			{
				bTryToFindLogs = false;
				FoundLogInfo result = null;
				// Find the first log starting in the buffer
				foreach (var finder in this.m_Finders)
				{
					// Every finder is asked for a log each pass. A finder must return a non-null
					// result, because Found is read without a null check.
					FoundLogInfo currentResult = finder.FindLog(m_DataBuffer, m_iDataInBuffer);
					if (currentResult.Found)
					{
						if (result == null)
						{
							result = currentResult;
						}
						else
						{
							// Keep the log that starts first in the buffer.
							if (currentResult.Start < result.Start)
								result = currentResult;
						}
					}
				}

				// Found a first one, extract it from the buffer.
				if (result != null)
				{
					byte[] data = new byte[result.BytesInLog];
					Array.Copy(m_DataBuffer, result.Start, data, 0, result.BytesInLog);

					// Bytes before the log's start are discarded along with the log itself.
					int iStartNextCopy = result.Start + result.BytesInLog;

					Array.Copy(m_DataBuffer, iStartNextCopy, m_DataBuffer, 0, m_iDataInBuffer - iStartNextCopy);
					m_iDataInBuffer -= iStartNextCopy;

					RawLog log = new RawLog(result.ID, data);
					if (LogFound != null)
					{
						this.LogFound(this, new RawLogFoundEventArgs() { Log = log });
					}

					// Decoder order matters. Only the first decoder that returns a non-null log is
					// used for each raw log.
					foreach (ILogDecoder decoder in m_Decoders)
					{
						if (decoder.CanDecode(log))
						{
							DecodedLog decLog = decoder.Decode(log);
							if (decLog != null)
							{
								if (this.LogDecoded != null)
									this.LogDecoded(this, new DecodedLogEventArgs() { Log = decLog });
								break;
							}
						}
					}

					// Go try to find another log.
					bTryToFindLogs = true;
				}

			} while (bTryToFindLogs == true);
		}
	}
}

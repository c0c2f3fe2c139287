using System;
using System.Linq;

namespace Torvoza.Mobile.Library.GNSSDriver
{
	/// <summary>
	/// Container for dadta read from the GNSS Device using Networking.
	/// </summary>
	public class NetworkData
	{
		byte[] m_abData;

		/// <summary>
		/// Create a NetworkData container.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="iCount"></param>
		public NetworkData(byte[] data, int iCount)
		{
			// With null data or a count of zero or less, BytesReceived stays null. A count larger
			// than data.Length makes BlockCopy throw.
			if (data != null && iCount > 0)
			{
				// Copies only the first iCount bytes, so the caller's buffer can be reused after
				// construction.
				m_abData = new byte[iCount];
				Buffer.BlockCopy(data, 0, m_abData, 0, iCount);
			}
		}

		/// <summary>
		/// Bytes received from the GNSS Device.
		/// </summary>
		public byte[] BytesReceived
		{
			get
			{
				return m_abData;
			}
		}
	}
}

using Torvoza.Common.GNSS;
using Newtonsoft.Json;
using System;
using System.Xml.Serialization;

namespace Torvoza.Mobile.Library.GNSSDriver
{
	/// <summary>
	/// Event arguments that contains the GNSS driver's status when the corresponding event is fired.
	/// </summary>
	public class GNSSDriverStatusEventArgs : EventArgs
	{
		/// <summary>
		/// Internal so that only this library raises the event; subscribers can read Status but
		/// cannot change it.
		/// </summary>
		internal GNSSDriverStatusEventArgs(GNSSDriverStatus status)
		{
			this.Status = status;
		}
		/// <summary>
		/// Retrieves the GNSS Driver's status when the event is fired.
		/// </summary>
		public GNSSDriverStatus Status { get; private set; }
	}

	/// <summary>
	/// Event arguments that contains the GNSS driver's manager data from the GNSS driver.
	/// </summary>
	public class GNSSDriverDataEventArgs : EventArgs
	{
		/// <summary>
		/// Set once in the constructor and exposed read-only through Data.
		/// </summary>
		DecodedInfoFromLogAbstract m_Data;
		internal GNSSDriverDataEventArgs(DecodedInfoFromLogAbstract data)
		{
			m_Data = data;
		}

		/// <summary>
		/// Retrieves the Data sent by the GNSS driver.
		/// </summary>
		public DecodedInfoFromLogAbstract Data
		{
			get
			{
				return m_Data;
			}
		}
	}
}

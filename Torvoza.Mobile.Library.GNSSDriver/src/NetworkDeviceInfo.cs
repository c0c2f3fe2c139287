using System;
namespace Torvoza.Mobile.Library.GNSSDriver
{
	/// <summary>
	/// Container class for the information of the GNSS Device that we want to connect using a Wifi or Ethernet connection.
	/// </summary>
	public class NetworkDeviceInfo
	{
		/// <summary>
		/// GNSS Device Name
		/// </summary>
		public String Name { get; set; }
		/// <summary>
		/// IP address or Server name.
		/// </summary>
		public String ServerName { get; set; }
		/// <summary>
		/// Port number
		/// </summary>
		public int Port { get; set; }

		/// <summary>
		/// Overriden ToString() to show the GNSS Device name when it is needed in a list bind to its .ToString()
		/// </summary>
		/// <returns>The GNSS Device Name</returns>
		public override string ToString()
		{
			// May return null when Name has not been set, so a bound list would show an empty
			// entry.
			return this.Name;
		}
	}
}

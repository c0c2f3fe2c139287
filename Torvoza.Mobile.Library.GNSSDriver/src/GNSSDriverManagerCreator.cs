using System;
using System.Collections.ObjectModel;

namespace Torvoza.Mobile.Library.GNSSDriver
{
	/// <summary>
	/// Used to list all driver types available
	/// </summary>
	public class DriverType
	{
		/// <summary>
		/// Name of the Driver
		/// </summary>
		public string Name
		{
			get;
			internal set;
		}

		/// <summary>
		/// Type of the driver
		/// </summary>
		public GNSSDriverReceiverType ReceiverType
		{
			get;
			internal set;
		}

		internal DriverType(string name, GNSSDriverReceiverType rcvtype)
		{
			Name = name;
			ReceiverType = rcvtype;
		}
	}

	/// <summary>
	/// Used to create a GNSS driver manager.
	/// </summary>
	public class GNSSDriverManagerCreator
	{
		/// <summary>
		/// The order of entries here is the order in which DriverList presents the drivers.
		/// </summary>
		private Collection<DriverType> m_DriverList;

		/// <summary>
		/// Default constructor
		/// </summary>
		public GNSSDriverManagerCreator()
		{
			// Each entry pairs the name shown to the user with the receiver type that GetDriver
			// switches on.
			m_DriverList = new Collection<DriverType>();
			m_DriverList.Add(new DriverType("Internal", GNSSDriverReceiverType.ceInternalAPI));
			m_DriverList.Add(new DriverType("NMEA", GNSSDriverReceiverType.ceNMEA));
			m_DriverList.Add(new DriverType("Septentrio NMEA", GNSSDriverReceiverType.ceSeptentrioNMEA));
			m_DriverList.Add(new DriverType("Altus APS3 NMEA", GNSSDriverReceiverType.ceAltusAPS3NMEA));

			m_DriverList.Add(new DriverType("Dalnofen PP", GNSSDriverReceiverType.ceDalnofenPP));
			m_DriverList.Add(new DriverType("SubX PP", GNSSDriverReceiverType.ceSubXPP));
			m_DriverList.Add(new DriverType("Septentrio PP", GNSSDriverReceiverType.ceSeptentrioPP));
			m_DriverList.Add(new DriverType("Altus APS3 PP", GNSSDriverReceiverType.ceAltusAPS3PP));
			m_DriverList.Add(new DriverType("Bad Elf Flex", GNSSDriverReceiverType.ceBadElfFlexPP));
			m_DriverList.Add(new DriverType("Bad Elf Surveyor", GNSSDriverReceiverType.ceBadElfSurveyorPP));
			// The display name and the enum member differ here, so selection must go by
			// ReceiverType and not by Name.
			m_DriverList.Add(new DriverType("CHCNav i73", GNSSDriverReceiverType.ceNovatelPP));
			m_DriverList.Add(new DriverType("Ublox M8 PP", GNSSDriverReceiverType.ceUbloxM8PP));
		}

		/// <summary>
		/// List of driver names for the user to select from.
		/// </summary>
		public Collection<DriverType> DriverList
		{
			// This returns the live collection, so changes made by a caller affect later reads.
			get
			{
				return m_DriverList;
			}
		}

		/// <summary>
		/// Instantiate a driver manager for a given configuration.
		/// </summary>
		/// <param name="driverConfig"></param>
		/// <returns></returns>
		public IGNSSDriverManager GetDriver(IGNSSDriverConfiguration driverConfig)
		{
			// A null driverConfig throws here. Every listed type gets the same GNSSDriverManager,
			// which is built from the configuration. Any other type returns null, so callers must
			// check the result.
			switch (driverConfig.DriverType)
			{
				case GNSSDriverReceiverType.ceInternalAPI:
				case GNSSDriverReceiverType.ceNMEA:
				case GNSSDriverReceiverType.ceSeptentrioNMEA:
				case GNSSDriverReceiverType.ceAltusAPS3NMEA:
				case GNSSDriverReceiverType.ceDalnofenPP:
				case GNSSDriverReceiverType.ceSubXPP:
				case GNSSDriverReceiverType.ceSeptentrioPP:
				case GNSSDriverReceiverType.ceAltusAPS3PP:
				case GNSSDriverReceiverType.ceNovatelPP:
				case GNSSDriverReceiverType.ceUbloxM8PP:
				case GNSSDriverReceiverType.ceBadElfFlexPP:
				case GNSSDriverReceiverType.ceBadElfSurveyorPP:
					return new GNSSDriverManager(driverConfig);
				default:
					return null;
			}
		}
	}
}

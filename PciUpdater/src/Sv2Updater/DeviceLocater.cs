using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Sv2Updater
{
	/// <summary>
	/// Base functionality for locating Matrox SV2 devices
	/// </summary>
	abstract public class DeviceLocater
	{
		/// <summary>
		/// The type of device
		/// </summary>
		public enum DeviceType
		{
			/// <summary>
			/// Unknown is the first member, so a Device whose Type is never set reads as Unknown.
			/// </summary>
			Unknown,
			SV2,
			LegacyMaevex
		}

		/// <summary>
		/// The kind of location (where) the device will be found
		/// </summary>
		public enum Location
		{
			Network_IPv4,
			Network_IPv6,
			PCI_AVSL,
			PCI_UpdateClientServer
		}

		/// <summary>
		/// Common information about a device
		/// </summary>
		public class Device
		{
			public string Name { get; set; }
			public DeviceType Type { get; set; }
			public string SerialNumber { get; set; }
			public string UniqueIdentifier { get; set; }
			// For a network device "Address" will contain the IPv4 or IPv6 address of the device
			// For a PCI device the "Address" will contain an ID used internally and not displayed
			public string Address { get; set; }
			public Location Location { get; set; }
		}

		/// <summary>
		/// Delegate to be called when a new device is located
		/// </summary>
		/// <param name="device">An object containing the details of the SV2 device</param>
		public delegate void DeviceLocated(Device device);

		/// <summary>
		/// Protected to require instances of DeviceLocater to be derived from DeviceLocater
		/// </summary>
		protected DeviceLocater() { }
	}
}

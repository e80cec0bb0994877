/*
 * Wraps one device entry from devicectl's JSON device list as an IRealDevice. The constructor
 * copies every value it needs out of the JSON element, so the object is a fixed snapshot that does
 * not depend on the JSON document staying open. The chip ID, interface type and pairing state stay
 * null when the JSON lacks them or holds an unexpected value. Operations that need the AMDevice
 * API (TCP tunnels, the instruments server) throw errors instead. The watch lookup goes through
 * DeviceDiscovery's AMDevice notification search.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;

using Xamarin.Hosting.Bindings;
using Xamarin.Localization.Mlaunch;
using Xamarin.Utils;

namespace Xamarin.Hosting {
	// A device as listed by 'xcrun devicectl list devices' (one element of result.devices).
	public class DeviceCtlDevice : IRealDevice {
		/// <summary>
		/// Only GetIsUsable reads this, comparing it with "enabled".
		/// </summary>
		string developer_mode_status;

		internal DeviceCtlDevice (JsonElement device)
		{
			DeviceIdentifier = device.GetStringProperty ("identifier");
			Name = device.GetStringProperty ("deviceProperties", "name");
			ProductVersion = device.GetStringProperty ("deviceProperties", "osVersionNumber");
			BuildVersion = device.GetStringProperty ("deviceProperties", "osBuildUpdate");
			developer_mode_status = device.GetStringProperty ("deviceProperties", "developerModeStatus");
			UDID = device.GetStringProperty ("hardwareProperties", "udid");
			DeviceClass = device.GetStringProperty ("hardwareProperties", "deviceType");
			Platform = device.GetStringProperty ("hardwareProperties", "platform");
			ProductType = device.GetStringProperty ("hardwareProperties", "productType");
			SerialNumber = device.GetStringProperty ("hardwareProperties", "serialNumber");
			HardwareModel = device.GetStringProperty ("hardwareProperties", "hardwareModel");
			CPUArchitecture = device.GetStringProperty ("hardwareProperties", "cpuType", "name");
			// Read as a raw element because the ECID is numeric; a string, a missing property or
			// any other kind leaves UniqueChipID null.
			var ecid = device.FindProperty ("hardwareProperties", "ecid");
			if (ecid?.ValueKind == JsonValueKind.Number)
				UniqueChipID = ecid.Value.GetUInt64 ();
			// Only "wired" and "localNetwork" are mapped. Any other or missing transport leaves
			// InterfaceType null, so DeviceDiscovery's skipWireless filter does not exclude such a
			// device.
			switch (device.GetStringProperty ("connectionProperties", "transportType")) {
			case "wired":
				InterfaceType = Hosting.InterfaceType.Usb;
				break;
			case "localNetwork":
				InterfaceType = Hosting.InterfaceType.Wifi;
				break;
			}
			// A missing pairing state leaves IsPaired null, which GetIsUsable reports as unknown
			// rather than unpaired.
			var pairingState = device.GetStringProperty ("connectionProperties", "pairingState");
			if (pairingState is not null)
				IsPaired = pairingState == "paired";
		}

		public string Name { get; }
		public string UDID { get; }
		public string DeviceIdentifier { get; }
		public string BuildVersion { get; }
		public string ProductVersion { get; }
		public string DeviceClass { get; }
		public string HardwareModel { get; }
		public string Platform { get; }
		public string ProductType { get; }
		public string SerialNumber { get; }
		public ulong? UniqueChipID { get; }
		public string CPUArchitecture { get; }
		public InterfaceType? InterfaceType { get; }
		public bool? IsPaired { get; }

		public bool IsIOS => Platform == "iOS";

		public Version GetProductVersion ()
		{
			// Throws on a null or unparsable version string. For example, "17.2.1" gives Major 17,
			// which SupportsDeviceCtl compares against 17.
			return Version.Parse (ProductVersion);
		}

		/// <summary>
		/// Three-valued result: null when the pairing state is unknown, otherwise true only when
		/// the device is paired and developer mode is "enabled". For example, paired with
		/// "disabled" gives false.
		/// </summary>
		public bool? GetIsUsable ()
		{
			if (!IsPaired.HasValue)
				return null;
			return IsPaired.Value && developer_mode_status == "enabled";
		}

		public Task CreateTcpTunnel (LaunchConfig config)
		{
			throw ErrorHelper.CreateError (1906, MLResources.ML1906);
		}

		public string DescriptiveName => Name;

		public bool SupportsFeature (string service)
		{
			return true;
		}

		public Task<DTXConnection> GetPrimaryInstrumentsServerAsync ()
		{
			throw ErrorHelper.CreateError (7, MLResources.ML0007, Name);
		}

		// devicectl mounts the developer disk image itself when a command needs it.
		public Task MountDeveloperDiskImageAsync ()
		{
			return Task.CompletedTask;
		}

		public Task<IDevice> LookupContainerDeviceAsync ()
		{
			// A devicectl device is its own container device.
			return Task.FromResult<IDevice> (this);
		}

		public async Task<IDevice> LookupWatchDeviceAsync ()
		{
			// Finds the watch through AMDevice notifications, as the first connected device whose
			// CompanionIdentifier equals this UDID. The search waits at most DeviceDiscovery's
			// five-second find timeout and yields null when no such device shows up.
			return await DeviceDiscovery.FindDeviceAsync (v => v.CompanionIdentifier == UDID);
		}
	}
}

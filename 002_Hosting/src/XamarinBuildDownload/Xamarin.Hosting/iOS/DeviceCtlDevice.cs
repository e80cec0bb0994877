using System;
using System.Text.Json;
using System.Threading.Tasks;

using Xamarin.Hosting.Bindings;
using Xamarin.Localization.Mlaunch;

namespace Xamarin.Hosting {
	// A device as listed by 'xcrun devicectl list devices' (one element of result.devices).
	public class DeviceCtlDevice : IRealDevice {
		string developer_mode_status;

		internal DeviceCtlDevice (JsonElement device)
		{
			DeviceIdentifier = GetString (device, "identifier");
			Name = GetString (device, "deviceProperties", "name");
			ProductVersion = GetString (device, "deviceProperties", "osVersionNumber");
			BuildVersion = GetString (device, "deviceProperties", "osBuildUpdate");
			developer_mode_status = GetString (device, "deviceProperties", "developerModeStatus");
			UDID = GetString (device, "hardwareProperties", "udid");
			DeviceClass = GetString (device, "hardwareProperties", "deviceType");
			Platform = GetString (device, "hardwareProperties", "platform");
			ProductType = GetString (device, "hardwareProperties", "productType");
			SerialNumber = GetString (device, "hardwareProperties", "serialNumber");
			HardwareModel = GetString (device, "hardwareProperties", "hardwareModel");
			CPUArchitecture = GetString (device, "hardwareProperties", "cpuType", "name");
			if (Find (device, out var ecid, "hardwareProperties", "ecid") && ecid.ValueKind == JsonValueKind.Number)
				UniqueChipID = ecid.GetUInt64 ();
			switch (GetString (device, "connectionProperties", "transportType")) {
			case "wired":
				InterfaceType = Hosting.InterfaceType.Usb;
				break;
			case "localNetwork":
				InterfaceType = Hosting.InterfaceType.Wifi;
				break;
			}
			var pairingState = GetString (device, "connectionProperties", "pairingState");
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

		public bool SupportsDeviceCtl => GetProductVersion ().Major >= 17;

		public Version GetProductVersion ()
		{
			return Version.Parse (ProductVersion);
		}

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
			return Task.FromResult<IDevice> (this);
		}

		public async Task<IDevice> LookupWatchDeviceAsync ()
		{
			return await DeviceDiscovery.FindDeviceAsync (v => v.CompanionIdentifier == UDID);
		}

		static bool Find (JsonElement element, out JsonElement value, params string [] path)
		{
			value = element;
			foreach (var name in path) {
				if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty (name, out value))
					return false;
			}
			return true;
		}

		static string GetString (JsonElement element, params string [] path)
		{
			if (Find (element, out var value, path) && value.ValueKind == JsonValueKind.String)
				return value.GetString ();
			return null;
		}
	}
}

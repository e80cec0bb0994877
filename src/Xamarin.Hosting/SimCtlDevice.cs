using System;
using System.Threading.Tasks;

using Xamarin.Hosting.Bindings;
using Xamarin.Localization.Mlaunch;
using Xamarin.MacDev;

namespace Xamarin.Hosting {
	// A simulator driven through `xcrun simctl` (Xcode 15 and later).
	public class SimCtlDevice : ISimulatedDevice {
		public SimCtlDevice (string udid, string name, SimDeviceTypeInfo deviceType, string dataPath)
		{
			UDID = udid;
			Name = name;
			DeviceType = deviceType;
			DataPath = dataPath;
		}

		public string UDID { get; }
		public string Name { get; }
		public SimDeviceTypeInfo DeviceType { get; }
		public string DataPath { get; }

		public string DescriptiveName => Name;

		// Asked of simctl each time: the Simulator app and simctl boot and shut down the device behind our back.
		public string StateString => SimController.GetState (UDID);

		/// <summary>
		/// error is always zero; a failure shows only as false and is logged by SimController.
		/// </summary>
		public bool Shutdown (out IntPtr error)
		{
			error = IntPtr.Zero;
			return SimController.Shutdown (this);
		}

		public Task<SimDeviceTypeInfo> GetDeviceTypeAsync ()
		{
			return Task.FromResult (DeviceType);
		}

		// simctl offers none of the CoreSimulator services (instruments, xpc lookups).
		public bool SupportsFeature (string service)
		{
			return false;
		}

		public Task<DTXConnection> GetPrimaryInstrumentsServerAsync ()
		{
			// Since there is no instruments server, LaunchAssetsProviderAsync fails with HE0008 on
			// these devices whenever an assets path is given.
			return Task.FromException<DTXConnection> (new HostingException (8, MLResources.HE0008, Name, "com.apple.instruments.remoteserver"));
		}

		public Task MountDeveloperDiskImageAsync ()
		{
			return Task.CompletedTask;
		}

		public async Task<IDevice> LookupContainerDeviceAsync ()
		{
			// A device that is not a watch is its own container; a watch gets its paired phone, or
			// null if it has none.
			if (DeviceType.ProductFamilyId != AppleDeviceFamily.Watch)
				return this;
			return await SimController.FindPairedDeviceAsync (UDID, false);
		}

		public Task<IDevice> LookupWatchDeviceAsync ()
		{
			// Null when no watch is paired with this device.
			return SimController.FindPairedDeviceAsync (UDID, true);
		}
	}
}

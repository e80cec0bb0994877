/*
 * Abstracts a device by name and UDID, with feature checks and asynchronous operations that return
 * an instruments connection or a related container or watch device.
 */
using System.Threading.Tasks;
using Foundation;
using ObjCRuntime;

using CoreFoundation;
using Xamarin.Hosting.Bindings;

namespace Xamarin.Hosting {
	public interface IDevice
	{
		string DescriptiveName { get; }
		string Name { get; }

		bool SupportsFeature (string service);
		Task<DTXConnection> GetPrimaryInstrumentsServerAsync();
		Task MountDeveloperDiskImageAsync();
		Task<IDevice> LookupContainerDeviceAsync();
		Task<IDevice> LookupWatchDeviceAsync();

		string UDID { get; }
	}
}

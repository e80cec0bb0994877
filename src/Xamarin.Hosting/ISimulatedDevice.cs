/*
 * Common surface for simulators that adds a data location, a state string, shutdown and an
 * asynchronous device-type lookup to IDevice. SimDeviceTypeInfo is the plain settable record that
 * lookup yields.
 */
using System;
using System.Threading.Tasks;

using Xamarin.MacDev;

namespace Xamarin.Hosting {
	// A simulator, seen through CoreSimulator (Bindings.SimDevice) or through simctl (SimCtlDevice).
	public interface ISimulatedDevice : IDevice {
		string DataPath { get; }
		string StateString { get; }
		bool Shutdown (out IntPtr error);
		Task<SimDeviceTypeInfo> GetDeviceTypeAsync ();
	}

	public class SimDeviceTypeInfo {
		public string Identifier { get; set; }
		public string Name { get; set; }
		public AppleDeviceFamily ProductFamilyId { get; set; }
	}
}

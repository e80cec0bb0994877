/*
 * Opens and quits Xcode's Simulator app through the `open` and `osascript` tools via
 * SimController.RunAsync, and starts an assets provider for a device when an assets path is given.
 */
using System.IO;
using System.Threading.Tasks;

using Xamarin.Localization.Mlaunch;

namespace Xamarin.Hosting {
	// Xcode's Simulator app, which shows the simulators (and boots the one it is opened on).
	public static class SimulatorApplication {
		static string SimulatorAppPath => Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Developer", "Applications", "Simulator.app");

		public static async Task LaunchAsync (ISimulatedDevice device)
		{
			Services.Log ("Opening the Simulator on '{0}'", device.DescriptiveName);
			// `open -a <app> --args …` passes "-CurrentDeviceUDID <udid>" to the Simulator app as
			// launch arguments.
			var rv = await SimController.RunAsync ("open", new [] { "-a", SimulatorAppPath, "--args", "-CurrentDeviceUDID", device.UDID });
			if (rv.ExitCode != 0)
				throw ErrorHelper.CreateError (1008, MLResources.ML1008, rv.Message);
		}

		public static async Task LaunchAssetsProviderAsync (IDevice device, string assetsPath)
		{
			if (string.IsNullOrEmpty (assetsPath))
				return;
			// This throws for a device that cannot supply an instruments server, such as
			// SimCtlDevice.
			var instruments = await device.GetPrimaryInstrumentsServerAsync ();
			await Services.LaunchAssetsProviderAsync (() => instruments, assetsPath);
		}

		public static async Task TerminateRunningSimulatorsAsync (ISimulatedDevice device)
		{
			Services.Log ("Quitting the Simulator (it showed '{0}')", device.DescriptiveName);
			var rv = await SimController.RunAsync ("osascript", new [] { "-e", "quit app \"Simulator\"" });
			// A failed quit is only logged, never thrown.
			if (rv.ExitCode != 0)
				Services.Log ("Could not quit the Simulator: {0}", rv.Message);
		}
	}
}

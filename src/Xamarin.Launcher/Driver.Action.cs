/*
 * Names the actions a command line can request as bit flags, so a combined request is the union of
 * single bits.
 */
using System;

namespace Xamarin.Launcher {
	static partial class Driver {
		[Flags]
		internal enum Action {
			None = 0,
			Help = 1 << 0,
			Version = 1 << 1,
			ListApps = 1 << 2,
			ListSimulators = 1 << 3,
			ListDevices = 1 << 4,
			InstallDevice = 1 << 5,
			UninstallDevice = 1 << 6,
			LaunchDevice = 1 << 7,
			LaunchDeviceBundleId = 1 << 8,
			DebugDevice = 1 << 9,
			KillApp = 1 << 10,
			LogDev = 1 << 11,
			ListCrashReports = 1 << 12,
			DownloadCrashReport = 1 << 13,
			DownloadCrashReports = 1 << 14,
			IsAppInstalled = 1 << 15,
			CreateTcpTunnel = 1 << 16,
			RebootDevice = 1 << 17,
			ShutdownDevice = 1 << 18,
			LaunchSimulator = 1 << 19,
			InstallSim = 1 << 20,
			LaunchSimBundle = 1 << 21,
			LaunchSimBundleId = 1 << 22,

			/// <summary>
			/// The composites below are unions of the single actions and can be tested bit by bit.
			/// </summary>
			LaunchDeviceWithTcpTunnel = LaunchDevice | CreateTcpTunnel,
			KillAndLaunch = KillApp | LaunchDevice,
			InstallAndLaunchSimBundle = LaunchSimulator | InstallSim | LaunchSimBundle,
			InstallAndLaunchSimBundleId = LaunchSimulator | InstallSim | LaunchSimBundleId,
			LaunchSimulatorAndLaunchBundleId = LaunchSimulator | LaunchSimBundleId,
			/// <summary>
			/// Bit 23 has no name of its own; it makes DebugSim differ from
			/// InstallAndLaunchSimBundle.
			/// </summary>
			DebugSim = InstallAndLaunchSimBundle | 1 << 23,
		}
	}
}

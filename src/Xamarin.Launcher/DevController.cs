/*
 * Runs device-side operations against physical devices: installing, uninstalling, launching and
 * killing apps, listing apps and devices, fetching crash reports, rebooting, shutting down and
 * opening TCP tunnels. Most operations pick one of two back ends. One is the devicectl command
 * line, driven through DeviceCtl.RunAsync with argument lists and parsed JSON output. The other is
 * the session-based path through RealDevice, Installer and the service classes. Initialize points
 * Services at the developer directory before device work. Lower-level failures are rewrapped as
 * numbered launcher errors whose message includes the fragment from
 * FormatDeviceNameForErrorMessage. Launches that wait for exit use LineReader so that a line typed
 * on the console kills the app.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Foundation;

using ObjCRuntime;

using Xamarin.Hosting;
using Xamarin.Installation;
using Xamarin.Localization.Mlaunch;
using Xamarin.Utils;

namespace Xamarin.Launcher {
	public static class DevController {
		/// <summary>
		/// Entry points call this before device work so that Services knows the developer
		/// directory. Some call it only after the device lookup has already run.
		/// </summary>
		public static void Initialize ()
		{
			Services.SetXcodeLocation (Driver.DeveloperDirectory);
		}

		public static void ShowLog (string log)
		{
			// Initializing first means the logger runs with the same developer directory setting
			// as every device operation.
			Initialize ();
			Logger.LogToConsole (log);
		}

		/// <summary>
		/// Builds the fragment spliced into error messages, with its own leading space. For example
		/// "Dev" becomes " 'Dev'", while null or "" becomes "", so the message reads correctly
		/// whether or not a device was named.
		/// </summary>
		static string FormatDeviceNameForErrorMessage (string device_name)
		{
			if (string.IsNullOrEmpty (device_name))
				return string.Empty;
			return " '" + device_name + "'";
		}

		public static async Task UninstallApplicationAsync (string device_name, string bundle_id)
		{
			var device = await DeviceDiscovery.FindDeviceAsync (device_name);
			Initialize ();

			// devicectl is used only when it is globally enabled and the found device reports
			// support. Otherwise the session path gets the caller's original name, not
			// device.Name.
			if (Services.UseDeviceCtl && device.SupportsDeviceCtl) {
				await UninstallApplicationDeviceCtlAsync (device.Name, bundle_id);
			} else {
				await UninstallApplicationAMDeviceAsync (device_name, bundle_id);
			}
		}

		/// <summary>
		/// Builds "device uninstall app --device &lt;name&gt; &lt;bundle id&gt;". There is no
		/// try/catch here, so exceptions from the lookup or from DeviceCtl.RunAsync reach the
		/// caller as thrown, not as error 1033.
		/// </summary>
		public async static Task UninstallApplicationDeviceCtlAsync (string device_name, string bundle_id)
		{
			var device = await DeviceDiscovery.FindDeviceAsync (device_name);
			Initialize ();
			var args = new List<string> {
				"device",
				"uninstall",
				"app",
				"--device",
				device_name,
				bundle_id,
			};
			await DeviceCtl.RunAsync (args);
		}

		public async static Task UninstallApplicationAMDeviceAsync (string device_name, string bundle_id)
		{
			// The lookup sits inside the try, so a device that cannot be found is also reported as
			// error 1033 with the bundle id and device fragment.
			try {
				var device = await DeviceDiscovery.FindDeviceWithAMDeviceAsync (device_name);
				// The proxy is created and used only inside ExecuteWithSession, because the
				// uninstall request needs an open device session.
				device.ExecuteWithSession (() => {
					var proxy = new InstallationProxyService (device);
					Driver.Log ("Uninstalling application '{0}' from '{1}'", bundle_id, device.Name);
					proxy.UninstallBundleId (bundle_id, Installer.InstallProgressCallback);
					Driver.Log ("Application '{0}' uninstalled from '{1}'", bundle_id, device.Name);
				});
			} catch (Exception e) {
				throw ErrorHelper.CreateError (1033, e, MLResources.ML1033, bundle_id, FormatDeviceNameForErrorMessage (device_name), e.Message);
			}
		}

		/// <summary>
		/// Existence of the app directory is checked outside the try, so a missing bundle fails
		/// with error 1001 and is never rewrapped as 1006.
		/// </summary>
		public static async Task InstallApplicationAsync (string device_name, string device_type, string app_path)
		{
			if (!Directory.Exists (app_path))
				throw ErrorHelper.CreateError (1001, MLResources.ML1001, app_path);

			try {
				Initialize ();

				var targets = InstallTarget.None;
				// The type list is split on commas with empty entries dropped. "ios" ORs in
				// iOSDevice, "all" assigns it, and anything else throws 1028. For example
				// "ios,,all" yields iOSDevice, while "ios,tv" fails on "tv".
				if (!string.IsNullOrEmpty (device_type)) {
					var types = device_type.Split (new char [] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (var type in types) {
						switch (type) {
						case "ios":
							targets |= InstallTarget.iOSDevice;
							break;
						case "all":
							targets = InstallTarget.iOSDevice;
							break;
						default:
							throw ErrorHelper.CreateError (1028, MLResources.ML1028, type);
						}
					}
				}
				// Neither a null/empty type nor a loop that set no flag leaves targets at None;
				// both default to iOSDevice.
				if (targets == InstallTarget.None) {
					targets = InstallTarget.iOSDevice;
				}

				var device = await DeviceDiscovery.FindDeviceAsync (device_name);
				// The upload mode depends on whether the device supports devicectl. Bundle2 casts
				// to RealDevice, so a device of another type fails with InvalidCastException,
				// which the filter below wraps as 1006.
				var uploadMode = Installer.GetUploadMode (device.SupportsDeviceCtl);
				switch (uploadMode) {
				case Installer.UploadModes.Bundle2:
					await InstallApplicationBundleAsync ((RealDevice) device, app_path, targets);
					break;
				case Installer.UploadModes.DeviceCtl:
					await InstallApplicationBundleDeviceCtlAsync (device_name, app_path, targets);
					break;
				default:
					await Installer.InstallApplicationAsync (device_name, app_path);
					break;
				}
			} catch (Exception e) when (!(e is LauncherException || e is HostingException)) {
				throw ErrorHelper.CreateError (1006, e, MLResources.ML1006, app_path, FormatDeviceNameForErrorMessage (device_name), e.Message);
			}
		}

		async static Task InstallApplicationBundleDeviceCtlAsync (string device_name, string app_path, InstallTarget targets)
		{
			// devicectl needs an explicit --device value, so an empty name stops with 1044 before
			// any process is run.
			if (string.IsNullOrEmpty (device_name))
				throw ErrorHelper.CreateError (1044, MLResources.ML1044);
			var args = new string [] {
				"device",
				"install",
				"app",
				"--device",
				device_name,
				app_path,
			};
			await DeviceCtl.RunAsync (args);
		}

		static Task InstallApplicationBundleAsync (RealDevice d, string app_path, InstallTarget targets)
		{
			// This is because we are not executing in the normal Xamarin.iOS startup
			ObjCRuntime.Runtime.RegisterAssembly (typeof (NSObject).Assembly);

			// The bundle is read from its Info.plist. The shadow directory is derived from the app
			// path and handed to the installation proxy.
			var iOSBundle = new PlistBasedAppBundle (app_path);
			string shadow_directory = InstallationProxyService.GetShadowDirectory (app_path);

			// Installation happens only when the iOSDevice flag is set. The work runs
			// synchronously inside a device session, and the returned task is already completed.
			if ((targets & InstallTarget.iOSDevice) == InstallTarget.iOSDevice)
				d.ExecuteWithSession (() => InstallApplicationBundle (d, iOSBundle, shadow_directory));

			return Task.CompletedTask;
		}

		static void InstallApplicationBundle (RealDevice device, AppBundle bundle, string shadow_directory = null)
		{
			// Validation runs before the proxy is created, so any exception it throws stops the
			// install before the bundle is sent.
			device.ValidateProvisioningProfile (bundle);
			var installation_service = new InstallationProxyService (device);
			Driver.Log ("Installing application bundle '{0}' on '{1}'", bundle.InfoPList.CFBundleIdentifier, device.Name);
			// BundlePath and BundleIdentifier go to the proxy together with the shared progress
			// callback. The log lines use the plist's CFBundleIdentifier.
			installation_service.InstallApplicationBundle (bundle.BundlePath, bundle.BundleIdentifier,
				Installer.InstallProgressCallback, shadow_directory: shadow_directory);
			Driver.Log ("Application bundle '{0}' installed on '{1}'", bundle.InfoPList.CFBundleIdentifier, device.Name);
		}

		public static async Task LaunchDeviceBundleAsync (string app_path, DeviceLaunchConfig config)
		{
			// The launch has two stages. Only a HostingException from the first attempt moves to
			// the debug-server route. LauncherException is rethrown unchanged, and anything else
			// becomes error 1007.
			const int fallback_none = 0;
			const int fallback_hosting_error = 1;
			int fallback = fallback_none;
			HostingException? initial_exception = null;
			try {
				config.AppBundle = new PlistBasedAppBundle (app_path);

				// The size check reads the executable's length in bytes and warns above 512 MiB
				// (536,870,912 bytes). The warning shows whole MiB by integer division:
				// 600,000,000 bytes gives 585,937 KiB and then 572 MiB.
				var length = new FileInfo (config.AppBundle.ExecutablePath).Length;
				if (length > 512 * 1024 * 1024)
					ErrorHelper.Warning (1032, MLResources.ML1032, length / 1024 / 1024);

				await LaunchBundleOnDevice (config);
				// The early return skips the fallback switch when the first attempt succeeds.
				return;
			} catch (LauncherException) {
				throw;
			} catch (HostingException e) {
				initial_exception = e;
				fallback = fallback_hosting_error;
			} catch (Exception e) {
				throw ErrorHelper.CreateError (1007, e, MLResources.ML1007, app_path, FormatDeviceNameForErrorMessage (config.Device.Name), e.Message);
			}
			switch (fallback) {
			case fallback_hosting_error:
				// Warning 1043 carries the first exception, so the user sees why the fallback was
				// taken before the second attempt runs.
				ErrorHelper.Warning (1043, initial_exception, MLResources.ML1043);
				try {
					// The fallback reuses the bundle identifier from the AppBundle parsed above. A
					// HostingException here is rethrown as is, and other failures are again
					// wrapped as 1007.
					await LaunchDeviceUsingDebugServer (config.AppBundle.BundleIdentifier, config);
				} catch (HostingException) {
					throw;
				} catch (Exception e) {
					throw ErrorHelper.CreateError (1007, e, MLResources.ML1007, app_path, FormatDeviceNameForErrorMessage (config.Device.Name), e.Message);
				}
				break;
			}
		}

		/// <summary>
		/// Same two-stage scheme for an app already installed, identified only by bundle id. No
		/// bundle is parsed and no size check is made.
		/// </summary>
		public static async Task LaunchDeviceBundleIdAsync (string bundle_id, DeviceLaunchConfig config)
		{
			const int fallback_none = 0;
			const int fallback_hosting_error = 1;
			int fallback = fallback_none;
			HostingException? initial_exception = null;
			try {
				await LaunchBundleIdOnDevice (bundle_id, config);
				return;
			} catch (LauncherException) {
				throw;
			} catch (HostingException e) {
				initial_exception = e;
				fallback = fallback_hosting_error;
			} catch (Exception e) {
				throw ErrorHelper.CreateError (1007, e, MLResources.ML1007, bundle_id, FormatDeviceNameForErrorMessage (config.Device.Name), e.Message);
			}
			switch (fallback) {
			case fallback_hosting_error:
				ErrorHelper.Warning (1043, initial_exception, MLResources.ML1043);
				try {
					await LaunchDeviceUsingDebugServer (bundle_id, config);
				} catch (HostingException) {
					throw;
				} catch (Exception e) {
					throw ErrorHelper.CreateError (1007, e, MLResources.ML1007, bundle_id, FormatDeviceNameForErrorMessage (config.Device.Name), e.Message);
				}
				break;
			}
		}

		async static Task LaunchDeviceUsingDebugServer (string bundle_id, DeviceLaunchConfig config)
		{
			// Installer starts the app by name and bundle id. The launch is then reported with pid
			// 0.
			await Installer.LaunchApplicationAsync (config.Device.Name, bundle_id, config.Arguments);
			config.OnLaunched (bundle_id, 0);
			// On this route an exit wait is not carried out. The code warns with 1111 and reports
			// the exit immediately, so the caller does not block.
			if (config.WaitForExit) {
				ErrorHelper.Warning (1111, MLResources.ML1111);
				config.OnExited ();
			}
		}

		static async Task<bool> LaunchOnOldDeviceAsync (RealDevice device, string bundleId, List<string> arguments)
		{
			// Returning false tells the caller to continue with the normal launch. That happens
			// for non-iOS devices and for iOS 8 or later.
			if (!device.IsIOS)
				return false;
			if (device.GetProductVersion ().Major >= 8)
				return false;

			// iOS below 6 cannot be launched with Xcode 7 or later and fails with 1027. For
			// example iOS 5 with Xcode 7 errors, while iOS 7 takes the old-style route.
			if (device.GetProductVersion ().Major < 6 && Driver.XcodeVersion.Major >= 7)
				throw ErrorHelper.CreateError (1027, MLResources.ML1027, device.ProductVersion);

			Driver.Log (2, "Using old-style gdbserver to launch the application since the device '{0}' has an old iOS version ({1}).", device.Name, device.ProductVersion);
			var tcs = new TaskCompletionSource<bool> ();
			// The launch runs on the run loop and blocks there with Wait. Its outcome is
			// marshalled back through the TaskCompletionSource, so exceptions arrive as the
			// AggregateException that Wait throws.
			Driver.InvokeOnRunLoop (() => {
				try {
					Installer.LaunchApplicationAsync (device.Name, bundleId, arguments).Wait ();
					tcs.SetResult (true);
				} catch (Exception ex) {
					tcs.SetException (ex);
				}
			});
			return await tcs.Task;
		}

		/// <summary>
		/// Checks the file system on every read: true if either marker file exists in the user's
		/// home directory.
		/// </summary>
		static bool LaunchWithNativeDebugger {
			get {
				if (File.Exists (Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), ".mtouch-launch-with-fruitstrap")))
					return true;
				if (File.Exists (Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), ".mtouch-launch-with-lldb")))
					return true;
				return false;
			}
		}

		static Task LaunchBundleIdOnDevice (string bundle_id, DeviceLaunchConfig config)
		{
			// OR-ing into the config keeps the debugger wait for the rest of the launch, including
			// the config's later users.
			config.WaitForNativeDebugger |= LaunchWithNativeDebugger;

			// The whole launch sequence runs on the thread pool, and the returned task completes
			// once the Launched event has fired.
			return Task.Run (async delegate {
				// The process is watched for exit whenever the caller asked to wait or a native
				// debugger is involved. Watching means the console-kill reader and stopping it on
				// exit.
				bool wait_for_exit = config.WaitForExit || config.WaitForNativeDebugger || config.AttachNativeDebugger;
				bool wait_for_unlock = config.WaitForUnlock;
				bool wait_for_native_debugger = config.WaitForNativeDebugger;
				string provide_assets_path = config.AssetsPath;
				var arguments = config.Arguments;
				var environment = config.Environment;
				var launched = new TaskCompletionSource<bool> ();
				DeviceApplication? app = null;
				var device = (RealDevice) config.Device;

				// When the old-device route handled the launch, nothing else runs, and no events
				// are subscribed.
				if (await LaunchOnOldDeviceAsync (device, bundle_id, arguments))
					return;

				await device.MountDeveloperDiskImageAsync ();

				app = await device.FindApplicationAsync (bundle_id);

				// With WaitForUnlock the code blocks until the device unlocks. Otherwise a locked
				// device fails at once with 1031 naming the app and device.
				if (wait_for_unlock) {
					await device.WaitForUnlockedAsync ();
				} else if (!await device.IsUnlockedAsync ()) {
					throw ErrorHelper.CreateError (1031, MLResources.ML1031_A, app.BundleIdentifier, device.Name);
				}

				// Handlers are attached before Launch is called so that a quick Launched or Exited
				// event is not missed.
				app.Launched += (object? sender, ApplicationLaunchedEventArgs ea) => {
					Driver.Log ("Launched application '{0}' on '{1}' with pid {2}", bundle_id, device.Name, ea.Pid);
					if (wait_for_exit) {
						// Any line read from the console kills the app, if one was found, and
						// reports the exit to the config.
						LineReader.Start ((v) => {
							if (app is not null)
								app.Kill ();
							config.OnExited ();
							return false;
						});
					}
					launched.SetResult (true);
				};
				// Exited stops the reader only when it was started under the same wait_for_exit
				// condition, then reports the exit.
				app.Exited += (object? sender, ProcessExitedEventArgs ea) => {
					Driver.Log ("Application '{0}' terminated (with exit code '{1}' and/or crashing signal '{2}).", bundle_id, ea.ExitCode, ea.CrashingSignal);
					if (wait_for_exit)
						LineReader.Stop ();
					config.OnExited ();
				};
				// The assets provider, when a path was given, is started and awaited before the
				// app is launched.
				if (!string.IsNullOrEmpty (provide_assets_path)) {
					await app.LaunchAssetsProviderAsync (provide_assets_path);
				}
				// arguments may be null, and ?. then passes null. In this variant no bundle is
				// passed, unlike the bundle-path launch.
				app.Launch (arguments?.ToArray (), environment, true, wait_for_native_debugger, null, config.StdoutPath);
				await launched.Task;
			});
		}

		/// <summary>
		/// Mirrors LaunchBundleIdOnDevice, except that it checks the unlock state before looking up
		/// the app and passes the parsed bundle to Launch.
		/// </summary>
		static Task LaunchBundleOnDevice (DeviceLaunchConfig config)
		{
			config.WaitForNativeDebugger |= LaunchWithNativeDebugger;

			return Task.Run (async delegate {
				bool wait_for_exit = config.WaitForExit || config.WaitForNativeDebugger || config.AttachNativeDebugger;
				bool wait_for_unlock = config.WaitForUnlock;
				bool wait_for_native_debugger = config.WaitForNativeDebugger;
				var arguments = config.Arguments;
				var environment = config.Environment;
				string? provide_assets_path = config.AssetsPath;
				var launched = new TaskCompletionSource<bool> ();
				var bundle = config.AppBundle;
				var device = (RealDevice) config.Device;

				if (await LaunchOnOldDeviceAsync (device, bundle.BundleIdentifier, arguments))
					return;

				await device.MountDeveloperDiskImageAsync ();

				if (wait_for_unlock) {
					await device.WaitForUnlockedAsync ();
				} else if (!await device.IsUnlockedAsync ()) {
					throw ErrorHelper.CreateError (1031, MLResources.ML1031_A, bundle.BundleIdentifier, device.Name);
				}

				var app = await device.FindApplicationAsync (bundle.BundleIdentifier);

				app.Launched += (object? sender, ApplicationLaunchedEventArgs ea) => {
					Driver.Log ("Launched application '{0}' on '{1}' with pid {2}", bundle.BundleIdentifier, device.Name, ea.Pid);
					if (wait_for_exit) {
						LineReader.Start ((v) => {
							if (app is not null)
								app.Kill ();
							config.OnExited ();
							return false;
						});
					}
					// TrySetResult tolerates a repeated Launched event without throwing.
					launched.TrySetResult (true);
				};
				app.Exited += (object? sender, ProcessExitedEventArgs ea) => {
					Driver.Log ("Application '{0}' terminated (with exit code '{1}' and/or crashing signal '{2}).", bundle.BundleIdentifier, ea.ExitCode, ea.CrashingSignal);
					if (wait_for_exit)
						LineReader.Stop ();
					config.OnExited ();
				};
				if (!string.IsNullOrEmpty (provide_assets_path)) {
					await app.LaunchAssetsProviderAsync (provide_assets_path);
				}

				app.Launch (arguments?.ToArray (), environment, true, wait_for_native_debugger, bundle, config.StdoutPath);
				await launched.Task;
			});
		}

		public static async Task CreateTcpTunnel (string device_name, LaunchConfig config)
		{
			// Finds the device with three boolean options before opening the tunnels.
			var device = await DeviceDiscovery.FindDeviceAsync (device_name, false, false, true);
			await CreateTcpTunnel (device_name, config, device);
		}


		public static async Task CreateTcpTunnel (string device_name, LaunchConfig config, IRealDevice device)
		{
			// Tunnels are supported only on RealDevice. Any other IRealDevice is rejected with
			// 1906 before anything is opened.
			if (device is not RealDevice)
				throw ErrorHelper.CreateError (1906, MLResources.ML1906);
			// The tunnel task is started first and awaited only after each configured port mapping
			// has been logged.
			var deviceHandle = device.CreateTcpTunnel (config);
			foreach (var spec in config.TcpTunnels) {
				Driver.Log ($"TCP tunnel started on device port {spec.DevicePort} to host {spec.TunnelHost} in port {spec.MacPort} for device {device_name}");
			}
			await deviceHandle;
		}

		public static async Task KillApplicationAsync (string device_name, string bundle_id)
		{
			// Kill by bundle id always goes through Installer, whichever back end is enabled.
			// Failures become 1005 carrying the bundle id.
			Initialize ();

			try {
				await Installer.KillApplicationAsync (device_name, bundle_id);
			} catch (Exception e) {
				throw ErrorHelper.CreateError (1005, e, MLResources.ML1005, bundle_id, FormatDeviceNameForErrorMessage (device_name), e.Message);
			}
		}

		public static async Task KillApplicationAsync (string device_name, int app_pid)
		{
			try {
				// The lookup is inside the try, so a missing device also becomes 1005, here
				// carrying the pid instead of a bundle id.
				var device = await DeviceDiscovery.FindDeviceAsync (device_name);
				Initialize ();
				if (Services.UseDeviceCtl && device.SupportsDeviceCtl) {
					await KillProcessUsingDeviceCtlAsync (device_name, app_pid);
				} else {
					await Installer.KillApplicationAsync (device_name, app_pid);
				}
			} catch (Exception e) {
				throw ErrorHelper.CreateError (1005, e, MLResources.ML1005, app_pid, FormatDeviceNameForErrorMessage (device_name), e.Message);
			}
		}

		public static async Task ListApplicationsAsync (string device_name)
		{
			try {
				// Listing always goes through Installer, and any failure is wrapped as 1012 with
				// the device fragment.
				await Installer.ListApplicationsAsync (device_name);
			} catch (Exception e) {
				throw ErrorHelper.CreateError (1012, e, MLResources.ML1012, FormatDeviceNameForErrorMessage (device_name), e.Message);
			}
		}

		/// <summary>
		/// Holds the fields that either back end can report for a device. Fields that were not
		/// gathered stay null, and the console printer skips null values.
		/// </summary>
		class DeviceInfo {
			public string ActivationState;
			public ulong? AmountDataAvailable;
			public int? BatteryCurrentCapacity;
			public string BluetoothAddress;
			public string BuildVersion;
			public long? ChipID;
			public string CPUArchitecture;
			public string CompanionIdentifier;
			public string DeveloperStatus;
			public string DeviceClass;
			public string DeviceColor;
			public string DeviceEnclosureColor;
			public string DeviceIdentifier;
			public string DevToolsAvailable;
			public bool? EnableWifiDebugging;
			public string HardwareModel;
			public InterfaceType? InterfaceType;
			public string InternationalMobileEquipmentIdentity;

			public string ModelNumber;
			public string Name;
			public bool? PasswordProtected;
			public long? ProductionSOC;
			public string ProductType;
			public string ProductVersion;
			public string SerialNumber;
			public ulong? TotalDataCapacity;

			public string UDID;
			public ulong? UniqueChipID;
			public string WiFiAddress;
			public string [] WirelessHosts;
			public bool? IsPaired;
			public bool? IsValid;
			public bool? IsUsableForDebugging;
			public bool? IsLocked;
			public string Platform;
		}

		public static async Task ListDevicesAsync (OutputFormat format, string? output_file, bool? list_extra_data)
		{
			Initialize ();

			// When the caller gave no preference, extra data is collected in verbose mode or for
			// XML output. For example null with XML becomes true.
			if (list_extra_data is null)
				list_extra_data = Services.Verbose || format == OutputFormat.Xml;

			// The devicectl list is queued before the session-based one. Because
			// PrintDeviceInfoAsync deduplicates by UDID, a device seen by both back ends is
			// printed from its devicectl entry.
			var deviceLists = new List<IAsyncEnumerable<DeviceInfo>> ();
			if (Services.UseDeviceCtl)
				deviceLists.Add (GetDevicesAsyncUsingDeviceCtl (list_extra_data.Value));
			if (Services.UseAMDevice)
				deviceLists.Add (GetDevicesAsyncUsingAMDevice (list_extra_data.Value));
			await PrintDeviceInfoAsync (format, output_file, deviceLists.ToArray ());
		}

		static async IAsyncEnumerable<DeviceInfo> GetDevicesAsyncUsingAMDevice (bool list_extra_data)
		{
			// Producer and consumer share this collection. Discovery adds one task per device, and
			// the loop below takes them in discovery order.
			var tasks = new BlockingCollection<Task<DeviceInfo>> ();

			DeviceDiscovery.IncludeWirelessDevices = !Driver.ExcludeWirelessDevices;
			// The enumeration timeout is Driver.Timeout when set. Otherwise it is 2 seconds with
			// wireless devices excluded and 20 seconds when they are included.
			var t = DeviceDiscovery.EnumerateDevicesAsync (Driver.Timeout ?? (Driver.ExcludeWirelessDevices ? TimeSpan.FromSeconds (2) : TimeSpan.FromSeconds (20)), (RealDevice dev) => {
				// Each device's info is gathered on its own long-running task that blocks on
				// .Result. A slow device therefore holds a dedicated thread rather than a pool
				// thread.
				var task = Task.Factory.StartNew (delegate {
					return GetDeviceInfoAsync (dev, list_extra_data).Result;
				}, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
				tasks.Add (task);
				return Task.CompletedTask;
			}).ContinueWith (delegate {
				tasks.CompleteAdding ();
			});
			// While discovery is still running, an empty collection is polled every 10 ms. Each
			// taken task is awaited in turn, so results come out in discovery order.
			while (!tasks.IsAddingCompleted) {
				if (tasks.TryTake (out var task)) {
					yield return await task;
				} else {
					await Task.Delay (TimeSpan.FromMilliseconds (10));
				}
			}
			// Drains tasks added between the last take and CompleteAdding, which the first loop
			// can exit before reading.
			while (tasks.TryTake (out var task))
				yield return await task;
		}

		static async IAsyncEnumerable<DeviceInfo> GetDevicesAsyncUsingDeviceCtl (bool list_extra_data)
		{
			var devices = new List<DeviceInfo> ();
			// The callback builds each entry and adds it under a lock so that concurrent callbacks
			// cannot corrupt the list.
			await DeviceDiscovery.FindDeviceWithDeviceCtlAsync ((IRealDevice dev) => {
				var device = (DeviceCtlDevice) dev;
				var info = new DeviceInfo {
					Name = device.Name,
					UDID = device.UDID,
				};
				// Without list_extra_data only Name and UDID are filled. The rest is copied from
				// the devicectl device only on request.
				if (list_extra_data) {
					info.BuildVersion = device.BuildVersion;
					info.ProductVersion = device.ProductVersion;
					info.DeviceClass = device.DeviceClass;
					info.DeviceIdentifier = device.DeviceIdentifier;
					info.HardwareModel = device.HardwareModel;
					info.Platform = device.Platform;
					info.ProductType = device.ProductType;
					info.SerialNumber = device.SerialNumber;
					info.UniqueChipID = device.UniqueChipID;
					info.CPUArchitecture = device.CPUArchitecture;
					info.InterfaceType = device.InterfaceType;
					info.IsPaired = device.IsPaired;
					info.IsUsableForDebugging = device.GetIsUsable ();
				}
				lock (devices) {
					devices.Add (info);
				}
				return false;
			});
			// Entries are yielded only after discovery has completed, unlike the session path,
			// which yields as devices arrive.
			foreach (var device in devices) {
				yield return device;
			}
		}

		async static Task<DeviceInfo> GetDeviceInfoAsync (RealDevice device, bool list_extra_data)
		{
			bool didStart = false;

			// A failed session start is tolerated and only logged. The identity fields below are
			// still filled, but the session-only fields are skipped.
			try {
				device.StartSession ();
				didStart = true;
			} catch (MobileDeviceException e) {
				Driver.Log (1, "Failed to start session on " + device.Name + ": " + e.Message);
			}

			var d = new DeviceInfo ();
			d.CompanionIdentifier = device.CompanionIdentifier;
			d.DeviceClass = device.DeviceClass;
			d.DeviceIdentifier = device.DeviceIdentifier;
			d.InterfaceType = device.InterfaceType;
			d.Name = device.Name;
			d.UDID = device.UUID;
			d.IsPaired = device.IsPaired;
			d.IsValid = device.IsValid;

			// Lock state is queried without needing the session, and never for devices of class
			// "Watch". So IsLocked stays null for watches and when extra data is off.
			if (list_extra_data && d.DeviceClass != "Watch") {
				var isUnlocked = await device.IsUnlockedAsync ();
				d.IsLocked = !isUnlocked;
			}

			// Each field in this block is read only with an open session and only on request.
			if (list_extra_data && didStart) {
				d.ActivationState = device.ActivationState;
				d.AmountDataAvailable = device.AmountDataAvailable;
				d.BatteryCurrentCapacity = device.BatteryCurrentCapacity;
				d.BluetoothAddress = device.BluetoothAddress;
				d.BuildVersion = device.BuildVersion;
				d.ChipID = device.ChipID;
				d.CPUArchitecture = device.CPUArchitecture;
				d.DeveloperStatus = device.DeveloperStatus;
				d.DeviceClass = device.DeviceClass;
				d.DeviceColor = device.DeviceColor;
				d.DeviceEnclosureColor = device.DeviceEnclosureColor;
				d.DevToolsAvailable = device.DevToolsAvailable;
				d.EnableWifiDebugging = device.EnableWifiDebugging;
				d.HardwareModel = device.HardwareModel;
				d.InternationalMobileEquipmentIdentity = device.InternationalMobileEquipmentIdentity;
				d.ModelNumber = device.ModelNumber;
				d.PasswordProtected = device.PasswordProtected;
				d.ProductionSOC = device.ProductionSOC;
				d.ProductType = device.ProductType;
				d.ProductVersion = device.ProductVersionAsString;
				d.SerialNumber = device.SerialNumber;
				d.TotalDataCapacity = device.TotalDataCapacity;
				d.UniqueChipID = (ulong?) device.UniqueChipID;
				d.WiFiAddress = device.WiFiAddress;
				d.WirelessHosts = device.WirelessHosts;
				d.IsUsableForDebugging = device.IsUsable;
			}

			// The session is stopped only if this method started it.
			if (didStart)
				device.StopSession ();

			return d;
		}

		static async Task PrintDeviceInfoAsync (OutputFormat format, string? output_file, params IAsyncEnumerable<DeviceInfo> [] deviceLists)
		{
			XmlWriter? writer = null;
			Stream? stream = null;

			// XML output goes to the named file, created or overwritten, or to standard output. It
			// opens an MTouch root with Version and Revision "0" plus the SdkRoot element.
			if (format == OutputFormat.Xml) {
				var settings = new XmlWriterSettings () {
					Indent = true,
					Encoding = Encoding.UTF8,
				};

				if (!string.IsNullOrEmpty (output_file)) {
					stream = File.Create (output_file);
				} else {
					stream = Console.OpenStandardOutput ();
				}
				writer = XmlWriter.Create (stream, settings);

				writer.WriteStartDocument ();
				writer.WriteStartElement ("MTouch");
				writer.WriteAttributeString ("Version", "0");
				writer.WriteAttributeString ("Revision", "0");
				writer.WriteElementString ("SdkRoot", Driver.DeveloperDirectory);
			}

			// Deduplicates by UDID across all lists, so the first list to report a device wins. A
			// HashSet accepts one null, so after the first device with a null UDID any later one
			// is dropped.
			var printedDevices = new HashSet<string> ();
			try {
				foreach (var deviceList in deviceLists) {
					await foreach (var device in deviceList) {
						if (printedDevices.Add (device.UDID))
							PrintDeviceInfo (format, writer, device);
					}
				}

				// The root element and document are closed only after every list has been read,
				// then flushed before the stream is disposed in finally.
				if (format == OutputFormat.Xml) {
					writer!.WriteEndElement ();
					writer.WriteEndDocument ();
					writer.Flush ();
				}
			} finally {
				// the stream alone: disposing the writer would also close the open elements after an error
				stream?.Dispose ();
			}
		}

		static void PrintDeviceInfo (OutputFormat format, XmlWriter writer, DeviceInfo device)
		{
			// The writer is used only in the XML case and may be null for the other formats.
			switch (format) {
			case OutputFormat.Xml:
				writer.WriteStartElement ("Device");
				writer.WriteNonNullElementString ("ActivationState", device.ActivationState);
				writer.WriteNonNullElementString ("AmountDataAvailable", device.AmountDataAvailable);
				writer.WriteNonNullElementString ("BatteryCurrentCapacity", device.BatteryCurrentCapacity);
				writer.WriteNonNullElementString ("BluetoothAddress", device.BluetoothAddress);
				writer.WriteNonNullElementString ("BuildVersion", device.BuildVersion);
				writer.WriteNonNullElementString ("ChipID", device.ChipID);
				writer.WriteNonNullElementString ("CPUArchitecture", device.CPUArchitecture);
				writer.WriteNonNullElementString ("DeveloperStatus", device.DeveloperStatus);
				writer.WriteNonNullElementString ("DeviceClass", device.DeviceClass);
				writer.WriteNonNullElementString ("DeviceColor", device.DeviceColor);
				writer.WriteNonNullElementString ("DeviceEnclosureColor", device.DeviceEnclosureColor);
				writer.WriteNonNullElementString ("DeviceIdentifier", device.DeviceIdentifier);
				writer.WriteNonNullElementString ("DevToolsAvailable", device.DevToolsAvailable);
				writer.WriteNonNullElementString ("EnableWifiDebugging", device.EnableWifiDebugging);
				writer.WriteNonNullElementString ("HardwareModel", device.HardwareModel);
				writer.WriteNonNullElementString ("InterfaceType", device.InterfaceType);
				writer.WriteNonNullElementString ("InternationalMobileEquipmentIdentity", device.InternationalMobileEquipmentIdentity);
				writer.WriteNonNullElementString ("IsPaired", device.IsPaired);
				writer.WriteNonNullElementString ("IsUsableForDebugging", device.IsUsableForDebugging);
				writer.WriteNonNullElementString ("IsValid", device.IsValid);
				writer.WriteNonNullElementString ("ModelNumber", device.ModelNumber);
				writer.WriteNonNullElementString ("Name", device.Name);
				writer.WriteNonNullElementString ("PasswordProtected", device.PasswordProtected);
				writer.WriteNonNullElementString ("Platform", device.Platform);
				writer.WriteNonNullElementString ("ProductionSOC", device.ProductionSOC);
				writer.WriteNonNullElementString ("ProductType", device.ProductType);
				writer.WriteNonNullElementString ("ProductVersion", device.ProductVersion);
				writer.WriteNonNullElementString ("SerialNumber", device.SerialNumber);
				writer.WriteNonNullElementString ("TotalDataCapacity", device.TotalDataCapacity);
				writer.WriteNonNullElementString ("UDID", device.UDID);
				writer.WriteNonNullElementString ("UniqueChipID", device.UniqueChipID);
				writer.WriteNonNullElementString ("WiFiAddress", device.WiFiAddress);
				// The WirelessHosts element is written only for a non-empty array, with one child
				// element per host.
				if (device.WirelessHosts is not null && device.WirelessHosts.Length > 0) {
					writer.WriteStartElement ("WirelessHosts");
					foreach (var host in device.WirelessHosts)
						writer.WriteNonNullElementString ("WirelessHost", host);
					writer.WriteEndElement ();
				}
				writer.WriteNonNullElementString ("CompanionIdentifier", device.CompanionIdentifier);
				writer.WriteNonNullElementString ("IsLocked", device.IsLocked);
				writer.WriteEndElement ();
				break;
			default:
				// The console line is "name: id". The id falls back from UDID to DeviceIdentifier
				// and then to "-", and the companion identifier is appended when present.
				if (string.IsNullOrEmpty (device.CompanionIdentifier)) {
					Console.WriteLine ("{0}: {1}", device.Name, device.UDID ?? device.DeviceIdentifier ?? "-");
				} else {
					Console.WriteLine ("{0}: {1} (companion: {2})", device.Name, device.UDID ?? device.DeviceIdentifier ?? "-", device.CompanionIdentifier);
				}
				// At verbosity above 0 every non-null field follows on its own tab-indented line.
				// WirelessHosts is joined with ", ", so ["a","b"] prints "a, b".
				if (Driver.Verbosity > 0) {
					var action = new Action<string, object?> (
						delegate (string name, object? value) {
							if (value is null)
								return;
							Console.WriteLine ($"\t{name}: {value}");
						});
					action ("ActivationState", device.ActivationState);
					action ("AmountDataAvailable", device.AmountDataAvailable);
					action ("BatteryCurrentCapacity", device.BatteryCurrentCapacity);
					action ("BluetoothAddress", device.BluetoothAddress);
					action ("BuildVersion", device.BuildVersion);
					action ("ChipID", device.ChipID);
					action ("CompanionIdentifier", device.CompanionIdentifier);
					action ("CPUArchitecture", device.CPUArchitecture);
					action ("DeveloperStatus", device.DeveloperStatus);
					action ("DeviceClass", device.DeviceClass);
					action ("DeviceColor", device.DeviceColor);
					action ("DeviceEnclosureColor", device.DeviceEnclosureColor);
					action ("DeviceIdentifier", device.DeviceIdentifier);
					action ("DevToolsAvailable", device.DevToolsAvailable);
					action ("EnableWifiDebugging", device.EnableWifiDebugging);
					action ("HardwareModel", device.HardwareModel);
					action ("InterfaceType", device.InterfaceType);
					action ("InternationalMobileEquipmentIdentity", device.InternationalMobileEquipmentIdentity);
					action ("IsLocked", device.IsLocked);
					action ("IsPaired", device.IsPaired);
					action ("IsUsableForDebugging", device.IsUsableForDebugging);
					action ("IsValid", device.IsValid);
					action ("ModelNumber", device.ModelNumber);
					action ("Name", device.Name);
					action ("PasswordProtected", device.PasswordProtected);
					action ("Platform", device.Platform);
					action ("ProductionSOC", device.ProductionSOC);
					action ("ProductType", device.ProductType);
					action ("ProductVersion", device.ProductVersion);
					action ("SerialNumber", device.SerialNumber);
					action ("TotalDataCapacity", device.TotalDataCapacity);
					action ("UDID", device.UDID);
					action ("UniqueChipID", device.UniqueChipID);
					action ("WiFiAddress", device.WiFiAddress);
					action ("WirelessHosts", device.WirelessHosts is null ? null : string.Join (", ", device.WirelessHosts));
				}
				break;
			}
		}

		public static async Task<bool> IsApplicationInstalled (string deviceName, string bundleIdentifier)
		{
			// The lookup is outside the try, so a device that cannot be found propagates to the
			// caller instead of being reported below.
			var device = await DeviceDiscovery.FindDeviceAsync (deviceName);
			Initialize ();

			var result = false;
			try {
				if (Services.UseDeviceCtl && device.SupportsDeviceCtl) {
					result = await IsApplicationInstalledUsingDeviceCtlAsync (deviceName, bundleIdentifier);
				} else {
					result = await Installer.IsApplicationInstalled (deviceName, bundleIdentifier);
				}
				Console.WriteLine ("The application '{0}' is {1}installed", bundleIdentifier, result ? "" : "not ");
			} catch (Exception e) {
				Console.WriteLine ("The application '{0}' is {1}installed", bundleIdentifier, result ? "" : "not ");
				ErrorHelper.Show (e);
			}
			return result;
		}

		public static async Task ListCrashReports (string device_name, string filename)
		{
			// Services decides per device whether devicectl is used. Otherwise Installer handles
			// the listing.
			if (await Services.UseDeviceCtlForDevice (device_name)) {
				await ListCrashReportsDeviceCtlAsync (device_name, filename);
			} else {
				await Installer.ListCrashReportsAsync (device_name, filename, false);
			}
		}

		async static Task ListCrashReportsDeviceCtlAsync (string deviceName, string filename)
		{
			var arguments = new List<string> {
				"device",
				"info",
				"files",
				"--device",
				deviceName,
				"--domain-type",
				"systemCrashLogs",
			};
			var result = await DeviceCtl.RunAsync (arguments);
			using var jsonDocument = result.CreateJsonDocument ();
			var paths = new List<string> ();
			// Reads result.files and skips entries whose resources.isDirectory is true. An entry
			// without that flag counts as a file. A missing files array yields no paths.
			var files = jsonDocument.RootElement.FindProperty ("result", "files");
			if (files.HasValue) {
				foreach (var file in files.Value.EnumerateArray ()) {
					var path = file.GetStringProperty ("name")!;
					var isDirectory = file.GetBooleanProperty ("resources", "isDirectory") ?? false;
					if (isDirectory)
						continue; // skip directories
					paths.Add (path);
				}
			}
			// With no filename the paths go to the console. Otherwise they are written one per
			// line, and an empty list still creates an empty file.
			if (string.IsNullOrEmpty (filename)) {
				foreach (var path in paths)
					Console.WriteLine (path);
			} else {
				File.WriteAllLines (filename, paths);
			}
		}

		public static async Task DownloadCrashReportAsync (string device_name, string file_to_download, string target_filepath, bool delete = false)
		{
			// Back-end choice as for listing. The Installer path receives the delete flag
			// directly.
			if (await Services.UseDeviceCtlForDevice (device_name)) {
				await DownloadCrashReportDeviceCtlAsync (device_name, file_to_download, target_filepath, delete);
			} else {
				await Installer.DownloadCrashReportAsync (device_name, file_to_download, target_filepath, delete);
			}
		}

		async static Task DownloadCrashReportDeviceCtlAsync (string deviceName, string file_to_download, string target_filepath, bool delete)
		{
			var arguments = new List<string> {
				"device",
				"copy",
				"from",
				"--device",
				deviceName,
				"--domain-type",
				"systemCrashLogs",
				"--source",
				file_to_download,
				"--destination",
				target_filepath
			};
			// With devicectl the delete request is only logged, and the copied file stays on the
			// device.
			if (delete)
				Driver.Log ("Deletion of downloaded crash reports from the device was requested, but this is not supported with devicectl, so any files copied will remain on the device.");
			await DeviceCtl.RunAsync (arguments);
		}

		public static async Task DownloadCrashReportsAsync (string device_name, string target_directory, bool delete = false)
		{
			if (await Services.UseDeviceCtlForDevice (device_name)) {
				await DownloadCrashReportsDeviceCtlAsync (device_name, target_directory, delete);
			} else {
				await Installer.DownloadCrashReportsAsync (device_name, target_directory, delete);
			}
		}

		/// <summary>
		/// Same copy command as the single-file download, but with "." as the source rather than a
		/// named file, and the target is a directory.
		/// </summary>
		async static Task DownloadCrashReportsDeviceCtlAsync (string deviceName, string target_directory, bool delete)
		{
			var arguments = new List<string> {
				"device",
				"copy",
				"from",
				"--device",
				deviceName,
				"--domain-type",
				"systemCrashLogs",
				"--source",
				".",
				"--destination",
				target_directory
			};
			if (delete)
				Driver.Log ("Deletion of downloaded crash reports from the device was requested, but this is not supported with devicectl, so any files copied will remain on the device.");
			await DeviceCtl.RunAsync (arguments);
		}

		public static async Task RebootDeviceAsync (string device_name)
		{
			// Lookup and session work are both inside the try, so any failure, including a missing
			// device, becomes 1035.
			RealDevice? device = null;
			try {
				device = await DeviceDiscovery.FindDeviceWithAMDeviceAsync (device_name);
				// The reboot request is sent through DiagnosticsRelayService inside an open device
				// session.
				device.ExecuteWithSession (() => {
					var diagnostics = new DiagnosticsRelayService (device);
					Driver.Log ("Rebooting '{0}'", device.Name);
					diagnostics.RebootDevice ();
					Driver.Log ("Rebooted '{0}'", device.Name);
				});
			} catch (Exception e) {
				throw ErrorHelper.CreateError (1035, e, MLResources.ML1035, FormatDeviceNameForErrorMessage (device_name), e.Message);
			}
		}

		public static async Task ShutdownDeviceAsync (string device_name)
		{
			RealDevice? device = null;
			// Same pattern as the reboot, with failures wrapped as 1036.
			try {
				device = await DeviceDiscovery.FindDeviceWithAMDeviceAsync (device_name);
				device.ExecuteWithSession (() => {
					var diagnostics = new DiagnosticsRelayService (device!);
					Driver.Log ("Shutting down '{0}'", device!.Name);
					diagnostics.ShutdownDevice ();
					Driver.Log ("Shut down '{0}'", device!.Name);
				});
			} catch (Exception e) {
				throw ErrorHelper.CreateError (1036, e, MLResources.ML1036, FormatDeviceNameForErrorMessage (device_name), e.Message);
			}
		}

		public static async Task<int> LaunchDeviceUsingDeviceCtl (DeviceLaunchConfig config, string deviceName)
		{
			// devicectl needs an explicit device, so an empty name fails with 1044 before the
			// unlock wait or launch.
			if (string.IsNullOrEmpty (deviceName))
				throw ErrorHelper.CreateError (1044, MLResources.ML1044);
			if (config.WaitForUnlock)
				await WaitForUnlockedUsingDeviceCtlAsync (deviceName);
			var bundleIdentifier = config.AppBundle.BundleIdentifier;
			var args = new List<string> {
				"device",
				"process",
				"launch",
				"--terminate-existing",
				"--device",
				deviceName,
			};
			var requestedConsole = false;
			bool? suspended = null;
			// With WaitForExit on Xcode 16 or later, devicectl streams the console and the app is
			// started suspended. A console line then kills the app by bundle id.
			if (config.WaitForExit && Driver.XcodeVersion.Major >= 16) {
				requestedConsole = true;
				suspended = true; // we need to resume the process after starting to read its output
				args.Add ("--console");
				LineReader.Start (linein => { KillProcessUsingDeviceCtlAsync (deviceName, bundleIdentifier).Wait (); return false; });
			}
			args.Add (bundleIdentifier);
			var launchArguments = new List<string> (config.Arguments);
			// Launch arguments that exactly match these names get an extra leading dash. For
			// example "-setenv" becomes "--setenv", while the values after them are passed
			// unchanged.
			for (var i = 0; i < launchArguments.Count; i++) {
				switch (launchArguments [i]) {
				case "-monodevelop-port":
				case "-connection-mode":
				case "-app-arg":
				case "-setenv":
				case "-debugtrack":
					launchArguments [i] = '-' + launchArguments [i];
					break;
				}
			}
			args.AddRange (launchArguments);
			// The config's environment is passed with the "DEVICECTL_CHILD_" prefix for the
			// launched process.
			var env = Services.ComputeCtlEnvironment (config.Environment, "DEVICECTL_CHILD_");
			var result = await DeviceCtl.RunAsync (args, env, suspended, false);
			var rv = 0;
			JsonDocument jsonDocument;
			// Output that cannot be parsed as JSON is logged together with the exit code and raw
			// output, and the method returns 1 instead of throwing.
			try {
				jsonDocument = result.CreateJsonDocument ();
			} catch (Exception e) {
				Driver.Log ($"Failed to load the json output from devicectl ({e.Message}). This is most likely because the app failed to launch. Exit code: {result.ExitCode}. Output:\n{result.Output}");
				return 1;
			}
			using var launchJson = jsonDocument;
			// In console mode devicectl returns after the app ends. A terminating signal maps to
			// 1, an exit code is returned as is, and if neither is present the result stays 0.
			if (requestedConsole) {
				var terminatingSignal = jsonDocument.RootElement.GetInt32Property ("result", "terminationResult", "terminatingSignal");
				var exitCode = jsonDocument.RootElement.GetInt32Property ("result", "terminationResult", "exitCode");
				if (terminatingSignal.HasValue) {
					Driver.Log ($"The app '{bundleIdentifier}' terminated with signal {terminatingSignal.Value}");
					rv = 1; // We don't want mlaunch to die with an exit code of 11 (SIGSEGV on Unix).
				} else if (exitCode.HasValue) {
					rv = exitCode.Value;
					Driver.Log ($"The app '{bundleIdentifier}' exited with exit code {exitCode.Value}");
				} else {
					Driver.Log ("The app '" + bundleIdentifier + "' exited for unknown reasons. Complete json output:\n" + result.JsonOutput);
				}
			} else {
				// Without console mode a processIdentifier is required. Its absence means the
				// launch failed, and the method throws 1908 after logging the full JSON.
				var pid = jsonDocument.RootElement.GetInt32Property ("result", "process", "processIdentifier");
				if (!pid.HasValue) {
					Driver.Log ("The app '" + bundleIdentifier + "' failed to launch for unknown reasons. Complete json output:\n" + result.JsonOutput);
					throw ErrorHelper.CreateError (1908, MLResources.ML1908, bundleIdentifier, FormatDeviceNameForErrorMessage (deviceName));
				}
				var processPid = pid.Value;
				var executable = jsonDocument.RootElement.GetStringProperty ("result", "process", "executable")!;
				Driver.Log ($"The app '{bundleIdentifier}' launched with pid {processPid}");
				// The pid and executable URL from the launch output are what the exit poll matches
				// against.
				if (config.WaitForExit) {
					await WaitForExitUsingDeviceCtlAsync (deviceName, bundleIdentifier, processPid, executable);
				}
			}
			return rv;
		}

		/// <summary>
		/// Lists the device's apps and returns the url of the first one whose bundleIdentifier
		/// matches exactly. It returns null when none matches or the apps array is missing.
		/// </summary>
		async static Task<string?> GetAppUrlUsingDeviceCtlAsync (string deviceName, string bundleIdentifier)
		{
			var args = new List<string> {
				"device",
				"info",
				"apps",
				"--device",
				deviceName,
			};

			var result = await DeviceCtl.RunAsync (args);
			using var jsonDocument = result.CreateJsonDocument ();
			var apps = jsonDocument.RootElement.FindProperty ("result", "apps");
			if (apps is not null) {
				foreach (var app in apps.Value.EnumerateArray ()) {
					var appBundleIdentifier = app.GetStringProperty ("bundleIdentifier");
					if (appBundleIdentifier != bundleIdentifier)
						continue;
					return app.GetStringProperty ("url");
				}
			}
			return null;
		}

		/// <summary>
		/// Resolves the app's URL, then returns the pid of the first running process whose
		/// executable starts with that URL. The result is null when the app or a matching process
		/// is not found.
		/// </summary>
		async static Task<int?> GetPidUsingDeviceCtlAsync (string deviceName, string bundleIdentifier)
		{
			var executableURL = await GetAppUrlUsingDeviceCtlAsync (deviceName, bundleIdentifier);
			if (string.IsNullOrEmpty (executableURL))
				return null;
			var args = new List<string> {
				"device",
				"info",
				"processes",
				"--device",
				deviceName,
			};
			var result = await DeviceCtl.RunAsync (args);
			using var jsonDocument = result.CreateJsonDocument ();

			var runningProcesses = jsonDocument.RootElement.FindProperty ("result", "runningProcesses");
			if (runningProcesses is not null) {
				foreach (var process in runningProcesses.Value.EnumerateArray ()) {
					var executable = process.GetStringProperty ("executable");
					// The prefix match lets a process whose executable lies inside the app's URL
					// match. A null executable never matches.
					if (!(executable?.StartsWith (executableURL) ?? false))
						continue;
					return process.GetInt32Property ("processIdentifier");
				}
			}
			return null;
		}

		/// <summary>
		/// Does nothing when no pid is found, so killing an app that is not running is not an
		/// error.
		/// </summary>
		async static Task KillProcessUsingDeviceCtlAsync (string deviceName, string bundleIdentifier)
		{
			var pid = await GetPidUsingDeviceCtlAsync (deviceName, bundleIdentifier);
			if (pid.HasValue)
				await KillProcessUsingDeviceCtlAsync (deviceName, pid.Value);
		}

		/// <summary>
		/// Sends signal 9, SIGKILL, so the process ends without a chance to handle it.
		/// </summary>
		async static Task KillProcessUsingDeviceCtlAsync (string deviceName, int pid)
		{
			var args = new List<string> {
				"device",
				"process",
				"signal",
				"--device",
				deviceName,
				"--pid",
				pid.ToString (),
				"--signal",
				"9",
			};
			await DeviceCtl.RunAsync (args);
		}

		/// <summary>
		/// Queries apps filtered by bundle id. The result is true only if result.apps exists and
		/// has at least one entry.
		/// </summary>
		public static async Task<bool> IsApplicationInstalledUsingDeviceCtlAsync (string deviceName, string bundleIdentifier)
		{
			var device = await DeviceDiscovery.FindDeviceAsync (deviceName);
			Initialize ();

			var args = new List<string> {
				"device",
				"info",
				"apps",
				"--device",
				deviceName,
				"--bundle-id",
				bundleIdentifier,
			};
			var result = await DeviceCtl.RunAsync (args);
			using var jsonDocument = result.CreateJsonDocument ();
			var apps = jsonDocument.RootElement.FindProperty ("result", "apps");
			return apps?.EnumerateArray ().Any () ?? false;
		}

		public async static Task WaitForUnlockedUsingDeviceCtlAsync (string deviceName)
		{
			var args = new List<string> {
				"device",
				"info",
				"lockState",
				"--device",
				deviceName,
			};
			var first = true;
			// Polls the lock state every half second until passcodeRequired is false or missing.
			// It logs once on the first locked reading, and logs "unlocked" only if it waited.
			while (true) {
				var result = await DeviceCtl.RunAsync (args);
				using var jsonDocument = result.CreateJsonDocument ();
				var locked = jsonDocument.RootElement.GetBooleanProperty ("result", "passcodeRequired");
				if (locked.GetValueOrDefault ()) {
					if (first) {
						first = false;
						Driver.Log ($"Waiting for the device '{deviceName}' to unlock...");
					}
					await Task.Delay (TimeSpan.FromSeconds (0.5));
				} else {
					if (!first)
						Driver.Log ($"Device unlocked.");
					break;
				}
			}
		}

		async static Task WaitForExitUsingDeviceCtlAsync (string deviceName, string bundleIdentifier, int pid, string executableUrl)
		{
			var executablePath = executableUrl.Replace ("file://", "");
			var args = new List<string> {
				"device",
				"info",
				"processes",
				"--device",
				deviceName,
				"--filter",
				"executable.path == '" + executablePath + "'",
			};
			// While polling, a line on the console kills the launched pid. The finally block stops
			// the reader however the loop ends.
			LineReader.Start (_ => { KillProcessUsingDeviceCtlAsync (deviceName, pid).Wait (); return false; });
			try {
				while (true) {
					var result = await DeviceCtl.RunAsync (args);
					using var jsonDocument = result.CreateJsonDocument ();
					// GetProperty throws if the output has no "result" object. A missing
					// runningProcesses array, like an empty one, is taken as the app having
					// exited.
					var runningProcesses = jsonDocument.RootElement.GetProperty ("result").FindProperty ("runningProcesses");
					if (runningProcesses is null) {
						Driver.Log ($"The app '{bundleIdentifier}' has exited.");
						break;
					}
					var count = runningProcesses.Value.GetArrayLength ();
					if (count == 0) {
						Driver.Log ($"The app '{bundleIdentifier}' has exited.");
						break;
					} else if (count > 1) {
						Driver.Log (1, $"Found more than one process for bundle identifier '{bundleIdentifier}'?");
					}
					var first = runningProcesses.Value.EnumerateArray ().First ();
					// A running process with a different pid means the app was relaunched. The
					// wait ends there instead of following the new process.
					if (first.GetInt32Property ("processIdentifier") != pid) {
						Driver.Log (1, $"The app '{bundleIdentifier}' was relaunched.");
						break;
					}
					await Task.Delay (TimeSpan.FromSeconds (0.5));
				}
			} finally {
				LineReader.Stop ();
			}
		}
	}
}

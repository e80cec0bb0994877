/*
 * Command-line entry point for the launcher. Main prepares Cocoa and the console. Main2 parses the
 * options into the static fields below, through SetAction and plain assignments. It then either
 * prints help or version, or runs MainAsync on the main run loop and ends the process with its
 * result. MainAsync first validates the Xcode location, then dispatches on the chosen action to
 * device, simulator, crash-report or tunnel operations. Device launches go through either a
 * devicectl or an AMDevice path, and simulator work goes through LaunchSimulatorAsync. Both build
 * their configs from the parsed fields through GetDeviceLaunchConfig and CompleteLaunchConfig, so
 * every option must be parsed before MainAsync starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Mono;
using System.Threading;
using System.Xml.XPath;

using Mono.Options;

using AppKit;
using Foundation;
using ObjCRuntime;
using Xamarin.Hosting;
using Xamarin.Localization.Mlaunch;
using Xamarin.Utils;

namespace Xamarin.Launcher {
	static partial class Driver {
		/// <summary>
		/// The action is treated as bit flags. SetAction may merge several options into one
		/// combined action, and LaunchSimulatorAsync tests the individual bits with HasFlag.
		/// </summary>
		static Action action = Action.None;
		static Version sdk_version;
		static string listsim;
		static string output_file;
		static string app_path;
		/// <summary>
		/// Zero means no PID was given; in that case KillApp falls back to app_path.
		/// </summary>
		static int app_pid;
		static string observe_path;
		static string bundleid;
		static string provide_assets_path;
		/// <summary>
		/// Null means the option was not given. Each launch path picks its own default: true for
		/// simulators, false for devices unless an observed extension or asset path forces true.
		/// </summary>
		static bool? wait_for_exit;
		static bool wait_for_unlock;
		static string device_type;
		static string listcrashreports_filepath;
		static string downloadcrashreport_input;
		static string downloadcrashreport_output;
		static bool deletecrashreport;
		static string device_name;
		static bool launch_for_background_fetch;
		static string app_stderr, app_stdout;
		static string sdk_root;
		static OutputFormat output_format;
		static bool dont_launch_sim;
		static bool attach_native_debugger;
		static bool launch_today_view_for_extensions;
		/// <summary>
		/// Stays null unless --list-extra-data is passed, so ListDevicesAsync can tell "not
		/// specified" apart from an explicit false.
		/// </summary>
		static bool? list_extra_data = null;
		static bool disable_memory_limits;

		static string developer_dir;
		/// <summary>
		/// Counts how many times --time was passed; Watch compares it against each message's level.
		/// </summary>
		static int watch_level = 0;
		static Stopwatch watch;

		[DllImport ("/usr/lib/libSystem.dylib")]
		static extern void exit (int code);

		public static bool ExcludeWirelessDevices { get; private set; }

		/// <summary>
		/// The initial value comes from a file in the user's home directory; -v and -q then raise
		/// or lower it.
		/// </summary>
		public static int Verbosity { get; private set; } = GetDefaultVerbosity ();

		/// <summary>
		/// Holds every declared Action value, filled at the start of Main. SetAction uses it to
		/// decide whether a combined flag value is a known action.
		/// </summary>
		static HashSet<Action> validActions = new HashSet<Action> ();
		static List<string> arguments = new List<string> ();
		static Dictionary<string, string> environment_variables = new Dictionary<string, string> ();
		static List<TcpTunnelSpec> tcp_tunnels = new List<TcpTunnelSpec> ();

		/// <summary>
		/// The setter also passes the location on to Services. ValidateXcode must therefore run
		/// before any Services call that depends on Xcode.
		/// </summary>
		public static string DeveloperDirectory {
			get { return developer_dir; }
			private set {
				developer_dir = value;
				Services.SetXcodeLocation (value);
			}
		}

		public static Version XcodeVersion { get; private set; }

		static TimeSpan? timeout = default (TimeSpan?);
		public static TimeSpan? Timeout {
			get { return timeout; }
			private set { timeout = value; }
		}

		public static bool InstallProgress { get; private set; }

		/// <summary>
		/// Detaches all debug sessions, then ends the process at once through the native exit call.
		/// Code after a call to this method does not run.
		/// </summary>
		public static void Exit (int code = 0)
		{
			DebugService.DetachAll ();
			exit (code);
		}

		public static void ShowHelp (OptionSet options)
		{
			Console.WriteLine ("Xamarin.Launcher");
			Console.WriteLine ("Copyright 2009-2011, Novell, Inc.");
			Console.WriteLine ("Copyright 2011-2016, Northwind Software Inc.");
			Console.WriteLine ("Copyright 2016-2022, Sample Corp.");
			Console.WriteLine ("Usage is: Xamarin.Launcher [options]");
			Console.WriteLine (" * This is an internal tool, and behavior may change at any time *");
			options.WriteOptionDescriptions (Console.Out);
		}

		/// <summary>
		/// The verbosity equals the byte length of ~/.mlaunch-verbosity. For example, a 2-byte file
		/// gives 2, and an empty file gives 4. Without the file it is 0.
		/// </summary>
		static int GetDefaultVerbosity ()
		{
			var rv = 0;
			var input = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), ".mlaunch-verbosity");
			if (File.Exists (input)) {
				rv = (int) new System.IO.FileInfo (input).Length;
				if (rv == 0)
					rv = 4;
			}
			return rv;
		}

		/// <summary>
		/// Exceptions from startup or from Main2 are shown through ErrorHelper, which is set up
		/// first so that HostingException counts as expected and exits go through Exit. The method
		/// then returns 1.
		/// </summary>
		static int Main (string [] args)
		{
			foreach (var val in Enum.GetValues (typeof (Action)))
				validActions.Add ((Action) val);

			try {
				Console.OutputEncoding = new UTF8Encoding (false, false);
				NSApplication.Init ();
				// The working directory is reset to the runtime's original working directory, so
				// relative paths in the options resolve against it.
				Environment.CurrentDirectory = Runtime.OriginalWorkingDirectory;
				return Main2 (args);
			} catch (Exception ex) {
				ErrorHelper.IsExpectedException = (e) => e is HostingException;
				ErrorHelper.ExitCallback = (exit_code) => Exit (exit_code);
				ErrorHelper.Show (ex);
			}
			return 1;
		}

		/// <summary>
		/// The new flag is OR'ed into the current action. If that combination is itself a declared
		/// Action value, it is kept; otherwise the new action replaces the old one, so the last
		/// option given wins.
		/// </summary>
		static void SetAction (Action value)
		{
			var newAction = action | value;
			if (validActions.Contains (newAction))
				action = newAction; // allow combining actions if it makes sense
			else
				action = value; // otherwise just overwrite the previous action (if any)
		}

		/// <summary>
		/// Parses the options, then either prints help or version or runs MainAsync. The handlers
		/// only record values, apart from the ones that throw at once for bad or unsupported input.
		/// Handlers marked with a trailing true are hidden from the help output.
		/// </summary>
		static int Main2 (string [] args)
		{
			var options = new OptionSet () {
				{ "h|?|help", "Displays the help", v => SetAction (Action.Help) },
				{ "version", "Output version information and exit.", v => SetAction (Action.Version) },
				{ "v", "Verbose", v => Verbosity++ },
				{ "q", "Quiet", v => Verbosity-- },
				{ "time", v => watch_level++ },
				{ "sdk=", "Specifies the name of the SDK to compile against (version, for example \"3.2\")", v => {
					try {
						sdk_version = Version.Parse (v);
					} catch (Exception fe) {
						ErrorHelper.Error (26, fe, MLResources.ML0026, "-sdk", fe.Message);
					}
				} },
				{ "device=", "Specifies the device type to launch the simulator as", v => device_type = v },
				{ "timeout:", "Specify a timeout (in seconds) for the commands that doesn't have fixed/known duration. Default: 0.5", v =>  {
					try {
						Timeout = TimeSpan.FromSeconds (double.Parse (v));
					} catch (Exception e) {
						throw ErrorHelper.CreateError (26, e, MLResources.ML0026, "-timeout", e.Message, v);
					}
				} },

				{ "listapps", "List the apps installed on the device to stderr.", v => {
					SetAction (Action.ListApps);
				}, true },
				{ "listsim=", "List the available simulators. The output is xml, and written to the specified file.", v =>  {
					SetAction (Action.ListSimulators);
					listsim = v;
				} },
				{ "listdev:", "List the currently connected devices and their UDIDs", v => {
					SetAction (Action.ListDevices);
					output_file = v;
				} },
				{ "list-extra-data:", "Include additional data (which can take some time to fetch) when listing the connected devices. Only applicable when output format is xml.", v => {
					list_extra_data = ParseBool (v, "list-extra-data");
				}, true },
				{ "list-wireless-devices:", "List wireless devices when listing connected devices. The default is yes.", v => {
					ExcludeWirelessDevices = !ParseBool (v, "list-wireless-devices");
				}, true },

				{"installdev=", "Install the specified iOS app bundle on the device", v => { SetAction (Action.InstallDevice); app_path = v;} },
				{"uninstalldevbundleid=", "Uninstall the specified bundle id from the device", v => { SetAction (Action.UninstallDevice); app_path = v;} },

				{"launchdevbundleid=", "Launch an app that is installed on device, specified by bundle identifier", v => {
					SetAction (Action.LaunchDeviceBundleId);
					// A "todayviewforextensions:" prefix is stripped, and the rest is used as the
					// bundle id with the today-view flag set.
					if (v.StartsWith ("todayviewforextensions:", StringComparison.Ordinal)) {
						app_path = v.Substring ("todayviewforextensions:".Length);
						launch_today_view_for_extensions = true;
					} else {
						app_path = v;
					}
				} },
				{ "launchdev=", "Launch an app that is installed on device, specified by path to the bundle", v => {
					// An existing directory is treated as an app bundle path. A value that
					// contains a path separator but does not exist is an error. Anything else is
					// taken as a bundle id, with warning 1030.
					if (Directory.Exists (v)) {
						SetAction (Action.LaunchDevice);
					} else if (v.IndexOf (Path.DirectorySeparatorChar) >= 0) {
						throw ErrorHelper.CreateError (MlaunchError.DIRECTORY_DOESNT_EXIST, v);
					} else {
						ErrorHelper.Warning (1030, MLResources.ML1030);
						SetAction (Action.LaunchDeviceBundleId);
					}
					app_path = v;
				} },
				{ "debugdev=", "Launch app that is installed on device, specified by bundle identifer, and wait for a native debugger to attach.", v => {
					SetAction (Action.DebugDevice);
					app_path = v;
				} },
				{ "provide-assets=", "If the app contains on-demand resources, then mtouch should provide those from this .app directory.", v =>  {
					provide_assets_path = v;
				} },
				{ "wait-for-exit:", "If mtouch should wait until the launched app exits.", v =>  wait_for_exit = ParseBool (v, "wait-for-exit") },
				{ "wait-for-unlock:", "If mtouch should wait until the device is unlocked when launching an app (or exit with an error code).", v => wait_for_unlock = ParseBool (v, "wait-for-unlock") },
				{ "killdev=", "Kill an app that is running on device. Needs the path to the app bundle (on the mac) or the PID of the app running on the device.", v => {
					SetAction (Action.KillApp);
					// A numeric value is taken as a device PID; any other value is taken as an app
					// bundle path.
					if (!int.TryParse (v, out app_pid))
						app_path = v;
				}},
				{"logdev", "Write the syslog from the device to the console", v => {SetAction (Action.LogDev);}},
				{"list-crash-reports:", "Lists crash reports on the specified device", v => { SetAction (Action.ListCrashReports); listcrashreports_filepath = v; }},
				{"download-crash-report=", "Download a crash report from the specified device", v => { SetAction (Action.DownloadCrashReport); downloadcrashreport_input = v; }},
				{"download-crash-report-to=", "Specifies the file to save the downloaded crash report.", v => { downloadcrashreport_output = v; }},
				{"download-crash-reports-to=", "Specifies the directory to save all the downloaded crash reports.", v => { SetAction (Action.DownloadCrashReports); downloadcrashreport_output = v; }},
				{"delete-crash-report:", "If a crash report should be deleted after downloading it. May only be specified when downloading a crash report.", v => deletecrashreport = ParseBool (v, "deletecrashreport") },
				{"devname=", "Specify which device (when many are present) the [install|launch|kill|log|reboot|shutdown]dev command applies", v => { device_name = v; }},

				{"isappinstalled=", "Check if the specified app id is installed. Returns 0 when installed, 1 if not.", v => { SetAction (Action.IsAppInstalled); app_path = v;}},

				{"launchsimulator", "Launch the simulator app (use --device to specify which simulator to launch).", v => { SetAction (Action.LaunchSimulator);}, true},
				{"launchsim=", "Launch the specified MonoTouch.app in the simulator", v => {
					// The special value "none" only launches the simulator and does not install
					// any app.
					if (v == "none") {
						SetAction (Action.LaunchSimulator);
						ErrorHelper.Warning (1033, MLResources.ML1033_A);
					} else {
						SetAction (Action.InstallAndLaunchSimBundle);
						app_path = v;
					}
				} },
				{ "observe-extension=" , "The extension bundle to observe.", v => { observe_path = v; }, true },
				{ "launchsimbundleid=", "Launch the specified bundle id in the simulator (which must already be installed).", v => {
					SetAction (Action.LaunchSimulatorAndLaunchBundleId);
					if (v.StartsWith ("todayviewforextensions:", StringComparison.Ordinal)) {
						bundleid = v.Substring ("todayviewforextensions:".Length);
						launch_today_view_for_extensions = true;
					} else {
						bundleid = v;
					}
				} },
				{"installsim=", "Install the specified iOS app bundle on the simulator", v => { SetAction (Action.InstallSim); app_path = v; } },
				{ "launchsimwatch=", "Specify the watch app to launch", v => {
					// These watch options are still accepted by the parser, but each one fails at
					// once with error 1907.
					throw ErrorHelper.CreateError (1907, MLResources.ML1907, "--launchsimwatch");
				} },
				{ "killsimwatch=", "Specify the watch app to kill", v => {
					throw ErrorHelper.CreateError (1907, MLResources.ML1907, "--killsimwatch");
				} },
				{ "watchnotificationpayload=", "Specify the jSON notification payload file", v => {
					throw ErrorHelper.CreateError (1907, MLResources.ML1907, "--watchnotificationpayload");
				} },
				{ "watchlaunchmode=", "Specify the watch launch mode (Default|Glance|Notification|Complication)", v => {
					throw ErrorHelper.CreateError (1907, MLResources.ML1907, "--watchlaunchmode");
				} },
				{ "launch-for-background-fetch", "Launch due to a background fetch", v => launch_for_background_fetch = true },
				{ "enable-background-fetch", "Deprecated", v => { } , true },
				{ "debugsim=", "Debug the specified MonoTouch.app in the simulator", v => { SetAction (Action.DebugSim); app_path = v;} },
				{ "argument=", "Launch the app with this command line argument. This must be specified multiple times for multiple arguments", v => arguments.Add (v) },
				{ "setenv=", "Set the environment variable in the application on startup", v => {
						// The index check rejects a value with no '=' or with an empty key. Only
						// the first '=' splits the value, so "A=b=c" gives key A and value "b=c".
						// A repeated key makes Add throw, and the wrapper below then reports it as
						// error 10.
						var index = v.IndexOf ('=');
						if (index <= 0) 
							throw ErrorHelper.CreateError (2, MLResources.ML0002_A, v);
						var key = v.Substring (0, index);
						var value = v.Substring (index + 1);
						environment_variables.Add (key, value);
					} 
				},
				{ "stderr=", "Redirect the standard error for the simulated application to the specified file", v => app_stderr = v },
				{ "stdout=", "Redirect the standard output for the simulated application to the specified file", v => app_stdout = v },
				{ "sdkroot=", "Specify the location of Apple SDKs, default to 'xcode-select' value.", (v) => sdk_root = v },
				{ "output-format=", "Specify the output format for some commands. Possible values: Default, XML", v =>
					{
						try {
							output_format = (OutputFormat) Enum.Parse (typeof (OutputFormat), v, true);
						} catch (Exception fe) {
							throw ErrorHelper.CreateError (26, fe, MLResources.ML0026, "--output-format", fe.Message);
						}
					}
				},
				{ "quiet-simulator", "Don't launch a simulator for simulator actions", v =>
					{
						dont_launch_sim = true;
					}
				},
				{ "attach-native-debugger", "Attach native debugger", v => attach_native_debugger = true, true },
				{ "install-progress", "Shows the device install progress in percentage", v => InstallProgress = true },
				{ "disable-memory-limits:", "Attempt to disable memory limits for launched apps. This is just an attempt, some or all usual limits may still be enforced.", v => disable_memory_limits = ParseBool (v, "disable-memory-limits") , true },
				{ "fix-weak-system-library-references:", "Attempt to fix any problems with potentially troublesome weak system library references when launching in the simulator (default: true)\t.", v =>
				{
				}, true },
				{ "tcp-tunnel:", "Create a TCP tunnel between the device and the mac given the ports DEVICE_PORT:MAC_PORT. Can be specified multiple times for multiple tunnels. (defaults to an inbound tunnel. Use --tcp-tunnel-mode and --tcp-tunnel-host for more options)", v => {
					// Expects DEVICE_PORT:MAC_PORT, for example "8080:9090". Parse failures
					// surface through the general parse wrapper below as error 10.
					var pieces = v.Split (':');
					tcp_tunnels.Add (new TcpTunnelSpec {
						DevicePort = ushort.Parse (pieces [0]),
						MacPort = ushort.Parse (pieces [1]),
					});
					SetAction (Action.CreateTcpTunnel);
				} },
				{ "tcp-tunnel-mode:", "Specify the tunnel mode for the most recently added TCP tunnel. Possible values: inbound, outbound (defaults to inbound)", v => {
					try {
						// Mode and host apply to the most recently added tunnel, so they must come
						// after a --tcp-tunnel.
						if (tcp_tunnels.Count == 0)
							throw ErrorHelper.CreateError (26, MLResources.ML0026, "--tcp-tunnel-mode", $"No --tcp-tunnel specified before --tcp-tunnel-mode");
						tcp_tunnels [tcp_tunnels.Count - 1].TunnelMode = Enum.Parse<TcpTunnelMode> (v, true);
					} catch (LauncherException) {
						throw;
					} catch (Exception fe) {
						throw ErrorHelper.CreateError (26, fe, MLResources.ML0026, "--tcp-tunnel-mode", fe.Message);
					}
				} },
				{ "tcp-tunnel-host:", "Specify the IP address to connect when creating an outbound TCP tunnel for the most recently added tunnel (defaults to 127.0.0.1 (localhost))", v => {
					try {
						if (tcp_tunnels.Count == 0)
							throw ErrorHelper.CreateError (26, MLResources.ML0026, "--tcp-tunnel-host", $"No --tcp-tunnel specified before --tcp-tunnel-host");
						var tunnel = tcp_tunnels [tcp_tunnels.Count - 1];
						tunnel.TunnelMode = TcpTunnelMode.Outbound; // not necessarily required, but would be incoherent to use a host to create an inbound tunnel
						tunnel.TunnelHost = IPAddress.Parse (v);
					} catch (LauncherException) {
						throw;
					} catch (Exception fe) {
						throw ErrorHelper.CreateError (26, fe, MLResources.ML0026, "--tunnel-host", fe.Message);
					}
				} },
				{ "rebootdev", "Reboot the device.", v => { SetAction (Action.RebootDevice);  }},
				{ "shutdowndev", "Shutdown the device.", v => { SetAction (Action.ShutdownDevice);  }},
				{ "use-sim-ctl:", "Use Apple's simctl tool (defaults to 'true' when using Xcode 15+).", v => Services.UseSimCtl = ParseBool (v, "use-sim-ctl") },
				{ "use-device-ctl:", "Use Apple's devicectl tool (defaults to 'true' when using Xcode 15+).", v => Services.UseDeviceCtl = ParseBool (v, "use-device-ctl") },
				{ "use-amdevice:", "Use Apple's AMDevice API (defaults to 'true').", v => Services.UseAMDevice = ParseBool (v, "use-amdevice") },
			};

			string [] unprocessed;
			List<string> extra;
			try {
				// Arguments starting with "-psn_" are dropped before parsing.
				unprocessed = args.Where ((v) => !v.StartsWith ("-psn_", StringComparison.Ordinal)).ToArray ();
				extra = options.Parse (unprocessed);
				if (extra.Count > 0) {
					// Leftovers are accepted only when they follow a literal "--". For example, in
					// [--launchsim, X, --, a, b], Parse returns the two leftovers [a, b], and
					// index 5 - 2 - 1 = 2 holds "--". Each leftover is then passed on as a
					// "--app-arg" pair.
					if (unprocessed.Length > extra.Count && unprocessed [unprocessed.Length - extra.Count - 1] == "--") {
						foreach (var ar in extra) {
							arguments.Add ("--app-arg");
							arguments.Add (ar);
						}
					} else {
						// Otherwise every unknown argument becomes its own error 18, and all of
						// them are thrown together.
						var errors = new List<Exception> ();
						foreach (var e in extra) {
							errors.Add (ErrorHelper.CreateError (18, MLResources.ML0018, e));
						}
						if (errors.Count > 0)
							throw new AggregateException (errors);
					}
				}
			} catch (AggregateException) {
				throw;
			} catch (LauncherException) {
				throw; 
			} catch (Exception e) {
				throw ErrorHelper.CreateError (10, e, MLResources.ML0010, e);
			}

			if (watch_level > 0) {
				watch = new Stopwatch ();
				watch.Start ();
			}

			switch (action) {
			case Action.None:
			case Action.Help:
				ShowHelp (options);
				return 0;
			case Action.Version:
				Console.WriteLine ("Xamarin.Launcher 1.1.109 (refs/heads/main: b4634d4)");
				return 0;
			default:
				// The main run loop runs until MainAsync completes, and Exit ends the process with
				// its result, so the return below is not reached.
				Exit (NSRunLoop.Main.RunUntilTaskCompletion (MainAsync ()));
				return 0;
			}
		}

		static async Task<int> MainAsync ()
		{
			// This must run first: it sets DeveloperDirectory and XcodeVersion, which the later
			// device and simulator calls rely on.
			ValidateXcode ();
			Services.Verbosity = Verbosity;

			switch (action) {
			case Action.LogDev:
				DevController.ShowLog (device_name);
				return 0;
			case Action.InstallDevice:
				await DevController.InstallApplicationAsync (device_name, device_type, app_path);
				return 0;
			case Action.UninstallDevice:
				await DevController.UninstallApplicationAsync (device_name, app_path);
				return 0;
			case Action.ListDevices:
				await DevController.ListDevicesAsync (output_format, output_file, list_extra_data);
				return 0;
			case Action.IsAppInstalled:
				// Maps the installed state to the process exit code: 0 when installed, 1
				// otherwise.
				return await DevController.IsApplicationInstalled (device_name, app_path) ? 0 : 1;
			case Action.ListCrashReports:
				await DevController.ListCrashReports (device_name, listcrashreports_filepath);
				return 0;
			case Action.DownloadCrashReport:
				// Downloading a single report requires --download-crash-report-to; without it,
				// error 81 is raised before any device work.
				if (string.IsNullOrEmpty (downloadcrashreport_output))
					throw ErrorHelper.CreateError (81, MLResources.ML0081);
				await DevController.DownloadCrashReportAsync (device_name, downloadcrashreport_input, downloadcrashreport_output, deletecrashreport);
				return 0;
			case Action.DownloadCrashReports:
				await DevController.DownloadCrashReportsAsync (device_name, downloadcrashreport_output, deletecrashreport);
				return 0;
			case Action.KillApp: {
				// A PID from --killdev is used directly. Otherwise the bundle identifier is read
				// from the app bundle at app_path.
				if (app_pid != 0) {
					await DevController.KillApplicationAsync (device_name, app_pid);
				} else {
					var plist = new PlistBasedAppBundle (app_path);
					await DevController.KillApplicationAsync (device_name, plist.BundleIdentifier);
				}
				Exit (0);
				return 0;
			}
			case Action.KillAndLaunch:
				await DevController.KillApplicationAsync (device_name, app_path);
				return await LaunchOrDebugAsync (action);
			case Action.LaunchDevice:
			case Action.DebugDevice:
			case Action.LaunchDeviceBundleId:
				return await LaunchOrDebugAsync (action);
			case Action.LaunchDeviceWithTcpTunnel:
				// The tunnel task starts before the launch and is awaited only after the launch
				// returns, so the tunnel can serve the app while it runs.
				var config = GetDeviceLaunchConfig ();
				var device = await DeviceDiscovery.FindDeviceAsync (device_name, false, false, true);
				// When no device matches, this branch logs and returns -1 instead of throwing.
				if (device is null) {
					Log ("No device found with name '{0}'", device_name ?? "<null>");
					return -1;
				}
				var tunnelTask = device.CreateTcpTunnel (config);
				var exitCode = await LaunchOrDebugAsync (action, device);
				await tunnelTask;
				return exitCode;
			case Action.RebootDevice:
				await DevController.RebootDeviceAsync (device_name);
				return 0;
			case Action.ShutdownDevice:
				await DevController.ShutdownDeviceAsync (device_name);
				return 0;
			case Action.ListApps: {
				await DevController.ListApplicationsAsync (device_name);
				return 0;
			}

			case Action.CreateTcpTunnel: {
				await DevController.CreateTcpTunnel (device_name, GetDeviceLaunchConfig ());
				return 0;
			}
			case Action.InstallSim:
			case Action.LaunchSimBundle:
			case Action.LaunchSimBundleId:
			case Action.DebugSim:
			case Action.LaunchSimulator:
			case Action.InstallAndLaunchSimBundle:
			case Action.LaunchSimulatorAndLaunchBundleId:
			case Action.InstallAndLaunchSimBundleId:
				// Errors of the launcher's own types are rethrown unchanged. Any other error is
				// printed, with the full exception above verbosity 2, and rewrapped as error 1008.
				try {
					await LaunchSimulatorAsync ();
					return 0;
				} catch (HostingException) {
					throw;
				} catch (LauncherException) {
					throw;
				} catch (Exception e) {
					Console.Error.WriteLine ("Failed to launch the simulator: {0}", e.Message);
					if (Verbosity > 2)
						Console.WriteLine (e);
					throw ErrorHelper.CreateError (1008, MLResources.ML1008, e.Message);
				}
			case Action.ListSimulators: {
				await SimController.ListSimulatorsAsync (listsim);
				return 0;
			}
			default: {
				throw ErrorHelper.CreateError (52, MLResources.ML0052);
			}
			}
		}

		/// <summary>
		/// Looks up the device named by --devname, then continues with the overload below.
		/// </summary>
		static async Task<int> LaunchOrDebugAsync (Action action)
		{
			var device = await DeviceDiscovery.FindDeviceAsync (device_name, false, false, false);
			return await LaunchOrDebugAsync (action, device);
		}

		/// <summary>
		/// Uses devicectl when Services enables it and the device supports it. Otherwise the device
		/// is cast to RealDevice for the AMDevice path, so it must be one.
		/// </summary>
		static async Task<int> LaunchOrDebugAsync (Action action, IRealDevice device)
		{
			DevController.Initialize ();

			if (Services.UseDeviceCtl && device.SupportsDeviceCtl)
				return await LaunchOrDebugUsingDeviceCtl (action, device);

			return await LaunchOrDebugUsingAMDevice (action, (RealDevice) device);
		}

		/// <summary>
		/// Builds a device launch config and launches through devicectl. Extension observation,
		/// today-view launches and native debugger attachment are handed to the AMDevice path,
		/// finding a RealDevice by name when needed.
		/// </summary>
		static async Task<int> LaunchOrDebugUsingDeviceCtl (Action action, IRealDevice device)
		{
			var config = GetDeviceLaunchConfig ();

			if (!string.IsNullOrEmpty (observe_path)) {
				Log ("Observing a path for extensions is not supported when using devicectl. Will use old implementation instead (this may or may not work - if it doesn't please file an issue at https://issues.example/new?template=05-other.yml).");
				var rdevice = device as RealDevice;
				if (rdevice is null)
					rdevice = await DeviceDiscovery.FindDeviceWithAMDeviceAsync (device.Name, false, false);
				return await LaunchOrDebugUsingAMDevice (action, rdevice);
			} else if (!string.IsNullOrEmpty (config.AssetsPath)) {
				var rdevice = device as RealDevice;
				if (rdevice is not null)
					return await LaunchOrDebugUsingAMDevice (action, rdevice);

				ErrorHelper.Warning (1904, MLResources.ML1904);
			}

			if (launch_today_view_for_extensions) {
				Log ("Launching today view is not supported when using devicectl. Will use old implementation instead (this may or may not work - if it doesn't please file an issue at https://issues.example/new?template=05-other.yml).");
				// we need to use the RealDevice implementation
				var rdevice = device as RealDevice;
				if (rdevice is null)
					rdevice = await DeviceDiscovery.FindDeviceWithAMDeviceAsync (device.Name, false, false);
				return await LaunchOrDebugUsingAMDevice (action, rdevice);
			} else if (config.AttachNativeDebugger) {
				Log ("Attaching a native debugger is not supported when using devicectl. Will use old implementation instead (this may or may not work - if it doesn't please file an issue at https://issues.example/new?template=05-other.yml).");
				// we need to use the RealDevice implementation
				var rdevice = device as RealDevice;
				if (rdevice is null)
					rdevice = await DeviceDiscovery.FindDeviceWithAMDeviceAsync (device.Name, false, false);
				return await LaunchOrDebugUsingAMDevice (action, rdevice);
			} else if (action == Action.LaunchDeviceBundleId) {
				config.AppBundle = new IdBasedAppBundle (app_path);
			} else {
				config.AppBundle = new PlistBasedAppBundle (app_path);
			}

			return await DevController.LaunchDeviceUsingDeviceCtl (config, device_name);
		}

		/// <summary>
		/// Launches or debugs through AMDevice. Starting a session is optional, and it is stopped
		/// only if it started. The method waits for the app to exit only when wait_for_exit ends up
		/// true and an exit task exists.
		/// </summary>
		static async Task<int> LaunchOrDebugUsingAMDevice (Action action, RealDevice device)
		{
			Task exitedTask = null;
			var appSession = false;
			try {
				device.StartSession ();
				appSession = true;
			} catch (Exception e) {
				// It shouldn't actually matter if we can't start an app session: not starting one reduces the chance for kernel level
				// errors, and it also appears to function just fine w/o starting one.
				Log (1, "Failed to start session on " + device.Name + ": " + e.Message);
			}

			DeviceLaunchConfig launch_config = null;
			DeviceLaunchConfig launch_observer = null;
			// When an extension is observed, the observer gets the full parsed config and its exit
			// task. The app itself is then launched with a fresh, empty DeviceLaunchConfig, and
			// waiting defaults to true.
			if (!string.IsNullOrEmpty (observe_path)) {
				var config = GetDeviceLaunchConfig ();
				config.AppBundle = new PlistBasedAppBundle (Path.GetFullPath (observe_path));
				config.Device = device;
				await Services.ObserveExtensionAsync (config);
				exitedTask = config.ExitedTask;
				if (!wait_for_exit.HasValue)
					wait_for_exit = true;
				launch_observer = config;
				launch_config = new DeviceLaunchConfig ();
			} else {
				var config = GetDeviceLaunchConfig ();

				exitedTask = config.ExitedTask;
				// When assets are provided, waiting defaults to true unless --wait-for-exit was
				// given.
				if (!wait_for_exit.HasValue && !string.IsNullOrEmpty (provide_assets_path))
					wait_for_exit = true;

				launch_config = config;
			}

			launch_config.Device = device;

			// A bundle-id launch either opens the today view through the observer config or
			// launches the id, unless the id is "none". Every other action launches from the
			// bundle path.
			if (action == Action.LaunchDeviceBundleId) {
				if (launch_today_view_for_extensions) {
					await Services.LaunchTodayViewForExtensionsAsync (launch_observer, device, app_path);
				} else if (app_path != "none") {
					await DevController.LaunchDeviceBundleIdAsync (app_path, launch_config);
				}
			} else {
				await DevController.LaunchDeviceBundleAsync (app_path, launch_config);
			}

			if (exitedTask != null && wait_for_exit.GetValueOrDefault ())
				await exitedTask;

			if (appSession)
				device.StopSession ();

			return 0;
		}

		/// <summary>
		/// Asks xcode-select for the active developer directory and trims the trailing newline. On
		/// a nonzero exit, the combined stdout and stderr go into warning 59 and the result is
		/// null.
		/// </summary>
		static string FindSystemXcode ()
		{
			var output = new StringBuilder ();
			if (RunCommand ("xcode-select", "-p", output: output) != 0) {
				ErrorHelper.Warning (59, MLResources.ML0059, output.ToString ()); // Warning, could not find Xcode
				return null;
			}

			return output.ToString ().Trim ();
		}

		/// <summary>
		/// Accepts either an Xcode.app path or its Contents/Developer path. With
		/// /Applications/Xcode.app, the first check finds Contents/MacOS/Xcode. With
		/// /Applications/Xcode.app/Contents/Developer, the second check finds ../MacOS/Xcode. Both
		/// give /Applications/Xcode.app/Contents/Developer.
		/// </summary>
		static void ValidateXcode ()
		{
			if (sdk_root == null)
				sdk_root = FindSystemXcode ();

			if (sdk_root == null)
				throw ErrorHelper.CreateError (100, MLResources.ML0100, "--sdkroot");

			if (!Directory.Exists (sdk_root))
				throw ErrorHelper.CreateError (55, MLResources.ML0055, sdk_root); // Specified sdk root directory doesn't exist

			if (File.Exists (Path.Combine (sdk_root, "Contents", "MacOS", "Xcode"))) {
				// path to Xcode.app
				DeveloperDirectory = Path.Combine (sdk_root, "Contents", "Developer");
			} else if (File.Exists (Path.Combine (sdk_root, "..", "MacOS", "Xcode"))) {
				// path to Xcode.app/Contents/Developer
				DeveloperDirectory = Path.GetFullPath (Path.Combine (sdk_root, "..", "..", "Contents", "Developer"));
			} else {
				throw ErrorHelper.CreateError (57, MLResources.ML0057, sdk_root); // Unknown xcode directory structure, the path should either be "/path/to/Xcode.app", or /path/to/Xcode.app/Contents/Developer".
			}

			// version.plist sits in Contents, the parent of the developer directory. Its
			// CFBundleShortVersionString, for example "15.0", becomes XcodeVersion, which
			// LaunchSimulatorAsync compares with 15.
			var version_plist = Path.Combine (Path.GetDirectoryName (DeveloperDirectory), "version.plist");
			if (File.Exists (version_plist)) {
				using (var plist = FromPList (version_plist)) {
					var xcode_version = (NSString) plist ["CFBundleShortVersionString"];
					XcodeVersion = new Version (xcode_version);
				}
			} else {
				throw ErrorHelper.CreateError (58, MLResources.ML0058, Path.GetDirectoryName (Path.GetDirectoryName (DeveloperDirectory)), version_plist);
			}

			Log (1, "Using Xcode {0} found in {1}", XcodeVersion, sdk_root);
		}

		/// <summary>
		/// Error 24 is raised when the file is missing; otherwise the plist is loaded as a mutable
		/// dictionary.
		/// </summary>
		internal static NSDictionary FromPList (string infoPlistPath)
		{
			if (!File.Exists (infoPlistPath))
				throw ErrorHelper.CreateError (24, MLResources.ML0024, infoPlistPath);
			return NSMutableDictionary.FromFile (infoPlistPath);
		}

		/// <summary>
		/// Parsing is delegated to Services.TryParseBool. A value it rejects raises error 26,
		/// naming the option and the value.
		/// </summary>
		internal static bool ParseBool (string v, string name, bool nonblank = true)
		{
			if (!Services.TryParseBool (v, out var rv))
				throw ErrorHelper.CreateError (26, MLResources.ML0026, name, v);
			return rv;
		}

		public static void Log (string message, params object [] args)
		{
			Log (0, message, args);
		}

		/// <summary>
		/// A message is printed only when min_level is at or below Verbosity. At the default of 0,
		/// level-0 messages show; after one -q, Verbosity is -1 and even level-0 messages are
		/// hidden.
		/// </summary>
		public static void Log (int min_level, string message, params object [] args)
		{
			if (min_level > Verbosity)
				return;

			// Without arguments the message is not a format: it may hold devicectl's JSON output.
			Console.WriteLine (args.Length == 0 ? message : string.Format (message, args));
		}

		/// <summary>
		/// The simulator is picked from --device and --sdk. A missing SDK version, or one whose
		/// major part is 0, leaves SDKVersion null; "--sdk 17.2" gives "17.2".
		/// </summary>
		static Task<ISimulatedDevice> GetSimulatorDeviceAsync ()
		{
			var spec = new SimulatorSpec (device_type) {
				SDKVersion = sdk_version == null || sdk_version.Major == 0 ? null : sdk_version.ToString (),
			};
			return SimController.FindDeviceAsync (spec);
		}

		static void CompleteLaunchConfig (SimulatorLaunchConfig config)
		{
			// Unlike device launches, simulator launches wait for exit by default. DontLaunch also
			// reflects the dont_launch_sim value that LaunchSimulatorAsync may have set.
			config.WaitForExit = wait_for_exit.GetValueOrDefault (true);
			config.DontLaunch = dont_launch_sim;
			config.WaitForNativeDebugger = action == Action.DebugSim;

			CompleteLaunchConfig ((LaunchConfig) config);
		}

		/// <summary>
		/// Copies the options shared by simulator and device launches. Relative stdout and stderr
		/// paths are made absolute. Arguments and Environment receive the same list and dictionary
		/// instances on every config.
		/// </summary>
		static void CompleteLaunchConfig (LaunchConfig config)
		{
			config.StdoutPath = app_stdout == null ? null : Path.GetFullPath (app_stdout);
			config.StderrPath = app_stderr == null ? null : Path.GetFullPath (app_stderr);
			config.Arguments = arguments;
			config.Environment = environment_variables;
			config.AssetsPath = provide_assets_path;
			config.LaunchForBackgroundFetch = launch_for_background_fetch;
			config.AttachNativeDebugger = attach_native_debugger;
			config.DisableMemoryLimits = disable_memory_limits;
		}

		/// <summary>
		/// Each call builds a new config. Waiting for exit defaults to false, and the debugger wait
		/// is on only for DebugDevice. The parsed tunnel specs are appended to the config's list.
		/// </summary>
		static DeviceLaunchConfig GetDeviceLaunchConfig ()
		{
			var config = new DeviceLaunchConfig {
				WaitForExit = wait_for_exit.GetValueOrDefault (),
				WaitForUnlock = wait_for_unlock,
				WaitForNativeDebugger = action == Action.DebugDevice
			};

			config.TcpTunnels.AddRange (tcp_tunnels);

			CompleteLaunchConfig (config);

			return config;
		}

		/// <summary>
		/// Runs the simulator steps in a fixed order, each one gated by a flag of the combined
		/// action: start the simulator, install, observe an extension, launch by bundle id, launch
		/// by bundle path. It then waits for the first exit task obtained, unless --wait-for-exit
		/// was explicitly false.
		/// </summary>
		static async Task LaunchSimulatorAsync ()
		{
			// The bundle directory must exist unless the action only starts the simulator or has
			// the bundle-id bit set.
			if (action != Action.LaunchSimulator && (action & Action.LaunchSimBundleId) == 0 && !Directory.Exists (app_path))
				throw ErrorHelper.CreateError (69, MLResources.ML0069, app_path);

			Services.Initialize (!string.IsNullOrEmpty (provide_assets_path), XcodeVersion.Major < 15);

			var device = await GetSimulatorDeviceAsync ();

			bool didInstall = false;
			Task exitedTask = null;

			// --quiet-simulator removes the start-simulator step from the action.
			if (dont_launch_sim)
				action &= ~Action.LaunchSimulator;

			if (action.HasFlag (Action.LaunchSimulator)) {
				await Services.LaunchSimulatorAsync (device);
				// Once the simulator is running, this flag makes later launch configs set
				// DontLaunch, so the simulator is not started a second time.
				dont_launch_sim = true;
			}

			if (action.HasFlag (Action.InstallSim)) {
				var installConfig = new SimulatorInstallConfig { AppBundle = new PlistBasedAppBundle (app_path), Device = device };
				await SimController.InstallAsync (installConfig);
				didInstall = true;
			}

			SimulatorLaunchConfig launch_observer = null;
			if (!string.IsNullOrEmpty (observe_path)) {
				var config = new SimulatorLaunchConfig { Device = device, AppBundle = new PlistBasedAppBundle (Path.GetFullPath (observe_path)) };
				CompleteLaunchConfig (config);

				await Services.ObserveExtensionAsync (config);

				exitedTask = config.ExitedTask;
				// Marked as installed, so a later bundle-path launch sets DontInstall.
				didInstall = true;
				launch_observer = config;
			}

			if (action.HasFlag (Action.LaunchSimBundleId)) {
				if (launch_today_view_for_extensions) {
					await Services.LaunchTodayViewForExtensionsAsync (launch_observer, device, bundleid);
				} else if (bundleid != "none") {
					var config = new SimulatorLaunchConfig ();
					config.Device = device;
					var deviceType = await device.GetDeviceTypeAsync ();
					// The bundle-id launch never installs, and it passes the device type's product
					// family along with the id.
					config.AppBundle = new IdBasedAppBundle (bundleid, deviceType.ProductFamilyId);
					config.DontInstall = true;
					CompleteLaunchConfig (config);

					await SimController.LaunchAsync (config);

					// An exit task that is already set, from the observer or an earlier launch,
					// takes precedence.
					exitedTask = exitedTask ?? config.ExitedTask;
				}
			}

			if (action.HasFlag (Action.LaunchSimBundle)) {
				var config = new SimulatorLaunchConfig { Device = device, AppBundle = new PlistBasedAppBundle (Path.GetFullPath (app_path)) };
				config.DontInstall = didInstall;
				CompleteLaunchConfig (config);

				await SimController.LaunchAsync (config);

				exitedTask = exitedTask ?? config.ExitedTask;
			}

			if (exitedTask is not null && (!wait_for_exit.HasValue || wait_for_exit.GetValueOrDefault ()))
				await exitedTask;
		}

		/// <summary>
		/// Schedules the action once on the main run loop through a zero-delay timer in the common
		/// modes. The timer variable is declared first so the callback can dispose of its own timer
		/// after running the action.
		/// </summary>
		public static void InvokeOnRunLoop (System.Action action)
		{
			NSTimer timer = null;
			timer = NSTimer.CreateTimer (0, (v) => {
				action ();
				timer.Dispose ();
			});
			NSRunLoop.Main.AddTimer (timer, NSRunLoopMode.Common);
		}

		/// <summary>
		/// Prints the elapsed time only when --time was given more times than level. With one
		/// --time, level-0 messages print and level-1 messages do not.
		/// </summary>
		public static void Watch (string message, int level)
		{
			if (watch is not null && watch_level > level)
				Console.WriteLine ("{0}: {1} ms", message, watch.ElapsedMilliseconds);
		}
	}
}

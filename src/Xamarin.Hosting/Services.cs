/*
 * Loads Xcode's private device and simulator frameworks into the process, then uses them to
 * install, launch, observe and terminate apps on simulators and devices. Initialize is the entry
 * step: it locates Xcode, dlopens the frameworks in a fixed order, registers the assembly with the
 * Objective-C runtime and can scan Xcode plug-ins, so the bindings used by the other methods can
 * resolve. Simulator work goes through SimDevice (boot, install, launch, watchdog plist edits).
 * Device work sends DTX messages over instruments channels, and ProcessObserver receives the
 * callbacks and forwards launch, output and exit events to the LaunchConfig. Shared state lives in
 * static members such as Verbosity, the Xcode-tool switches and Initialized, and a debugger port
 * reaches launched apps both through the environment and through a System V shared memory segment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CoreFoundation;
using Foundation;
using ObjCRuntime;
using Xamarin.Hosting.Bindings;
using Xamarin.MacDev;
using Xamarin.Launcher;
using Xamarin.Localization.Mlaunch;
using Xamarin.Utils;

namespace Xamarin.Hosting {
	/// <summary>
	/// Every member is static, so settings such as Verbosity, UseSimCtl and UseDeviceCtl apply to
	/// every caller in the process at once.
	/// </summary>
	public static class Services {
		//
		// Setup
		//
		internal static bool CanRegisterNow;

		//
		// Logging
		//
		[DllImport ("/System/Library/Frameworks/Foundation.framework/Foundation")]
		static extern void NSLog (IntPtr format, IntPtr s);

		/// <summary>
		/// ftok, shmget, shmat and shmdt are used by CreateDebugConfigurationSharedMemory;
		/// SetLastError lets the errno of a failing call be read back with
		/// Marshal.GetLastWin32Error and turned into text through strerror.
		/// </summary>
		[DllImport ("/usr/lib/libc.dylib", SetLastError = true)]
		static extern int ftok (string path, int id);

		[DllImport ("/usr/lib/libc.dylib", SetLastError = true)]
		static extern int shmget (int key, int size, int shmflg);

		[DllImport ("/usr/lib/libc.dylib", SetLastError = true)]
		static extern IntPtr shmat (int shmid, IntPtr shmaddr, int shmflg);

		[DllImport ("/usr/lib/libc.dylib", SetLastError = true)]
		static extern int shmdt (IntPtr shmaddr);

		/// <summary>
		/// Returns a pointer to the C message text for an errno value; callers convert it with
		/// Marshal.PtrToStringAuto.
		/// </summary>
		[DllImport ("/usr/lib/libc.dylib")]
		internal static extern IntPtr strerror (int errno);

		/// <summary>
		/// Global log threshold. With 0, Log prints nothing at all. Each Log(int, ...) call prints
		/// only when its level is at or below this value: with Verbosity 2, a level-3 message is
		/// dropped and a level-2 one is printed.
		/// </summary>
		public static int Verbosity {
			get; set;
		}

		/// <summary>
		/// Log(string) tests this, so even a level-0 message is dropped while Verbosity is 0.
		/// </summary>
		public static bool Verbose {
			get { return Verbosity > 0; }
		}

		/// <summary>
		/// The level is checked before formatting, so a suppressed message never runs
		/// string.Format.
		/// </summary>
		internal static void Log (int min_verbosity, string msg, params object [] args)
		{
			if (min_verbosity > Verbosity)
				return;

			Log (string.Format (msg, args));
		}

		/// <summary>
		/// No string.Format is applied here, so braces in msg are printed literally.
		/// </summary>
		internal static void Log (int min_verbosity, string msg)
		{
			if (min_verbosity > Verbosity)
				return;

			Log (msg);
		}

		/// <summary>
		/// Every overload ends here. On macOS 10.12 or later the text goes to standard output.
		/// Earlier systems send it through NSLog with a fixed "%@" format, so percent signs in msg
		/// are printed as-is and not read as format specifiers.
		/// </summary>
		internal static void Log (string msg)
		{
			if (!Verbose)
				return;

			if (Sierra)
				Console.WriteLine ("Xamarin.Hosting: {0}", msg);
			else {
				using (var format = new NSString ("Xamarin.Hosting: %@")) {
					using (var str = new NSString (msg)) {
						NSLog (format.Handle, str.Handle);
					}
				}
			}
		}

		/// <summary>
		/// Formats unconditionally, even with logging off, because the verbosity test only happens
		/// afterwards in Log(string).
		/// </summary>
		internal static void Log (string msg, params object [] args)
		{
			Log (string.Format (msg, args));
		}

		//
		// Init
		//
		public static bool Initialized { get; private set; }

		/// <summary>
		/// Evaluated once at type initialization and again in Initialize; true on macOS 10.12 or
		/// later, which selects the Console path in Log.
		/// </summary>
		static bool Sierra { get; set; } = PlatformHelper.CheckSystemVersion (10, 12);

		/// <summary>
		/// Explicit overrides. Null means the value is derived from the Xcode version each time the
		/// property is read.
		/// </summary>
		static bool? use_sim_ctl;
		static bool? use_device_ctl;

		/// <summary>
		/// Without an override, true only when the located Xcode's major version is 15 or higher.
		/// If no version is known, the lifted comparison of null with 15 gives false. Once set, the
		/// value is pinned, because the setter takes a plain bool.
		/// </summary>
		public static bool UseSimCtl {
			get { return use_sim_ctl ?? XcodeLocator.XcodeVersion?.Major >= 15; }
			set { use_sim_ctl = value; }
		}

		/// <summary>
		/// Same rule as UseSimCtl but stored separately, so the two can be overridden
		/// independently; UseDeviceCtlForDevice also requires the device itself to support it.
		/// </summary>
		public static bool UseDeviceCtl {
			get { return use_device_ctl ?? XcodeLocator.XcodeVersion?.Major >= 15; }
			set { use_device_ctl = value; }
		}

		public static bool UseAMDevice { get; set; } = true;

		/// <summary>
		/// Expects the Developer directory inside an Xcode bundle and strips two path levels to
		/// reach the bundle. For example, /Applications/Xcode.app/Contents/Developer becomes
		/// /Applications/Xcode.app, and that path is what XcodeLocator.Initialize receives.
		/// </summary>
		public static void SetXcodeLocation (string developerDir)
		{
			// developerDir is Xcode.app/Contents/Developer
			XcodeLocator.Initialize (Path.GetDirectoryName (Path.GetDirectoryName (developerDir)));
		}

		/// <summary>
		/// Case-insensitive parse in which a null or empty value counts as true. For example, "Yes"
		/// lowers to "yes" and gives true, "0" gives false, and "maybe" sets result to false and
		/// returns false so the caller can tell it was not understood.
		/// </summary>
		public static bool TryParseBool (string value, out bool result)
		{
			switch (value?.ToLowerInvariant ()) {
			case null: case "": case "true": case "yes": case "1":
				result = true;
				return true;
			case "false": case "no": case "0":
				result = false;
				return true;
			}
			result = false;
			return false;
		}

		/// <summary>
		/// Copies every entry under a prefixed key: prefix "P_" turns {A=1} into {P_A=1}. A null
		/// environment gives an empty dictionary rather than null, and the input dictionary is not
		/// changed.
		/// </summary>
		public static Dictionary<string, string> ComputeCtlEnvironment (Dictionary<string, string> environment, string prefix)
		{
			var rv = new Dictionary<string, string> ();
			if (environment is not null) {
				foreach (var kvp in environment)
					rv [prefix + kvp.Key] = kvp.Value;
			}
			return rv;
		}

		/// <summary>
		/// The global switch is checked first, so device discovery is skipped entirely when
		/// UseDeviceCtl is false; otherwise the discovered device's SupportsDeviceCtl decides.
		/// </summary>
		public static async Task<bool> UseDeviceCtlForDevice (string deviceName)
		{
			if (!UseDeviceCtl)
				return false;
			var device = await DeviceDiscovery.FindDeviceAsync (deviceName);
			return device.SupportsDeviceCtl;
		}

		// provideAssets: the assets provider needs Xcode's plug-in frameworks; useCoreSimulator: the simulator is driven through CoreSimulator.
		public static void Initialize (bool provideAssets, bool useCoreSimulator)
		{
			// When neither the assets provider nor CoreSimulator is needed, nothing is loaded and
			// Initialized keeps its current value.
			if (!provideAssets && !useCoreSimulator)
				return;
			// Reuses the Xcode location already known to XcodeLocator and enables plug-in loading
			// only when assets are to be provided.
			Initialize (XcodeLocator.XcodeLocation, provideAssets);
		}

		/// <summary>
		/// Does nothing after a successful first run. Initialized is set only on the last line, so
		/// a throw part-way (an old Xcode, a framework that fails to open, a missing SimDevice
		/// class) leaves it false, and a later call repeats the whole sequence.
		/// </summary>
		public static void Initialize (string xcode_location = null, bool enable_xcode_plugins = false)
		{
			// Rejects a non-64-bit process before any native work is attempted.
			if (IntPtr.Size != 8)
				throw new HostingException (1, "This library only runs in a 64bit process.");

			if (Initialized)
				return;

			// Recomputed here as well as in the property initializer.
			Sierra = PlatformHelper.CheckSystemVersion (10, 12);

			// xcode_location is passed through as given, including null.
			XcodeLocator.Initialize (xcode_location);

			Log ("Xamarin.Hosting");
			Log ("    Version: {0} ({1})", "cf9f7409e9", "main");
			Log ("    Xcode: {0}", XcodeLocator.XcodeLocation);
			Log ("    Xcode Version: {0}", XcodeLocator.XcodeVersion);
			Log ("    Verbosity: {0}", Verbosity);

			// check for Xcode version to be at least 6.0
			if (XcodeLocator.XcodeVersion < new Version (6, 0))
				throw new HostingException (2, MLResources.HE0002_A);

			// Frameworks are opened before the assembly is registered and before the SimDevice
			// class lookup below; that lookup returns a zero handle when the class has not been
			// loaded.
			LoadFrameworks ();

			// Set to true just before registration; this class never resets it.
			CanRegisterNow = true;

			Runtime.RegisterAssembly (typeof (Services).Assembly);

			// Plug-ins are loaded after registration, because LoadXcodePlugins calls bound classes
			// such as DVTPlugInManager and DVTPlatform.
			if (enable_xcode_plugins)
				LoadXcodePlugins ();

			// A zero class handle means CoreSimulator did not supply SimDevice, which every
			// simulator path here relies on, so initialization stops with HE0013.
			if (Class.GetHandle (typeof (SimDevice)) == IntPtr.Zero)
				throw new HostingException (13, MLResources.HE0013);

			Initialized = true;
		}

		/// <summary>
		/// Opens Xcode's shared frameworks, CoreSimulator and, when needed, Xcode's bundled Swift
		/// libraries with dlopen, in the listed order and with paths chosen by Xcode major version.
		/// Entries passed false are optional and skipped quietly when absent. It then sets Xcode's
		/// developer-path defaults and loads all platforms; LoadXcodePlugins later enumerates those
		/// platforms through DVTPlatform.AllPlatforms.
		/// </summary>
		static void LoadFrameworks ()
		{
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTFoundation.framework", "Versions", "A", "DVTFoundation"));
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTiPhoneSimulatorRemoteClient.framework", "DVTiPhoneSimulatorRemoteClient"), false);
			// From Xcode 9 on, CoreSimulator is taken from the system-wide /Library/Developer
			// location; older versions use the copy inside the Xcode bundle.
			if (XcodeLocator.XcodeVersion.Major >= 9) {
				LoadFramework ("/Library/Developer/PrivateFrameworks/CoreSimulator.framework/CoreSimulator");
			} else {
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Developer", "Library", "PrivateFrameworks", "CoreSimulator.framework", "CoreSimulator"));
			}
			if (XcodeLocator.XcodeVersion.Major >= 13)
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTDeviceFoundation.framework", "DVTDeviceFoundation"));
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DTDeviceKitBase.framework", "DTDeviceKitBase"));
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTKit.framework", "DVTKit"));
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DTDeviceKit.framework", "DTDeviceKit"));
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DTXConnectionServices.framework", "DTXConnectionServices"));
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTSourceControl.framework", "DVTSourceControl"));
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTServices.framework", "DVTServices"));
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTPortal.framework", "DVTPortal"));
			// Xcode 8 and later also need the Swift libraries and the extra DVT frameworks below.
			if (XcodeLocator.XcodeVersion.Major >= 8) {
				// When /usr/lib/swift exists, the system Swift runtime is used and Xcode's bundled
				// libswift dylibs are not opened.
				if (!UsesSystemSwift) {
					LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "libswiftCore.dylib"));
					LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "libswiftDarwin.dylib"));
					LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "libswiftObjectiveC.dylib"));
					LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "libswiftDispatch.dylib"));
					LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "libswiftCoreFoundation.dylib"));
					LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "libswiftXPC.dylib"));
					LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "libswiftos.dylib"), false);
					LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "libswiftIOKit.dylib"));
					LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "libswiftCoreGraphics.dylib"));
					LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "libswiftFoundation.dylib"));
					LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "libswiftCoreData.dylib"));
					LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "libswiftCoreImage.dylib"));
					LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "libswiftQuartzCore.dylib"), false);
					LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "libswiftAppKit.dylib"));
				}
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTDocumentation.framework", "DVTDocumentation"));
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTAnalyticsClient.framework", "DVTAnalyticsClient"));
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "XCServices.framework", "XCServices"), false);
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTAppStoreConnect.framework", "DVTAppStoreConnect"), false);
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "ContentDeliveryServices.framework", "ContentDeliveryServices"), false);
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTITunesSoftwareServiceFoundation.framework", "DVTITunesSoftwareServiceFoundation"), false);
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTITunesSoftware.framework", "DVTITunesSoftware"), false);
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTProducts.framework", "DVTProducts"), false);
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTProductsUI.framework", "DVTProductsUI"), false);
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTAnalytics.framework", "DVTAnalytics"));
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "SourceKit.framework", "SourceKit"));

			}
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "IDEFoundation.framework", "IDEFoundation"));
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "IDEProducts.framework", "IDEProducts"), false);

			// These calls need classes from the frameworks opened above, IDEDeveloperPaths among
			// them, so they come last. LoadAllPlatforms fills the list that
			// DVTPlatform.AllPlatforms returns.
			DVTDeveloperPaths.InitializeApplicationDirectoryName ("Xcode");
			DVTDeveloperPaths.SetDefaultDeveloperPathsClass (Class.GetHandle ("IDEDeveloperPaths"));
			IntPtr errorptr;
			DVTPlatform.LoadAllPlatforms (out errorptr);
		}

		/// <summary>
		/// True when the OS ships a Swift runtime directory; the check runs again on every read.
		/// </summary>
		static bool UsesSystemSwift {
			get {
				return Directory.Exists ("/usr/lib/swift");
			}
		}

		/// <summary>
		/// Loads the IDE, Interface Builder and debug-hierarchy frameworks. It then points Xcode's
		/// plug-in manager at Xcode's PlugIns folder plus every core plug-in directory from the
		/// generic and per-platform search paths, declares the capabilities plug-ins may use, and
		/// scans. LoadFrameworks must have run first, since this uses DVTPlatform.AllPlatforms and
		/// DVTDeveloperPaths.DefaultPaths.
		/// </summary>
		static void LoadXcodePlugins ()
		{
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DTGraphKit.framework", "DTGraphKit"));
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTDeveloperModeHelper.framework", "DVTDeveloperModeHelper"));
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DADocSetAccess.framework", "DADocSetAccess"), false);
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DADocSetManagement.framework", "DADocSetManagement"), false);
			// At most one of these two is opened: DVTAnalyticsKit for Xcode 12 and later,
			// DVTProducts for 8 through 11, and neither below 8.
			if (XcodeLocator.XcodeVersion.Major >= 12) {
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTAnalyticsKit.framework", "DVTAnalyticsKit"), false);
			} else if (XcodeLocator.XcodeVersion.Major >= 8) {
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DVTProducts.framework", "DVTProducts"), false);
			}
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "IDEKit.framework", "IDEKit"));
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "IBFoundation.framework", "IBFoundation"), false);
			if (XcodeLocator.XcodeVersion.Major >= 13)
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "AssetCatalogFoundation.framework", "AssetCatalogFoundation"), false);
			LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Frameworks", "IBAutolayoutFoundation.framework", "IBAutolayoutFoundation"));
			if (XcodeLocator.XcodeVersion.Major >= 9) {
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DebugHierarchyFoundation.framework", "DebugHierarchyFoundation"));
				LoadFramework (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "SharedFrameworks", "DebugHierarchyKit.framework", "DebugHierarchyKit"));
			}

			// Search paths, extensions and capabilities are all added before ScanForPlugIns, which
			// runs last.
			var pm = DVTPlugInManager.DefaultPluginManager;
			var searchPaths = pm.MutableSearchPaths;
			searchPaths.Add ((NSString) Path.Combine (XcodeLocator.XcodeLocation, "Contents", "PlugIns"));

			// Add all the plugin paths from all the platforms.
			var sp = DVTDeveloperPaths.DefaultPaths.CorePlugInSearchPathForPlatform (null);
			// A null platform gives the platform-independent search path. The loop after it adds
			// each platform's own directories, so a directory listed in both may be added more
			// than once.
			var filePaths = sp.SearchDirectoryFilePaths;
			foreach (var k in filePaths) {
				searchPaths.Add ((NSString) k.PathString);
			}
			foreach (var dvtplatform in DVTPlatform.AllPlatforms) {
				var sp2 = DVTDeveloperPaths.DefaultPaths.CorePlugInSearchPathForPlatform (dvtplatform);
				var platformFilePaths = sp2.SearchDirectoryFilePaths;
				foreach (var k in platformFilePaths) {
					searchPaths.Add ((NSString) k.PathString);
				}
			}

			// Only bundles with the ideplugin extension are considered, and the capabilities
			// listed here are the ones the manager exposes to plug-ins.
			pm.MutablePathExtensions.Add ((NSString) "ideplugin");
			pm.MutableExposedCapabilities.Add ((NSString) "build-system");
			pm.MutableExposedCapabilities.Add ((NSString) "core-data");
			pm.MutableExposedCapabilities.Add ((NSString) "appkit");
			pm.MutableExposedCapabilities.Add ((NSString) "user-interface");
			pm.MutableExposedCapabilities.Add ((NSString) "foundation");

			// From Xcode 13 on, each platform identifier is exposed as a capability as well.
			if (XcodeLocator.XcodeVersion.Major >= 13) {
				foreach (var platform in DVTPlatform.AllPlatforms)
					pm.MutableExposedCapabilities.Add (platform.Identifier);
			}

			IntPtr errorptr;
			// Scanning runs only after every search path, extension and capability is in place.
			pm.ScanForPlugIns (out errorptr);
			Log (3, "Loaded Xcode plugins successfully.");
		}

		/// <summary>
		/// A missing file is not fatal: it produces warning HE0003 only when warnIfMissing is true,
		/// and a null or empty path is ignored. A file that exists but cannot be opened throws
		/// HE0004 with the loader's message appended on its own line.
		/// </summary>
		static void LoadFramework (string framework, bool warnIfMissing = true)
		{
			if (string.IsNullOrEmpty (framework))
				return;

			if (!File.Exists (framework)) {
				if (warnIfMissing)
					ErrorHelper.Warning (3, MLResources.HE0003_B, Path.GetFileName (framework), framework);
				return;
			}

			// Clears any pending loader error, so the dlerror read after a failed dlopen describes
			// this call and not an earlier one.
			Dlfcn.dlerror ();
			// The handle is only compared with zero; the library stays loaded for the rest of the
			// process.
			var h = Dlfcn.dlopen (framework, 1);
			if (h == IntPtr.Zero) {
				var error = Dlfcn.dlerror ();
				if (!string.IsNullOrEmpty (error))
					error = "\n" + error;
				throw new HostingException (4, MLResources.HE0004, Path.GetFileName (framework), framework, error);
			}

			Log (3, "Loaded {0}", framework);
		}

		/// <summary>
		/// Watch operations need Xcode 6.2 or later; older versions throw ML0012 naming the located
		/// Xcode and its version.
		/// </summary>
		static void VerifyWatchVersion ()
		{
			if (XcodeLocator.XcodeVersion < new Version (6, 2))
				throw ErrorHelper.CreateError (12, MLResources.ML0012, "The Watch simulator", new Version (6, 2), XcodeLocator.XcodeVersion, XcodeLocator.XcodeLocation);
		}

		/// <summary>
		/// The environment can contain a __XAMARIN_DEBUG_PORT__=[DebuggerTcpRemoteEndpoint port] to launch the application with debugging enabled.
		/// </summary>
		/// <param name="environment"></param>
		public static void PrepareAppLaunch (Dictionary<string, string> environment)
		{
			// Changes the given environment in place, so it must not be null. A parsable
			// __XAMARIN_DEBUG_PORT__ value is also written to shared memory, while an unparsable
			// one is skipped: "12345" is written, "abc" is not.
			foreach (var kvp in environment) {
				if (kvp.Key != "__XAMARIN_DEBUG_PORT__")
					continue;

				if (int.TryParse (kvp.Value, out var port))
					CreateDebugConfigurationSharedMemory (port);
			}

			// OS_ACTIVITY_DT_MODE defaults to YES unless the caller already set it or set
			// IDE_DISABLED_OS_ACTIVITY_DT_MODE; only the presence of the opt-out key matters, not
			// its value.
			if (!environment.ContainsKey ("IDE_DISABLED_OS_ACTIVITY_DT_MODE") && !environment.ContainsKey ("OS_ACTIVITY_DT_MODE"))
				environment ["OS_ACTIVITY_DT_MODE"] = "YES";
			// Existing values are kept; NSUnbufferedIO is added with YES only when it is missing.
			if (!environment.ContainsKey ("NSUnbufferedIO"))
				environment ["NSUnbufferedIO"] = "YES";
		}

		/// <summary>
		/// Tells the container device's instruments server that a watch app for appId is about to
		/// be installed. A failed reply is resent while attempt++ &lt; 10 holds, which allows up to
		/// 10 retries and 11 sends in total. A final failure is only logged, so installation
		/// continues either way.
		/// </summary>
		static async Task NotifyWatchInstallationAsync (IDevice containerDevice, string appId)
		{
			var instruments = await containerDevice.GetPrimaryInstrumentsServerAsync ();
			var watch_process_control = instruments.CreateWatchProcessControlChannel ();
			var msg = DTXMessage.Create ("willInstallWatchAppForCompanionIdentifier:", appId);
			var reply = await watch_process_control.SendControlAsync (msg);
			var attempt = 0;
			while (reply.ErrorStatus != 0 && attempt++ < 10) {
				Log ("Could not notify watch installation: {0} (ErrorStatus: {1}), trying again", reply.Error, reply.ErrorStatus);
				reply = await watch_process_control.SendControlAsync (msg);
			}
			if (reply.ErrorStatus != 0) {
				Log ("Could not notify watch installation: {0} (ErrorStatus: {1}).", reply.Error, reply.ErrorStatus);
			} else {
				Log ("Notified watch installation: {0}", reply);
			}
		}

		/// <summary>
		/// Returns the host's IPv4 addresses as strings. A DNS failure, or no addresses at all, is
		/// logged and gives an empty array rather than an exception.
		/// </summary>
		static string [] GetHostIPAddresses ()
		{
			var ipaddrs = new List<IPAddress> ();
			try {
				ipaddrs.AddRange (Dns.GetHostEntry (Dns.GetHostName ()).AddressList);
			} catch (Exception e) {
				Log ("Could not resolve host IPs for debugger settings: {0}", e.Message);
			}
			if (ipaddrs is null || ipaddrs.Count == 0)
				Log ("This machine does not have any network adapters. This is required when debugging or profiling on device.");

			// filter out IP6 addresses, and convert the rest to strings
			var rv = ipaddrs.Where ((v) => v.AddressFamily == AddressFamily.InterNetwork).Select ((v) => v.ToString ()).ToArray ();
			return rv;
		}

		// Quotes a single command line argument so that quotes and backslashes in it are passed through literally.
		static string QuoteArgument (string value)
		{
			// Backslashes are doubled before quotes are escaped, so the backslashes added for
			// quotes are not doubled again. For example, a"b\c becomes "a\"b\\c", and null becomes
			// "".
			return "\"" + (value ?? string.Empty).Replace ("\\", "\\\\").Replace ("\"", "\\\"") + "\"";
		}

		/// <summary>
		/// Asks the device's instruments server to observe and launch an app extension, or the
		/// watch extension when a watch device is set. A ProcessObserver is made the xpc control
		/// channel's dispatch target so that launch, output and exit callbacks reach config. The
		/// observer also holds the process control channel, which it later uses to observe the
		/// launched pid.
		/// </summary>
		public static async Task ObserveExtensionAsync (LaunchConfig config)
		{
			config.AppBundle.Validate ();

			// A non-null WatchDevice switches both the target device and the observed identifier
			// to the watch side.
			var isWatchObserve = config.WatchDevice != null;
			var device = isWatchObserve ? config.WatchDevice : config.Device;
			var observeId = isWatchObserve ? config.AppBundle.WatchExtensionBundleIdentifier : config.AppBundle.BundleIdentifier;
			var extensionIdentifier = config.AppBundle.InfoPList.NSExtensionPointIdentifier;

			Log ("Observing {0} on '{1}'", observeId, device.DescriptiveName);

			// The environment is completed here, before it is copied into the request below, so
			// the debug-port handling and default keys are included.
			PrepareAppLaunch (config.Environment);

			// The observer's protocols must be registered before a ProcessObserver becomes a
			// dispatch target; repeated calls return at once.
			Services.ProcessObserver.Initialize ();
			if (device == null)
				throw new ArgumentNullException (nameof (device));
			if (string.IsNullOrEmpty (observeId))
				throw new ArgumentNullException (nameof (observeId));
			if (!device.SupportsFeature ("com.apple.instruments.remoteserver"))
				throw ErrorHelper.CreateError (16, MLResources.ML0016, device.DescriptiveName, device.UDID, "com.apple.instruments.remoteserver");

			// config.Device always has its developer disk image mounted, and the watch gets one
			// too when a watch extension is observed.
			await config.Device.MountDeveloperDiskImageAsync ();
			if (isWatchObserve)
				await config.WatchDevice.MountDeveloperDiskImageAsync ();

			Log ("Starting instruments server on '{0}'", device.DescriptiveName);
			var xpc_instruments = await device.GetPrimaryInstrumentsServerAsync ();
			Log ("Started instruments server on '{0}'", device.DescriptiveName);

			// Both the xpc control and the process control services must report a positive
			// capability version; zero or below throws ML0016 naming the missing service.
			if (xpc_instruments.RemoteCapabilityVersion ("com.apple.instruments.server.services.device.xpccontrol") <= 0)
				throw ErrorHelper.CreateError (16, MLResources.ML0016, device.DescriptiveName, device.UDID, "com.apple.instruments.server.services.device.xpccontrol");
			if (xpc_instruments.RemoteCapabilityVersion ("com.apple.instruments.server.services.processcontrol") <= 0)
				throw ErrorHelper.CreateError (16, MLResources.ML0016, device.DescriptiveName, device.UDID, "com.apple.instruments.server.services.processcontrol");

			var xpcIdentifier = (NSString) observeId;
			var xpccontrol = xpc_instruments.MakeChannelWithIdentifier ("com.apple.instruments.server.services.device.xpccontrol");
			var processcontrol = xpc_instruments.MakeChannelWithIdentifier ("com.apple.instruments.server.services.processcontrol");
			// The observer keeps the process control channel and config, so its callbacks can
			// report launches and exits and start observing the launched pid.
			xpccontrol.SetDispatchTarget (new ProcessObserver {
				ProcessControl = processcontrol,
				StdOutPath = config.StdoutPath,
				Config = config,
			});
			xpccontrol.SetMessageHandler ((v) => {
				Log ("XPC control message received: {0}", v);
			});
			config.Exited += (sender, e) => {
				// The lifetime of 'xpccontrol' is attached to the lifetime of the dispatch target, so
				// release the channel once the observed process has exited.
				xpccontrol.Dispose ();
			};

			var environment = new NSMutableDictionary ();
			if (config.Environment != null) {
				foreach (var kvp in config.Environment)
					environment.Add ((NSString) kvp.Key, (NSString) kvp.Value);
			}

			// Without arguments in config, null is placed in the message.
			NSArray arguments = null;
			if (config.Arguments != null)
				arguments = NSArray.FromStrings (config.Arguments.ToArray ());

			var options = new NSMutableDictionary {
				{ (NSString) "EnableExtension", new NSNumber (1) },
				{ (NSString) "DisableMemoryLimits", NSNumber.FromBoolean (config.DisableMemoryLimits) },
			};

			// StartSuspendedKey=false is added only when no native debugger will wait or attach;
			// otherwise the key is left out.
			if (!config.WaitForNativeDebugger && !config.AttachNativeDebugger)
				options.Add ((NSString) "StartSuspendedKey", new NSNumber (false));

			int requesting_process;
			// Only keyboard extensions (System) send a requesting process of -1; hosted, unhosted
			// and unrecognized extension points all send 0.
			switch (GetDebugMode (extensionIdentifier)) {
			case DebugMode.Hosted:
				requesting_process = 0;
				break;
			case DebugMode.System:
				requesting_process = -1;
				break;
			case DebugMode.Unhosted:
				requesting_process = 0;
				break;
			default:
				requesting_process = 0;
				break;
			}

			// Each argument is preceded by the numeric code the message builder takes for it, and
			// the list ends with 0 and null.
			var msg = DTXMessage.MessageWithSelector (new Selector ("observeServicesWithIdentifier:requestingProcess:environment:arguments:options:"), 11, xpcIdentifier, 3, requesting_process, 11, environment, 11, arguments, 11, options, 0, null);
			Log ("Requesting xpc observation on: '{0}' for '{1}'\n\tArguments: {2}\n\tEnvironment variables: {3}\n\tOptions: {4}\n\tMessage: {5}", device.DescriptiveName, xpcIdentifier, arguments?.ToString ().Replace ("\n", " "), environment?.ToString ().Replace ("\n", " "), options?.ToString ().Replace ("\n", " "), msg);
			var reply = await xpccontrol.SendControlAsync (msg);
			var retry_count = 0;
			// ErrorStatus 2 is treated as an interrupted request and resent up to 10 more times.
			// Any other non-zero status, or a 2 that persists after the retries, throws ML0047.
			while (reply.ErrorStatus == 2 && retry_count++ < 10) {
				// The request was interrupted, just retry.
				Log ("Observe request was interrupted: {0} = {1}. Retrying", reply.Error, reply.ErrorStatus);
				reply = await xpccontrol.SendControlAsync (msg);
			}
			if (reply.ErrorStatus != 0) {
				Log ("Observe request failed: {0} = {1}", reply.Error, reply.ErrorStatus);
				throw ErrorHelper.CreateError (47, MLResources.ML0047, reply.Error, reply.ErrorStatus);
			}
			Log ("Successfully requested XPC observation: {0}", reply);
		}

		/// <summary>
		/// Launch a watchOS app on a device.
		///
		/// The error codes that can be thrown are:
		///  * ML0012
		///  * ML0016: if the device doesn't support the remote server, XPC control or process control
		///  * ML0017
		///  * ML0038
		///  * ML0040
		///  * ML0042
		///  * ML0047
		/// </summary>
		public static async Task LaunchWatchOSAppAsync (LaunchConfig config)
		{
			// Only a watchOS app bundle is accepted; its container bundle supplies the companion
			// identifier used in the launch message.
			if (!config.AppBundle.IsWatchOSApp)
				throw ErrorHelper.CreateError (40, MLResources.ML0040, config.AppBundle.BundlePath);
			config.AppBundle.Validate ();

			var device = config.Device;
			var watch_device = config.WatchDevice;
			var watchAppId = config.AppBundle.BundleIdentifier;
			var watchExtensionId = config.AppBundle.WatchExtensionBundleIdentifier;
			var appId = config.AppBundle.ContainerBundle.BundleIdentifier;
			// Only the watch-mode bits of LaunchMode are kept for the switch below.
			var mode = config.LaunchMode & LaunchMode.WatchModeMask;
			var jsonFile = config.WatchNotificationFile;

			Log ("Launching {0} (with extension {2}) on '{1}'", watchAppId, device.DescriptiveName, watchExtensionId);

			// Debug tunnelling is applied only to device launches.
			if (config is DeviceLaunchConfig) {
				if (Verbosity >= 5) {
					Log ("Original arguments: {0}", string.Join (" ", config.Arguments.ToArray ()));
					Log ("Original environment:");
					foreach (var kvp in config.Environment)
						Log ("    {0}={1}", kvp.Key, kvp.Value);
				}

				SdbHttpTunnel tunnel = null;
				// With a parsable debug port, an HTTP tunnel is started on the IDE port and the
				// app is pointed at the tunnel. The environment port, any argument equal to the
				// old port and any "wifi" argument are rewritten: with IDE port 10000 and tunnel
				// port 20000, arguments [wifi, 10000] become [http, 20000]. Native debugger
				// attachment is forced on, which also keeps StartSuspendedKey out of
				// ObserveExtensionAsync's options.
				if (config.Environment.ContainsKey ("__XAMARIN_DEBUG_PORT__")) {
					int ide_port;
					if (int.TryParse (config.Environment ["__XAMARIN_DEBUG_PORT__"], out ide_port)) {
						tunnel = new SdbHttpTunnel (ide_port);
						tunnel.Start ();
						config.Environment ["__XAMARIN_DEBUG_PORT__"] = tunnel.TunnelPort.ToString ();
						config.AttachNativeDebugger = true;

						for (int i = 0; i < config.Arguments.Count; i++) {
							if (config.Arguments [i] == "wifi") {
								config.Arguments [i] = "http";
							} else if (config.Arguments [i] == ide_port.ToString ()) {
								config.Arguments [i] = tunnel.TunnelPort.ToString ();
							}
						}
						// The debug hosts and the debug mode are defaults only; values the caller
						// already set are kept.
						if (!config.Environment.ContainsKey ("__XAMARIN_DEBUG_HOSTS__"))
							config.Environment ["__XAMARIN_DEBUG_HOSTS__"] = string.Join (";", GetHostIPAddresses ());
						if (!config.Environment.ContainsKey ("__XAMARIN_DEBUG_MODE__"))
							config.Environment ["__XAMARIN_DEBUG_MODE__"] = "http";
						// The tunnel learns the app's pid once config raises Launched.
						config.Launched += (s, a) => {
							tunnel.Pid = a.Pid;
						};
					}
				}

				if (Verbosity >= 5) {
					Log ("Updated arguments: {0}", string.Join (" ", config.Arguments.ToArray ()));
					Log ("Updated environment:");
					foreach (var kvp in config.Environment)
						Log ("    {0}={1}", kvp.Key, kvp.Value);
				}
			}

			VerifyWatchVersion ();
			if (device == null)
				throw new ArgumentNullException (nameof (device));
			if (string.IsNullOrEmpty (watchAppId))
				throw new ArgumentNullException (nameof (watchAppId));
			if (string.IsNullOrEmpty (watchExtensionId))
				throw new ArgumentNullException (nameof (watchExtensionId));

			NSString launchMode = null;
			// Default, Glance and Complication reject a notification file, Notification requires
			// an existing one, and any other mode throws ML0017. Default leaves launchMode null,
			// so no IDEWatchLaunchMode option is sent.
			switch (mode) {
			case LaunchMode.WatchDefault:
				if (jsonFile != null)
					throw new ArgumentOutOfRangeException (nameof (jsonFile), "Can't specify 'jsonFile' when launch mode is 'Default'");
				break;
			case LaunchMode.WatchGlance:
				launchMode = (NSString) "IDEWatchLaunchMode-Glance";
				if (jsonFile != null)
					throw new ArgumentOutOfRangeException (nameof (jsonFile), "Can't specify 'jsonFile' when launch mode is 'Glance'");
				break;
			case LaunchMode.WatchComplication:
				launchMode = (NSString) "IDEWatchLaunchMode-Complication";
				if (jsonFile != null)
					throw new ArgumentOutOfRangeException (nameof (jsonFile), "Can't specify 'jsonFile' when launch mode is 'Complication'");
				break;
			case LaunchMode.WatchNotification:
				launchMode = (NSString) "IDEWatchLaunchMode-Notification";
				if (string.IsNullOrEmpty (jsonFile))
					throw new ArgumentOutOfRangeException (nameof (jsonFile), "Must specify 'jsonFile' when launch mode is 'Notification'");
				if (!File.Exists (jsonFile))
					throw new FileNotFoundException ("File not found", jsonFile);
				break;
			default:
				throw ErrorHelper.CreateError (17, MLResources.ML0017, mode.ToString ());
			}

			// Observation is set up before the launch request, so the ProcessObserver is already
			// in place when the extension starts and can complete config.LaunchedTask.
			await ObserveExtensionAsync (config);

			var deviceInstruments = await device.GetPrimaryInstrumentsServerAsync ();
			var watch_process_control = deviceInstruments.CreateWatchProcessControlChannel ();

			var dict = new NSMutableDictionary ();

			if (launchMode != null)
				dict.Add ((NSString) "IDEWatchLaunchMode", launchMode);

			if (mode == LaunchMode.WatchNotification) {
				// The notification file must parse as JSON; otherwise HostingException 10 is
				// thrown with the deserializer's error.
				using (var data = NSData.FromFile (jsonFile)) {
					var payload = NSJsonSerialization.Deserialize (data, 0, out var error);
					if (payload == null)
						throw new HostingException (10, "Could not parse the file '{0}': {1}", jsonFile, error.ToString ());
					dict.Add ((NSString) "IDEWatchNotificationPayload", payload);
				}
			}

			// The launch message names the container app's identifier, not the watch app's.
			var msg = DTXMessage.MessageWithSelector (new Selector ("launchWatchAppForCompanionIdentifier:options:"), appId, dict, IntPtr.Zero);

			// Up to 10 launch requests are sent, each followed by a wait of up to 60 seconds for
			// config.LaunchedTask. A failed reply is tolerated only when the app has already
			// launched; otherwise ML0038 is thrown at once. If every wait times out, ML0042 is
			// thrown.
			var attempts = 10;
			var attemptsLeft = attempts;
			var launchCompletedTask = config.LaunchedTask;
			var done = false;
			var timeout = TimeSpan.FromSeconds (60);
			DTXMessage reply;
			do {
				Log ("Requesting launch of watch app for '{1}' on '{0}':\n\tOptions: {3}\n\tMessage: {2}", device.DescriptiveName, appId, msg, dict?.ToString ().Replace ("\n", " "));
				reply = await watch_process_control.SendControlAsync (msg);
				if (reply.ErrorStatus != 0) {
					if (launchCompletedTask.IsCompletedSuccessfully) {
						Log ("Launch request completed unsuccessfully ({0}), yet the app launched. Assuming launch was successful.", reply.Error);
					} else {
						throw ErrorHelper.CreateError (38, "Failed to launch the app '{0}' on the device '{1}': {2}", config.AppBundle.BundleIdentifier, watch_device.DescriptiveName, reply.Error);
					}
				} else {
					Log ("Launch request succeeded. Waiting {0} for app to launch", timeout);
				}

				// Blocks on .Result until the launch completes or the 60-second delay ends; done
				// is true only when the launch task finishes first.
				done = Task.WhenAny (launchCompletedTask, Task.Delay (timeout)).Result == launchCompletedTask;
				if (done) {
					Log ("Launched after {0}/{1} attempt(s).", attempts - attemptsLeft + 1, attempts);
				} else if (attemptsLeft > 0) {
					Log ("Could not launch: timed out (attempt #{0}/{1}) after {2} s. Trying again.", attempts - attemptsLeft + 1, attempts, timeout.TotalSeconds);
				}
			} while (--attemptsLeft > 0 && !done);

			// attemptsLeft reaches 0 only when the loop has run out: on the 10th pass,
			// --attemptsLeft goes from 1 to 0 and the loop stops.
			if (attemptsLeft == 0 && !done)
				throw ErrorHelper.CreateError (42, MLResources.ML0042, config.AppBundle.BundleIdentifier, watch_device.DescriptiveName, attempts);

			// A last failed reply is still accepted when the app's launch task has already
			// completed successfully.
			if (reply.ErrorStatus != 0 && !launchCompletedTask.IsCompletedSuccessfully)
				throw ErrorHelper.CreateError (38, MLResources.ML0038, config.AppBundle.BundleIdentifier, watch_device.DescriptiveName, reply.Error);
		}

		/// <summary>
		/// Terminates the watch app through the container device's watch process control channel,
		/// keyed by the container bundle identifier. The reply is only logged, so no error status
		/// leads to an exception.
		/// </summary>
		public static async Task KillWatchAppAsync (IDevice device, AppBundle bundle)
		{
			VerifyWatchVersion ();
			if (device == null)
				throw new ArgumentNullException (nameof (device));
			if (bundle == null)
				throw new ArgumentNullException (nameof (bundle));

			var containerDevice = await device.LookupContainerDeviceAsync ();
			var bundleId = bundle.ContainerBundle.BundleIdentifier;

			Log ("Killing watch app for '{0}' on '{1}'", bundleId, containerDevice.DescriptiveName);

			var instruments = await containerDevice.GetPrimaryInstrumentsServerAsync ();
			var channel = instruments.CreateWatchProcessControlChannel ();
			var dict = new NSMutableDictionary ();
			var msg = DTXMessage.MessageWithSelector (new Selector ("terminateWatchAppForCompanionIdentifier:options:"), bundleId, dict, IntPtr.Zero);
			var rsp = await channel.SendControlAsync (msg);

			Log ("Killed watch app for '{0}' on '{1}': {2}", bundleId, containerDevice.DescriptiveName, rsp);
		}

		/// <summary>
		/// Installs one bundle into one simulator device. The identifier comes from NSBundle for
		/// the bundle path, and skip_watch_app_install asks CoreSimulator to leave out the embedded
		/// watch app. A failed install throws error 46. When requested, the installed executable is
		/// then located and passed to FixWeakSystemLibraryReferences.
		/// </summary>
		static void InstallApplicationInSimulator (SimDevice device, AppBundle app_bundle, bool fix_weak_system_library_references, bool skip_watch_app_install = false)
		{
			IntPtr error;
			var appPath = app_bundle.BundlePath;
			var url = NSUrl.FromFilename (appPath);
			var nsbundle = NSBundle.FromPath (appPath);
			var options = new NSMutableDictionary ();
			options.Add ((NSString) "CFBundleIdentifier", (NSString) nsbundle.BundleIdentifier);

			if (skip_watch_app_install)
				options.Add ((NSString) "SkipWatchAppInstall", NSNumber.FromBoolean (true));

			Log ("Installing {0} with Bundle Identifier {1} on '{2}'...", appPath, nsbundle.BundleIdentifier, device.DescriptiveName);
			string copy_path = null;
			try {
				// For watch simulators below watchOS 6, the bundle is first copied with cp -a to a
				// fresh temporary path and that copy is installed. GetTempFileName creates a file,
				// which is deleted so that cp can create a directory under that name, and the
				// finally block removes the copy whether or not the install succeeded.
				if (device.DeviceType.ProductFamilyId == AppleDeviceFamily.Watch && device.SimRuntime.OSVersion.Major < 6) {
					copy_path = Path.GetTempFileName ();
					File.Delete (copy_path);
					Log ("Copying {0} to temporary path {1}...", appPath, copy_path);
					Process.Start ("cp", $"-a {QuoteArgument (appPath)} {QuoteArgument (copy_path)}").WaitForExit ();
					url = NSUrl.FromFilename (copy_path);
				}
				if (!device.InstallApplication (url, options, out error))
					throw ErrorHelper.CreateError (46, "Failed to install the app '{0}' on the device '{1}': {2}", nsbundle.BundleIdentifier, device.DescriptiveName, Runtime.GetNSObject (error));
				Log ("Installed '{0}' from {1}", nsbundle.BundleIdentifier, appPath);
			} finally {
				if (!string.IsNullOrEmpty (copy_path) && Directory.Exists (copy_path))
					Directory.Delete (copy_path, true);
			}

			if (fix_weak_system_library_references) {
				NSError nserr;
				var apps = device.GetInstalledApps (out nserr);
				if (nserr is null) {
					var b = app_bundle.BundleIdentifier;
					NSObject appInfo;
					if (apps.TryGetValue ((NSString) b, out appInfo)) {
						// Path is the installed bundle's location inside the simulator; the local
						// bundle's executable file name is appended to it.
						var p = ((NSDictionary) appInfo) ["Path"];
						var executable = Path.Combine (p.ToString (), Path.GetFileName (app_bundle.ExecutablePath));
						FixWeakSystemLibraryReferences (device, executable);
					} else {
						Log ("Failed to find the recently installed app {0} in the list of installed apps.", b);
					}
				} else {
					Log ("Failed to list installed apps in the simulator: {0}", nserr);
				}
			}
		}

		/// <summary>
		/// Builds CoreSimulator launch options from config and turns the callback-based
		/// LaunchApplicationAsync into a task. On success, config.OnLaunched is raised with the
		/// bundle id and pid before the task completes with the pid; on failure, the task faults
		/// with error 42.
		/// </summary>
		static async Task<int> LaunchApplicationInSimulatorInternalAsync (SimulatorLaunchConfig config)
		{
			var launchOptions = new NSMutableDictionary ();
			var device = (SimDevice) config.Device;
			var stdoutPath = config.StdoutPath;
			var stderrPath = config.StderrPath;
			var arguments = config.Arguments;
			var environment = config.Environment;
			var bundleIdentifier = config.AppBundle.BundleIdentifier;

			// A watchOS app with a watch device is launched on the watch simulator instead of
			// config.Device.
			if (config.AppBundle.IsWatchOSApp && config.WatchDevice != null)
				device = (SimDevice) config.WatchDevice;

			if (!string.IsNullOrEmpty (stdoutPath))
				launchOptions.Add ((NSString) "stdout", (NSString) stdoutPath);
			if (!string.IsNullOrEmpty (stderrPath))
				launchOptions.Add ((NSString) "stderr", (NSString) stderrPath);
			if (config.LaunchForBackgroundFetch)
				launchOptions.Add ((NSString) "event_type", (NSString) "background_fetch");
			if (config.WaitForNativeDebugger)
				launchOptions.Add ((NSString) "wait_for_debugger", NSNumber.FromBoolean (true));

			// Watch simulators get two fixed environment entries. They are added to
			// config.Environment itself when it exists, and Dictionary.Add throws if either key is
			// already there.
			if (device.DeviceType.ProductFamilyId == AppleDeviceFamily.Watch) {
				if (environment == null)
					environment = new Dictionary<string, string> ();
				environment.Add ("WK_APP_LAUNCHED_BY_XCODE", "YES");
				environment.Add ("SHK_DISABLE_WATCHDOG", "1");
			}

			if (environment != null && environment.Count > 0) {
				var env = new NSMutableDictionary ();
				foreach (var kvp in environment)
					env.Add ((NSString) kvp.Key, (NSString) kvp.Value);
				launchOptions.Add ((NSString) "environment", env);
			}

			// An arguments entry is always sent, and it is empty when there are none.
			if (arguments != null && arguments.Count > 0) {
				launchOptions.Add ((NSString) "arguments", NSArray.FromStrings (arguments.ToArray ()));
			} else {
				launchOptions.Add ((NSString) "arguments", new NSArray ());
			}


			Log ("Launching {0} async on '{1}' with: {2}", bundleIdentifier, device.DescriptiveName, launchOptions);
			var tcs = new TaskCompletionSource<int> ();
			device.LaunchApplicationAsync (bundleIdentifier, launchOptions, null, (error, launchedPid) => {
				if (error == null) {
					config.OnLaunched (bundleIdentifier, launchedPid);
					tcs.SetResult (launchedPid);
				} else {
					tcs.SetException (ErrorHelper.CreateError (42, "Could not launch the app '{0}' on the device '{1}': {2}", bundleIdentifier, device.DescriptiveName, error));
				}
			});
			var pid = await tcs.Task;

			Log ("Launched {0} with pid {1}", bundleIdentifier, pid);

			return pid;
		}

		/// <summary>
		/// Runs the full simulator sequence: boot the simulator app unless told not to, install
		/// unless told not to, start the assets provider, complete the environment, then launch.
		/// Watch simulators before watchOS 7 go through LaunchWatchOSAppAsync. Other apps are
		/// launched directly, and their exit is detected by polling the host process with that pid
		/// once a second.
		/// </summary>
		public static async Task LaunchApplicationInSimulatorAsync (SimulatorLaunchConfig config)
		{
			if (!config.DontLaunch) {
				// The watch simulator is used when present, and LaunchSimulatorAsync also starts
				// its paired container device.
				await LaunchSimulatorAsync ((SimDevice) (config.WatchDevice ?? config.Device));
			}

			if (!config.DontInstall) {
				var install_config = new SimulatorInstallConfig {
					AppBundle = config.AppBundle,
					Device = config.Device,
					WatchDevice = config.WatchDevice,
					FixWeakSystemLibraryReferences = config.FixWeakSystemLibraryReferences,
				};
				// For watch installs, the debug shared memory is first written with port 0.
				// PrepareAppLaunch later overwrites it with the real port when the environment
				// carries one, since both use the same ftok key.
				if (config.WatchDevice != null) {
					CreateDebugConfigurationSharedMemory (0);
				}
				await InstallApplicationInSimulatorAsync (install_config);
			}

			await SimulatorApplication.LaunchAssetsProviderAsync (config.Device, config.AssetsPath);

			PrepareAppLaunch (config.Environment);

			if (config.WatchDevice != null && ((SimDevice) config.WatchDevice).SimRuntime.OSVersion.Major < 7) {
				// watch simulators older than watchOS 7 use the watch launch mechanism.
				await LaunchWatchOSAppAsync (config);
			} else {
				var pid = await LaunchApplicationInSimulatorInternalAsync (config);
				// OnLaunched is raised a second time here, through the three-argument overload,
				// after the internal launch already raised it.
				config.OnLaunched (null, config.AppBundle.BundleIdentifier, pid);
				Process process = null;
				try {
					process = Process.GetProcessById (pid);
					NSTimer timer = null;
					// The repeating timer is scheduled on the current run loop and stops itself,
					// raising OnExited, once the process has exited. If the pid cannot be found,
					// the process is taken to be gone and OnExited is raised immediately.
					timer = NSTimer.CreateRepeatingScheduledTimer (1.0, (v) => {
						if (process.HasExited) {
							Log ("Simulated process has exited.");
							config.OnExited (null, null);
							timer.Invalidate ();
							timer.Dispose ();
						}
					});
				} catch (Exception e) {
					Log ("Simulated process has exited (could not get process info: {0}).", e.Message);
					// process already exited
					config.OnExited (null, null);
				}
			}
		}

		/// <summary>
		/// Boots the simulators it needs, installs, checks the result and shuts down only the
		/// devices this call booted. With Xcode 11 and later, the container app goes to the phone
		/// simulator without its embedded watch app, and the watch app goes to the watch simulator.
		/// Earlier versions first notify the instruments server, then install only the container
		/// bundle.
		/// </summary>
		public static async Task InstallApplicationInSimulatorAsync (SimulatorInstallConfig config)
		{
			var booted = false;
			var bootedWatch = false;
			var device = (SimDevice) config.Device;
			var isWatchInstall = config.WatchDevice != null;
			var isXcode11 = XcodeLocator.XcodeVersion.Major >= 11;

			// BootDevice returns null when the device is already booted and false on failure, so
			// booted is true only for a boot done here; an already running simulator is therefore
			// left running afterwards.
			booted = BootDevice (device) == true;
			if (isWatchInstall && isXcode11)
				bootedWatch = BootDevice ((SimDevice) config.WatchDevice) == true;

			// This only works for watchOS 5 and lower apps.
			// (Since watchOS 6 watch apps are standalone)
			if (isWatchInstall && !isXcode11)
				await NotifyWatchInstallationAsync (device, config.AppBundle.BundleIdentifier);

			if (isWatchInstall) {
				if (isXcode11) {
					// Install the container app to the iOS simulator
					// and the extension to the watch simulator.
					InstallApplicationInSimulator (device, config.AppBundle.ContainerBundle, config.FixWeakSystemLibraryReferences, true);
					InstallApplicationInSimulator ((SimDevice) config.WatchDevice, config.AppBundle, config.FixWeakSystemLibraryReferences);
				} else {
					InstallApplicationInSimulator (device, config.AppBundle.ContainerBundle, config.FixWeakSystemLibraryReferences);
				}
			} else {
				InstallApplicationInSimulator (device, config.AppBundle, config.FixWeakSystemLibraryReferences);
			}

			// This check only logs, so an app missing from the list does not throw here. For watch
			// installs, the container bundle's identifier is the one looked up.
			try {
				NSError err;
				var apps = device.GetInstalledApps (out err);
				if (err != null) {
					Log ("Could not fetch the installed apps: {0}", err);
				} else if (apps.ContainsKey ((NSString) (isWatchInstall ? config.AppBundle.ContainerBundle.BundleIdentifier : config.AppBundle.BundleIdentifier))) {
					Log ($"The bundle id {config.AppBundle.BundleIdentifier} was successfully installed.");
				} else {
					Log ($"The bundle id {config.AppBundle.BundleIdentifier} was not successfully installed.");
				}
			} catch (Exception ex) {
				Log ("Failed to fetch the installed apps: {0}", ex);
			}

			if (booted)
				ShutdownDevice (device);
			if (bootedWatch)
				ShutdownDevice ((SimDevice) config.WatchDevice);
		}

		/// <summary>
		/// A failed shutdown is logged, not thrown, and the caller carries on.
		/// </summary>
		static void ShutdownDevice (SimDevice device)
		{
			if (device.StateString != "Shutdown") {
				IntPtr errPtr;
				if (device.Shutdown (out errPtr)) {
					Log ("Shutdown {0} successfully.", device.Name);
				} else {
					Log ("Failed to shutdown {0}: {1}.", device.Name, Runtime.GetNSObject (errPtr));
					Log ("Will try to launch anyway.");
				}
			} else {
				Log ("No need to shutdown {0}", device.Name);
			}
		}

		// Try to boot the specified device.
		// Returns:
		// * null: the device is already booted, nothing to do.
		// * false: failed to boot.
		// * true: booted successfully.
		internal static bool? BootDevice (SimDevice device)
		{
			// Any state other than exactly "Booted", including a device that is still booting,
			// leads to a Boot call.
			if (device.StateString != "Booted") {
				IntPtr errorPtr;
				var options = new NSMutableDictionary ();
				//Looks like the backboardd hang can still happen
				//Removing backboardd from the list of services to start fixes the issue for us
				options.Add ((NSString) "disabled_jobs", NSDictionary.FromObjectAndKey (new NSNumber (1), (NSString) "com.apple.backboardd"));
				//We need to set the environment to empty or there might be some other
				//services that will cause application install issues
				options.Add ((NSString) "env", new NSDictionary ());
				//Keep the simulator persistent to save time between runs
				options.Add ((NSString) "persist", new NSNumber (1));
				Log ("Booting {0}...", device.Name);
				if (device.Boot (options, out errorPtr)) {
					Log ("Booted {0} successfully.", device.Name);
					return true;
				} else {
					Log ("Failed to boot {0}: {1}.", device.Name, Runtime.GetNSObject (errorPtr));
					Log ("Will try to continue anyway.");
					return false;
				}
			} else {
				Log ("No need to boot (already booted): {0}", device.Name);
				return null;
			}
		}

		/// <summary>
		/// Sends a PressHomeButton process-control event, archived with NSKeyedArchiver and
		/// addressed to pid 0; a non-zero reply status throws ML0045.
		/// </summary>
		public static async Task PressHomeButtonAsync (IDevice device)
		{
			var instruments = await device.GetPrimaryInstrumentsServerAsync ();
			var process_control = instruments.CreateProcessControlChannel ();

			var dict = new NSMutableDictionary ();
			dict.Add ((NSString) "PCEventType", (NSString) "PressHomeButton");
			var data = NSKeyedArchiver.ArchivedDataWithRootObject (dict);
			var send_process_event_message = DTXMessage.Create ("sendProcessControlEvent:toPid:", data.Handle, NSNumber.FromInt32 (0).Handle);

			var send_process_event_reply = await process_control.SendControlAsync (send_process_event_message);
			if (send_process_event_reply.ErrorStatus != 0)
				throw ErrorHelper.CreateError (45, MLResources.ML0045_B, send_process_event_reply.Error);

			Log ("Pressed home button on device: '{0}'", device.DescriptiveName);
		}

		/// <summary>
		/// Uses the same event mechanism as PressHomeButtonAsync but addresses the event to toPid;
		/// the pid NSNumber is disposed once the message has been created.
		/// </summary>
		public static async Task SendBackgroundFetchRequestAsync (IDevice device, int toPid)
		{
			var instruments = await device.GetPrimaryInstrumentsServerAsync ();

			var process_control = instruments.CreateProcessControlChannel ();

			var dict = new NSMutableDictionary ();
			dict.Add ((NSString) "PCEventType", (NSString) "BackgroundFetchEvent");
			var data = NSKeyedArchiver.ArchivedDataWithRootObject (dict);
			DTXMessage send_process_event_message;
			using (var pidNumber = NSNumber.FromInt32 (toPid))
				send_process_event_message = DTXMessage.Create ("sendProcessControlEvent:toPid:", data.Handle, pidNumber.Handle);

			var send_process_event_reply = await process_control.SendControlAsync (send_process_event_message);
			if (send_process_event_reply.ErrorStatus != 0)
				throw ErrorHelper.CreateError (45, MLResources.ML0045_C, send_process_event_reply.Error);

			Log ("Sent background fetch request.");
		}

		/// <summary>
		/// Looks up SpringBoard's pid over the process control channel, then asks SpringBoard to
		/// show Notification Center with the given widget. When config later reports an exit, the
		/// home button is pressed to leave that view.
		/// </summary>
		public static async Task LaunchTodayViewForExtensionsAsync (LaunchConfig config, IDevice device, string extensionBundleIdentifier)
		{
			var find_pid_message = DTXMessage.Create ("processIdentifierForBundleIdentifier:", "com.apple.springboard");
			var instruments = await device.GetPrimaryInstrumentsServerAsync ();
			var process_control = instruments.CreateProcessControlChannel ();
			var find_pid_reply = await process_control.SendControlAsync (find_pid_message);
			if (find_pid_reply.ErrorStatus != 0)
				throw ErrorHelper.CreateError (44, MLResources.ML0044, "com.apple.springboard", find_pid_reply.Error);

			// The reply object is cast to NSNumber to read the pid.
			var pid = ((NSNumber) find_pid_reply.Object).Int32Value;

			var dict = new NSMutableDictionary ();
			dict.Add ((NSString) "PCEventType", (NSString) "ShowNotificationCenter");
			dict.Add ((NSString) "WidgetIdentifier", (NSString) extensionBundleIdentifier);

			var data = NSKeyedArchiver.ArchivedDataWithRootObject (dict);
			var send_process_event_message = DTXMessage.Create ("sendProcessControlEvent:toPid:", data.Handle, NSNumber.FromInt32 (pid).Handle);

			var send_process_event_reply = await process_control.SendControlAsync (send_process_event_message);
			if (send_process_event_reply.ErrorStatus != 0)
				throw ErrorHelper.CreateError (45, MLResources.ML0045_D, send_process_event_reply.Error);

			Log ("Launched today view for extensions: {0}", extensionBundleIdentifier);
			config.Exited += async (sender, e) => {
				Log ("Today extensions '{0}' exited with exit code {1} and/or crashing signal {2}, pressing home button.", extensionBundleIdentifier, e.ExitCode, e.CrashingSignal);
				await PressHomeButtonAsync (device);
			};
		}

		/// <summary>
		/// Resolves the device pair from whichever device config holds, then overwrites
		/// config.Device and config.WatchDevice with the container and watch devices before
		/// launching, so the caller's config changes too.
		/// </summary>
		public static async Task LaunchWatchApplicationOnDeviceAsync (DeviceLaunchConfig config)
		{
			var containerDevice = await config.Device.LookupContainerDeviceAsync ();
			var watchDevice = await config.Device.LookupWatchDeviceAsync ();

			config.Device = containerDevice;
			config.WatchDevice = watchDevice;

			Log ("The paired device for '{0}' is '{1}'.", containerDevice.DescriptiveName, watchDevice.DescriptiveName);

			await LaunchWatchOSAppAsync (config);
		}

		/// <summary>
		/// Publishes the debug port in a 1024-byte System V shared memory segment whose key comes
		/// from ftok on a fixed file path with id 0, so any reader using the same path and id gets
		/// the same key. Each failing step is logged and the method returns without throwing.
		/// </summary>
		unsafe static void CreateDebugConfigurationSharedMemory (int port)
		{
			var str = $"__XAMARIN_DEBUG_PORT__={port}\n";
			Log ("Creating shared memory for:\n{0}", str);

			var bytes = Encoding.ASCII.GetBytes (str);
			var size = 1024; // the size of the buffer we need for the environment variables
			// ftok returns -1 when the path cannot be accessed, for example when that file is not
			// installed.
			var key = ftok ("/Library/Frameworks/Xamarin.iOS.framework/Versions/Current/bin/mtouch", 0);
			if (key == -1) {
				Log ("Could not create shared memory token: {0}", Marshal.PtrToStringAuto (strerror (Marshal.GetLastWin32Error ())));
				return;
			}

			Log ("Created shared memory token: {0}", key);
			var id = shmget (key, size, 0x3E8);
			if (id == -1) {
				Log ("Could not create shared memory identifier: {0}", Marshal.PtrToStringAuto (strerror (Marshal.GetLastWin32Error ())));
				return;
			}

			Log ("Created shared memory id: {0}", id);
			// shmat reports failure as -1 cast to a pointer; a zero pointer is rejected as well.
			var ptr = shmat (id, IntPtr.Zero, 0);
			if (ptr == IntPtr.Zero || ptr == new IntPtr (-1)) {
				Log ("Could not map shared memory: {0}", Marshal.PtrToStringAuto (strerror (Marshal.GetLastWin32Error ())));
				return;
			}

			Log ("Mapped shared memory: 0x{0} for key {1} and id {2}", ptr.ToString ("x"), key, id);
			// The whole buffer is zeroed as 128 eight-byte words, then at most 1023 bytes are
			// copied, so the text always ends with a zero byte and longer text left by an earlier
			// write is cleared. For example, port 10000 gives __XAMARIN_DEBUG_PORT__=10000 plus a
			// newline, 29 bytes, followed by zeros.
			var longptr = (long*) (void*) ptr;
			for (var i = 0; i < (size / 8); i++)
				*longptr++ = 0;
			Marshal.Copy (bytes, 0, ptr, Math.Min (bytes.Length, size - 1));
			// Detaching removes only this process's mapping; the segment and its contents stay for
			// the reader.
			shmdt (ptr);
		}

		/// <summary>
		/// A SimDevice goes to the more specific overload, which also handles watch pairs; other
		/// simulated devices only get their watchdogs disabled and the simulator app launched.
		/// </summary>
		public static async Task LaunchSimulatorAsync (ISimulatedDevice device)
		{
			if (device is SimDevice simdevice) {
				await LaunchSimulatorAsync (simdevice);
				return;
			}
			await DisableSimulatorWatchdogsAsync (device);
			await SimulatorApplication.LaunchAsync (device);
		}

		/// <summary>
		/// For a watch simulator, the paired container device is prepared and launched too, after
		/// the watch itself.
		/// </summary>
		public static async Task LaunchSimulatorAsync (SimDevice device)
		{
			await DisableSimulatorWatchdogsAsync (device);
			await SimulatorApplication.LaunchAsync (device);
			if (device.DeviceType.ProductFamilyId == AppleDeviceFamily.Watch) {
				var containerDevice = device.LookupContainerDevice (false);
				await DisableSimulatorWatchdogsAsync (containerDevice);
				await SimulatorApplication.LaunchAsync (containerDevice);
			}
		}

		/// <summary>
		/// Makes sure six launch-watchdog scale keys are numbers of at least 100 in both the
		/// SpringBoard and FrontBoard preference plists in the device's data folder. A missing
		/// folder, file or key, a non-number, or a value below 100 triggers a rewrite; a scale of
		/// 1.0, for instance, does. Before writing, a running simulator is shut down and its
		/// simulator processes are terminated. Every key is then set to 100 and other entries are
		/// kept.
		/// </summary>
		public static async Task DisableSimulatorWatchdogsAsync (ISimulatedDevice device)
		{
			bool needs_write = false;

			var preferences_path = Path.Combine (device.DataPath, "Library", "Preferences");
			var springboard_path = Path.Combine (preferences_path, "com.apple.springboard.plist");
			var frontboard_path = Path.Combine (preferences_path, "com.apple.frontboard.plist");
			var plists = new string [] { springboard_path, frontboard_path };
			var keys = new string [] {
				"FBLaunchWatchdogScale",
				"FBLaunchWatchdogFirstPartyScale",
				"FBLaunchWatchdogResumeScale",
				"FBLaunchWatchdogScaleOverride",
				"FBLaunchWatchdogFirstPartyScaleOverride",
				"FBLaunchWatchdogResumeScaleOverride"
			};
			if (!Directory.Exists (preferences_path)) {
				Directory.CreateDirectory (preferences_path);
				needs_write = true;
			}
			// A missing plist ends the scan at once, since everything will be rewritten; otherwise
			// the first bad key stops the check of that plist.
			foreach (var plist in plists) {
				if (!File.Exists (plist)) {
					needs_write = true;
					break;
				}
				var dict = XcodeLocator.FromPList (plist);
				foreach (var key in keys) {
					if (!dict.TryGetValue ((NSString) key, out var obj)) {
						needs_write = true;
						break;
					}
					if (obj is not NSNumber number) {
						needs_write = true;
						break;
					}
					if (number.FloatValue < 100) {
						needs_write = true;
						break;
					}
				}
			}

			if (needs_write) {
				Log ("Simulator watchdogs are not disabled for '{0}'.", device.DescriptiveName);
			} else {
				Log ("Simulator watchdogs are already disabled for '{0}'.", device.DescriptiveName);
			}

			if (needs_write) {
				if (device.StateString != "Shutdown") {
					Log ("Shutting down simulator...");
					device.Shutdown (out var errptr);
					await SimulatorApplication.TerminateRunningSimulatorsAsync (device);
				}
				foreach (var plist in plists) {
					NSMutableDictionary dict;
					if (File.Exists (plist)) {
						// An existing plist is copied into a mutable dictionary so that its other
						// keys survive the rewrite.
						dict = (NSMutableDictionary) XcodeLocator.FromPList (plist).MutableCopy ();
					} else {
						dict = new NSMutableDictionary ();
					}
					foreach (var key in keys)
						dict [(NSString) key] = NSNumber.FromFloat (100);
					XcodeLocator.ToPList (dict, plist);
				}
				Log ("Successfully disabled simulator watchdogs for '{0}'.", device.DescriptiveName);
			}
		}

		/// <summary>
		/// Runs the main run loop on the calling thread until evt is signaled.
		/// </summary>
		internal static void RunMainLoopUntil (ManualResetEvent evt)
		{
			NSRunLoop.Main.RunUntilEvent (evt);
		}

		/// <summary>
		/// Schedules action on the main run loop as a one-shot timer with zero delay, so it runs on
		/// a later pass of the main loop and not inline.
		/// </summary>
		internal static void InvokeOnRunLoop (Action action)
		{
			CreateScheduledTimer (TimeSpan.Zero, action);
		}

		/// <summary>
		/// The timer is added in the common modes, so it also fires while the run loop is in modal
		/// or event-tracking modes; this non-repeating timer disposes itself just before running
		/// action.
		/// </summary>
		internal static void CreateScheduledTimer (TimeSpan interval, Action action)
		{
			NSTimer timer = null;
			timer = NSTimer.CreateTimer (interval, (v) => {
				timer.Dispose ();
				action ();
			});
			NSRunLoop.Main.AddTimer (timer, NSRunLoop.NSRunLoopCommonModes);
		}

		/// <summary>
		/// Calls action every interval on the main loop; it keeps running while action returns true
		/// and is invalidated and disposed the first time it returns false.
		/// </summary>
		internal static void InvokeRepeatedlyOnMainLoop (TimeSpan interval, Func<bool> action)
		{
			NSTimer timer = null;
			timer = NSTimer.CreateRepeatingTimer (interval, (v) => {
				if (!action ()) {
					timer.Invalidate ();
					timer.Dispose ();
				}
			});
			NSRunLoop.Main.AddTimer (timer, NSRunLoop.NSRunLoopCommonModes);
		}

		/// <summary>
		/// Completes at once when appPath is null or empty, without calling getInstruments.
		/// Otherwise the connection is requested only then, and the task completes when the assets
		/// service calls back.
		/// </summary>
		internal static Task LaunchAssetsProviderAsync (Func<DTXConnection> getInstruments, string appPath)
		{
			var tcs = new TaskCompletionSource<bool> ();
			if (string.IsNullOrEmpty (appPath)) {
				tcs.SetResult (true);
			} else {
				Log ("Starting assets provider service");
				DTAssetProviderService.BeginProvidingAssetsForLocalApplication ((NSString) appPath, getInstruments (), () => {
					Log ("Serving assets from {0}", appPath);
					tcs.SetResult (true);
				});
			}
			return tcs.Task;
		}

		/// <summary>
		/// Gets the shared CoreSimulator service context for the located Xcode's Developer
		/// directory; a null context throws ML1203 with the returned error.
		/// </summary>
		static SimServiceContext GetDefaultContext ()
		{
			NSError error;
			var ctx = SimServiceContext.GetSharedService (Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Developer"), out error);
			if (ctx is null)
				throw ErrorHelper.CreateError (1203, MLResources.ML1203, error);
			return ctx;
		}

		/// <summary>
		/// Xcode 8 and later go through the service context and throw ML1203 when no set is
		/// returned; earlier versions use the static default set.
		/// </summary>
		public static SimDeviceSet GetDefaultDeviceSet ()
		{
			if (XcodeLocator.XcodeVersion.Major >= 8) {
				// Xcode 8 changed how SimDeviceSet is obtained
				NSError error;
				var ctx = GetDefaultContext ();
				var set = ctx.GetDefaultDeviceSet (out error);
				if (set is null)
					throw ErrorHelper.CreateError (1203, MLResources.ML1203_A, error);
				return set;
			}
			return SimDeviceSet.DefaultSet;
		}

		/// <summary>
		/// Splits on Xcode 8 the same way as GetDefaultDeviceSet, but without a null check on the
		/// returned array.
		/// </summary>
		public static SimRuntime [] GetSupportedRuntimes ()
		{
			if (XcodeLocator.XcodeVersion.Major >= 8) {
				// Xcode 8 changed how SimRuntime is obtained
				var ctx = GetDefaultContext ();
				return ctx.SupportedRuntimes;
			}
			return SimRuntime.SupportedRuntimes;
		}

		public static SimDeviceType [] GetSupportedDeviceTypes ()
		{
			if (XcodeLocator.XcodeVersion.Major >= 8) {
				// Xcode 8 changed how SimDeviceType is obtained
				var ctx = GetDefaultContext ();
				return ctx.SupportedDeviceTypes;
			}
			return SimDeviceType.SupportedDeviceTypes;
		}

		/// <summary>
		/// Describes how an extension is observed; ObserveExtensionAsync maps only System to a
		/// requesting process of -1.
		/// </summary>
		enum DebugMode {
			Unknown = 0,
			Hosted = 1,
			Unhosted = 2,
			System = 3,
		}

		/// <summary>
		/// Maps an extension point identifier to a DebugMode; any identifier not listed, null
		/// included, gives Unknown.
		/// </summary>
		static DebugMode GetDebugMode (string extension_identifier)
		{
			switch (extension_identifier) {
			// Extension Points List: https://developer.apple.com/library/ios/documentation/General/Reference/InfoPlistKeyReference/Articles/AppExtensionKeys.html#//apple_ref/doc/uid/TP40014212-SW29
			case "com.apple.photo-editing":
			case "com.apple.share-services":
			case "com.apple.widget-extension":
				return DebugMode.Hosted;
			case "com.apple.broadcast-services":
			case "com.apple.fileprovider-nonui":
			case "com.apple.fileprovider-ui":
			case "com.apple.intents-service":
			case "com.apple.intents-ui-service":
			case "com.apple.message-payload-provider":
			case "com.apple.usernotifications.content-extension":
			case "com.apple.usernotifications.service":
				return DebugMode.Unhosted;
			case "com.apple.keyboard-service":
				return DebugMode.System;
			default:
				return DebugMode.Unknown;
			}
		}

		/// <summary>
		/// Apps built for watchOS < 7 contain weak system library references to libXCTestBundleInject, XCTestCore
		/// and XCTestSupport (all from Xcode).
		///
		/// The app doesn't work if these don't exist in Xcode's simruntime.
		/// Using `install_name_tool` it's possible to modify the system references in the app executable so that
		/// they are disabled (set to something that isn't loadable).
		/// </summary>
		static void FixWeakSystemLibraryReferences (SimDevice device, string executable_path)
		{
			// Any exception, for example from reading the Mach-O file, becomes warning 51 and does
			// not fail the install.
			try {
				// If the app is signed, we can't modify it
				string codeSignature = Path.Combine (Path.GetDirectoryName (executable_path), "_CodeSignature");
				// A _CodeSignature folder beside the executable marks the bundle as signed, and a
				// signed executable is left unmodified.
				if (Directory.Exists (codeSignature)) {
					Log ("Can't process potentially bad load commands, because the app is signed.");
					return;
				}

				var machOFiles = MachO.Read (executable_path);
				var simRoot = device.SimRuntime.Root;
				var install_name_tool_changes = new List<string> ();
				var weak_load_commands = new List<string> ();
				foreach (var machOFile in machOFiles) { // in case the executable is a fat file with multiple archs, handle all of them
					foreach (var lc in machOFile.load_commands) { // check all load commands
						if (lc.Command != MachO.LoadCommands.LoadWeakDylib)
							continue;
						if (!(lc is DylibLoadCommand command)) // it's a weak load command, but isn't loading a dylib
							continue;
						if (!command.name.StartsWith ('/')) { // assume there aren't any issues with libraries that don't start with /
							weak_load_commands.Add ($"Weak load command {command.name} isn't rooted, so assuming it won't be a bad load command.");
							continue;
						}
						// A rooted name is looked up inside the simulator runtime root by dropping
						// its leading slash: /System/Library/X.framework/X under root R becomes
						// R/System/Library/X.framework/X.
						var target_path = Path.Combine (simRoot, command.name.Substring (1));
						if (File.Exists (target_path)) { // the load command's target library exists in the simulator, so we shouldn't touch it
							weak_load_commands.Add ($"Weak load command {command.name}'s target library exists at {target_path}.");
							continue;
						}
						// The replacement keeps the directory and uses - as the file name, so
						// /System/Library/X.framework/X becomes /System/Library/X.framework/-; a
						// name that already ends this way is skipped.
						var modified_name = Path.Combine (Path.GetDirectoryName (command.name), "-");
						if (modified_name == command.name) {
							weak_load_commands.Add ($"Weak load command {command.name} has already been disabled.");
							continue;
						}
						// A name is changed only when all of these hold: it is under /System/, it
						// is missing from the simulator runtime, and it exists on the Mac.
						if (!command.name.StartsWith ("/System/", StringComparison.Ordinal)) { // we only want to fix load commands that point to the system libraries
							weak_load_commands.Add ($"Weak load command {command.name}'s target does not seem to exist, but it doesn't look like a system library either.");
							continue;
						}
						if (!File.Exists (command.name)) { // the load command's target library doesn't exist on the simulator nor the mac, so we can't do anything about it.
							weak_load_commands.Add ($"Weak load command {command.name} does not exist in the simulator, but not on the mac either.");
							continue;
						}
						// The load command path exists on the mac, so modify the executable to not have this weak load command
						weak_load_commands.Add ($"Potentially troublesome weak load command: {command.name} the framework doesn't exist in the simulator system (at {target_path}), but it exists on the mac.");
						install_name_tool_changes.Add ($"-change {QuoteArgument (command.name)} {QuoteArgument (modified_name)} ");
					}
				}
				// All changes from all architectures go to a single install_name_tool run through
				// xcrun, with DEVELOPER_DIR set to the located Xcode. The collected reasons are
				// logged only when there is something to change, and a non-zero exit code becomes
				// warning 51.
				if (install_name_tool_changes.Count > 0) {
					Log ($"Renaming weak load commands that might cause problems from the executable {executable_path}:");
					foreach (var wlc in weak_load_commands)
						Log (wlc);
					var rv = Driver.RunCommand ("xcrun", $"install_name_tool {string.Join (" ", install_name_tool_changes)} {QuoteArgument (executable_path)}", new string [] { "DEVELOPER_DIR", Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Developer") }, null, false, Verbosity);
					if (rv != 0) {
						ErrorHelper.Warning (51, $"Failed to rename potentially troublesome weak library references from the executable {executable_path}: install_name_tool failed.");
					} else {
						Log ($"Successfully renamed potentially troublesome weak load commands");
					}
				} else {
					Log ("Could not find any potentially troublesome weak load commands.");
				}
			} catch (Exception e) {
				ErrorHelper.Warning (51, e, MLResources.ML0051, executable_path, e.Message);
			}
		}

		/// <summary>
		/// Objective-C object that serves as DTX dispatch target for the xpc control channel and,
		/// once a pid is observed, for the process control channel. It forwards output to
		/// StdOutPath or the console, and launch and exit events to Config.
		/// </summary>
		internal class ProcessObserver : NSObject {
			/// <summary>
			/// Set on the first Initialize call even when the protocols could not be created, so
			/// registration is tried only once per process.
			/// </summary>
			static bool initialized;

			/// <summary>
			/// Used to start observing the launched pid, and given this object as its dispatch
			/// target at that point.
			/// </summary>
			public DTXChannel ProcessControl;
			/// <summary>
			/// When null or empty, output is written to the console.
			/// </summary>
			public string StdOutPath;
			public LaunchConfig Config;

			// Can be used to add conformance on a protocol to an existing type
			[DllImport ("/usr/lib/libobjc.dylib", EntryPoint="protocol_addProtocol")]
			extern static void protocol_addProtocol (IntPtr protocol, IntPtr addition);

			// Add the given protocol to the class's list of protocols.
			[DllImport ("/usr/lib/libobjc.dylib", EntryPoint="class_addProtocol")]
			extern static /* BOOL */ bool class_addProtocol (IntPtr cls, IntPtr protocol);

			// Retrieves a known protocol
			[DllImport ("/usr/lib/libobjc.dylib", EntryPoint="objc_getProtocol")]
			extern static IntPtr objc_getProtocol (string protocol); // Protocol *

			// Final step to create a protocol
			[DllImport ("/usr/lib/libobjc.dylib", EntryPoint="objc_registerProtocol")]
			extern static void objc_registerProtocol (IntPtr protocol);

			// First step to create a protocol. Must then call `objc_registerProtocol`.
			[DllImport ("/usr/lib/libobjc.dylib", EntryPoint="objc_allocateProtocol")]
			extern static IntPtr objc_allocateProtocol (string name);//  Protocol *; _Nullable

			// Append protocol method description
			[DllImport ("/usr/lib/libobjc.dylib", EntryPoint="protocol_addMethodDescription")]
			extern static void protocol_addMethodDescription (IntPtr protocol, IntPtr nameSelector, string signature, bool isRequired, bool isInstance);

			/// <summary>
			/// Builds two Objective-C protocols at runtime, each inheriting DTXAllowedRPC and
			/// declaring the callback selectors this class exports, and adds both to the class. If
			/// DTXAllowedRPC cannot be found, warning ML0015 is issued and nothing is added.
			/// </summary>
			public static void Initialize ()
			{
				if (initialized)
					return;
				initialized = true;

				var this_type = Class.GetHandle (typeof (ProcessObserver));

				var inherit_protocol = objc_getProtocol ("DTXAllowedRPC");
				if (inherit_protocol == IntPtr.Zero) {
					ErrorHelper.Warning (15, MLResources.ML0015);
					return;
				}

				// Define the protocol for the xpc control channel
				var protocol = objc_allocateProtocol ("XamarinXPCProtocol");
				protocol_addProtocol (protocol, inherit_protocol);
				protocol_addMethodDescription (protocol, Selector.GetHandle ("xpcServiceObserved:withProcessIdentifier:requestedByProcess:options:"), "v@:@ii@", true, true);
				protocol_addMethodDescription (protocol, Selector.GetHandle ("outputReceived:fromProcess:atTime:"), "v@:@iQ", true, true);
				// The termination selector is declared in both protocols, so it is accepted on
				// either channel.
				protocol_addMethodDescription (protocol, Selector.GetHandle ("processWithPID:terminatedWithExitCode:orCrashingSignal:"), "v40@0:8@16@24@32", true, true);
				objc_registerProtocol (protocol);
				class_addProtocol (this_type, protocol);

				// Define the protocol for the process control channel
				protocol = objc_allocateProtocol ("XamarinProcessControlProtocol");
				protocol_addProtocol (protocol, inherit_protocol);
				protocol_addMethodDescription (protocol, Selector.GetHandle ("pidDiedCallback:"), "v@:@", true, true);
				protocol_addMethodDescription (protocol, Selector.GetHandle ("processWithPID:terminatedWithExitCode:orCrashingSignal:"), "v40@0:8@16@24@32", true, true);
				objc_registerProtocol (protocol);
				class_addProtocol (this_type, protocol);
			}

			/// <summary>
			/// Appends each output chunk as UTF-8 to StdOutPath, reopening the file for every call
			/// with shared read/write access. If that write fails, the error goes to standard error
			/// and the text to standard output, so the output still appears.
			/// </summary>
			[Export ("outputReceived:fromProcess:atTime:")]
			public void OutputReceived (NSString str, int pid, long atTime)
			{
				var s = (string) str;

				if (!string.IsNullOrEmpty (StdOutPath)) {
					try {
						using (var f = new FileStream (StdOutPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)) {
							if (f.CanSeek)
								f.Seek (0, SeekOrigin.End);
							var bytes = Encoding.UTF8.GetBytes (s);
							f.Write (bytes, 0, bytes.Length);
						}
					} catch (Exception ex) {
						Console.Error.WriteLine ("Failed to write output to {0}: {1}", StdOutPath, ex);
						Console.Write (s);
					}
				} else {
					Console.Write (s);
				}
			}

			/// <summary>
			/// Handles the launch of an observed service, ignoring a pid of 0 or less. Otherwise it
			/// raises OnLaunched first, then starts a native debugger when one is requested, and
			/// finally tells the process control channel to observe the pid with this object as
			/// target, so exit callbacks arrive here.
			/// </summary>
			[Export("xpcServiceObserved:withProcessIdentifier:requestedByProcess:options:")]
			public void XpcServiceObserved (NSObject obj, int pid, int requestedByPid, NSDictionary options)
			{
				Services.Log ("Observed service '{0}' was launched with pid '{1}'.", obj, pid);

				if (pid <= 0) {
					Services.Log ("Launch notification received for pid 0. Skipping.");
					return;
				}

				// Call Config.OnLaunched() before we instruct the extension to quit the first time.
				// This is important, if we don't do this the extension will have been launched (because
				// we've been notified this happened), but the native debugger won't have had time to attach
				// before we instruct the extension to quit for the first time.
				if (Config != null)
					Config.OnLaunched ((NSString) obj, pid);

				// The debugger targets the watch device when it is a RealDevice, switching to the
				// watch app bundle if config holds the container; otherwise config.Device is cast
				// to RealDevice. The lldb attach is started without being awaited.
				if (Config.WaitForNativeDebugger) {
					if (Config.WatchDevice is RealDevice watchDevice) {
						var appBundle = Config.AppBundle;
						if (!appBundle.IsWatchOSApp)
							appBundle = appBundle.WatchOSAppBundle;
						DebugService.AttachWithLldbAsync (watchDevice, appBundle, pid, Config.Environment);
					} else {
						DebugService.AttachWithLldbAsync ((RealDevice) Config.Device, Config.AppBundle, pid, Config.Environment);
					}
				} else if (Config.AttachNativeDebugger) {
					Task<DebugService> task;
					if (Config.WatchDevice is RealDevice watchDevice) {
						var appBundle = Config.AppBundle;
						if (!appBundle.IsWatchOSApp)
							appBundle = appBundle.WatchOSAppBundle;
						task = DebugService.AttachToNativeDebuggerAsync (watchDevice, appBundle, pid);
					} else {
						task = DebugService.AttachToNativeDebuggerAsync ((RealDevice) Config.Device, Config.AppBundle, pid);
					}
					// When the attach finishes, a null service means no debugger is running, so
					// the watch app is killed. With a debugger, the continuation waits for
					// KillOnStopAsync. In both cases OnExited is raised afterwards.
					task.ContinueWith (async (v) => {
						var srv = v.Result;
						if (srv == null) {
							// We failed to launch the native debugger, so kill the app.
							Console.WriteLine ("Failed to launch native debugger.");
							await Services.KillWatchAppAsync (Config.Device, Config.AppBundle);
						} else {
							Services.Log ("Launched native debugger successfully.");
							await srv.KillOnStopAsync ();
						}
						Config?.OnExited (null, null);
					});
				}

				var msg = DTXMessage.MessageWithSelector (new Selector ("startObservingPid:"), new NSNumber (pid), IntPtr.Zero);
				// The dispatch target is set before the request is sent, so the pidDied and
				// termination callbacks are delivered to this object.
				ProcessControl.SetDispatchTarget (this);
				ProcessControl.SendControlSync (msg, (nsobject) => {
				});
			}

			/// <summary>
			/// Raises OnExited without an exit code or signal.
			/// </summary>
			[Export("pidDiedCallback:")]
			public void PidDied (NSNumber pid)
			{
				Services.Log ("Process '{0}' exited.", pid.Int32Value);

				if (Config != null)
					Config.OnExited (null, null);
			}

			/// <summary>
			/// Passes the exit code and crashing signal to OnExited, each null when its NSNumber is
			/// null.
			/// </summary>
			[Export ("processWithPID:terminatedWithExitCode:orCrashingSignal:")]
			public void Terminated (NSNumber pid, NSNumber exitCode, NSNumber crashingSignal)
			{
				Services.Log ("Process '{0}' exited with exit code {1} or crashing signal {2}.", pid?.Int32Value, exitCode?.Int32Value, crashingSignal?.Int32Value);
				Config?.OnExited (exitCode?.Int32Value, crashingSignal?.Int32Value);
			}
		}
	}
}

// Stands in for Apple's MobileDevice.framework (the AMDevice API) on Linux: libMobileDevice.so forwards each function
// to the [UnmanagedCallersOnly] method of the same name. The devices are those of the devicectl stand-in (XcodeTools'
// DeviceState, over the same state folder), so that a device seen by devicectl is the one seen here. Beside its layout
// a device folder has media/ (the files of com.apple.afc, with PublicStaging/) and profiles/ (provisioning profiles).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

using CoreFoundation;
using Foundation;
using ObjCRuntime;
using XcodeTools;

namespace MobileDeviceStandIn {
	// An AMDeviceRef: a device of the state folder, by its identifier.
	class DeviceRef {
		public string Identifier;
		public bool Connected;

		public DeviceState State => DeviceState.GetAll ().FirstOrDefault (v => v.Identifier == Identifier);
	}

	class Notification {
		public volatile bool Active = true;
	}

	public static unsafe class Host {
		internal const int UnknownError = unchecked ((int) 0xE8000001);
		const int NotPairedError = unchecked ((int) 0xE8000025);

		static readonly Dictionary<IntPtr, object> objects = new Dictionary<IntPtr, object> ();
		static readonly Dictionary<IntPtr, byte []> profiles = new Dictionary<IntPtr, byte []> ();
		static readonly ExitHandler exit_handler = OnExit;
		static volatile bool exiting;

		delegate void ExitHandler (IntPtr arg);

		[DllImport ("libc")]
		static extern int __cxa_atexit (IntPtr function, IntPtr arg, IntPtr dso);

		// Lockdown keys ("domain/key" outside the default domain) and where device.json keeps their values.
		static readonly Dictionary<string, string> lockdown = new Dictionary<string, string> {
			{ "DeviceName", "deviceProperties.name" },
			{ "ProductVersion", "deviceProperties.osVersionNumber" },
			{ "BuildVersion", "deviceProperties.osBuildUpdate" },
			{ "UniqueDeviceID", "hardwareProperties.udid" },
			{ "DeviceClass", "hardwareProperties.deviceType" },
			{ "ProductType", "hardwareProperties.productType" },
			{ "HardwareModel", "hardwareProperties.hardwareModel" },
			{ "SerialNumber", "hardwareProperties.serialNumber" },
			{ "UniqueChipID", "hardwareProperties.ecid" },
			{ "CPUArchitecture", "hardwareProperties.cpuType.name" },
		};

		public static void Initialize ()
		{
			// Opened as the project opens the framework, which NSApplication.Init maps to libMobileDevice.so.
			var library = Dlfcn.dlopen ("/System/Library/PrivateFrameworks/MobileDevice.framework/MobileDevice", 0);
			var register = (delegate* unmanaged<IntPtr, IntPtr, int>) NativeLibrary.GetExport (library, "MobileDeviceStandIn_Register");
			*(IntPtr*) NativeLibrary.GetExport (library, "kCFBooleanTrue") = NSNumber.FromBoolean (true).Handle;
			foreach (var method in typeof (Host).Assembly.GetTypes ().SelectMany (v => v.GetMethods (BindingFlags.Static | BindingFlags.NonPublic))) {
				if (!method.IsDefined (typeof (UnmanagedCallersOnlyAttribute)))
					continue;
				var name = Marshal.StringToHGlobalAnsi (method.Name);
				var registered = register (name, method.MethodHandle.GetFunctionPointer ());
				Marshal.FreeHGlobal (name);
				if (registered == 0)
					throw new EntryPointNotFoundException ($"libMobileDevice.so has no function '{method.Name}'.");
			}
			// The process ends through exit (3) or by returning from Main: either way the devices finish what they were asked.
			AppDomain.CurrentDomain.ProcessExit += (sender, e) => OnExit (IntPtr.Zero);
			__cxa_atexit (Marshal.GetFunctionPointerForDelegate (exit_handler), IntPtr.Zero, IntPtr.Zero);
		}

		static void OnExit (IntPtr arg)
		{
			if (exiting)
				return;
			exiting = true;
			DebugServer.Drain ();
		}

		// The handles given out (devices, connections, services, …) are unique addresses.
		internal static IntPtr Add (object obj)
		{
			var handle = Marshal.AllocHGlobal (IntPtr.Size);
			lock (objects)
				objects [handle] = obj;
			return handle;
		}

		internal static T Get<T> (IntPtr handle) where T : class
		{
			lock (objects)
				return objects.TryGetValue (handle, out var obj) ? obj as T : null;
		}

		internal static void Remove (IntPtr handle)
		{
			lock (objects)
				objects.Remove (handle);
			Marshal.FreeHGlobal (handle);
		}

		internal static IntPtr Create (string value) => value is null ? IntPtr.Zero : new NSString (value).Handle;

		internal static DeviceState GetState (IntPtr device) => Get<DeviceRef> (device)?.State;

		internal static JsonNode Find (JsonNode node, string path)
		{
			foreach (var name in path.Split ('.'))
				node = node? [name];
			return node;
		}

		static bool IsPaired (DeviceState device) => (string) Find (device.Properties, "connectionProperties.pairingState") == "paired";

		static bool IsWireless (DeviceState device) => (string) Find (device.Properties, "connectionProperties.transportType") == "localNetwork";

		internal static bool IsDeveloperDiskImageMounted (DeviceState device) => (bool?) Find (device.Properties, "deviceProperties.ddiServicesAvailable") == true;

		internal static string GetMediaPath (DeviceState device) => Path.Combine (device.Folder, "media");

		static string GetProfilesPath (DeviceState device) => Path.Combine (device.Folder, "profiles");

		// A restart or a shutdown ends the apps and unmounts the developer disk image; a device shut down is not seen any more.
		internal static void Power (DeviceState device, bool shutdown)
		{
			device.Log ("diagnosticd", shutdown ? "Shutting down" : "Restarting");
			foreach (var process in device.GetProcesses ())
				device.Kill ((int) process ["processIdentifier"]);
			device.Properties ["deviceProperties"] ["ddiServicesAvailable"] = false;
			if (shutdown)
				device.Properties ["deviceProperties"] ["bootState"] = "shutdown";
			device.Save ();
		}

		// This machine's identity (/etc/machine-id) stands for the Mac's; empty when it has none.
		static Guid HostUuid => Guid.TryParseExact (File.Exists ("/etc/machine-id") ? File.ReadAllText ("/etc/machine-id").Trim () : null, "N", out var rv) ? rv : Guid.Empty;

		// libsystem_kernel's gethostuuid, which NSApplication.Init maps here: the host's UUID, or -1.
		[UnmanagedCallersOnly]
		static int gethostuuid (byte* uuid, IntPtr timeout) => HostUuid is var id && id != Guid.Empty && id.TryWriteBytes (new Span<byte> (uuid, 16), true, out _) ? 0 : -1;

		[UnmanagedCallersOnly]
		static int AMDeviceNotificationSubscribe (IntPtr callback, uint unused0, uint unused1, IntPtr context, IntPtr* notification)
		{
			var subscription = new Notification ();
			*notification = Add (subscription);
			new Thread (() => Notify (subscription, callback, context)) { IsBackground = true }.Start ();
			return 0;
		}

		// Each device that is on is reported as connected (struct am_device_notification_callback_info { device, message = 1 }).
		static void Notify (Notification subscription, IntPtr callback, IntPtr context)
		{
			var info = stackalloc IntPtr [2];
			// Devices are reported once, as they are when the subscription starts, with message 1
			// only. After that the thread ends. A device added later is never announced, and a
			// device shut down later is never reported as gone. The framework, by contrast, keeps
			// calling back as devices attach and detach.
			foreach (var device in DeviceState.GetAll ().Where (v => !v.IsShutDown)) {
				if (!subscription.Active)
					break;
				info [0] = Add (new DeviceRef { Identifier = device.Identifier });
				info [1] = 1;
				((delegate* unmanaged<IntPtr*, IntPtr, void>) callback) (info, context);
			}
		}

		[UnmanagedCallersOnly]
		static int AMDeviceNotificationUnsubscribe (IntPtr notification)
		{
			var subscription = Get<Notification> (notification);
			if (subscription is null)
				return UnknownError;
			subscription.Active = false;
			Remove (notification);
			return 0;
		}

		[UnmanagedCallersOnly]
		static int AMDeviceConnect (IntPtr device)
		{
			var d = Get<DeviceRef> (device);
			if (d?.State is not DeviceState state || state.IsShutDown)
				return UnknownError;
			d.Connected = true;
			return 0;
		}

		[UnmanagedCallersOnly]
		static int AMDeviceDisconnect (IntPtr device)
		{
			var d = Get<DeviceRef> (device);
			if (d is null)
				return UnknownError;
			d.Connected = false;
			return 0;
		}

		[UnmanagedCallersOnly]
		static uint AMDeviceGetConnectionID (IntPtr device) => (uint) (DeviceState.GetAll ().FindIndex (v => v.Identifier == Get<DeviceRef> (device)?.Identifier) + 1);

		[UnmanagedCallersOnly]
		static IntPtr AMDeviceCreateCopy (IntPtr device) => Add (new DeviceRef { Identifier = Get<DeviceRef> (device)?.Identifier });

		[UnmanagedCallersOnly]
		static IntPtr AMDeviceCopyDeviceIdentifier (IntPtr device) => Create (GetState (device)?.Udid);

		[UnmanagedCallersOnly]
		static int AMDeviceIsPaired (IntPtr device) => GetState (device) is DeviceState d && IsPaired (d) ? 1 : 0;

		[UnmanagedCallersOnly]
		static byte AMDeviceIsValid (IntPtr device) => (byte) (GetState (device) is DeviceState d && !d.IsShutDown ? 1 : 0);

		// A device of the state folder has no paired companion.
		[UnmanagedCallersOnly]
		static IntPtr AMDeviceCopyPairedCompanion (IntPtr device) => IntPtr.Zero;

		[UnmanagedCallersOnly]
		static int AMDeviceGetInterfaceType (IntPtr device) => GetState (device) is DeviceState d ? (IsWireless (d) ? 2 : 1) : 0;

		[UnmanagedCallersOnly]
		static IntPtr AMDeviceCopyValue (IntPtr device, IntPtr domain, IntPtr key)
		{
			var d = GetState (device);
			string name = CFString.FromHandle (key), dom = CFString.FromHandle (domain);
			name = dom is null ? name : dom + "/" + name;
			if (d is null)
				return IntPtr.Zero;
			// Seen over the network, a device has wireless debugging on, with this machine among its hosts.
			if (name == "com.apple.mobile.wireless_lockdown/EnableWifiDebugging")
				return NSNumber.FromBoolean (IsWireless (d)).Handle;
			if (name == "com.apple.xcode.developerdomain/WirelessHosts")
				return NSArray.FromStrings (IsWireless (d) ? [HostUuid.ToString ("D").ToUpperInvariant ()] : []).Handle;
			if (!lockdown.TryGetValue (name, out var path))
				return IntPtr.Zero;
			var value = Find (d.Properties, path);
			switch (value?.GetValueKind ()) {
			case JsonValueKind.String:
				return Create ((string) value);
			case JsonValueKind.Number:
				return NSNumber.FromInt64 ((long) value).Handle;
			case JsonValueKind.True:
			case JsonValueKind.False:
				return NSNumber.FromBoolean ((bool) value).Handle;
			default:
				return IntPtr.Zero;
			}
		}

		[UnmanagedCallersOnly]
		static int AMDeviceGetWirelessBuddyFlags (IntPtr device, ulong* flags)
		{
			if (GetState (device) is not DeviceState d)
				return UnknownError;
			*flags = IsWireless (d) ? 1UL : 0UL;
			return 0;
		}

		// { bundle id = the app's Info.plist and Path, the installed bundle }
		[UnmanagedCallersOnly]
		static int AMDeviceLookupApplications (IntPtr device, IntPtr options, IntPtr* result)
		{
			if (GetState (device) is not DeviceState d)
				return UnknownError;
			var apps = new NSMutableDictionary ();
			foreach (var app in d.GetApps ()) {
				var info = NSMutableDictionary.FromFile (Path.Combine (app, "Info.plist"));
				if (info? ["CFBundleIdentifier"] is not NSString id)
					continue;
				info.Add ((NSString) "Path", (NSString) app);
				apps.Add (id, info);
			}
			*result = apps.Handle;
			return 0;
		}

		[UnmanagedCallersOnly]
		static int AMDeviceValidatePairing (IntPtr device) => GetState (device) is DeviceState d ? (IsPaired (d) ? 0 : NotPairedError) : UnknownError;

		[UnmanagedCallersOnly]
		static int AMDeviceStartSession (IntPtr device)
		{
			var d = Get<DeviceRef> (device);
			if (d?.Connected != true || d.State is not DeviceState state)
				return UnknownError;
			return IsPaired (state) ? 0 : NotPairedError;
		}

		[UnmanagedCallersOnly]
		static int AMDeviceStopSession (IntPtr device) => Get<DeviceRef> (device)?.Connected == true ? 0 : UnknownError;

		[UnmanagedCallersOnly]
		static int USBMuxConnectByPort (uint connectionId, ushort port, int* socket)
		{
			try {
				using var s = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				// The framework reaches the port on the device through usbmuxd. This stub instead
				// connects to the same port on this machine's loopback address, after turning the
				// port from network byte order into host order. The connection ID is not used. A
				// connection that fails returns the socket error code rather than a MobileDevice
				// error.
				s.Connect (IPAddress.Loopback, (ushort) IPAddress.NetworkToHostOrder ((short) port));
				*socket = Services.dup ((int) s.Handle);
				return 0;
			} catch (SocketException e) {
				return e.NativeErrorCode;
			}
		}

		// A provisioning profile is the property list signed inside the .mobileprovision file.
		static IntPtr LoadProfile (string path)
		{
			var data = File.Exists (path) ? File.ReadAllBytes (path) : Array.Empty<byte> ();
			var start = data.AsSpan ().IndexOf ("<?xml"u8);
			var end = data.AsSpan ().IndexOf ("</plist>"u8);
			var profile = start < 0 || end < start ? null : Services.ReadPlist (data [start..(end + 8)]);
			if (profile is null)
				return IntPtr.Zero;
			lock (profiles)
				profiles [profile.Handle] = data;
			return profile.Handle;
		}

		[UnmanagedCallersOnly]
		static IntPtr MISProfileCreateWithFile (IntPtr allocator, IntPtr path) => LoadProfile (CFString.FromHandle (path));

		[UnmanagedCallersOnly]
		static IntPtr MISProvisioningProfileGetUUID (IntPtr profile) => Runtime.GetNSObject<NSDictionary> (profile)? ["UUID"]?.Handle ?? IntPtr.Zero;

		[UnmanagedCallersOnly]
		static IntPtr MISProvisioningProfileGetProvisionedDevices (IntPtr profile) => Runtime.GetNSObject<NSDictionary> (profile)? ["ProvisionedDevices"]?.Handle ?? IntPtr.Zero;

		[UnmanagedCallersOnly]
		static IntPtr AMDeviceInstallProvisioningProfile (IntPtr device, IntPtr profile)
		{
			byte [] data;
			lock (profiles)
				profiles.TryGetValue (profile, out data);
			var uuid = Runtime.GetNSObject<NSDictionary> (profile)? ["UUID"]?.ToString ();
			if (GetState (device) is not DeviceState d || data is null || uuid is null)
				return UnknownError;
			Directory.CreateDirectory (GetProfilesPath (d));
			File.WriteAllBytes (Path.Combine (GetProfilesPath (d), uuid + ".mobileprovision"), data);
			return 0;
		}

		[UnmanagedCallersOnly]
		static IntPtr AMDeviceCopyProvisioningProfiles (IntPtr device, IntPtr unknown)
		{
			if (GetState (device) is not DeviceState d)
				return IntPtr.Zero;
			var rv = new NSMutableArray ();
			if (Directory.Exists (GetProfilesPath (d))) {
				foreach (var file in Directory.GetFiles (GetProfilesPath (d), "*.mobileprovision").Order (StringComparer.Ordinal)) {
					if (LoadProfile (file) is var profile && profile != IntPtr.Zero)
						rv.Add (Runtime.GetNSObject (profile));
				}
			}
			return rv.Handle;
		}

		static string GetPath (IntPtr url) => Uri.UnescapeDataString (new Uri (Runtime.GetNSObject (url).ToString ()).AbsolutePath).TrimEnd ('/');

		static string GetStagingPath (DeviceState device, IntPtr url) => Path.Combine (GetMediaPath (device), "PublicStaging", Path.GetFileName (GetPath (url)));

		// The installer's progress: { Status, PercentComplete, Path of the file sent }.
		static void Progress (IntPtr callback, IntPtr context, string status, int percent, string path = null)
		{
			if (callback == IntPtr.Zero)
				return;
			var info = new NSMutableDictionary ();
			info.Add ((NSString) "Status", (NSString) status);
			info.Add ((NSString) "PercentComplete", NSNumber.FromInt32 (percent));
			if (path is not null)
				info.Add ((NSString) "Path", (NSString) path);
			((delegate* unmanaged<IntPtr, IntPtr, void>) callback) (info.Handle, context);
		}

		// Installs the bundle; the shadow directory keeps a copy of what was installed.
		static int Install (DeviceState device, string source, string shadow, IntPtr callback, IntPtr context)
		{
			try {
				if (device?.Install (source, (path, percent) => Progress (callback, context, "CopyingFile", percent, path)) is null)
					return UnknownError;
				if (shadow is not null)
					AppRunner.Copy (source, Path.Combine (shadow, Path.GetFileName (source)), true);
				Progress (callback, context, "Complete", 100);
				return 0;
			} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
				return UnknownError;
			}
		}

		[UnmanagedCallersOnly]
		static int AMDeviceSecureInstallApplicationBundle (IntPtr device, IntPtr url, IntPtr options, IntPtr callback, IntPtr context)
		{
			var shadow = Runtime.GetNSObject<NSDictionary> (options)? ["ShadowParentKey"];
			return Install (GetState (device), GetPath (url), shadow is null ? null : GetPath (shadow.Handle), callback, context);
		}

		// The app is sent to PublicStaging, from where AMDeviceSecureUpgradeApplication installs it.
		[UnmanagedCallersOnly]
		static int AMDeviceSecureTransferPath (IntPtr zero, IntPtr device, IntPtr url, IntPtr options, IntPtr callback, IntPtr context)
		{
			try {
				if (GetState (device) is not DeviceState d || !Directory.Exists (GetPath (url)))
					return UnknownError;
				AppRunner.Copy (GetPath (url), GetStagingPath (d, url), true, (path, percent) => Progress (callback, context, "CopyingFile", percent, path));
				return 0;
			} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
				return UnknownError;
			}
		}

		[UnmanagedCallersOnly]
		static int AMDeviceSecureInstallApplication (IntPtr zero, IntPtr device, IntPtr url, IntPtr options, IntPtr callback, IntPtr context)
		{
			var d = GetState (device);
			return Install (d, d is null ? null : GetStagingPath (d, url), null, callback, context);
		}

		[UnmanagedCallersOnly]
		static int AMDeviceSecureUpgradeApplication (IntPtr zero, IntPtr device, IntPtr url, IntPtr options, IntPtr callback, IntPtr context)
		{
			var d = GetState (device);
			return Install (d, d is null ? null : GetStagingPath (d, url), null, callback, context);
		}

		[UnmanagedCallersOnly]
		static int AMDeviceSecureUninstallApplication (IntPtr zero, IntPtr device, IntPtr bundleId, IntPtr options, IntPtr callback, IntPtr context)
		{
			var id = CFString.FromHandle (bundleId);
			if (GetState (device) is not DeviceState d || string.IsNullOrEmpty (id))
				return UnknownError;
			if (d.Uninstall (id))
				Progress (callback, context, "RemovingApplication", 50);
			Progress (callback, context, "Complete", 100);
			return 0;
		}
	}
}

/*
 * Wraps a native mobile-device handle for one connected device. The constructor connects to the
 * device and Dispose disconnects it. Device properties come from AMDeviceCopyValue and are cached
 * per value name. Operations that need the developer-tools token (application lookup, lock state,
 * disk image mounting, the instruments server) first await ConnectTokenAsync, which creates
 * Connection and Token once per instance. Sessions are counted, so nested StartSession/StopSession
 * pairs start and stop the native session only at the outermost level. TCP tunnels accept one
 * loopback client per configured port and copy bytes both ways over a USB mux socket.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;

using ObjCRuntime;

using CoreFoundation;
using Foundation;


using Xamarin.Hosting.Bindings;
using Xamarin.Localization.Mlaunch;

namespace Xamarin.Hosting {
	public class RealDevice : IRealDevice, IDisposable {
		/// <summary>
		/// Native device handle. Disconnect sets it to zero, and later Disconnect calls then return
		/// without doing anything.
		/// </summary>
		public nint AMDevice { get; private set; }
		uint? connection_id;

		delegate nint DTDKRemoteDeviceTokenCreateWithDeviceIdentifier_func (nint identifier);
		/// <summary>
		/// Resolved by symbol lookup on first use and shared by all instances.
		/// </summary>
		static DTDKRemoteDeviceTokenCreateWithDeviceIdentifier_func DTDKRemoteDeviceTokenCreateWithDeviceIdentifier_del;

		string device_identifier;
		bool? is_paired;
		bool? is_valid;
		/// <summary>
		/// Zero means "not fetched yet". A device with no companion also yields zero, so for such a
		/// device every read calls the native function again.
		/// </summary>
		nint companion_identifier;
		/// <summary>
		/// Count of StartSession calls not yet matched by StopSession.
		/// </summary>
		int sessions;

		internal DTDKRemoteDeviceConnection Connection { get; private set; }
		/// <summary>
		/// Both stay null until ConnectToken has run; ConnectToken uses a non-null Connection to
		/// tell that the work is already done.
		/// </summary>
		internal DTDKRemoteDeviceToken Token { get; private set; }

		/// <summary>
		/// Converted values keyed by value name only; the domain is not part of the key. A null
		/// result is cached as well.
		/// </summary>
		Dictionary<string, object> values = new Dictionary<string, object> ();
		/// <summary>
		/// Set only after a successful mount, so a failed mount is attempted again on the next
		/// call.
		/// </summary>
		bool developer_disk_mounted = false;

		/// <summary>
		/// Connects straight away; a native failure surfaces as MobileDeviceException from the
		/// constructor.
		/// </summary>
		public RealDevice (nint am_device)
		{
			AMDevice = am_device;
			Connect ();
		}

		/// <summary>
		/// Fetched from the native handle on first access and reused afterwards.
		/// </summary>
		public uint ConnectionId {
			get {
				if (!connection_id.HasValue)
					connection_id = MobileDevice.AMDeviceGetConnectionID (AMDevice);
				return connection_id.Value;
			}
		}

		void Connect ()
		{
			var rv = MobileDevice.AMDeviceConnect (AMDevice);
			if (rv != 0)
				throw new MobileDeviceException (rv, "AMDeviceConnect");
		}

		/// <summary>
		/// If the native call fails, it throws before clearing AMDevice, so the handle stays set.
		/// </summary>
		void Disconnect ()
		{
			if (AMDevice == IntPtr.Zero)
				return;

			var rv = MobileDevice.AMDeviceDisconnect (AMDevice);
			if (rv != 0)
				throw new MobileDeviceException (rv, "AMDeviceDisconnect");

			AMDevice = IntPtr.Zero;
		}

		public void Dispose ()
		{
			Disconnect ();
		}

		/// <summary>
		/// Looks up the native function in the default symbol scope on first call and keeps the
		/// delegate in the static field; it throws if the symbol cannot be found. The identifier is
		/// wrapped in an NSString that is disposed after the call returns.
		/// </summary>
		static nint DTDKRemoteDeviceTokenCreateWithDeviceIdentifier (string identifier)
		{
			if (DTDKRemoteDeviceTokenCreateWithDeviceIdentifier_del == null) {
				var ptr = Dlfcn.dlsym (Dlfcn.RTLD.Default, "DTDKRemoteDeviceTokenCreateWithDeviceIdentifier");
				if (ptr == IntPtr.Zero)
					throw new Exception ("ops");
				DTDKRemoteDeviceTokenCreateWithDeviceIdentifier_del = (DTDKRemoteDeviceTokenCreateWithDeviceIdentifier_func) Marshal.GetDelegateForFunctionPointer (ptr, typeof (DTDKRemoteDeviceTokenCreateWithDeviceIdentifier_func));
			}
			using (var nsid = new NSString (identifier))
				return DTDKRemoteDeviceTokenCreateWithDeviceIdentifier_del ((nsid == null ? IntPtr.Zero : nsid.Handle));
		}

		/// <summary>
		/// Returns immediately once Connection exists. On the main thread it runs itself again on a
		/// pool thread and blocks until that finishes, so the native work never runs on the main
		/// thread.
		/// </summary>
		void ConnectToken ()
		{
			if (Connection != null)
				return;

			if (NSThread.IsMain) {
				// Make this call off the main thread or we'll deadlock:
				// we're waiting for the underlying code to do work on the
				// main thread, but work won't be done until we're done since
				// we're the main thread.
				// See: http://lists.cs.uiuc.edu/pipermail/lldb-commits/Week-of-Mon-20150126/007947.html
				var evt = new ManualResetEvent (false);
				ThreadPool.QueueUserWorkItem ((v) => {
					ConnectToken ();
					evt.Set ();
				});
				evt.WaitOne ();
				return;
			}

			// The connection is built from a copy of the device handle, not from AMDevice itself.
			Connection = DTDKRemoteDeviceConnection.ConnectionForDeviceRef (MobileDevice.AMDeviceCreateCopy (AMDevice));

			// Xcode 8.3.0+ apparently uses a different native method to create a token
			nint deviceTokenPointer;
			// Chooses the token factory by Xcode version: 8.3 or later goes through the symbol
			// resolved at runtime, and 8.2 uses the older TokenWithDeviceIdentifier.
			if (XcodeLocator.XcodeVersion >= new Version (8, 3)) {
				deviceTokenPointer = DTDKRemoteDeviceTokenCreateWithDeviceIdentifier (Connection.Identifier);
			} else {
				deviceTokenPointer = DTDKRemoteDeviceToken.TokenWithDeviceIdentifier (Connection.Identifier);
			}
			Token = new DTDKRemoteDeviceToken (deviceTokenPointer);

			Services.Log ("Connecting to '{0}', token is 0x{1}", Name, deviceTokenPointer.ToString ("x"));
			Token.AddConnection (Connection);
			Services.Log ("Connected to '{0}'", Name);
		}

		/// <summary>
		/// Runs on the thread pool, so ConnectToken reached through here never takes its
		/// main-thread branch.
		/// </summary>
		Task ConnectTokenAsync ()
		{
			return Task.Run (() => ConnectToken ());
		}

		/// <summary>
		/// Completes with the first application whose bundle identifier matches exactly. A null
		/// application set or no match faults the task with error 21, which names the device.
		/// </summary>
		public async Task<DeviceApplication> FindApplicationAsync (string bundleId)
		{
			await ConnectTokenAsync ();

			var tcs = new TaskCompletionSource<DeviceApplication> ();
			// Only the application set is used; the other two callback arguments are ignored.
			Token.FetchApplications ((_, applicationSet, _) => {
				if (applicationSet != null) {
					foreach (DTDKApplication app in applicationSet) {
						if (app.BundleIdentifier == bundleId) {
							tcs.SetResult (new DeviceApplication (this, app));
							return;
						}
					}
				}
				tcs.SetException (ErrorHelper.CreateError (21, MLResources.ML0021, bundleId, Token.DeviceName));
			});

			return await tcs.Task;
		}

		public async Task<bool> IsUnlockedAsync ()
		{
			await ConnectTokenAsync ();
			// A missing lock value counts as unlocked.
			return !(Token.IsPasscodeLockedObj?.BoolValue ?? false);
		}

		/// <summary>
		/// The device is treated as locked only when the lock value is exactly 1. In that case it
		/// warns once and polls every half second on the main loop until the value reads 0 or is
		/// missing. Any other value completes at once. Completion therefore depends on the main
		/// loop running.
		/// </summary>
		public async Task WaitForUnlockedAsync ()
		{
			await ConnectTokenAsync ();

			var tcs = new TaskCompletionSource<bool> ();

			if (Token.IsPasscodeLockedObj?.Int32Value == 1) {
				ErrorHelper.Warning (1031, MLResources.ML1031, Name);
				// The callback returns false after completing the task, and true while the device
				// still reports locked.
				Services.InvokeRepeatedlyOnMainLoop (TimeSpan.FromSeconds (0.5), () => {
					if ((Token.IsPasscodeLockedObj?.Int32Value ?? 0) == 0) {
						Services.Log ("Device unlocked.");
						tcs.SetResult (true);
						return false;
					}
					return true;
				});
			} else {
				tcs.SetResult (true);
			}

			await tcs.Task;
		}

		public string UUID {
			get {
				// Read from the device the first time and cached after that, like every
				// GetStringValue-based property.
				return GetStringValue ("UniqueDeviceID", null);
			}
		}

		public string DeviceIdentifier {
			get { return device_identifier ?? (device_identifier = MobileDevice.AMDeviceGetDeviceIdentifier (AMDevice)); }
		}

		public bool IsPaired {
			// True only when the native call returns exactly 1; the result is cached after the
			// first read.
			get { return is_paired ?? (is_paired = MobileDevice.AMDeviceIsPaired (AMDevice) == 1).Value; }
		}

		public bool IsValid {
			get { return is_valid ?? (is_valid = MobileDevice.AMDeviceIsValid (AMDevice)).Value; }
		}

		public bool IsIOS {
			// Each comparison calls GetStringValue, but only the first call reaches the device
			// because of the value cache.
			get { return (DeviceClass == "iPod" || DeviceClass == "iPhone" || DeviceClass == "iPad"); }
		}

		public Version GetProductVersion ()
		{
			return ProductVersion;
		}

		public bool IsWatchOS {
			get { return DeviceClass == "Watch"; }
		}

		public bool IsTvOS {
			get { return DeviceClass == "AppleTV"; }
		}

		public string DeviceClass {
			get { return GetStringValue ("DeviceClass"); }
		}

		public string Name {
			get { return GetStringValue ("DeviceName"); }
		}

		public Version ProductVersion {
			// Version.Parse throws if the string is null or malformed. For example, "17.2" gives
			// major 17, minor 2.
			get { return Version.Parse (ProductVersionAsString); }
		}

		public string ProductVersionAsString {
			get { return GetStringValue ("ProductVersion"); }
		}

		public string BuildVersion {
			get { return GetStringValue ("BuildVersion"); }
		}

		nint CompanionIdentifierInternal {
			get {
				if (companion_identifier == IntPtr.Zero)
					companion_identifier = MobileDevice.AMDeviceCopyPairedCompanion (AMDevice);
				return companion_identifier;
			}
		}

		/// <summary>
		/// Builds a RealDevice for the paired handle, which connects to it in its constructor, and
		/// returns that device's identifier. It does this on every read.
		/// </summary>
		public string CompanionIdentifier {
			get {
				var ptr = CompanionIdentifierInternal;
				if (ptr == IntPtr.Zero)
					return null; // This device doesn't have a companion.
				return new RealDevice (ptr).DeviceIdentifier;
			}
		}

		public InterfaceType InterfaceType {
			get {
				// The native numeric result is cast directly to the enum.
				return (InterfaceType) MobileDevice.AMDeviceGetInterfaceType (AMDevice);
			}
		}

		// http://iphonedevwiki.net/index.php/Lockdown

		public string ModelNumber {
			get { return GetStringValue ("ModelNumber"); }
		}

		public string ProductType {
			get { return GetStringValue ("ProductType"); }
		}

		public bool? EnableWifiDebugging {
			// Null when the value is missing or is not a number.
			get { return GetBoolValue ("EnableWifiDebugging", "com.apple.mobile.wireless_lockdown"); }
		}

		public string ActivationState {
			get { return GetStringValue ("ActivationState"); }
		}

		public string BluetoothAddress {
			get { return GetStringValue ("BluetoothAddress"); }
		}

		public long? ChipID {
			get { return GetNumberValue ("ChipID")?.Int64Value; }
		}

		public string CPUArchitecture {
			get { return GetStringValue ("CPUArchitecture"); }
		}

		public string DeviceColor {
			get { return GetStringValue ("DeviceColor"); }
		}

		public string DeviceEnclosureColor {
			get { return GetStringValue ("DeviceEnclosureColor"); }
		}

		public string HardwareModel {
			get { return GetStringValue ("HardwareModel"); }
		}

		public string InternationalMobileEquipmentIdentity {
			get { return GetStringValue ("InternationalMobileEquipmentIdentity"); }
		}

		public bool? PasswordProtected {
			get { return GetBoolValue ("PasswordProtected"); }
		}

		public long? ProductionSOC {
			get { return GetNumberValue ("ProductionSOC")?.Int64Value; }
		}

		public string SerialNumber {
			get { return GetStringValue ("SerialNumber"); }
		}

		public long? UniqueChipID {
			get { return GetNumberValue ("UniqueChipID")?.Int64Value; }
		}

		public string WiFiAddress {
			get { return GetStringValue ("WiFiAddress"); }
		}

		public string [] WirelessHosts {
			// Checked in IsWirelessEnabled against this host's UUID.
			get { return GetStringArrayValue ("WirelessHosts", "com.apple.xcode.developerdomain"); }
		}

		public ulong? AmountDataAvailable {
			get { return GetNumberValue ("AmountDataAvailable", "com.apple.disk_usage")?.UInt64Value; }
		}

		public int? BatteryCurrentCapacity {
			get { return GetNumberValue ("BatteryCurrentCapacity", "com.apple.mobile.battery")?.Int32Value; }
		}

		public string DeveloperStatus {
			get { return GetStringValue ("DeveloperStatus", "com.apple.xcode.developerdomain"); }
		}

		public string DevToolsAvailable {
			get { return GetStringValue ("DevToolsAvailable", "com.apple.mobile.internal"); }
		}

		public ulong? TotalDataCapacity {
			get { return GetNumberValue ("TotalDataCapacity", "com.apple.disk_usage")?.UInt64Value; }
		}

		public bool? WatchCompanionCapability {
			get { return GetBoolValue ("WatchCompanionCapability", "com.apple.mobile.ldwatch"); }
		}

		/// <summary>
		/// On a cache miss it copies the value from the device. A nonzero result code is only
		/// logged at verbosity 1. The converter still runs on whatever pointer came back, and its
		/// result is cached. Because TryGetValue succeeds for cached nulls, a failed read is never
		/// retried.
		/// </summary>
		T GetValue<T> (string name, string domain, Func<nint, T> converter) where T: class
		{
			object value;

			if (!values.TryGetValue (name, out value)) {
				uint rc;
				var ptr = MobileDevice.AMDeviceCopyValue (AMDevice, domain, name, out rc);
				if (rc != 0) {
					Services.Log (1, $"Failed to get value '{name}' from the device {MobileDevice.AMDeviceGetDeviceIdentifier (AMDevice)}: {MobileDeviceException.ErrorToString (rc)}");
				}
				values [name] = value = converter (ptr);
			}

			return (T) value;
		}

		string GetStringValue (string name, string domain = null)
		{
			return GetValue (name, domain, CFString.FromHandle);
		}

		string[] GetStringArrayValue (string name, string domain = null)
		{
			return GetValue (name, domain, CFArray.StringArrayFromHandle);
		}

		bool? GetBoolValue (string name, string domain = null)
		{
			// GetValue requires a reference type, so the nullable bool goes through as a boxed
			// object (or null) and is cast back here.
			return (bool?) GetValue<object> (name, domain, v => Runtime.GetNSObject<NSNumber> (v)?.BoolValue);
		}

		NSNumber GetNumberValue (string name, string domain = null)
		{
			// Returns the raw NSNumber so callers can choose Int32Value, Int64Value or
			// UInt64Value.
			return GetValue (name, domain, v => Runtime.GetNSObject<NSNumber> (v));
		}

		/// <summary>
		/// Wireless use requires every check in turn: the device is not on USB, EnableWifiDebugging
		/// is exactly true (a null value counts as disabled), this host's UUID is listed in
		/// WirelessHosts, and bit 0 of the wireless buddy flags is set. For example, flags 0x3
		/// gives true and 0x2 gives false.
		/// </summary>
		public bool IsWirelessEnabled {
			get {
				if (InterfaceType == InterfaceType.Usb)
					return false;

				if (EnableWifiDebugging != true) {
					Services.Log (1, $"Wifi debugging is disabled for the device '{Name}'. Please enable wireless debugging in Xcode in order to use this device wirelessly.");
					return false;
				}

				var hosts = WirelessHosts ?? new string [0];
				var my_id = Kernel.GetHostUuid ();

				if (Array.IndexOf (hosts, my_id) < 0) {
					Services.Log (1, $"Could not locate the current host ({my_id}) within the list of allowed hosts ({string.Join (", ", hosts)}) for the device '{Name}'. Please enable wireless debugging in Xcode in order to use this device wirelessly.");
					return false;
				}

				ulong flags;
				var ec = MobileDevice.AMDeviceGetWirelessBuddyFlags (AMDevice, out flags);
				if (ec != 0) {
					Services.Log (1, $"Failed to call AMDeviceGetWirelessBuddyFlags: {new MobileDeviceException (ec).Message}");
					return false;
				}
				return (flags & 0x1) == 0x1;
			}
		}

		/// <summary>
		/// USB devices and watches count as usable without the wireless checks.
		/// </summary>
		public bool IsUsable {
			get {
				if (InterfaceType == InterfaceType.Usb)
					return true;

				if (IsWatchOS)
					return true;

				return IsWirelessEnabled;
			}
		}

		/// <summary>
		/// On failure it writes to the console and returns null. Compare IsApplicationInstalled,
		/// which throws instead.
		/// </summary>
		public NSDictionary LookupApplications ()
		{
			IntPtr appsDict;
			var rv = MobileDevice.AMDeviceLookupApplications (AMDevice, 0, out appsDict);
			if (rv != 0) {
				System.Console.WriteLine ("Failed to lookup applications.");
				return null;
			}

			return (NSDictionary) Runtime.GetNSObject (appsDict);
		}

		// If anything is wrong with the provisioning profile by the Application (such as an incorrect Bundle ID),
		// installation will fail protesting that the item cannot be found.
		public void ValidateProvisioningProfile (AppBundle bundle)
		{
			var path = Path.Combine (bundle.BundlePath, "embedded.mobileprovision");
			if (!File.Exists (path))
				return;
			var profile = MobileDevice.MISProfileCreateWithFile (path);
			var provisionedDevices = MobileDevice.MISProvisioningProfileGetProvisionedDevices (profile);

			if (provisionedDevices == null || provisionedDevices.Length == 0) {
				ErrorHelper.Warning (1901, MLResources.ML1901, bundle.BundleIdentifier);
			} else if (Array.IndexOf (provisionedDevices, UUID) == -1) {
				Services.Log ("The application '{0}' has been signed with a provisioning profile that contains the following devices: {1}", bundle.BundleIdentifier, string.Join (",", provisionedDevices));
				ErrorHelper.Warning (1902, MLResources.ML1902, bundle.BundleIdentifier, Name);
			}
		}

		/// <summary>
		/// One specific native code is mapped to error 1900; any other nonzero code becomes
		/// MobileDeviceException.
		/// </summary>
		public void ValidatePairing ()
		{
			var rv = MobileDevice.AMDeviceValidatePairing (AMDevice);
			switch (rv) {
			case 0xE8000025:
				throw ErrorHelper.CreateError (1900, MLResources.ML1900, Name); // The device has not been paired with the computer
			default:
				if (rv != 0)
					throw new MobileDeviceException (rv, "AMDeviceValidatePairing");
				break;
			}
		}

		/// <summary>
		/// Only the transition from 0 to 1 starts the native session. For example, Start, Start,
		/// Stop, Stop starts the native session on the first call and stops it on the last.
		/// </summary>
		public void StartSession ()
		{
			sessions++;
			if (sessions > 1)
				return;

			var rv = MobileDevice.AMDeviceStartSession (AMDevice);
			if (rv != 0)
				throw new MobileDeviceException (rv, "AMDeviceStartSession");
		}

		/// <summary>
		/// The native stop runs only when the count falls to zero or below. Apart from the two
		/// ignored codes, failures produce warning 52 and are not thrown.
		/// </summary>
		public void StopSession ()
		{
			sessions--;
			if (sessions > 0)
				return;

			var rv = MobileDevice.AMDeviceStopSession (AMDevice);
			switch (rv) {
			case 0xE8000001:
				/* Not exactly sure why, but sometimes (with watchOS apps for instance)
				 * this error is returned, but it doesn't really seems to matter. */
				break;
			case 0xE800002D:
				/* Again, sometimes this error is returned, but it doesn't
				 * really seem to matter. */
				break;
			default:
				if (rv != 0)
					ErrorHelper.Warning (52, new MobileDeviceException (rv, "AMDeviceStopSession"), "Failed to stop session: {0}", MobileDeviceException.ErrorToString (rv));
				break;
			}
		}

		/// <summary>
		/// Pairing is checked before the session starts. StopSession runs in finally, so the count
		/// is restored even if action throws.
		/// </summary>
		public void ExecuteWithSession (Action action)
		{
			ValidatePairing ();

			StartSession ();
			try {
				action ();
			} finally {
				StopSession ();
			}
		}

		/// <summary>
		/// Both option keys are set to kCFBooleanTrue before the native call. It returns the
		/// service handle from the native call and throws MobileDeviceException on a nonzero
		/// result.
		/// </summary>
		public nint SecureStartService (string service)
		{
			nint socket;
			using (var cfservice = (NSString) service) {
				using (var options = new NSMutableDictionary ()) {
					using (var CloseOnInvalidate = (NSString) "CloseOnInvalidate") {
						using (var InvalidateOnDetach = (NSString) "InvalidateOnDetach") {
							var trueHandle = Dlfcn.GetIntPtr ((IntPtr) (int) Dlfcn.RTLD.Default, "kCFBooleanTrue");
							options.LowlevelSetObject (trueHandle, CloseOnInvalidate.Handle);
							options.LowlevelSetObject (trueHandle, InvalidateOnDetach.Handle);
							var rv = MobileDevice.AMDeviceSecureStartService (AMDevice, cfservice.Handle, options.Handle, out socket, IntPtr.Zero);
							if (rv != 0)
								throw new MobileDeviceException (rv, "AMDeviceSecureStartService");
							return socket;
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns early once a mount has succeeded. For Xcode 7 or later the token chooses the
		/// image itself. Older Xcode looks up an image path, trying false and then true as the last
		/// argument, and raises error 34 if neither finds one. HostingException passes through
		/// unchanged; any other exception is wrapped as error 32.
		/// </summary>
		public async Task MountDeveloperDiskImageAsync ()
		{
			var err = IntPtr.Zero;

			if (developer_disk_mounted)
				return; // Nothing to do.

			try {
				// verify we have a sane environment
				ValidateProductVersion ();
				// Error 50 is raised when the device fails IsUsable, for example a wireless device
				// that has not been enabled for this host.
				if (!IsUsable)
					throw ErrorHelper.CreateError (50, MLResources.ML0050, Name, DeviceIdentifier);

				await ConnectTokenAsync ();

				Services.Log ("Mounting developer image on '{0}'", Name);
				bool rv;
				if (XcodeLocator.XcodeVersion.Major >= 7) {
					rv = Token.MountDeveloperDiskImage (ref err);
				} else {
					var developerDiskImage = DVTDeviceSupportFiles.GetIdealDeveloperDiskImage (ProductVersionAsString, BuildVersion, false);
					if (developerDiskImage == null)
						developerDiskImage = DVTDeviceSupportFiles.GetIdealDeveloperDiskImage (ProductVersionAsString, BuildVersion, true);
					if (developerDiskImage == null)
						throw ErrorHelper.CreateError (34, "Could not locate developer tools for iOS {0} ({1}) using Xcode {2}.", ProductVersionAsString, BuildVersion, XcodeLocator.XcodeVersion);

					rv = Token.MountDeveloperDiskImage (developerDiskImage, ref err);
				}
				// The error object is checked even when rv is true. Any code other than the two
				// tolerated ones gives warning 30, and the outcome is still decided by rv.
				if (err != IntPtr.Zero) {
					NSError nserr = (NSError) Runtime.GetNSObject (err);

					switch ((uint) nserr.Code) {
					case 0xE8000033:
					case 0xE8000076:
						rv = true; // We don't really care about these error, because they'll occur if developer disk image is already mounted.
						break;
					default:
						ErrorHelper.Warning (30, MLResources.ML0030, Name, nserr.LocalizedDescription);
						break;
					}
				}

				// When rv is false, only warning 31 is raised and developer_disk_mounted stays
				// false.
				if (!rv) {
					ErrorHelper.Warning (31, "Failed to mount developer tools on '{0}'.", Name);
				} else {
					Services.Log ("Mounted developer image on '{0}'", Name);
					developer_disk_mounted = true;
				}
			} catch (HostingException) {
				throw;
			} catch (Exception ex) {
				throw ErrorHelper.CreateError (32, ex, MLResources.ML0032, Name, ex.Message);
			}
		}

		/// <summary>
		/// The check is skipped for Xcode 6 and older. Only iPhone and iPad are checked: a product
		/// version such as "5.1.1" has major 5, which is below 6 and raises error 33.
		/// </summary>
		void ValidateProductVersion ()
		{
			if (XcodeLocator.XcodeVersion.Major <= 6)
				return;

			switch (DeviceClass) {
			case "iPhone":
			case "iPad":
				if (ProductVersion.Major < 6) {
					throw ErrorHelper.CreateError (33, MLResources.ML0033, Name, ProductVersionAsString);
				}
				break;
			}
		}

		/// <summary>
		/// A device with a companion resolves to the discovered device whose identifier equals that
		/// companion; any other device returns itself. CompanionIdentifier is read again for each
		/// candidate the predicate checks.
		/// </summary>
		public async Task<RealDevice> LookupContainerDeviceAsync ()
		{
			if (CompanionIdentifier != null)
				return await DeviceDiscovery.FindDeviceAsync (v => v.DeviceIdentifier == CompanionIdentifier);
			return this;
		}

		/// <summary>
		/// A watch returns itself; any other device searches for the device that names this one as
		/// its companion.
		/// </summary>
		public async Task<RealDevice> LookupWatchDeviceAsync ()
		{
			if (DeviceClass == "Watch")
				return this;
			return await DeviceDiscovery.FindDeviceAsync (v => v.CompanionIdentifier == DeviceIdentifier);
		}

		public string DescriptiveName => Name;

		/// <summary>
		/// Starts one tunnel per spec and completes when all of them have ended. Each per-spec task
		/// completes in finally, so failures arrive as warnings and the combined task does not
		/// fault.
		/// </summary>
		public Task CreateTcpTunnel (LaunchConfig config)
		{
			var tunnels = new List<Task> ();
			foreach (var spec in config.TcpTunnels)
				tunnels.Add (CreateTcpTunnel (spec));
			return Task.WhenAll (tunnels);
		}

		Task CreateTcpTunnel (TcpTunnelSpec config)
		{
			// Completed by the worker thread when the tunnel closes or when setup fails.
			var rv = new TaskCompletionSource<bool> ();
			Services.Log (1, "Creating USB tunnel between the port {0} on the device and the port {1} on the mac.", config.DevicePort, config.MacPort);
			var thread = new Thread (() => {
				try {
					// just keep trying to connect until it succeeds (it might take a while before the app has started)
					var sw = new Stopwatch ();
					// Retry every 100ms for the first 20 seconds, and then every 250ms for (at most) 120 seconds.
					var retryDelay = 100;
					var deviceId = ConnectionId;
					// The port is converted to network byte order. On a little-endian host, 10000
					// (0x2710) becomes 0x1027. The Int16 cast keeps the bits of ports above 32767.
					var devicePort = (UInt16) System.Net.IPAddress.HostToNetworkOrder ((Int16) config.DevicePort);

					sw.Start ();
					// A timeout surfaces as an IOException, which the catch below turns into
					// warning 53.
					while (true) {
						int socket;
						var reason = MobileDevice.USBMuxConnectByPort (deviceId, devicePort, out socket);

						Services.Log (4, "Attempting USB tunnel between the port {0} on the device and the port {1} ({3}) on the mac: {2}", config.DevicePort, config.MacPort, reason, devicePort);
						if (reason != 0) {
							Services.Log (5, "Failed to connect to port {0} ({1}) on device (error: {2})", config.DevicePort, devicePort, reason);
							// We're only waiting for a very short time to begin with (100ms) to avoid leaving
							// a long pause. The odds are that if the app is running on the device, we'll be able to
							// connect immediately or almost immediately.
							if (retryDelay == 100 && sw.ElapsedMilliseconds > 20000) {
								// retry less frequently after the first 20 seconds.
								retryDelay = 250;
							} else if (retryDelay == 250 && sw.ElapsedMilliseconds > 120000) {
								// After 2 minutes, we'll just assume the app won't launch
								throw new IOException (string.Format ("USB connect timeout ({0}), likely because the app failed to launch. Please review device logs and/or crash reports for more information.", ((Mono.Unix.Native.Errno) reason).ToString ()));
							}
							Thread.Sleep (retryDelay);
						} else {
							// Tunnel blocks until both directions have finished, and only then
							// does the thread return.
							Tunnel (new IPhoneUsbStream (socket), config);
							return;
						}
					}
				} catch (Exception e) {
					ErrorHelper.Warning (53, "Failed to create a USB tunnel between the ports {0} (on device) and {1} (on the mac): {2}", config.DevicePort, config.MacPort, e.Message);
				} finally {
					rv.TrySetResult (true);
				}
			});
			thread.IsBackground = true;
			thread.Start ();
			return rv.Task;
		}

		/// <summary>
		/// The background thread copies in chunks of up to 1024 bytes until Read returns 0 or
		/// throws. An exception only ends the copy and is logged at verbosity 1. Neither stream is
		/// closed here.
		/// </summary>
		static Thread Forward (Stream from, Stream to)
		{
			var rv = new Thread (() =>
			{
				var buffer = new byte[1024];
				try {
					int rd;
					while ((rd = from.Read (buffer, 0, buffer.Length)) > 0) {
						to.Write (buffer, 0, rd);
					}
				} catch (Exception ex) {
					Services.Log (1, "Done reading from {1} to {2}: {0}", ex.Message, from.GetType ().Name, to.GetType ().Name);
				}
			});
			rv.IsBackground = true;
			rv.Start ();
			return rv;
		}

		/// <summary>
		/// Listens on loopback at MacPort, accepts exactly one client and then stops listening, so
		/// later connection attempts are refused. It waits for both copy threads to finish before
		/// the using blocks dispose the client stream and the USB stream.
		/// </summary>
		void Tunnel (IPhoneUsbStream usbStream, TcpTunnelSpec config)
		{
			var server = new TcpListener (IPAddress.Loopback, config.MacPort);
			server.Start ();
			using (usbStream)
			using (var client = server.AcceptTcpClient ()) {
				server.Stop ();
				using (var stream = client.GetStream ()) {
					Services.Log (1, "Created USB tunnel between the port {0} on the device and the port {1} on the mac.", config.DevicePort, config.MacPort);
					var f1 = Forward (stream, usbStream);
					var f2 = Forward (usbStream, stream);
					f1.Join ();
					f2.Join ();
					Services.Log ("Closed USB tunnel between the port {0} on the device and the port {1} on the mac.", config.DevicePort, config.MacPort);
				}
			}
		}

		#region IDevice

		bool IDevice.SupportsFeature (string service)
		{
			// Every service is reported as supported.
			return true; // Don't know how to check :/ Xcode doesn't actually seem to care.
		}

		string IDevice.DescriptiveName => Name;

		string IDevice.UDID => DeviceIdentifier;

		async Task<DTXConnection> IDevice.GetPrimaryInstrumentsServerAsync ()
		{
			await ConnectTokenAsync ();
			// Error 7 is raised when the token has no primary instruments server.
			if (Token?.PrimaryInstrumentsServer == null)
				throw ErrorHelper.CreateError (7, MLResources.ML0007, Name);
			return Token.PrimaryInstrumentsServer;
		}

		async Task<IDevice> IDevice.LookupContainerDeviceAsync ()
		{
			return await LookupContainerDeviceAsync ();
		}

		async Task<IDevice> IDevice.LookupWatchDeviceAsync ()
		{
			return await LookupWatchDeviceAsync ();
		}

		/// <summary>
		/// The copy of the handle gets its own connection through the constructor, independent of
		/// this instance's connection.
		/// </summary>
		public RealDevice Clone ()
		{
			return new RealDevice (MobileDevice.AMDeviceCreateCopy (AMDevice));
		}

		/* Create a new device instance, and use that to create a new service. */
		public nint CloneAndCreateService (string service_name)
		{
			nint rv = IntPtr.Zero;
			using (var dev = Clone ()) {
				dev.StartSession ();
				rv = dev.SecureStartService (service_name);
				dev.StopSession ();
			}
			return rv;
		}
		#endregion
		public bool IsApplicationInstalled (string appId)
		{
			// Throws on a failed lookup, unlike LookupApplications, which returns null.
			var rv = MobileDevice.AMDeviceLookupApplications (this.AMDevice, 0, out IntPtr pDict);
			if (rv != 0)
				throw new MobileDeviceException (rv, "AMDeviceLookupApplications");
			using (var dict = Runtime.GetNSObject<NSDictionary> (pDict)) {
				using (var key = (NSString) appId) {
					// The application counts as installed when appId is a key in the dictionary.
					return dict.ContainsKey (key);
				}
			}
		}

		public nint InstallProvisioningProfile (nint profile)
		{
			// The native result is returned as is; it is not checked here.
			return MobileDevice.AMDeviceInstallProvisioningProfile (AMDevice, profile);
		}

		public NSArray CopyProvisioningProfiles (nint unknown = default(nint))
		{
			// The unknown argument is passed to the native call unchanged.
			return Runtime.GetNSObject<NSArray> (MobileDevice.AMDeviceCopyProvisioningProfiles (AMDevice, unknown));
		}
	}
}

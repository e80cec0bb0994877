/*
 * Wraps the native SimDevice class of the simulator framework as a managed object, so callers can
 * read a simulated device's identity, paths and state, boot it, install and launch apps, and look
 * up its services. Instance calls go through selector handles cached once per type and are sent
 * either to the object itself or to its superclass implementation, depending on IsDirectBinding,
 * which each constructor sets. On top of the raw bindings sit helpers that find paired watch and
 * companion devices in the device set, and that open an instruments connection through a service
 * port obtained from Lookup. The IDevice and ISimulatedDevice members expose these synchronous
 * calls as tasks.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using Foundation;
using CoreFoundation;
using CoreGraphics;
using ObjCRuntime;
using Xamarin.Utils;
using Xamarin.MacDev;
using Xamarin.Localization.Mlaunch;

namespace Xamarin.Hosting.Bindings {
	// SimDevice.h

	[Register ("SimDevice", true)]
	public class SimDevice : NSObject, IDumpable, Hosting.IDevice, ISimulatedDevice {

		/// <summary>
		/// Prints the device's properties to the console for diagnostics, one per line, indented
		/// under a header line. Pair-related fields depend on the Xcode version reported by
		/// XcodeLocator.
		/// </summary>
		public void Dump (string indent)
		{
			// Example: with Xcode 7.2 the PairedDevice line and both identifier lines print. With
			// Xcode 8.0 newDevicePairAPIs is true, so PairedDevice is skipped but the two
			// identifier lines still print. With Xcode 6 none of the three print.
			var useDevicePair = XcodeLocator.XcodeVersion.Major >= 7;
			var newDevicePairAPIs = XcodeLocator.XcodeVersion >= new Version (7, 3);

			Console.WriteLine (indent + "SimDevice: {0}", this);
			indent += "    ";
			Console.WriteLine (indent + "UDID: {0}", UDID);
			// Related objects can be null, so each one is guarded and replaced with placeholder
			// text instead of being dereferenced.
			Console.WriteLine (indent + "SimRuntime: {0}", (SimRuntime == null ? "null" : SimRuntime.Identifier));
			Console.WriteLine (indent + "DeviceType: {0}", (DeviceType == null ? "nulL" : DeviceType.Identifier));
			Console.WriteLine (indent + "DeviceSet: {0}", (DeviceSet == null ? "null" : DeviceSet.SetPath));
			Console.WriteLine (indent + "Available: {0}", Available);
			Console.WriteLine (indent + "Name: {0}", Name);
			Console.WriteLine (indent + "State: {0}", State);
			Console.WriteLine (indent + "StateString: {0}", StateString);
			Console.WriteLine (indent + "MemoryWarningFilePath: {0}", MemoryWarningFilePath);
			Console.WriteLine (indent + "LogPath: {0}", LogPath);
			Console.WriteLine (indent + "DataPath: {0}", DataPath);
			Console.WriteLine (indent + "DevicePath: {0}", DevicePath);
			// The environment dictionary is printed through its own Dump helper, which takes the
			// current indent width as a count rather than the indent string.
			Environment.Dump ("Environment", indent.Length);
			Console.WriteLine (indent + "DescriptiveName: {0}", DescriptiveName);
			if (useDevicePair) {
				// PairedDevice is read only when the Xcode version is at least 7 but below 7.3.
				if (!newDevicePairAPIs)
					Console.WriteLine (indent + "PairedDevice: {0}", PairedDevice == null ? "" : PairedDevice.UDID.AsString ());
				Console.WriteLine (indent + "DeviceTypeIdentifier: {0}", DeviceTypeIdentifier);
				Console.WriteLine (indent + "RuntimeIdentifier: {0}", RuntimeIdentifier);
			}
		}

		/// <summary>
		/// Opens an instruments connection to the simulator. It checks the remote server feature
		/// first, then asks for the send port of the hub service. A port of 0 means that lookup
		/// failed, and the code falls back to the lockdown service with the legacy handshake. The
		/// chosen transport is wrapped in a connection, which is resumed before it is returned, so
		/// callers get it already running.
		/// </summary>
		internal DTXConnection GetPrimaryInstrumentsServer ()
		{
			// Error 8 is thrown before any service lookup is tried.
			if (!SupportsFeature ("com.apple.instruments.remoteserver"))
				throw new HostingException (8, MLResources.HE0008, Name, "com.apple.instruments.remoteserver");

			// Receives a raw native NSError pointer from Lookup. Only the second lookup's error is
			// ever reported, because a failure of the first lookup just triggers the fallback.
			IntPtr error;
			DTXFileDescriptorTransport handshakeTransport;
			// First choice is the hub service; a nonzero port selects the current handshake.
			uint send_port = Lookup ("com.apple.instruments.dtservicehub.sim", out error);
			if (send_port != 0) {
				handshakeTransport = DTXMachTransport.FileDescriptorHandshakeWithSendPort (send_port);
			} else {
				// Fallback is the lockdown service. A failure here is final and raises error 9
				// with the service name, the device name and the wrapped native error.
				send_port = Lookup ("com.apple.instruments.deviceservice.lockdown", out error);
				if (send_port == 0)
					throw new HostingException (9, MLResources.HE0009, "com.apple.instruments.deviceservice.lockdown", Name, Runtime.GetNSObject<NSError> (error));
				handshakeTransport = DTXMachTransport.LegacyFileDescriptorHandshakeWithSendPort (send_port);
			}

			var connection = new DTXConnection (handshakeTransport);
			connection.Resume ();

			return connection;
		}

		/// <summary>
		/// Each call opens a new instruments connection and creates a watch process control channel
		/// on it. This object does not keep the connection.
		/// </summary>
		internal DTXChannel GetWatchProcessControlChannel ()
		{
			return GetPrimaryInstrumentsServer ().CreateWatchProcessControlChannel ();
		}

		/// <summary>
		/// Finds the watch paired with this device. It scans the available device pairs and returns
		/// the watch side (Gizmo) of the first pair whose companion has this device's UDID. It
		/// returns null when no pair matches.
		/// </summary>
		public SimDevice LookupWatchDevice ()
		{
			// A device without a device set is looked up in the default set.
			var set = DeviceSet ?? SimDeviceSet.DefaultSet;
			foreach (var pair in set.AvailableDevicePairs) {
				// The two UUIDs are compared by their string form, so two separate wrappers for
				// the same id still match.
				if (pair.Companion.UDID.AsString () == UDID.AsString ()) {
					return pair.Gizmo;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the device that hosts a watch. A device that is not a watch is its own container
		/// and returns itself at once. For a watch, it returns the companion of the first available
		/// pair whose Gizmo is this device. If no pair matches, it throws error 1221 when require
		/// is true and returns null otherwise.
		/// </summary>
		public SimDevice LookupContainerDevice (bool require = false)
		{
			if (DeviceType.ProductFamilyId != AppleDeviceFamily.Watch)
				return this;

			var set = DeviceSet ?? SimDeviceSet.DefaultSet;
			foreach (var pair in set.AvailableDevicePairs) {
				if (pair.Gizmo.UDID.AsString () == UDID.AsString ()) {
					return pair.Companion;
				}
			}
			// Example: for an unpaired watch simulator, LookupContainerDevice() gives null, while
			// LookupContainerDevice(true) throws.
			if (require)
				throw ErrorHelper.CreateError (1221, MLResources.ML1221, DescriptiveName);
			return null;
		}

		/// <summary>
		/// Converts the raw native state number from _State into the DeviceState enum with a plain
		/// cast, so a number with no matching enum member passes through unchanged.
		/// </summary>
		public DeviceState State {
			get { return (DeviceState) _State; }
		}

		#region IDevice

		string IDevice.DescriptiveName => this.DescriptiveName;

		/// <summary>
		/// The UDID is handed out as a string, the same form the pair lookups compare.
		/// </summary>
		string IDevice.UDID => this.UDID.AsString ();

		bool IDevice.SupportsFeature (string service)
		{
			return this.SupportsFeature (service);
		}

		/// <summary>
		/// Runs the synchronous connection setup on the thread pool. Exceptions from
		/// GetPrimaryInstrumentsServer therefore surface when the task is awaited, not at this
		/// call.
		/// </summary>
		Task<DTXConnection> IDevice.GetPrimaryInstrumentsServerAsync ()
		{
			return Task.Run (() => GetPrimaryInstrumentsServer ()); // for right now at least, this is sync
		}

		/// <summary>
		/// Uses the non-throwing form, so the task's result is null for a watch with no available
		/// pair.
		/// </summary>
		Task<Hosting.IDevice> IDevice.LookupContainerDeviceAsync ()
		{
			return Task.FromResult<IDevice> (LookupContainerDevice ());
		}

		Task<Hosting.IDevice> IDevice.LookupWatchDeviceAsync ()
		{
			return Task.FromResult<IDevice> (LookupWatchDevice ());
		}

		/// <summary>
		/// Completes at once and does nothing; no disk image is mounted for a simulated device.
		/// </summary>
		Task IDevice.MountDeveloperDiskImageAsync ()
		{
			return Task.FromResult (true);
		}

		/// <summary>
		/// Copies the identifier, name and product family from the native device type into a plain
		/// info object, so the caller does not hold the native wrapper.
		/// </summary>
		Task<SimDeviceTypeInfo> ISimulatedDevice.GetDeviceTypeAsync ()
		{
			var type = DeviceType;
			return Task.FromResult (new SimDeviceTypeInfo { Identifier = type.Identifier, Name = type.Name, ProductFamilyId = type.ProductFamilyId });
		}

		/// <summary>
		/// Returns a faulted task instead of throwing, so the NotSupportedException appears only
		/// when the task is awaited or inspected.
		/// </summary>
		public Task CreateTcpTunnel (LaunchConfig config)
		{
			return Task.FromException (new NotSupportedException ());
		}

		/// <summary>
		/// Decides from the product family whether the device can run 32-bit code. Watches always
		/// report true and TV always reports false. Phone, pad and pod devices depend on the
		/// runtime version. Any other family throws error 19 with the family id, the family name
		/// and the device name.
		/// </summary>
		public bool Supports32Bits
		{
			get {
				switch (DeviceType.ProductFamilyId) {
				case AppleDeviceFamily.Watch:
					return true;
				case AppleDeviceFamily.TV:
					return false;
				// For these three families, the runtime's numeric version is compared against a
				// fixed threshold, and versions below it report true.
				case AppleDeviceFamily.IPhone:
				case AppleDeviceFamily.IPad:
				case AppleDeviceFamily.IPod:
					// sim runtime version is the minimum os version
					// http://iphonedevwiki.net/index.php/Xcode#Specifying_a_Deployment_Target
					return SimRuntime.Version < 720896;
				default:
					throw new HostingException (19, MLResources.HE0019, DeviceType.ProductFamilyId, DeviceType.ProductFamily, DescriptiveName);
				}
			}
		}

		#endregion

		/// <summary>
		/// Points the runtime at the native SimDevice class, which is resolved once in class_ptr.
		/// </summary>
		public override IntPtr ClassHandle => class_ptr;


		#region Selectors
		/// <summary>
		/// Objective-C selector names for the messages this binding sends; each one is resolved
		/// into a handle below.
		/// </summary>
		const string selUDID = "UDID";
		const string selAvailable = "available";
		const string selBootWithOptions_Error_ = "bootWithOptions:error:";
		const string selCreateDeviceWithName_SetPath_DeviceType_Runtime_ = "createDeviceWithName:setPath:deviceType:runtime:";
		const string selDataPath = "dataPath";
		const string selDescriptiveName = "descriptiveName";
		const string selDevicePath = "devicePath";
		const string selDeviceSet = "deviceSet";
		const string selDeviceType = "deviceType";
		const string selDeviceTypeIdentifier = "deviceTypeIdentifier";
		const string selEnvironment = "environment";
		const string selInstallApplication_WithOptions_Error_ = "installApplication:withOptions:error:";
		const string selInstalledAppsWithError_ = "installedAppsWithError:";
		const string selLaunchApplicationAsyncWithID_Options_CompletionQueue_CompletionHandler_ = "launchApplicationAsyncWithID:options:completionQueue:completionHandler:";
		const string selLaunchApplicationWithID_Options_Error_ = "launchApplicationWithID:options:error:";
		const string selLaunchDaemonsPaths = "launchDaemonsPaths";
		const string selLogPath = "logPath";
		const string selLookup_Error_ = "lookup:error:";
		const string selMemoryWarningFilePath = "memoryWarningFilePath";
		const string selName = "name";
		const string selPairedDevice = "pairedDevice";
		const string selRegisterNotificationHandlerOnQueue_Handler_ = "registerNotificationHandlerOnQueue:handler:";
		const string selRuntime = "runtime";
		const string selRuntimeIdentifier = "runtimeIdentifier";
		const string selSetDeviceType_ = "setDeviceType:";
		const string selSetRuntime_ = "setRuntime:";
		const string selSetUDID_ = "setUDID:";
		const string selShutdownWithError_ = "shutdownWithError:";
		const string selSimulateMemoryWarning = "simulateMemoryWarning";
		const string selState = "state";
		const string selStateString = "stateString";
		const string selSupportsFeature_ = "supportsFeature:";
		const string selUnregisterNotificationHandler_Error_ = "unregisterNotificationHandler:error:";

		/// <summary>
		/// Selector handles are looked up once, when the type is initialized, and reused by the
		/// methods and properties below instead of being looked up for each message.
		/// </summary>
		static readonly IntPtr selUDIDHandle = Selector.GetHandle (selUDID);
		static readonly IntPtr selAvailableHandle = Selector.GetHandle (selAvailable);
		static readonly IntPtr selBootWithOptions_Error_Handle = Selector.GetHandle (selBootWithOptions_Error_);
		static readonly IntPtr selCreateDeviceWithName_SetPath_DeviceType_Runtime_Handle = Selector.GetHandle (selCreateDeviceWithName_SetPath_DeviceType_Runtime_);
		static readonly IntPtr selDataPathHandle = Selector.GetHandle (selDataPath);
		static readonly IntPtr selDescriptiveNameHandle = Selector.GetHandle (selDescriptiveName);
		static readonly IntPtr selDevicePathHandle = Selector.GetHandle (selDevicePath);
		static readonly IntPtr selDeviceSetHandle = Selector.GetHandle (selDeviceSet);
		static readonly IntPtr selDeviceTypeHandle = Selector.GetHandle (selDeviceType);
		static readonly IntPtr selDeviceTypeIdentifierHandle = Selector.GetHandle (selDeviceTypeIdentifier);
		static readonly IntPtr selEnvironmentHandle = Selector.GetHandle (selEnvironment);
		static readonly IntPtr selInstallApplication_WithOptions_Error_Handle = Selector.GetHandle (selInstallApplication_WithOptions_Error_);
		static readonly IntPtr selInstalledAppsWithError_Handle = Selector.GetHandle (selInstalledAppsWithError_);
		static readonly IntPtr selLaunchApplicationAsyncWithID_Options_CompletionQueue_CompletionHandler_Handle = Selector.GetHandle (selLaunchApplicationAsyncWithID_Options_CompletionQueue_CompletionHandler_);
		static readonly IntPtr selLaunchApplicationWithID_Options_Error_Handle = Selector.GetHandle (selLaunchApplicationWithID_Options_Error_);
		static readonly IntPtr selLaunchDaemonsPathsHandle = Selector.GetHandle (selLaunchDaemonsPaths);
		static readonly IntPtr selLogPathHandle = Selector.GetHandle (selLogPath);
		static readonly IntPtr selLookup_Error_Handle = Selector.GetHandle (selLookup_Error_);
		static readonly IntPtr selMemoryWarningFilePathHandle = Selector.GetHandle (selMemoryWarningFilePath);
		static readonly IntPtr selNameHandle = Selector.GetHandle (selName);
		static readonly IntPtr selPairedDeviceHandle = Selector.GetHandle (selPairedDevice);
		static readonly IntPtr selRegisterNotificationHandlerOnQueue_Handler_Handle = Selector.GetHandle (selRegisterNotificationHandlerOnQueue_Handler_);
		static readonly IntPtr selRuntimeHandle = Selector.GetHandle (selRuntime);
		static readonly IntPtr selRuntimeIdentifierHandle = Selector.GetHandle (selRuntimeIdentifier);
		static readonly IntPtr selSetDeviceType_Handle = Selector.GetHandle (selSetDeviceType_);
		static readonly IntPtr selSetRuntime_Handle = Selector.GetHandle (selSetRuntime_);
		static readonly IntPtr selSetUDID_Handle = Selector.GetHandle (selSetUDID_);
		static readonly IntPtr selShutdownWithError_Handle = Selector.GetHandle (selShutdownWithError_);
		static readonly IntPtr selSimulateMemoryWarningHandle = Selector.GetHandle (selSimulateMemoryWarning);
		static readonly IntPtr selStateHandle = Selector.GetHandle (selState);
		static readonly IntPtr selStateStringHandle = Selector.GetHandle (selStateString);
		static readonly IntPtr selSupportsFeature_Handle = Selector.GetHandle (selSupportsFeature_);
		static readonly IntPtr selUnregisterNotificationHandler_Error_Handle = Selector.GetHandle (selUnregisterNotificationHandler_Error_);
		#endregion

		#region Class
		/// <summary>
		/// Handle of the native class. ClassHandle returns it, and the static Create message is
		/// sent to it.
		/// </summary>
		static readonly IntPtr class_ptr = Class.GetHandle ("SimDevice");
		#endregion

		#region Constructors

		/// <summary>
		/// Creates a new native instance by sending init. IsDirectBinding is true only when the
		/// object's runtime type is defined in the binding assembly itself. A managed subclass gets
		/// false, and its init goes to the superclass implementation through SuperHandle.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public SimDevice () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		// This constructor is required to create C# managed subclass instances. They are instantiated by the constructor with the following signature and must call the native base class constructor via objc_msgSendSuper.
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected SimDevice (NSObjectFlag t) : base (t)
		{
			// Sets the binding mode the same way as the other constructors, but sends no init
			// message.
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}


		// The IntPtr constructor is required to create a SimDevice instance for an existing native handle. This is the constructor used when dealing with Objective-C instances of subclasses.
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal SimDevice (IntPtr handle) : base (handle)
		{
			// Wraps an existing native object. It sends no message and only picks the binding mode
			// from the runtime type.
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}
		#endregion

		#region Methods
		/// <summary>
		/// Boots the device with the given options dictionary, which must not be null. It returns
		/// the native success flag and leaves any failure in error as a raw NSError pointer.
		/// Callers can wrap that pointer with Runtime.GetNSObject&lt;NSError&gt;, as
		/// GetPrimaryInstrumentsServer does.
		/// </summary>
		[Export ("bootWithOptions:error:")]
		public virtual bool Boot (NSDictionary options, out IntPtr error)
		{
			var nsoptions = options.GetNonNullHandle ("options");

			// The direct branch messages the object itself. The other branch sends the message to
			// the superclass implementation, so a managed subclass override of the same selector
			// isn't re-entered. Every instance method and property below uses the same split.
			if (IsDirectBinding) {
				return CoreSimulator.Messaging.bool_objc_msgSend_IntPtr_out_IntPtr (this.Handle, selBootWithOptions_Error_Handle, nsoptions, out error);
			} else {
				return CoreSimulator.Messaging.bool_objc_msgSendSuper_IntPtr_out_IntPtr (this.SuperHandle, selBootWithOptions_Error_Handle, nsoptions, out error);
			}
		}

		/// <summary>
		/// Asks the native class to create a new device with the given name in the device set at
		/// setPath, using the given type and runtime. All four arguments must be non-null. A nil
		/// result comes back as null.
		/// </summary>
		[Export ("createDeviceWithName:setPath:deviceType:runtime:")]
		public static SimDevice Create (string name, string setPath, SimDeviceType deviceType, SimRuntime runtime)
		{
			if (name == null)
				throw new ArgumentNullException ("name");

			if (setPath == null)
				throw new ArgumentNullException ("setPath");

			var nsdeviceType = deviceType.GetNonNullHandle ("deviceType");
			var nsruntime = runtime.GetNonNullHandle ("runtime");

			// The native strings are created only after every argument has been checked, so a
			// rejected argument leaves nothing to release. Both are released once the message
			// returns.
			IntPtr nsname = CoreFoundation.CFString.CreateNative (name), nsetPath = CoreFoundation.CFString.CreateNative (setPath);
			var returnValue = Runtime.GetNSObject<SimDevice> (CoreSimulator.Messaging.IntPtr_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr (class_ptr, selCreateDeviceWithName_SetPath_DeviceType_Runtime_Handle, nsname, nsetPath, nsdeviceType, nsruntime));
			CoreFoundation.CFString.ReleaseNative (nsname);
			CoreFoundation.CFString.ReleaseNative (nsetPath);
			return returnValue;
		}

		/// <summary>
		/// Returns the dictionary of installed apps and wraps any native error into an NSError
		/// object rather than a raw pointer.
		/// </summary>
		[Export ("installedAppsWithError:")]
		public virtual NSDictionary GetInstalledApps (out NSError error)
		{
			// Starts at zero, so error ends up null when the call reports no error.
			IntPtr error_ptr = IntPtr.Zero;
			NSDictionary returnValue;
			if (IsDirectBinding) {
				returnValue = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSend_ref_IntPtr (this.Handle, selInstalledAppsWithError_Handle, ref error_ptr));
			} else {
				returnValue = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper_ref_IntPtr (this.SuperHandle, selInstalledAppsWithError_Handle, ref error_ptr));
			}
			error = Runtime.GetNSObject<NSError> (error_ptr);
			return returnValue;
		}

		/// <summary>
		/// Installs the app bundle at the given URL with the given options. Both must be non-null,
		/// and the error comes back as a raw pointer.
		/// </summary>
		[Export ("installApplication:withOptions:error:")]
		public virtual bool InstallApplication (NSUrl app, NSDictionary options, out IntPtr error)
		{
			var nsapp = app.GetNonNullHandle ("app");
			var nsoptions = options.GetNonNullHandle ("options");

			if (IsDirectBinding) {
				return CoreSimulator.Messaging.bool_objc_msgSend_IntPtr_IntPtr_out_IntPtr (this.Handle, selInstallApplication_WithOptions_Error_Handle, nsapp, nsoptions, out error);
			} else {
				return CoreSimulator.Messaging.bool_objc_msgSendSuper_IntPtr_IntPtr_out_IntPtr (this.SuperHandle, selInstallApplication_WithOptions_Error_Handle, nsapp, nsoptions, out error);
			}
		}

		/// <summary>
		/// Launches the installed app with the given identifier synchronously and returns the
		/// native integer result. Both id and options must be non-null.
		/// </summary>
		[Export ("launchApplicationWithID:options:error:")]
		public virtual Int32 LaunchApplication (NSString id, NSDictionary options, out IntPtr error)
		{
			var nsid = id.GetNonNullHandle ("id");
			var nsoptions = options.GetNonNullHandle ("options");

			if (IsDirectBinding) {
				return CoreSimulator.Messaging.int_objc_msgSend_IntPtr_IntPtr_out_IntPtr (this.Handle, selLaunchApplicationWithID_Options_Error_Handle, nsid, nsoptions, out error);
			} else {
				return CoreSimulator.Messaging.int_objc_msgSendSuper_IntPtr_IntPtr_out_IntPtr (this.SuperHandle, selLaunchApplicationWithID_Options_Error_Handle, nsid, nsoptions, out error);
			}
		}

		/// <summary>
		/// Starts launching the app and returns without waiting for it. The native side reports the
		/// outcome through callback, passing an error and an integer. completionQueue may be null
		/// and is then sent as nil, unlike options, which must be set.
		/// </summary>
		[Export ("launchApplicationAsyncWithID:options:completionQueue:completionHandler:")]
		public virtual void LaunchApplicationAsync (string id, NSDictionary options, NSObject completionQueue, [BlockProxy (typeof (Trampolines.NIDActionArity2V0))] Action<NSError, Int32> callback)
		{
			if (id == null)
				throw new ArgumentNullException ("id");
			var nsoptions = options.GetNonNullHandle ("options");
			var nscompletionQueue = completionQueue.GetHandle ();
			if (callback == null)
				throw new ArgumentNullException ("callback");
			// The native id string is created only after all checks have passed, so an argument
			// exception leaves nothing to release.
			var nsid = CoreFoundation.CFString.CreateNative (id);
			unsafe {
				// The block is built on the stack around the managed callback, with the trampoline
				// as its handler. It is cleaned up right after the message returns, and the id
				// string is released at the same point.
				BlockLiteral __blockLiteral = new BlockLiteral ();
				BlockLiteral* block_ptr_callback = &__blockLiteral;
				__blockLiteral.SetupBlockUnsafe (Trampolines.SDActionArity2V0.Handler, callback);
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr (this.Handle, selLaunchApplicationAsyncWithID_Options_CompletionQueue_CompletionHandler_Handle, nsid, nsoptions, nscompletionQueue, (IntPtr) block_ptr_callback);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr_IntPtr_IntPtr_IntPtr (this.SuperHandle, selLaunchApplicationAsyncWithID_Options_CompletionQueue_CompletionHandler_Handle, nsid, nsoptions, nscompletionQueue, (IntPtr) block_ptr_callback);
				}
				CoreFoundation.CFString.ReleaseNative (nsid);
				block_ptr_callback->CleanupBlock ();
			}
		}


		/// <summary>
		/// Looks up a named service on the device and returns its port number.
		/// GetPrimaryInstrumentsServer treats 0 as a failed lookup, with the details left in error
		/// as a raw pointer.
		/// </summary>
		[Export ("lookup:error:")]
		public virtual uint Lookup (string service, out IntPtr error)
		{
			if (service == null)
				throw new ArgumentNullException ("service");

			var nsservice = CoreFoundation.CFString.CreateNative (service);
			uint returnValue;
			if (IsDirectBinding) {
				returnValue = CoreSimulator.Messaging.UInt32_objc_msgSend_IntPtr_out_IntPtr (this.Handle, selLookup_Error_Handle, nsservice, out error);
			} else {
				returnValue = CoreSimulator.Messaging.UInt32_objc_msgSendSuper_IntPtr_out_IntPtr (this.SuperHandle, selLookup_Error_Handle, nsservice, out error);
			}
			CoreFoundation.CFString.ReleaseNative (nsservice);
			return returnValue;
		}

		/// <summary>
		/// Registers handler to receive notification dictionaries on queue, which must be non-null.
		/// It returns the registration id that UnregisterNotificationHandler takes. The block
		/// wrapping handler uses the same stack setup and cleanup as in LaunchApplicationAsync.
		/// </summary>
		[Export ("registerNotificationHandlerOnQueue:handler:")]
		public virtual ulong RegisterNotificationHandler (DispatchQueue queue, [BlockProxy (typeof (Trampolines.NIDActionArity1V2))] Action<NSDictionary> handler)
		{
			var nsqueue = queue.GetNonNullHandle ("queue");
			if (handler == null)
				throw new ArgumentNullException ("handler");
			unsafe {
				BlockLiteral __blockLiteral = new BlockLiteral ();
				BlockLiteral* block_ptr_handler = &__blockLiteral;
				__blockLiteral.SetupBlockUnsafe (Trampolines.SDActionArity1V2.Handler, handler);
				ulong returnValue;
				if (IsDirectBinding) {
					returnValue = CoreSimulator.Messaging.UInt64_objc_msgSend_IntPtr_IntPtr (this.Handle, selRegisterNotificationHandlerOnQueue_Handler_Handle, nsqueue, (IntPtr) block_ptr_handler);
				} else {
					returnValue = CoreSimulator.Messaging.UInt64_objc_msgSendSuper_IntPtr_IntPtr (this.SuperHandle, selRegisterNotificationHandlerOnQueue_Handler_Handle, nsqueue, (IntPtr) block_ptr_handler);
				}


				block_ptr_handler->CleanupBlock ();
				return returnValue;
			}
		}

		/// <summary>
		/// Shuts the device down and returns the native success flag, with any error as a raw
		/// pointer.
		/// </summary>
		[Export ("shutdownWithError:")]
		public virtual bool Shutdown (out IntPtr error)
		{
			if (IsDirectBinding) {
				return CoreSimulator.Messaging.bool_objc_msgSend_out_IntPtr (this.Handle, selShutdownWithError_Handle, out error);
			} else {
				return CoreSimulator.Messaging.bool_objc_msgSendSuper_out_IntPtr (this.SuperHandle, selShutdownWithError_Handle, out error);
			}
		}

		/// <summary>
		/// Sends the native memory warning message to the device; it takes no arguments and returns
		/// nothing.
		/// </summary>
		[Export ("simulateMemoryWarning")]
		public virtual void SimulateMemoryWarning ()
		{
			if (IsDirectBinding) {
				CoreSimulator.Messaging.void_objc_msgSend (this.Handle, selSimulateMemoryWarningHandle);
			} else {
				CoreSimulator.Messaging.void_objc_msgSendSuper (this.SuperHandle, selSimulateMemoryWarningHandle);
			}
		}

		/// <summary>
		/// Asks whether the device supports the named feature. GetPrimaryInstrumentsServer uses
		/// this as its first gate and throws error 8 when it returns false. The native string is
		/// released after the call in both binding branches.
		/// </summary>
		[Export ("supportsFeature:")]
		public virtual bool SupportsFeature (string feature)
		{
			if (feature == null)
				throw new ArgumentNullException ("feature");

			var nsfeature = CoreFoundation.CFString.CreateNative (feature);
			bool returnValue;
			if (IsDirectBinding) {
				returnValue = CoreSimulator.Messaging.bool_objc_msgSend_IntPtr (this.Handle, selSupportsFeature_Handle, nsfeature);
			} else {
				returnValue = CoreSimulator.Messaging.bool_objc_msgSendSuper_IntPtr (this.SuperHandle, selSupportsFeature_Handle, nsfeature);
			}
			CoreFoundation.CFString.ReleaseNative (nsfeature);
			return returnValue;
		}

		/// <summary>
		/// Removes a registration made by RegisterNotificationHandler, identified by the id that
		/// call returned. As in GetInstalledApps, the error pointer starts at zero and is wrapped,
		/// so error is null when none was reported.
		/// </summary>
		[Export ("unregisterNotificationHandler:error:")]
		public virtual bool UnregisterNotificationHandler (ulong notification_id, out NSError error)
		{
			IntPtr error_ptr = IntPtr.Zero;
			bool returnValue;
			if (IsDirectBinding) {
				returnValue = CoreSimulator.Messaging.bool_objc_msgSend_UInt64_ref_IntPtr (this.Handle, selUnregisterNotificationHandler_Error_Handle, notification_id, ref error_ptr);
			} else {
				returnValue = CoreSimulator.Messaging.bool_objc_msgSendSuper_UInt64_ref_IntPtr (this.SuperHandle, selUnregisterNotificationHandler_Error_Handle, notification_id, ref error_ptr);
			}
			error = Runtime.GetNSObject<NSError> (error_ptr);
			return returnValue;
		}


		#endregion

		#region Properties
		/// <summary>
		/// Each property below reads one native value. Strings are converted from native strings,
		/// and objects are wrapped through Runtime.GetNSObject, which yields null for a nil result.
		/// </summary>
		public virtual bool Available {
			[Export ("available")]
			get {
				if (IsDirectBinding) {
					return CoreSimulator.Messaging.bool_objc_msgSend (this.Handle, selAvailableHandle);
				} else {
					return CoreSimulator.Messaging.bool_objc_msgSendSuper (this.SuperHandle, selAvailableHandle);
				}
			}
		}

		public virtual string DataPath {
			[Export ("dataPath")]
			get {
				if (IsDirectBinding) {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selDataPathHandle));
				} else {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selDataPathHandle));
				}
			}
		}

		public virtual string DescriptiveName {
			[Export ("descriptiveName")]
			get {
				if (IsDirectBinding) {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selDescriptiveNameHandle));
				} else {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selDescriptiveNameHandle));
				}
			}
		}

		public virtual string DevicePath {
			[Export ("devicePath")]
			get {
				if (IsDirectBinding) {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selDevicePathHandle));
				} else {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selDevicePathHandle));
				}
			}
		}

		/// <summary>
		/// May be null. LookupWatchDevice and LookupContainerDevice fall back to the default set in
		/// that case, and Dump prints null.
		/// </summary>
		public virtual SimDeviceSet DeviceSet {
			[Export ("deviceSet")]
			get {
				SimDeviceSet returnValue;
				if (IsDirectBinding) {
					returnValue = Runtime.GetNSObject<SimDeviceSet> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selDeviceSetHandle));
				} else {
					returnValue = Runtime.GetNSObject<SimDeviceSet> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selDeviceSetHandle));
				}
				return returnValue;
			}
		}

		/// <summary>
		/// LookupContainerDevice, Supports32Bits and GetDeviceTypeAsync read this without a null
		/// check, so they expect a device that has a type. The setter rejects null.
		/// </summary>
		public virtual SimDeviceType DeviceType {
			[Export ("deviceType")]
			get {
				SimDeviceType returnValue;
				if (IsDirectBinding) {
					returnValue = Runtime.GetNSObject<SimDeviceType> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selDeviceTypeHandle));
				} else {
					returnValue = Runtime.GetNSObject<SimDeviceType> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selDeviceTypeHandle));
				}
				return returnValue;
			}
			[Export ("setDeviceType:")]
			set {
				var nsvalue = value.GetNonNullHandle ("value");
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetDeviceType_Handle, nsvalue);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetDeviceType_Handle, nsvalue);
				}
			}
		}

		public virtual string DeviceTypeIdentifier {
			[Export ("deviceTypeIdentifier")]
			get {
				if (IsDirectBinding) {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selDeviceTypeIdentifierHandle));
				} else {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selDeviceTypeIdentifierHandle));
				}
			}
		}

		/// <summary>
		/// Dump prints this dictionary through its own Dump helper.
		/// </summary>
		public virtual NSDictionary Environment {
			[Export ("environment")]
			get {
				NSDictionary returnValue;
				if (IsDirectBinding) {
					returnValue = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selEnvironmentHandle));
				} else {
					returnValue = Runtime.GetNSObject<NSDictionary> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selEnvironmentHandle));
				}
				return returnValue;
			}
		}

		/// <summary>
		/// Converted from a native array into a managed array of strings.
		/// </summary>
		public virtual string [] LaunchDaemonsPaths {
			[Export ("launchDaemonsPaths")]
			get {
				if (IsDirectBinding) {
					return CoreFoundation.CFArray.StringArrayFromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selLaunchDaemonsPathsHandle));
				} else {
					return CoreFoundation.CFArray.StringArrayFromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selLaunchDaemonsPathsHandle));
				}
			}
		}

		public virtual string LogPath {
			[Export ("logPath")]
			get {
				if (IsDirectBinding) {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selLogPathHandle));
				} else {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selLogPathHandle));
				}
			}
		}

		/// <summary>
		/// Exposed as a general NSObject rather than a string, so callers must check its actual
		/// class before using it as a path.
		/// </summary>
		public virtual NSObject MemoryWarningFilePath {
			[Export ("memoryWarningFilePath")]
			get {
				NSObject returnValue;
				if (IsDirectBinding) {
					returnValue = Runtime.GetNSObject (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selMemoryWarningFilePathHandle));
				} else {
					returnValue = Runtime.GetNSObject (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selMemoryWarningFilePathHandle));
				}
				return returnValue;
			}
		}

		public virtual string Name {
			[Export ("name")]
			get {
				if (IsDirectBinding) {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selNameHandle));
				} else {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selNameHandle));
				}
			}
		}

		/// <summary>
		/// Wrapped as another SimDevice. Dump reads it only for Xcode 7.0 through 7.2.
		/// </summary>
		public virtual SimDevice PairedDevice {
			[Export ("pairedDevice")]
			get {
				SimDevice returnValue;
				if (IsDirectBinding) {
					returnValue = Runtime.GetNSObject<SimDevice> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selPairedDeviceHandle));
				} else {
					returnValue = Runtime.GetNSObject<SimDevice> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selPairedDeviceHandle));
				}
				return returnValue;
			}
		}

		public virtual string RuntimeIdentifier {
			[Export ("runtimeIdentifier")]
			get {
				if (IsDirectBinding) {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selRuntimeIdentifierHandle));
				} else {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selRuntimeIdentifierHandle));
				}
			}
		}

		/// <summary>
		/// Supports32Bits reads its Version for phone, pad and pod devices. The setter rejects
		/// null.
		/// </summary>
		public virtual SimRuntime SimRuntime {
			[Export ("runtime")]
			get {
				SimRuntime returnValue;
				if (IsDirectBinding) {
					returnValue = Runtime.GetNSObject<SimRuntime> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selRuntimeHandle));
				} else {
					returnValue = Runtime.GetNSObject<SimRuntime> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selRuntimeHandle));
				}
				return returnValue;
			}
			[Export ("setRuntime:")]
			set {
				var nsvalue = value.GetNonNullHandle ("value");
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetRuntime_Handle, nsvalue);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetRuntime_Handle, nsvalue);
				}
			}
		}

		public virtual string StateString {
			[Export ("stateString")]
			get {
				if (IsDirectBinding) {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selStateStringHandle));
				} else {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selStateStringHandle));
				}
			}
		}

		/// <summary>
		/// The pair lookups compare this value by its string form, and IDevice exposes the same
		/// string. The setter rejects null.
		/// </summary>
		public virtual NSUuid UDID {
			[Export ("UDID")]
			get {
				NSUuid returnValue;
				if (IsDirectBinding) {
					returnValue = Runtime.GetNSObject<NSUuid> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selUDIDHandle));
				} else {
					returnValue = Runtime.GetNSObject<NSUuid> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selUDIDHandle));
				}
				return returnValue;
			}
			[Export ("setUDID:")]
			set {
				var nsvalue = value.GetNonNullHandle ("value");
				if (IsDirectBinding) {
					CoreSimulator.Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetUDID_Handle, nsvalue);
				} else {
					CoreSimulator.Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetUDID_Handle, nsvalue);
				}
			}
		}

		/// <summary>
		/// Raw native state as an unsigned 64-bit number; State casts it to DeviceState.
		/// </summary>
		internal virtual ulong _State {
			[Export ("state")]
			get {
				if (IsDirectBinding) {
					return CoreSimulator.Messaging.UInt64_objc_msgSend (this.Handle, selStateHandle);
				} else {
					return CoreSimulator.Messaging.UInt64_objc_msgSendSuper (this.SuperHandle, selStateHandle);
				}
			}
		}
		#endregion
	}
}

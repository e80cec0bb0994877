/*
 * Binds three Objective-C classes, SimDeviceSet, DTXConnection and DTXChannel, to managed code by
 * sending messages through the Messaging helpers. Each class caches its selector handles and its
 * class handle in static fields. Each bound instance member picks objc_msgSend on Handle or
 * objc_msgSendSuper on SuperHandle according to IsDirectBinding. Strings go out as native
 * CFStrings that are released after the send, and managed delegates are wrapped in stack
 * BlockLiterals that are cleaned up once the send returns. DTXConnection makes DTXChannels by
 * identifier, and a DTXChannel sends DTXMessages whose replies reach a delegate or a Task.
 */
#pragma warning disable 108
#pragma warning disable 109

using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Foundation;
using CoreFoundation;
using ObjCRuntime;
using CoreSimulator;

namespace Xamarin.Hosting.Bindings {
	/// <summary>Class to manage simulator device sets</summary>
	[Register ("SimDeviceSet", true)]
	public class SimDeviceSet : NSObject {

		/// <summary>
		/// Each selector appears as a pair: a const string name and a handle resolved once, at type
		/// initialization, with Selector.GetHandle. The message sends below pass the handle.
		/// </summary>
		const string selAvailableDevicePairs = "availableDevicePairs";
		static readonly IntPtr selAvailableDevicePairsHandle = Selector.GetHandle ("availableDevicePairs");

		const string selAvailableDevices = "availableDevices";
		static readonly IntPtr selAvailableDevicesHandle = Selector.GetHandle ("availableDevices");

		const string selCreateDeviceAsyncWithType_Runtime_Name_CompletionHandler_ = "createDeviceAsyncWithType:runtime:name:completionHandler:";
		static readonly IntPtr selCreateDeviceAsyncWithType_Runtime_Name_CompletionHandler_Handle = Selector.GetHandle ("createDeviceAsyncWithType:runtime:name:completionHandler:");

		const string selDefaultSet = "defaultSet";
		static readonly IntPtr selDefaultSetHandle = Selector.GetHandle ("defaultSet");

		const string selDefaultSetPath = "defaultSetPath";
		static readonly IntPtr selDefaultSetPathHandle = Selector.GetHandle ("defaultSetPath");

		const string selDevices = "devices";
		static readonly IntPtr selDevicesHandle = Selector.GetHandle ("devices");

		const string selDevicesByUDID = "devicesByUDID";
		static readonly IntPtr selDevicesByUDIDHandle = Selector.GetHandle ("devicesByUDID");

		const string selSetForSetPath_ = "setForSetPath:";
		static readonly IntPtr selSetForSetPath_Handle = Selector.GetHandle ("setForSetPath:");

		const string selSetPath = "setPath";
		static readonly IntPtr selSetPathHandle = Selector.GetHandle ("setPath");

		const string selSetSetPath_ = "setSetPath:";
		static readonly IntPtr selSetSetPath_Handle = Selector.GetHandle ("setSetPath:");

		const string selUpdateDefaultDevices = "updateDefaultDevices";
		static readonly IntPtr selUpdateDefaultDevicesHandle = Selector.GetHandle ("updateDefaultDevices");

		/// <summary>
		/// Handle of the native SimDeviceSet class. ClassHandle returns it, and it is the receiver
		/// for the static selectors defaultSet, defaultSetPath and setForSetPath:.
		/// </summary>
		static readonly IntPtr class_ptr = Class.GetHandle ("SimDeviceSet");

		/// <summary>
		/// Scans AvailableDevices in array order and returns the first device whose runtime
		/// identifier and device type identifier both equal the arguments exactly (ordinal,
		/// case-sensitive); returns null when none matches. For runtime "R" and deviceType "T", a
		/// device on runtime R with type U is skipped by the second test.
		/// </summary>
		public SimDevice Find (string runtime, string deviceType)
		{
			// The property getter sends a native message and builds a new array; foreach evaluates
			// it once per call, so the scan sees a single snapshot.
			foreach (var d in AvailableDevices) {
				if (d.SimRuntime.Identifier != runtime)
					continue;
				if (d.DeviceType.Identifier != deviceType)
					continue;
				return d;
			}
			return null;
		}

		public SimDevice Find (string udid)
		{
			// A null or empty UDID returns null without querying the native set.
			if (string.IsNullOrEmpty (udid))
				return null;

			// The match is an exact string comparison against UDID.AsString(), so the argument
			// must use the same case and format that AsString produces.
			foreach (var d in AvailableDevices)
				if (d.UDID.AsString () == udid)
					return d;
			return null;
		}

		public override IntPtr ClassHandle {
			get { return class_ptr; }
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public SimDeviceSet () : base (NSObjectFlag.Empty)
		{
			// IsDirectBinding is true only when the runtime type of this object is declared in the
			// same assembly as Messaging, that is, when it is not a subclass defined elsewhere.
			// For such a subclass, sends go through objc_msgSendSuper on SuperHandle, so they
			// reach the native implementation instead of being routed back into the subclass's own
			// exported overrides.
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				// The base constructor was given NSObjectFlag.Empty, so no native init has run
				// yet. The result of init is handed to InitializeHandle, which makes it this
				// wrapper's Handle.
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		/// <summary>
		/// Only records IsDirectBinding and sends no init, leaving native initialization to the
		/// derived type.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected SimDeviceSet (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		/// <summary>
		/// Wraps an already existing native instance; no init message is sent.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal SimDeviceSet (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		[Export ("createDeviceAsyncWithType:runtime:name:completionHandler:")]
		public unsafe virtual void CreateDevice (SimDeviceType type, SimRuntime runtime, string name, [BlockProxy (typeof (Trampolines.NIDAction))] Action completionHandler)
		{
			// All four arguments are checked before any native resource is created, so a failed
			// check leaks neither the CFString nor the block.
			if (type == null)
				throw new ArgumentNullException ("type");
			if (runtime == null)
				throw new ArgumentNullException ("runtime");
			if (name == null)
				throw new ArgumentNullException ("name");
			if (completionHandler == null)
				throw new ArgumentNullException ("completionHandler");
			IntPtr native_name = CFString.CreateNative (name);

			// The block is a struct on this method's stack that wraps completionHandler. It is
			// cleaned up right after the send returns, so a native method that calls it later must
			// have copied it, as Objective-C block rules require.
			BlockLiteral bl_completionHandler;
			bl_completionHandler = new BlockLiteral ();
			bl_completionHandler.SetupBlockUnsafe (Trampolines.SDAction.Handler, completionHandler);

			if (IsDirectBinding) {
				Messaging.void_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr (this.Handle, selCreateDeviceAsyncWithType_Runtime_Name_CompletionHandler_Handle, type.Handle, runtime.Handle, native_name, (IntPtr) (&bl_completionHandler));
			} else {
				Messaging.void_objc_msgSendSuper_IntPtr_IntPtr_IntPtr_IntPtr (this.SuperHandle, selCreateDeviceAsyncWithType_Runtime_Name_CompletionHandler_Handle, type.Handle, runtime.Handle, native_name, (IntPtr) (&bl_completionHandler));
			}
			// The name string and the block are released only after the native call returns, which
			// keeps both valid for the whole duration of the send.
			CFString.ReleaseNative (native_name);
			bl_completionHandler.CleanupBlock ();
		}

		[Export ("setForSetPath:")]
		public static NSObject SetForSetPath (NSObject obj)
		{
			if (obj == null)
				throw new ArgumentNullException ("obj");
			// This static selector is sent to the class itself. The reply comes back as a plain
			// NSObject wrapper rather than a typed SimDeviceSet.
			return Runtime.GetNSObject (Messaging.IntPtr_objc_msgSend_IntPtr (class_ptr, selSetForSetPath_Handle, obj.Handle));
		}

		/// <summary>Forces the load of the new set of default simulator devices</summary>
		[Export ("updateDefaultDevices")]
		public virtual void UpdateDefaultDevices ()
		{
			if (IsDirectBinding) {
				Messaging.void_objc_msgSend (this.Handle, selUpdateDefaultDevicesHandle);
			} else {
				Messaging.void_objc_msgSendSuper (this.SuperHandle, selUpdateDefaultDevicesHandle);
			}
		}

		/// <summary>An array of device pairs (watch and phone) managed by this set.</summary>
		public virtual SimDevicePair[] AvailableDevicePairs {
			[Export ("availableDevicePairs")]
			get {
				// CFArray.ArrayFromHandle converts the native array into a new managed array.
				// Every read sends the message again, so callers that loop should keep the result.
				return CFArray.ArrayFromHandle<SimDevicePair> (IsDirectBinding ? Messaging.IntPtr_objc_msgSend (this.Handle, selAvailableDevicePairsHandle) : Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selAvailableDevicePairsHandle));
			}
		}

		/// <summary>Array of all available devices</summary>
		public virtual SimDevice[] AvailableDevices {
			[Export ("availableDevices")]
			get {
				return CFArray.ArrayFromHandle<SimDevice> (IsDirectBinding ? Messaging.IntPtr_objc_msgSend (this.Handle, selAvailableDevicesHandle) : Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selAvailableDevicesHandle));
			}
		}

		/// <summary>Gets the default device set.</summary>
		/// <value>The default set.</value>
		public static SimDeviceSet DefaultSet {
			[Export ("defaultSet")]
			get {
				// Sent to class_ptr rather than to an instance, so no SimDeviceSet has to exist
				// first.
				return Runtime.GetNSObject<SimDeviceSet> (Messaging.IntPtr_objc_msgSend (class_ptr, selDefaultSetHandle));
			}
		}

		/// <summary>Gets the default set path</summary>
		/// <value>The default set path.</value>
		public static string DefaultSetPath {
			[Export ("defaultSetPath")]
			get {
				// CFString.FromHandle copies the native string into a managed string.
				return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (class_ptr, selDefaultSetPathHandle));
			}
		}

		/// <summary>Array of all devices</summary>
		public virtual SimDevice[] Devices {
			[Export ("devices")]
			get {
				// Devices and AvailableDevices use different selectors. Both Find overloads search
				// only AvailableDevices, so a device returned only by Devices is never found by
				// them.
				return CFArray.ArrayFromHandle<SimDevice> (IsDirectBinding ? Messaging.IntPtr_objc_msgSend (this.Handle, selDevicesHandle) : Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selDevicesHandle));
			}
		}

		/// <summary>Dictionary of devices indexed by their UDID</summary>
		public virtual NSDictionary DevicesByUDID {
			[Export ("devicesByUDID")]
			get {
				// Returns the native dictionary wrapped as an NSDictionary. Its keys and values
				// stay native objects, and the caller has to cast them.
				return Runtime.GetNSObject<NSDictionary> (IsDirectBinding ? Messaging.IntPtr_objc_msgSend (this.Handle, selDevicesByUDIDHandle) : Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selDevicesByUDIDHandle));
			}
		}

		/// <summary>Returns the set path</summary>
		public virtual string SetPath {
			[Export ("setPath")]
			get {
				var ret = IsDirectBinding ? Messaging.IntPtr_objc_msgSend (this.Handle, selSetPathHandle) : Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSetPathHandle);
				return CFString.FromHandle (ret);
			}
			[Export ("setSetPath:")]
			set {
				// Null is rejected. A non-null value goes out as a temporary CFString that is
				// released right after the send.
				if (value == null)
					throw new ArgumentNullException ("value");
				IntPtr str = CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSetPath_Handle, str);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSetPath_Handle, str);
				}
				CFString.ReleaseNative (str);
			}
		}
	}

	/// <summary>
	/// Binds the native DTXConnection class. The send pattern, with a direct send or a super send
	/// picked by IsDirectBinding, is the same as in SimDeviceSet.
	/// </summary>
	[Register ("DTXConnection", true)]
	public class DTXConnection : NSObject {

		const string selInitWithTransport_ = "initWithTransport:";
		static readonly IntPtr selInitWithTransport_Handle = Selector.GetHandle ("initWithTransport:");

		const string selMakeChannelWithIdentifier_ = "makeChannelWithIdentifier:";
		static readonly IntPtr selMakeChannelWithIdentifier_Handle = Selector.GetHandle ("makeChannelWithIdentifier:");

		const string selRemoteCapabilityVersion_ = "remoteCapabilityVersion:";
		static readonly IntPtr selRemoteCapabilityVersion_Handle = Selector.GetHandle ("remoteCapabilityVersion:");

		const string selResume = "resume";
		static readonly IntPtr selResumeHandle = Selector.GetHandle ("resume");

		const string selSetDispatchTarget_ = "setDispatchTarget:";
		static readonly IntPtr selSetDispatchTarget_Handle = Selector.GetHandle ("setDispatchTarget:");

		const string selSetMessageHandler_ = "setMessageHandler:";
		static readonly IntPtr selSetMessageHandler_Handle = Selector.GetHandle ("setMessageHandler:");

		static readonly IntPtr class_ptr = Class.GetHandle ("DTXConnection");

		/// <summary>
		/// Thin wrapper that calls MakeChannelWithIdentifier with a fixed identifier.
		/// </summary>
		public DTXChannel CreateWatchProcessControlChannel ()
		{
			return MakeChannelWithIdentifier ("com.apple.dt.Xcode.WatchProcessControl");
		}

		/// <summary>
		/// Same as the method above, with a different fixed identifier.
		/// </summary>
		public DTXChannel CreateProcessControlChannel ()
		{
			return MakeChannelWithIdentifier ("com.apple.instruments.server.services.processcontrol");
		}

		public override IntPtr ClassHandle {
			get { return class_ptr; }
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public DTXConnection () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTXConnection (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTXConnection (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		/// <summary>Connects a transport to an instruments server</summary>
		/// <param name="transport">The transport interface to use.</param>
		[Export ("initWithTransport:")]
		public DTXConnection (DTXTransport transport) : base (NSObjectFlag.Empty)
		{
			// The transport is checked before any native message is sent. Its handle is passed to
			// initWithTransport:, and the returned object becomes this wrapper's Handle.
			if (transport == null)
				throw new ArgumentNullException ("transport");
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (Messaging.IntPtr_objc_msgSend_IntPtr (this.Handle, selInitWithTransport_Handle, transport.Handle), selInitWithTransport_);
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper_IntPtr (this.SuperHandle, selInitWithTransport_Handle, transport.Handle), selInitWithTransport_);
			}
		}

		/// <summary>Creates a channel with the given identifier</summary>
		/// <returns>The channel.</returns>
		/// <param name="identifier">Channel Identifier.</param>
		[Export ("makeChannelWithIdentifier:")]
		public unsafe virtual DTXChannel MakeChannelWithIdentifier (string identifier)
		{
			// The identifier is turned into a CFString for the send and released before returning.
			// The reply is wrapped as a DTXChannel through Runtime.GetNSObject.
			if (identifier == null)
				throw new ArgumentNullException ("identifier");
			IntPtr native_identifier = CFString.CreateNative (identifier);
			DTXChannel __ret;
			if (IsDirectBinding) {
				__ret = Runtime.GetNSObject<DTXChannel> (Messaging.IntPtr_objc_msgSend_IntPtr (this.Handle, selMakeChannelWithIdentifier_Handle, native_identifier));
			} else {
				__ret = Runtime.GetNSObject<DTXChannel> (Messaging.IntPtr_objc_msgSendSuper_IntPtr (this.SuperHandle, selMakeChannelWithIdentifier_Handle, native_identifier));
			}
			CFString.ReleaseNative (native_identifier);
			return __ret;
		}

		/// <summary>
		/// Sends the capability name as a CFString and returns the native 64-bit integer reply
		/// unchanged.
		/// </summary>
		[Export ("remoteCapabilityVersion:")]
		public unsafe virtual long RemoteCapabilityVersion (string capability)
		{
			if (capability == null)
				throw new ArgumentNullException ("capability");
			IntPtr native_capability = CFString.CreateNative (capability);
			long __ret;
			if (IsDirectBinding) {
				__ret = Messaging.Int64_objc_msgSend_IntPtr (this.Handle, selRemoteCapabilityVersion_Handle, native_capability);
			} else {
				__ret = Messaging.Int64_objc_msgSendSuper_IntPtr (this.SuperHandle, selRemoteCapabilityVersion_Handle, native_capability);
			}
			CFString.ReleaseNative (native_capability);
			return __ret;
		}

		/// <summary>
		/// Sends resume with no arguments and ignores any reply.
		/// </summary>
		[Export ("resume")]
		public virtual void Resume ()
		{
			if (IsDirectBinding) {
				Messaging.void_objc_msgSend (this.Handle, selResumeHandle);
			} else {
				Messaging.void_objc_msgSendSuper (this.SuperHandle, selResumeHandle);
			}
		}

		/// <summary>
		/// Passes the object's native handle. Null is rejected because there would be no handle to
		/// pass.
		/// </summary>
		[Export ("setDispatchTarget:")]
		public virtual void SetDispatchTarget (NSObject obj)
		{
			if (obj == null)
				throw new ArgumentNullException ("obj");
			if (IsDirectBinding) {
				Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetDispatchTarget_Handle, obj.Handle);
			} else {
				Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetDispatchTarget_Handle, obj.Handle);
			}
		}

		[Export ("setMessageHandler:")]
		public unsafe virtual void SetMessageHandler ([BlockProxy (typeof (Trampolines.NIDActionArity1V1))] Action<NSObject> action)
		{
			// A null action is reported through ThrowHelper before any block is built.
			if (action == null)
				ObjCRuntime.ThrowHelper.ThrowArgumentNullException (nameof (action));
			// The handler block lives on the stack and is cleaned up once setMessageHandler:
			// returns. A native side that keeps the handler must copy the block for it to stay
			// callable.
			BlockLiteral bl_action;
			bl_action = new BlockLiteral ();
			bl_action.SetupBlockUnsafe (Trampolines.SDActionArity1V1.Handler, action);
			if (IsDirectBinding) {
				Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetMessageHandler_Handle, (IntPtr) (&bl_action));
			} else {
				Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetMessageHandler_Handle, (IntPtr) (&bl_action));
			}

			bl_action.CleanupBlock ();
		}
	}

	/// <summary>
	/// Binds the native DTXChannel class and adds a Task-based form of
	/// sendControlAsync:replyHandler:.
	/// </summary>
	[Register ("DTXChannel", true)]
	public class DTXChannel : NSObject {

		const string selSendControlAsync_ReplyHandler_ = "sendControlAsync:replyHandler:";
		static readonly IntPtr selSendControlAsync_ReplyHandler_Handle = Selector.GetHandle ("sendControlAsync:replyHandler:");

		const string selSendControlSync_ReplyHandler_ = "sendControlSync:replyHandler:";
		static readonly IntPtr selSendControlSync_ReplyHandler_Handle = Selector.GetHandle ("sendControlSync:replyHandler:");

		const string selSetDispatchTarget_ = "setDispatchTarget:";
		static readonly IntPtr selSetDispatchTarget_Handle = Selector.GetHandle ("setDispatchTarget:");

		const string selSetMessageHandler_ = "setMessageHandler:";
		static readonly IntPtr selSetMessageHandler_Handle = Selector.GetHandle ("setMessageHandler:");

		static readonly IntPtr class_ptr = Class.GetHandle ("DTXChannel");

		/// <summary>Async send a control method call</summary>
		/// <param name="message">Control message being sent.</param>
		/// <returns>A task that completes with the reply to the sent control message.</returns>
		public Task<DTXMessage> SendControlAsync (DTXMessage message)
		{
			// The TaskCompletionSource turns the reply callback into a Task. The first reply
			// passed to the handler becomes the task's result.
			var tcs = new TaskCompletionSource<DTXMessage> ();
			// A null message makes the overload below throw ArgumentNullException before this
			// method returns, so that case surfaces as a thrown exception and no task is returned.
			SendControlAsync (message, (v) => {
				tcs.SetResult (v);
			});
			return tcs.Task;
		}

		public override IntPtr ClassHandle {
			get { return class_ptr; }
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public DTXChannel () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTXChannel (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTXChannel (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		/// <summary>
		/// Both arguments are required. The reply arrives through replyHandler, which is wrapped in
		/// a stack block that is cleaned up as soon as the send returns.
		/// </summary>
		[Export ("sendControlAsync:replyHandler:")]
		public virtual unsafe void SendControlAsync (DTXMessage msg, [BlockProxy (typeof (Trampolines.NIDActionArity1V0))] Action<DTXMessage> replyHandler)
		{
			if (msg == null)
				throw new ArgumentNullException ("msg");
			if (replyHandler == null)
				throw new ArgumentNullException ("replyHandler");
			BlockLiteral bl_replyHandler;
			bl_replyHandler = new BlockLiteral ();
			bl_replyHandler.SetupBlockUnsafe (Trampolines.SDActionArity1V0.Handler, replyHandler);
			if (IsDirectBinding) {
				Messaging.void_objc_msgSend_IntPtr_IntPtr (this.Handle, selSendControlAsync_ReplyHandler_Handle, msg.Handle, (IntPtr) (&bl_replyHandler));
			} else {
				Messaging.void_objc_msgSendSuper_IntPtr_IntPtr (this.SuperHandle, selSendControlAsync_ReplyHandler_Handle, msg.Handle, (IntPtr) (&bl_replyHandler));
			}
			bl_replyHandler.CleanupBlock ();
		}

		/// <summary>
		/// Has the same shape as SendControlAsync and differs only in the selector sent,
		/// sendControlSync:replyHandler:.
		/// </summary>
		[Export ("sendControlSync:replyHandler:")]
		public virtual unsafe void SendControlSync (DTXMessage msg, [BlockProxy (typeof (Trampolines.NIDActionArity1V0))] Action<DTXMessage> replyHandler)
		{
			if (msg == null)
				throw new ArgumentNullException ("msg");
			if (replyHandler == null)
				throw new ArgumentNullException ("replyHandler");
			BlockLiteral bl_replyHandler;
			bl_replyHandler = new BlockLiteral ();
			bl_replyHandler.SetupBlockUnsafe (Trampolines.SDActionArity1V0.Handler, replyHandler);
			if (IsDirectBinding) {
				Messaging.void_objc_msgSend_IntPtr_IntPtr (this.Handle, selSendControlSync_ReplyHandler_Handle, msg.Handle, (IntPtr) (&bl_replyHandler));
			} else {
				Messaging.void_objc_msgSendSuper_IntPtr_IntPtr (this.SuperHandle, selSendControlSync_ReplyHandler_Handle, msg.Handle, (IntPtr) (&bl_replyHandler));
			}
			bl_replyHandler.CleanupBlock ();
		}

		[Export ("setDispatchTarget:")]
		public virtual void SetDispatchTarget (NSObject obj)
		{
			if (obj == null)
				throw new ArgumentNullException ("obj");
			// Same as DTXConnection.SetDispatchTarget, applied to this channel's native object.
			if (IsDirectBinding) {
				Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetDispatchTarget_Handle, obj.Handle);
			} else {
				Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetDispatchTarget_Handle, obj.Handle);
			}
		}

		/// <summary> Registers a message handler.</summary>
		/// <param name="action">Message handler action.</param>
		[Export ("setMessageHandler:")]
		public unsafe virtual void SetMessageHandler ([BlockProxy (typeof (Trampolines.NIDActionArity1V1))] Action<NSObject> action)
		{
			// Validation, block setup and cleanup follow DTXConnection.SetMessageHandler. The
			// handler is registered on this channel rather than on the connection.
			if (action == null)
				ObjCRuntime.ThrowHelper.ThrowArgumentNullException (nameof (action));
			BlockLiteral bl_action;
			bl_action = new BlockLiteral ();
			bl_action.SetupBlockUnsafe (Trampolines.SDActionArity1V1.Handler, action);
			if (IsDirectBinding) {
				Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetMessageHandler_Handle, (IntPtr) (&bl_action));
			} else {
				Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetMessageHandler_Handle, (IntPtr) (&bl_action));
			}

			bl_action.CleanupBlock ();
		}
	}
}

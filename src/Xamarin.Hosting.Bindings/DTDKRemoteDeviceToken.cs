/*
 * Wraps the native DTDKRemoteDeviceToken class so managed code can read and set a device's
 * identifier, name, class, version and pairing state, read and fetch its application sets, mount a
 * developer disk image, and start springboard or instruments services. Each member turns its
 * managed arguments into native handles, sends one cached selector, and wraps the result back into
 * a managed value. Instance members choose between a direct send and a send to the superclass
 * using IsDirectBinding, which every constructor sets before any other member can run. Static
 * members send to the class handle instead. Strings exist as native copies only for the length of
 * one send.
 */
using System;
using CoreFoundation;
using Foundation;
using AppKit;
using ObjCRuntime;
using System.ComponentModel;
using CoreGraphics;
using ImageIO;
using Messaging = CoreSimulator.Messaging;

namespace Xamarin.Hosting.Bindings {
	/// <summary>
	/// The true argument marks this type as a wrapper for a native class that already exists, so
	/// the runtime binds to that class rather than registering a new one under this name.
	/// </summary>
	[Register ("DTDKRemoteDeviceToken", true)]
	public class DTDKRemoteDeviceToken : NSObject {
		/// <summary>
		/// Selector handles are looked up once, when the type initializes, and are reused on every
		/// send. Each name must match the native selector exactly, colons included, because each
		/// colon stands for one argument.
		/// </summary>
		static readonly IntPtr selAddConnection_Handle = Selector.GetHandle ("addConnection:");
		static readonly IntPtr selApplicationsHandle = Selector.GetHandle ("applications");
		static readonly IntPtr selBuildVersionHandle = Selector.GetHandle ("buildVersion");
		static readonly IntPtr selDeviceClassHandle = Selector.GetHandle ("deviceClass");
		static readonly IntPtr selDeviceIdentifierHandle = Selector.GetHandle ("deviceIdentifier");
		static readonly IntPtr selDeviceIsPairedHandle = Selector.GetHandle ("deviceIsPaired");
		static readonly IntPtr selDeviceNameHandle = Selector.GetHandle ("deviceName");
		static readonly IntPtr selFetchApplicationsHandle = Selector.GetHandle ("fetchApplications");
		static readonly IntPtr selFetchApplications_Handle = Selector.GetHandle ("fetchApplications:");
		static readonly IntPtr selIsPasscodeLockedObjHandle = Selector.GetHandle ("isPasscodeLockedObj");
		static readonly IntPtr selKeyPathsForValuesAffectingApplicationsHandle = Selector.GetHandle ("keyPathsForValuesAffectingApplications");
		static readonly IntPtr selMountDeveloperDiskImage_WithError_Handle = Selector.GetHandle ("mountDeveloperDiskImage:withError:");
		static readonly IntPtr selMountDeveloperDiskImageWithError_Handle = Selector.GetHandle ("mountDeveloperDiskImageWithError:");
		static readonly IntPtr selPrimaryInstrumentsServerHandle = Selector.GetHandle ("primaryInstrumentsServer");
		static readonly IntPtr selProductVersionHandle = Selector.GetHandle ("productVersion");
		static readonly IntPtr selSetApplications_Handle = Selector.GetHandle ("setApplications:");
		static readonly IntPtr selSetBuildVersion_Handle = Selector.GetHandle ("setBuildVersion:");
		static readonly IntPtr selSetDeviceClass_Handle = Selector.GetHandle ("setDeviceClass:");
		static readonly IntPtr selSetDeviceIdentifier_Handle = Selector.GetHandle ("setDeviceIdentifier:");
		static readonly IntPtr selSetDeviceIsPaired_Handle = Selector.GetHandle ("setDeviceIsPaired:");
		static readonly IntPtr selSetDeviceName_Handle = Selector.GetHandle ("setDeviceName:");
		static readonly IntPtr selSetIsPasscodeLockedObj_Handle = Selector.GetHandle ("setIsPasscodeLockedObj:");
		static readonly IntPtr selSetProductVersion_Handle = Selector.GetHandle ("setProductVersion:");
		static readonly IntPtr selSetSystemApplications_Handle = Selector.GetHandle ("setSystemApplications:");
		static readonly IntPtr selStartInstrumentsServerServiceHandle = Selector.GetHandle ("startInstrumentsServerService");
		static readonly IntPtr selStartSpringboardServiceHandle = Selector.GetHandle ("startSpringboardService");
		static readonly IntPtr selSystemApplicationsHandle = Selector.GetHandle ("systemApplications");
		static readonly IntPtr selTokenWithDeviceIdentifier_Handle = Selector.GetHandle ("tokenWithDeviceIdentifier:");
		/// <summary>
		/// The native class is looked up by name. Static members send their class methods to this
		/// handle, and ClassHandle reports it so the runtime knows which native class instances of
		/// this type belong to.
		/// </summary>
		static readonly IntPtr class_ptr = Class.GetHandle ("DTDKRemoteDeviceToken");
		public override IntPtr ClassHandle { get { return class_ptr; } }
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public DTDKRemoteDeviceToken () : base (NSObjectFlag.Empty)
		{
			// A type from this assembly calls the native implementation directly. A managed
			// subclass from another assembly sends to the superclass instead, so the native base
			// method runs rather than dispatching back into the subclass's own overrides.
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				// The NSObjectFlag.Empty base constructor does not run init, so init is sent here.
				// InitializeHandle then adopts whatever handle init returns.
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}
		/// <summary>
		/// Meant for subclasses that run their own native initializer. It only records
		/// IsDirectBinding and sends nothing.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTDKRemoteDeviceToken (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
		/// <summary>
		/// Wraps an existing native object without sending anything. Runtime.GetNSObject relies on
		/// this constructor when it turns handles returned by the getters below into managed
		/// objects.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTDKRemoteDeviceToken (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
		[Export ("addConnection:")]
		public virtual void AddConnection (DTDKRemoteDeviceConnection connection)
		{
			// GetNonNullHandle rejects a null connection before any message is sent, so the native
			// method never receives nil here.
			var nsconnection = connection.GetNonNullHandle (nameof (connection));
			if (IsDirectBinding) {
				Messaging.void_objc_msgSend_IntPtr (this.Handle, selAddConnection_Handle, nsconnection);
			} else {
				Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selAddConnection_Handle, nsconnection);
			}
		}
		[Export ("fetchApplications:")]
		unsafe public virtual void FetchApplications ([BlockProxy (typeof (Trampolines.NIDApplicationsFetchedCallback))] ApplicationsFetchedCallback callback)
		{
			// A null callback throws before any block is built or any message is sent.
			if (callback == null)
				throw new ArgumentNullException (nameof (callback));
			// The block literal lives in this stack frame. SetupBlockUnsafe ties it to the
			// trampoline handler and the managed callback, its address is passed as the block
			// argument, and CleanupBlock undoes that setup once the send returns. A native method
			// that calls back later must copy the block during the send, since the literal is gone
			// after this method returns.
			BlockLiteral *block_ptr_callback;
			BlockLiteral block_callback;
			block_ptr_callback = &block_callback;
			block_callback.SetupBlockUnsafe (Trampolines.SDApplicationsFetchedCallback.Handler, callback);
			if (IsDirectBinding) {
				Messaging.void_objc_msgSend_IntPtr (this.Handle, selFetchApplications_Handle, (IntPtr) block_ptr_callback);
			} else {
				Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selFetchApplications_Handle, (IntPtr) block_ptr_callback);
			}
			block_ptr_callback->CleanupBlock ();
		}
		/// <summary>
		/// Sends the argument-less selector. No result or callback comes back through this call,
		/// unlike the overload above, which hands a block to the native side.
		/// </summary>
		[Export ("fetchApplications")]
		public virtual void FetchApplications ()
		{
			if (IsDirectBinding) {
				Messaging.void_objc_msgSend (this.Handle, selFetchApplicationsHandle);
			} else {
				Messaging.void_objc_msgSendSuper (this.SuperHandle, selFetchApplicationsHandle);
			}
		}
		/// <summary>
		/// Returns the native success flag. err is passed by reference as a pointer-sized slot
		/// that, by Cocoa convention, the native method fills with an error object's handle on
		/// failure. The handle is left as a raw IntPtr for the caller to wrap, for example with
		/// Runtime.GetNSObject.
		/// </summary>
		[Export ("mountDeveloperDiskImageWithError:")]
		public virtual bool MountDeveloperDiskImage (ref IntPtr err)
		{
			if (IsDirectBinding) {
				return Messaging.bool_objc_msgSend_ref_IntPtr (this.Handle, selMountDeveloperDiskImageWithError_Handle, ref err);
			} else {
				return Messaging.bool_objc_msgSendSuper_ref_IntPtr (this.SuperHandle, selMountDeveloperDiskImageWithError_Handle, ref err);
			}
		}
		[Export ("mountDeveloperDiskImage:withError:")]
		public virtual bool MountDeveloperDiskImage (NSObject developerDiskImage, ref IntPtr err)
		{
			// The image object is checked for null before sending. Apart from this explicit image
			// argument, this overload follows the same error-slot rules as the one above.
			var nsdeveloperDiskImage = developerDiskImage.GetNonNullHandle (nameof (developerDiskImage));
			if (IsDirectBinding) {
				return Messaging.bool_objc_msgSend_IntPtr_ref_IntPtr (this.Handle, selMountDeveloperDiskImage_WithError_Handle, nsdeveloperDiskImage, ref err);
			} else {
				return Messaging.bool_objc_msgSendSuper_IntPtr_ref_IntPtr (this.SuperHandle, selMountDeveloperDiskImage_WithError_Handle, nsdeveloperDiskImage, ref err);
			}
		}
		[Export ("startSpringboardService")]
		public virtual DVTFuture StartSpringboardService ()
		{
			if (IsDirectBinding) {
				// Runtime.GetNSObject wraps the returned handle as a DVTFuture, and yields null if
				// the native method returns nil.
				return Runtime.GetNSObject<DVTFuture> (Messaging.IntPtr_objc_msgSend (this.Handle, selStartSpringboardServiceHandle));
			} else {
				return Runtime.GetNSObject<DVTFuture> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selStartSpringboardServiceHandle));
			}
		}
		[Export ("tokenWithDeviceIdentifier:")]
		public static IntPtr TokenWithDeviceIdentifier (string identifier)
		{
			// This class method is sent straight to class_ptr, so IsDirectBinding plays no part.
			// The result is returned as a raw handle, not wrapped as a DTDKRemoteDeviceToken.
			if (identifier == null)
				throw new ArgumentNullException (nameof (identifier));
			var nsidentifier = CFString.CreateNative (identifier);
			var __ret = Messaging.IntPtr_objc_msgSend_IntPtr (class_ptr, selTokenWithDeviceIdentifier_Handle, nsidentifier);
			// The temporary native string is released right after the send. If the native side
			// keeps the identifier, it must hold its own reference.
			CFString.ReleaseNative (nsidentifier);
			return __ret;
		}
		/// <summary>
		/// The getter wraps the native set, or returns null for nil. The setter passes the set's
		/// own handle and rejects null.
		/// </summary>
		virtual public NSSet Applications {
			[Export ("applications")]
			get {
				NSSet ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSSet>(Messaging.IntPtr_objc_msgSend (this.Handle, selApplicationsHandle));
				} else {
					ret = Runtime.GetNSObject<NSSet>(Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selApplicationsHandle));
				}
				return ret;
			}
			[Export ("setApplications:")]
			set {
				var nsvalue = value.GetNonNullHandle (nameof (value));
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetApplications_Handle, nsvalue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetApplications_Handle, nsvalue);
				}
			}
		}
		/// <summary>
		/// The string properties share one shape. The getter converts the returned native string
		/// with CFString.FromHandle, giving null for nil. The setter rejects null, creates a native
		/// copy for the send and releases it afterwards.
		/// </summary>
		virtual public string BuildVersion {
			[Export ("buildVersion")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selBuildVersionHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selBuildVersionHandle));
				}
			}
			[Export ("setBuildVersion:")]
			set {
				if (value == null)
					throw new ArgumentNullException (nameof (value));
				var nsvalue = CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetBuildVersion_Handle, nsvalue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetBuildVersion_Handle, nsvalue);
				}
				// The release comes after either branch has sent the message, because the native
				// copy has to stay alive for the whole call.
				CFString.ReleaseNative (nsvalue);
			}
		}
		virtual public string DeviceClass {
			[Export ("deviceClass")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selDeviceClassHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selDeviceClassHandle));
				}
			}
			[Export ("setDeviceClass:")]
			set {
				if (value == null)
					throw new ArgumentNullException (nameof (value));
				var nsvalue = CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetDeviceClass_Handle, nsvalue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetDeviceClass_Handle, nsvalue);
				}
				CFString.ReleaseNative (nsvalue);
			}
		}
		virtual public string DeviceIdentifier {
			[Export ("deviceIdentifier")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selDeviceIdentifierHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selDeviceIdentifierHandle));
				}
			}
			[Export ("setDeviceIdentifier:")]
			set {
				if (value == null)
					throw new ArgumentNullException (nameof (value));
				var nsvalue = CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetDeviceIdentifier_Handle, nsvalue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetDeviceIdentifier_Handle, nsvalue);
				}
				CFString.ReleaseNative (nsvalue);
			}
		}
		/// <summary>
		/// The pairing flag travels as a plain native bool, so no object handles are created or
		/// released in either direction.
		/// </summary>
		virtual public bool DeviceIsPaired {
			[Export ("deviceIsPaired")]
			get {
				if (IsDirectBinding) {
					return Messaging.bool_objc_msgSend (this.Handle, selDeviceIsPairedHandle);
				} else {
					return Messaging.bool_objc_msgSendSuper (this.SuperHandle, selDeviceIsPairedHandle);
				}
			}
			[Export ("setDeviceIsPaired:")]
			set {
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_bool (this.Handle, selSetDeviceIsPaired_Handle, value);
				} else {
					Messaging.void_objc_msgSendSuper_bool (this.SuperHandle, selSetDeviceIsPaired_Handle, value);
				}
			}
		}
		virtual public string DeviceName {
			[Export ("deviceName")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selDeviceNameHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selDeviceNameHandle));
				}
			}
			[Export ("setDeviceName:")]
			set {
				if (value == null)
					throw new ArgumentNullException (nameof (value));
				var nsvalue = CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetDeviceName_Handle, nsvalue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetDeviceName_Handle, nsvalue);
				}
				CFString.ReleaseNative (nsvalue);
			}
		}
		/// <summary>
		/// Unlike DeviceIsPaired, this state travels as an NSNumber object. The getter can
		/// therefore return null, and the setter needs a non-null number.
		/// </summary>
		virtual public NSNumber IsPasscodeLockedObj {
			[Export ("isPasscodeLockedObj")]
			get {
				NSNumber ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSNumber>(Messaging.IntPtr_objc_msgSend (this.Handle, selIsPasscodeLockedObjHandle));
				} else {
					ret = Runtime.GetNSObject<NSNumber>(Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selIsPasscodeLockedObjHandle));
				}
				return ret;
			}
			[Export ("setIsPasscodeLockedObj:")]
			set {
				var nsvalue = value.GetNonNullHandle (nameof (value));
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetIsPasscodeLockedObj_Handle, nsvalue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetIsPasscodeLockedObj_Handle, nsvalue);
				}
			}
		}
		/// <summary>
		/// This static property is sent to class_ptr. Under Foundation's key-value observing
		/// convention, a keyPathsForValuesAffecting&lt;Key&gt; class method names the key paths
		/// whose changes also count as changes to that key, here Applications. The result is
		/// wrapped as an untyped NSObject.
		/// </summary>
		static public NSObject KeyPathsForValuesAffectingApplications {
			[Export ("keyPathsForValuesAffectingApplications")]
			get {
				return Runtime.GetNSObject (Messaging.IntPtr_objc_msgSend (class_ptr, selKeyPathsForValuesAffectingApplicationsHandle));
			}
		}
		/// <summary>
		/// Read-only. The returned connection handle is wrapped as a DTXConnection, or null if the
		/// native side returns nil.
		/// </summary>
		virtual public DTXConnection PrimaryInstrumentsServer {
			[Export ("primaryInstrumentsServer")]
			get {
				DTXConnection ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<DTXConnection>(Messaging.IntPtr_objc_msgSend (this.Handle, selPrimaryInstrumentsServerHandle));
				} else {
					ret = Runtime.GetNSObject<DTXConnection>(Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selPrimaryInstrumentsServerHandle));
				}
				return ret;
			}
		}
		/// <summary>
		/// Uses the same string conversion as BuildVersion, including the null check and the
		/// release after the send.
		/// </summary>
		virtual public string ProductVersion {
			[Export ("productVersion")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selProductVersionHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selProductVersionHandle));
				}
			}
			[Export ("setProductVersion:")]
			set {
				if (value == null)
					throw new ArgumentNullException (nameof (value));
				var nsvalue = CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetProductVersion_Handle, nsvalue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetProductVersion_Handle, nsvalue);
				}
				CFString.ReleaseNative (nsvalue);
			}
		}
		/// <summary>
		/// Bound as a read-only property even though it sends startInstrumentsServerService, so
		/// every read sends that selector again. The result comes back as an untyped NSObject.
		/// </summary>
		virtual public NSObject StartInstrumentsServerService {
			[Export ("startInstrumentsServerService")]
			get {
				NSObject ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject(Messaging.IntPtr_objc_msgSend (this.Handle, selStartInstrumentsServerServiceHandle));
				} else {
					ret = Runtime.GetNSObject(Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selStartInstrumentsServerServiceHandle));
				}
				return ret;
			}
		}
		/// <summary>
		/// Same shape as Applications. The getter wraps the native set or returns null, and the
		/// setter requires a non-null set.
		/// </summary>
		virtual public NSSet SystemApplications {
			[Export ("systemApplications")]
			get {
				NSSet ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSSet>(Messaging.IntPtr_objc_msgSend (this.Handle, selSystemApplicationsHandle));
				} else {
					ret = Runtime.GetNSObject<NSSet>(Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSystemApplicationsHandle));
				}
				return ret;
			}
			[Export ("setSystemApplications:")]
			set {
				var nsvalue = value.GetNonNullHandle (nameof (value));
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSystemApplications_Handle, nsvalue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSystemApplications_Handle, nsvalue);
				}
			}
		}
	}
}

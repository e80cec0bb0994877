/*
 * Wraps the native DTiPhoneSimulatorApplicationSpecifier class, whose instances carry an app path
 * and a bundle identifier. The two static factories take one string, send a class method to
 * class_ptr with a temporary native copy of it, release that copy, and wrap whatever object comes
 * back. The AppPath and BundleID properties read and write those two fields on an existing
 * instance. Like the other bindings, they send directly or to the superclass according to the
 * IsDirectBinding value set in each constructor.
 */
using System;
using System.ComponentModel;
using CoreFoundation;
using Foundation;
using ObjCRuntime;
using Messaging = CoreSimulator.Messaging;

namespace Xamarin.Hosting.Bindings {
	/// <summary>
	/// The true argument binds this type to the existing native class of the same name instead of
	/// registering a new one.
	/// </summary>
	[Register ("DTiPhoneSimulatorApplicationSpecifier", true)]
	public class DTiPhoneSimulatorApplicationSpecifier : NSObject {
		static readonly IntPtr selAppPathHandle = Selector.GetHandle ("appPath");
		static readonly IntPtr selBundleIDHandle = Selector.GetHandle ("bundleID");
		static readonly IntPtr selSetAppPath_Handle = Selector.GetHandle ("setAppPath:");
		static readonly IntPtr selSetBundleID_Handle = Selector.GetHandle ("setBundleID:");
		static readonly IntPtr selSpecifierWithApplicationBundleIdentifier_Handle = Selector.GetHandle ("specifierWithApplicationBundleIdentifier:");
		static readonly IntPtr selSpecifierWithApplicationPath_Handle = Selector.GetHandle ("specifierWithApplicationPath:");
		static readonly IntPtr class_ptr = Class.GetHandle ("DTiPhoneSimulatorApplicationSpecifier");
		public override IntPtr ClassHandle { get { return class_ptr; } }
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public DTiPhoneSimulatorApplicationSpecifier () : base (NSObjectFlag.Empty)
		{
			// IsDirectBinding is true only when the runtime type comes from this assembly; a
			// managed subclass elsewhere sends to the superclass.
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTiPhoneSimulatorApplicationSpecifier (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTiPhoneSimulatorApplicationSpecifier (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
		/// <summary>
		/// Null input throws before sending. The result is null if the native factory returns nil.
		/// The native string exists only for the send and is released right after it.
		/// </summary>
		[Export ("specifierWithApplicationBundleIdentifier:")]
		public static DTiPhoneSimulatorApplicationSpecifier FromBundleIdentifier (string bundleIdentifier)
		{
			if (bundleIdentifier == null)
				throw new ArgumentNullException (nameof (bundleIdentifier));
			var nsbundleIdentifier = CFString.CreateNative (bundleIdentifier);
			var __ret = Runtime.GetNSObject<DTiPhoneSimulatorApplicationSpecifier>(Messaging.IntPtr_objc_msgSend_IntPtr (class_ptr, selSpecifierWithApplicationBundleIdentifier_Handle, nsbundleIdentifier));
			CFString.ReleaseNative (nsbundleIdentifier);
			return __ret;
		}
		/// <summary>
		/// Follows the same flow as FromBundleIdentifier, but builds the specifier from a path
		/// string instead of an identifier.
		/// </summary>
		[Export ("specifierWithApplicationPath:")]
		public static DTiPhoneSimulatorApplicationSpecifier FromPath (string path)
		{
			if (path == null)
				throw new ArgumentNullException (nameof (path));
			var nspath = CFString.CreateNative (path);
			var __ret = Runtime.GetNSObject<DTiPhoneSimulatorApplicationSpecifier>(Messaging.IntPtr_objc_msgSend_IntPtr (class_ptr, selSpecifierWithApplicationPath_Handle, nspath));
			CFString.ReleaseNative (nspath);
			return __ret;
		}
		/// <summary>
		/// The getter returns null for a nil native string. The setter rejects null and releases
		/// its temporary native copy only after the send has completed.
		/// </summary>
		virtual public string AppPath {
			[Export ("appPath")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selAppPathHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selAppPathHandle));
				}
			}
			[Export ("setAppPath:")]
			set {
				if (value == null)
					throw new ArgumentNullException (nameof (value));
				var nsvalue = CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetAppPath_Handle, nsvalue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetAppPath_Handle, nsvalue);
				}
				CFString.ReleaseNative (nsvalue);
			}
		}
		/// <summary>
		/// Uses the same conversion and release order as AppPath, applied to the bundle identifier.
		/// </summary>
		virtual public string BundleID {
			[Export ("bundleID")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selBundleIDHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selBundleIDHandle));
				}
			}
			[Export ("setBundleID:")]
			set {
				if (value == null)
					throw new ArgumentNullException (nameof (value));
				var nsvalue = CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetBundleID_Handle, nsvalue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetBundleID_Handle, nsvalue);
				}
				CFString.ReleaseNative (nsvalue);
			}
		}
	}
}

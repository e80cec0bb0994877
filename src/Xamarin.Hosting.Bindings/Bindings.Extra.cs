/*
 * Maps a set of Objective-C classes, by name, onto managed NSObject subclasses so managed code can
 * create them and send them messages. Each class resolves its native class handle once into
 * class_ptr and caches its selector handles in static fields. Instance calls go through
 * CoreSimulator.Messaging: to objc_msgSend on Handle for direct bindings, or to objc_msgSendSuper
 * on SuperHandle when the runtime type comes from another assembly. Static members send their
 * messages to class_ptr itself. String arguments are copied into native strings before a call and
 * released after it, and returned object pointers are wrapped through Runtime.GetNSObject.
 */
using System;
using System.ComponentModel;
using Foundation;
using ObjCRuntime;
namespace Xamarin.Hosting.Bindings {
	/// <summary>
	/// The true argument marks this type as a wrapper for an existing native class named
	/// DTXTransport, not a new class registered by managed code; every other type here follows the
	/// same pattern.
	/// </summary>
	[Foundation.RegisterAttribute("DTXTransport", true)]
	public class DTXTransport : Foundation.NSObject {
		/// <summary>
		/// Resolved once, by name, when the type initializer runs, so the native library defining
		/// DTXTransport must already be loaded by then or the lookup finds no class.
		/// </summary>
		static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("DTXTransport");

		/// <summary>
		/// The runtime reads this to learn which native class the managed type stands for, so each
		/// subclass below overrides it with its own class_ptr.
		/// </summary>
		public override IntPtr ClassHandle { get { return class_ptr; } }

		/// <summary>
		/// base(NSObjectFlag.Empty) stops the base from sending init, so this constructor sends
		/// init itself and stores the pointer it returns through InitializeHandle; the returned
		/// pointer is used rather than the receiver, because an Objective-C init may return a
		/// different object.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		public DTXTransport () : base (NSObjectFlag.Empty)
		{
			// True only when the runtime type is declared in the same assembly as Messaging; a
			// subclass from another assembly gets false.
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			// Example: new DTXTransport() sends init straight to Handle, while a subclass from
			// another assembly sends it through objc_msgSendSuper on SuperHandle, reaching the
			// native class's own init.
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		/// <summary>
		/// Used by subclasses that run their own init: this constructor only sets IsDirectBinding
		/// and sends no message.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTXTransport (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		/// <summary>
		/// Wraps a native object that already exists, such as a pointer handed to
		/// Runtime.GetNSObject; no init is sent, so the object must already be initialized.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTXTransport (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}
	}

	/// <summary>
	/// Chains through DTXTransport's NSObjectFlag constructor, which sets IsDirectBinding first;
	/// each constructor here then sets it again to the same value.
	/// </summary>
	[Foundation.RegisterAttribute("DTXFileDescriptorTransport", true)]
	public class DTXFileDescriptorTransport : DTXTransport {
		static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("DTXFileDescriptorTransport");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		public DTXFileDescriptorTransport () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTXFileDescriptorTransport (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTXFileDescriptorTransport (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}
	}

	/// <summary>
	/// Besides the usual constructors, adds two class-level factory messages that return a
	/// DTXFileDescriptorTransport for a given send port.
	/// </summary>
	[Foundation.RegisterAttribute("DTXMachTransport", true)]
	public class DTXMachTransport : DTXTransport {
		/// <summary>
		/// Cached once so that each call to the factory methods below can reuse the selector handle
		/// without another lookup.
		/// </summary>
		static readonly IntPtr selFileDescriptorHandshakeWithSendPort_Handle = ObjCRuntime.Selector.GetHandle ("fileDescriptorHandshakeWithSendPort:");
		static readonly IntPtr selLegacyFileDescriptorHandshakeWithSendPort_Handle = ObjCRuntime.Selector.GetHandle ("legacyFileDescriptorHandshakeWithSendPort:");
		static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("DTXMachTransport");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		public DTXMachTransport () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTXMachTransport (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTXMachTransport (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		/// <summary>
		/// Sent to the class object class_ptr, not to an instance, so there is no direct-or-super
		/// branch; the uint goes to the native side as a 32-bit value, and the returned pointer is
		/// wrapped as a DTXFileDescriptorTransport, or null when the native side returns nil.
		/// </summary>
		[Export ("fileDescriptorHandshakeWithSendPort:")]
		public static DTXFileDescriptorTransport FileDescriptorHandshakeWithSendPort (uint sendPort)
		{
			return Runtime.GetNSObject<DTXFileDescriptorTransport> (CoreSimulator.Messaging.IntPtr_objc_msgSend_UInt32 (class_ptr, selFileDescriptorHandshakeWithSendPort_Handle, sendPort));
		}

		/// <summary>
		/// Same path as FileDescriptorHandshakeWithSendPort; only the selector differs.
		/// </summary>
		[Export ("legacyFileDescriptorHandshakeWithSendPort:")]
		public static DTXFileDescriptorTransport LegacyFileDescriptorHandshakeWithSendPort (uint sendPort)
		{
			return Runtime.GetNSObject<DTXFileDescriptorTransport> (CoreSimulator.Messaging.IntPtr_objc_msgSend_UInt32 (class_ptr, selLegacyFileDescriptorHandshakeWithSendPort_Handle, sendPort));
		}
	}

	/// <summary>
	/// Has only constructors; DTAssetProviderService derives from it and adds its own class-level
	/// message.
	/// </summary>
	[Foundation.RegisterAttribute("DTXService", true)]
	public class DTXService : Foundation.NSObject {
		static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("DTXService");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		public DTXService () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTXService (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTXService (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}
	}

	/// <summary>
	/// Has only constructors, so beyond creation or wrapping, managed code cannot send it any
	/// message through this type.
	/// </summary>
	[Foundation.RegisterAttribute("DVTFuture", true)]
	public class DVTFuture : Foundation.NSObject {
		static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("DVTFuture");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		public DVTFuture () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DVTFuture (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DVTFuture (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}
	}

	/// <summary>
	/// Exposes one read-only property, pathString.
	/// </summary>
	[Foundation.RegisterAttribute("DVTFilePath", true)]
	public class DVTFilePath : Foundation.NSObject {
		static readonly IntPtr selPathStringHandle = ObjCRuntime.Selector.GetHandle ("pathString");
		static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("DVTFilePath");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		public DVTFilePath () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DVTFilePath (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DVTFilePath (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		/// <summary>
		/// Virtual, so the getter branches on IsDirectBinding: a subclass from another assembly
		/// reads the native implementation through SuperHandle instead of re-entering its own
		/// override.
		/// </summary>
		public virtual string PathString { [Export ("pathString")] get {
				if (IsDirectBinding) {
					// CFString.FromHandle turns the returned native string into a managed string;
					// a nil result gives null.
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selPathStringHandle));
				} else {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selPathStringHandle));
				}
			}
		}
	}

	/// <summary>
	/// Combines class-level setup messages, a shared-instance property and one instance method.
	/// </summary>
	[Foundation.RegisterAttribute("DVTDeveloperPaths", true)]
	public class DVTDeveloperPaths : Foundation.NSObject {
		/// <summary>
		/// Each selector is resolved once in the type initializer, and all four lookups run before
		/// class_ptr, which is declared after them.
		/// </summary>
		static readonly IntPtr selCorePlugInSearchPathForPlatform_Handle = ObjCRuntime.Selector.GetHandle ("corePlugInSearchPathForPlatform:");
		static readonly IntPtr selDefaultPathsHandle = ObjCRuntime.Selector.GetHandle ("defaultPaths");
		static readonly IntPtr selInitializeApplicationDirectoryName_Handle = ObjCRuntime.Selector.GetHandle ("initializeApplicationDirectoryName:");
		static readonly IntPtr selSetDefaultDeveloperPathsClass_Handle = ObjCRuntime.Selector.GetHandle ("setDefaultDeveloperPathsClass:");
		static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("DVTDeveloperPaths");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		public DVTDeveloperPaths () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DVTDeveloperPaths (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DVTDeveloperPaths (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		/// <summary>
		/// Sent to the class, not an instance, so it does not depend on IsDirectBinding.
		/// </summary>
		[Export ("initializeApplicationDirectoryName:")]
		public static void InitializeApplicationDirectoryName (string name)
		{
			// Checked before any native string is created, so a null name throws and leaves
			// nothing to release.
			if (name == null)
				throw new ArgumentNullException ("name");
			// CreateNative makes a native copy that this method owns and has to release once the
			// message returns.
			IntPtr arg0 = CoreFoundation.CFString.CreateNative (name);
			CoreSimulator.Messaging.void_objc_msgSend_IntPtr (class_ptr, selInitializeApplicationDirectoryName_Handle, arg0);
			// The native string is released only after the message returns, so the native side
			// must retain it if it keeps the value.
			CoreFoundation.CFString.ReleaseNative (arg0);
		}

		/// <summary>
		/// The handle is passed on unchanged and unchecked; IntPtr.Zero arrives on the native side
		/// as nil.
		/// </summary>
		[Export ("setDefaultDeveloperPathsClass:")]
		public static void SetDefaultDeveloperPathsClass (IntPtr classHandle)
		{
			CoreSimulator.Messaging.void_objc_msgSend_IntPtr (class_ptr, selSetDefaultDeveloperPathsClass_Handle, classHandle);
		}

		/// <summary>
		/// platform.GetHandle() yields IntPtr.Zero for a null platform, so a null argument is sent
		/// as nil instead of throwing.
		/// </summary>
		[Export ("corePlugInSearchPathForPlatform:")]
		public virtual DVTSearchPath CorePlugInSearchPathForPlatform (DVTPlatform platform)
		{
			var arg0 = platform.GetHandle ();
			if (IsDirectBinding) {
				return Runtime.GetNSObject<DVTSearchPath> (CoreSimulator.Messaging.IntPtr_objc_msgSend_IntPtr (this.Handle, selCorePlugInSearchPathForPlatform_Handle, arg0));
			} else {
				return Runtime.GetNSObject<DVTSearchPath> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper_IntPtr (this.SuperHandle, selCorePlugInSearchPathForPlatform_Handle, arg0));
			}
		}

		/// <summary>
		/// A class message; each read sends defaultPaths again and wraps whatever pointer comes
		/// back, null when it is nil.
		/// </summary>
		public static DVTDeveloperPaths DefaultPaths { [Export ("defaultPaths")] get {
				return Runtime.GetNSObject<DVTDeveloperPaths> (CoreSimulator.Messaging.IntPtr_objc_msgSend (class_ptr, selDefaultPathsHandle));
			}
		}
	}

	/// <summary>
	/// Has only constructors.
	/// </summary>
	[Foundation.RegisterAttribute("DTiPhoneSimulatorSystemRoot", true)]
	public class DTiPhoneSimulatorSystemRoot : Foundation.NSObject {
		static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("DTiPhoneSimulatorSystemRoot");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		public DTiPhoneSimulatorSystemRoot () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTiPhoneSimulatorSystemRoot (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTiPhoneSimulatorSystemRoot (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}
	}

	/// <summary>
	/// Exposes one class-level lookup that takes two strings and a flag.
	/// </summary>
	[Foundation.RegisterAttribute("DVTDeviceSupportFiles", true)]
	public class DVTDeviceSupportFiles : Foundation.NSObject {
		/// <summary>
		/// The three selector parts match, in order, the two string arguments and the bool that
		/// GetIdealDeveloperDiskImage passes.
		/// </summary>
		static readonly IntPtr selGetIdealDeveloperDiskImageForProductVersion_BuildVersion_IgnoreBuildVersion_Handle = ObjCRuntime.Selector.GetHandle ("getIdealDeveloperDiskImageForProductVersion:buildVersion:ignoreBuildVersion:");
		static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("DVTDeviceSupportFiles");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		public DVTDeviceSupportFiles () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DVTDeviceSupportFiles (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DVTDeviceSupportFiles (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		/// <summary>
		/// The bool is marshalled as a single byte to match an Objective-C BOOL; the result is
		/// wrapped as a plain NSObject because its native type is not bound here.
		/// </summary>
		[Export ("getIdealDeveloperDiskImageForProductVersion:buildVersion:ignoreBuildVersion:")]
		public static NSObject GetIdealDeveloperDiskImage (string productVersion, string buildVersion, bool ignoreBuildVersion)
		{
			// Both strings are checked before either native copy is made, so a null in either
			// argument throws with nothing to release.
			if (productVersion == null)
				throw new ArgumentNullException ("productVersion");
			if (buildVersion == null)
				throw new ArgumentNullException ("buildVersion");
			IntPtr arg0 = CoreFoundation.CFString.CreateNative (productVersion);
			IntPtr arg1 = CoreFoundation.CFString.CreateNative (buildVersion);
			// The result is wrapped before the strings are released, and the wrapper does not
			// depend on them.
			NSObject ret = Runtime.GetNSObject (CoreSimulator.Messaging.IntPtr_objc_msgSend_IntPtr_IntPtr_bool (class_ptr, selGetIdealDeveloperDiskImageForProductVersion_BuildVersion_IgnoreBuildVersion_Handle, arg0, arg1, ignoreBuildVersion));
			// Both native copies are released in the order they were made; ret is still valid
			// afterward because it wraps the returned object, not these strings.
			CoreFoundation.CFString.ReleaseNative (arg0);
			CoreFoundation.CFString.ReleaseNative (arg1);
			return ret;
		}
	}
}

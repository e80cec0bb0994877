/*
 * Exposes Objective-C classes from the Xcode and simulator frameworks to managed code as NSObject
 * subclasses, each tied to its native class by name and to selector handles resolved once in
 * static fields. The getters and methods of the bound classes choose between objc_msgSend on
 * Handle and objc_msgSendSuper on SuperHandle according to IsDirectBinding, which their
 * constructors set before any later member reads it. Static members message the class pointer
 * directly. Objects come back as managed wrappers through Runtime.GetNSObject, arrays through
 * CFArray.ArrayFromHandle and strings through CFString. Errors arrive as raw pointers or as
 * wrapped NSError values, depending on the member.
 */
using System;
using System.ComponentModel;
using Foundation;
using ObjCRuntime;
using CoreGraphics;
namespace Xamarin.Hosting.Bindings {
	/// <summary>
	/// Binds the existing native DVTPlatform class; the true argument marks this type as a wrapper
	/// of that class rather than a new Objective-C class, so the name must match the native
	/// spelling exactly.
	/// </summary>
	[Foundation.RegisterAttribute("DVTPlatform", true)]
	public class DVTPlatform : Foundation.NSObject {
		/// <summary>
		/// Selector handles are looked up once when the type initializes and reused on every call;
		/// each string must match the native selector exactly, including the trailing colons that
		/// stand for arguments.
		/// </summary>
		static readonly IntPtr selAllPlatformsHandle = ObjCRuntime.Selector.GetHandle ("allPlatforms");
		static readonly IntPtr selIdentifierHandle = ObjCRuntime.Selector.GetHandle ("identifier");
		static readonly IntPtr selLoadAllPlatformsReturningError_Handle = ObjCRuntime.Selector.GetHandle ("loadAllPlatformsReturningError:");
		/// <summary>
		/// Native class pointer, used as the receiver of the class-level messages below and
		/// reported through ClassHandle.
		/// </summary>
		static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("DVTPlatform");

		/// <summary>
		/// Reports the native class this type wraps, for base NSObject code that needs it.
		/// </summary>
		public override IntPtr ClassHandle { get { return class_ptr; } }

		/// <summary>
		/// Sends init to the handle set up by the base constructor and adopts the pointer that init
		/// returns as this object's handle.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		public DVTPlatform () : base (NSObjectFlag.Empty)
		{
			// True only when the runtime type is declared in the binding assembly itself; a
			// subclass declared elsewhere gets false, so messages go through objc_msgSendSuper on
			// SuperHandle and reach the native implementation rather than the subclass's own
			// exported overrides.
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		/// <summary>
		/// Lets a derived class skip the init send and set up its handle itself; IsDirectBinding
		/// must still be decided here, because every later member branches on it.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DVTPlatform (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		/// <summary>
		/// Wraps a native object that already exists, as when Runtime.GetNSObject builds a managed
		/// peer for a returned pointer; no init is sent.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DVTPlatform (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		/// <summary>
		/// Class method sent to class_ptr, so it needs no IsDirectBinding branch. The error comes
		/// back as a raw pointer rather than an NSError; a caller wanting details has to wrap it,
		/// for example with Runtime.GetNSObject&lt;NSError&gt;.
		/// </summary>
		[Export ("loadAllPlatformsReturningError:")]
		public static bool LoadAllPlatforms (out IntPtr error)
		{
			return CoreSimulator.Messaging.bool_objc_msgSend_out_IntPtr (class_ptr, selLoadAllPlatformsReturningError_Handle, out error);
		}

		/// <summary>
		/// Builds a new managed array from the native one, with one DVTPlatform wrapper for each
		/// element; later native changes do not show up in an array already returned.
		/// </summary>
		public static DVTPlatform[] AllPlatforms { [Export ("allPlatforms")] get {
				return CoreFoundation.CFArray.ArrayFromHandle<DVTPlatform> (CoreSimulator.Messaging.IntPtr_objc_msgSend (class_ptr, selAllPlatformsHandle));
			}
		}

		/// <summary>
		/// Returned as an NSString wrapper, not a managed string; call ToString on it to get a
		/// System.String.
		/// </summary>
		public virtual NSString Identifier { [Export ("identifier")] get {
				NSString ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSString> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selIdentifierHandle));
				} else {
					ret = Runtime.GetNSObject<NSString> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selIdentifierHandle));
				}
				return ret;
			}
		}
	}
}
namespace Xamarin.Hosting.Bindings {
	/// <summary>
	/// Binds the native DVTPlugInManager; its collections are handed out as mutable Foundation
	/// objects rather than managed copies.
	/// </summary>
	[Foundation.RegisterAttribute("DVTPlugInManager", true)]
	public class DVTPlugInManager : Foundation.NSObject {
		static readonly IntPtr selDefaultPlugInManagerHandle = ObjCRuntime.Selector.GetHandle ("defaultPlugInManager");
		static readonly IntPtr selMutableExposedCapabilitiesHandle = ObjCRuntime.Selector.GetHandle ("mutableExposedCapabilities");
		static readonly IntPtr selMutablePathExtensionsHandle = ObjCRuntime.Selector.GetHandle ("mutablePathExtensions");
		static readonly IntPtr selMutableSearchPathsHandle = ObjCRuntime.Selector.GetHandle ("mutableSearchPaths");
		static readonly IntPtr selScanForPlugIns_Handle = ObjCRuntime.Selector.GetHandle ("scanForPlugIns:");
		static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("DVTPlugInManager");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		/// <summary>
		/// Same constructor pattern as DVTPlatform: the default constructor sends init and adopts
		/// the result as this object's handle, while the other two only decide IsDirectBinding.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		public DVTPlugInManager () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DVTPlugInManager (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DVTPlugInManager (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		/// <summary>
		/// Instance counterpart of LoadAllPlatforms: it branches on IsDirectBinding like the
		/// getters and reports failure through a raw error pointer that the caller has to wrap.
		/// </summary>
		[Export ("scanForPlugIns:")]
		public virtual bool ScanForPlugIns (out IntPtr error)
		{
			if (IsDirectBinding) {
				return CoreSimulator.Messaging.bool_objc_msgSend_out_IntPtr (this.Handle, selScanForPlugIns_Handle, out error);
			} else {
				return CoreSimulator.Messaging.bool_objc_msgSendSuper_out_IntPtr (this.SuperHandle, selScanForPlugIns_Handle, out error);
			}
		}

		/// <summary>
		/// Class method; Runtime.GetNSObject reuses a live managed peer for the returned pointer
		/// when one exists, otherwise it creates one through the IntPtr constructor.
		/// </summary>
		public static DVTPlugInManager DefaultPluginManager { [Export ("defaultPlugInManager")] get {
				return Runtime.GetNSObject<DVTPlugInManager> (CoreSimulator.Messaging.IntPtr_objc_msgSend (class_ptr, selDefaultPlugInManagerHandle));
			}
		}

		/// <summary>
		/// Wraps the very native set the getter returns, so adding or removing elements through the
		/// wrapper acts on that native object and not on a managed copy.
		/// </summary>
		public virtual NSMutableSet MutableExposedCapabilities { [Export ("mutableExposedCapabilities")] get {
				NSMutableSet ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSMutableSet> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selMutableExposedCapabilitiesHandle));
				} else {
					ret = Runtime.GetNSObject<NSMutableSet> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selMutableExposedCapabilitiesHandle));
				}
				return ret;
			}
		}

		public virtual NSMutableSet MutablePathExtensions { [Export ("mutablePathExtensions")] get {
				NSMutableSet ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSMutableSet> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selMutablePathExtensionsHandle));
				} else {
					ret = Runtime.GetNSObject<NSMutableSet> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selMutablePathExtensionsHandle));
				}
				return ret;
			}
		}

		/// <summary>
		/// Wraps the native array pointer as returned, so changes made through it act on that
		/// native object, as with the two sets above.
		/// </summary>
		public virtual NSMutableArray MutableSearchPaths { [Export ("mutableSearchPaths")] get {
				NSMutableArray ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSMutableArray> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selMutableSearchPathsHandle));
				} else {
					ret = Runtime.GetNSObject<NSMutableArray> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selMutableSearchPathsHandle));
				}
				return ret;
			}
		}
	}
}
namespace Xamarin.Hosting.Bindings {
	/// <summary>
	/// Binds the native DVTSearchPath; its only member reads the search directories as DVTFilePath
	/// wrappers.
	/// </summary>
	[Foundation.RegisterAttribute("DVTSearchPath", true)]
	public class DVTSearchPath : Foundation.NSObject {
		static readonly IntPtr selSearchDirectoryFilePathsHandle = ObjCRuntime.Selector.GetHandle ("searchDirectoryFilePaths");
		static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("DVTSearchPath");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		public DVTSearchPath () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DVTSearchPath (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DVTSearchPath (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		/// <summary>
		/// CFArray.ArrayFromHandle wraps each element as DVTFilePath and returns a fresh managed
		/// array, so the result is a snapshot taken at the time of the call.
		/// </summary>
		public virtual DVTFilePath[] SearchDirectoryFilePaths { [Export ("searchDirectoryFilePaths")] get {
				DVTFilePath[] ret;
				if (IsDirectBinding) {
					ret = CoreFoundation.CFArray.ArrayFromHandle<DVTFilePath> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selSearchDirectoryFilePathsHandle));
				} else {
					ret = CoreFoundation.CFArray.ArrayFromHandle<DVTFilePath> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSearchDirectoryFilePathsHandle));
				}
				return ret;
			}
		}
	}
}
namespace Xamarin.Hosting.Bindings {
	/// <summary>
	/// Binds a native device pair: Companion and Gizmo read its two ends as SimDevice wrappers, and
	/// UUID and SetPath read its identifier and set path.
	/// </summary>
	[Foundation.RegisterAttribute("SimDevicePair", true)]
	public class SimDevicePair : Foundation.NSObject {
		static readonly IntPtr selUUIDHandle = ObjCRuntime.Selector.GetHandle ("UUID");
		static readonly IntPtr selCompanionHandle = ObjCRuntime.Selector.GetHandle ("companion");
		static readonly IntPtr selGizmoHandle = ObjCRuntime.Selector.GetHandle ("gizmo");
		static readonly IntPtr selSetPathHandle = ObjCRuntime.Selector.GetHandle ("setPath");
		static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("SimDevicePair");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		public SimDevicePair () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected SimDevicePair (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal SimDevicePair (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		public virtual SimDevice Companion { [Export ("companion")] get {
				SimDevice ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<SimDevice> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selCompanionHandle));
				} else {
					ret = Runtime.GetNSObject<SimDevice> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selCompanionHandle));
				}
				return ret;
			}
		}

		public virtual SimDevice Gizmo { [Export ("gizmo")] get {
				SimDevice ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<SimDevice> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selGizmoHandle));
				} else {
					ret = Runtime.GetNSObject<SimDevice> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selGizmoHandle));
				}
				return ret;
			}
		}

		/// <summary>
		/// Converted with CFString.FromHandle into a managed string, unlike the NSString-typed
		/// getters, so the caller ends up holding no native object.
		/// </summary>
		public virtual string SetPath { [Export ("setPath")] get {
				if (IsDirectBinding) {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selSetPathHandle));
				} else {
					return CoreFoundation.CFString.FromHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSetPathHandle));
				}
			}
		}

		/// <summary>
		/// Returned as an NSUuid wrapper; the selector is the all-capitals native name.
		/// </summary>
		public virtual NSUuid UUID { [Export ("UUID")] get {
				NSUuid ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSUuid> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selUUIDHandle));
				} else {
					ret = Runtime.GetNSObject<NSUuid> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selUUIDHandle));
				}
				return ret;
			}
		}
	}
}
namespace Xamarin.Hosting.Bindings {
	/// <summary>
	/// Binds the native service context. The usual entry is the class method GetSharedService,
	/// whose context then supplies the default device set and the supported device types and
	/// runtimes.
	/// </summary>
	[Foundation.RegisterAttribute("SimServiceContext", true)]
	public class SimServiceContext : Foundation.NSObject {
		static readonly IntPtr selDefaultDeviceSetWithError_Handle = ObjCRuntime.Selector.GetHandle ("defaultDeviceSetWithError:");
		static readonly IntPtr selSharedServiceContextForDeveloperDir_Error_Handle = ObjCRuntime.Selector.GetHandle ("sharedServiceContextForDeveloperDir:error:");
		static readonly IntPtr selSupportedDeviceTypesHandle = ObjCRuntime.Selector.GetHandle ("supportedDeviceTypes");
		static readonly IntPtr selSupportedRuntimesHandle = ObjCRuntime.Selector.GetHandle ("supportedRuntimes");
		static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("SimServiceContext");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		public SimServiceContext () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected SimServiceContext (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal SimServiceContext (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		/// <summary>
		/// error_ptr starts at zero and is passed by reference, so the native call can write an
		/// error object into it. The pointer is converted afterwards, which gives null when nothing
		/// was written.
		/// </summary>
		[Export ("defaultDeviceSetWithError:")]
		public virtual SimDeviceSet GetDefaultDeviceSet (out NSError error)
		{
			IntPtr error_ptr = IntPtr.Zero;
			SimDeviceSet ret;
			if (IsDirectBinding) {
				ret = Runtime.GetNSObject<SimDeviceSet> (CoreSimulator.Messaging.IntPtr_objc_msgSend_ref_IntPtr (this.Handle, selDefaultDeviceSetWithError_Handle, ref error_ptr));
			} else {
				ret = Runtime.GetNSObject<SimDeviceSet> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper_ref_IntPtr (this.SuperHandle, selDefaultDeviceSetWithError_Handle, ref error_ptr));
			}
			// Assigned after the send on both branches, so the out parameter is always set, to
			// null when the pointer stayed at zero.
			error = Runtime.GetNSObject<NSError> (error_ptr);
			return ret;
		}

		/// <summary>
		/// Class method: the managed path is turned into a native CFString for the call and
		/// released right after it, then the error pointer is wrapped and the context is returned.
		/// </summary>
		[Export ("sharedServiceContextForDeveloperDir:error:")]
		public static SimServiceContext GetSharedService (string developerDir, out NSError error)
		{
			// Checked before any native string is created, so a null argument throws
			// ArgumentNullException without allocating anything.
			if (developerDir == null)
				throw new ArgumentNullException ("developerDir");
			IntPtr error_ptr = IntPtr.Zero;
			IntPtr arg0 = CoreFoundation.CFString.CreateNative (developerDir);
			SimServiceContext ret = Runtime.GetNSObject<SimServiceContext> (CoreSimulator.Messaging.IntPtr_objc_msgSend_IntPtr_ref_IntPtr (class_ptr, selSharedServiceContextForDeveloperDir_Error_Handle, arg0, ref error_ptr));
			// Balances CreateNative; without it each call would leak one native string. It runs
			// before the error is wrapped, because the string is no longer needed once the send
			// returns.
			CoreFoundation.CFString.ReleaseNative (arg0);
			error = Runtime.GetNSObject<NSError> (error_ptr);
			return ret;
		}

		/// <summary>
		/// Fresh managed array with one SimDeviceType wrapper per native element; SupportedRuntimes
		/// below follows the same pattern with SimRuntime.
		/// </summary>
		public virtual SimDeviceType[] SupportedDeviceTypes { [Export ("supportedDeviceTypes")] get {
				SimDeviceType[] ret;
				if (IsDirectBinding) {
					ret = CoreFoundation.CFArray.ArrayFromHandle<SimDeviceType> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selSupportedDeviceTypesHandle));
				} else {
					ret = CoreFoundation.CFArray.ArrayFromHandle<SimDeviceType> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSupportedDeviceTypesHandle));
				}
				return ret;
			}
		}

		public virtual SimRuntime[] SupportedRuntimes { [Export ("supportedRuntimes")] get {
				SimRuntime[] ret;
				if (IsDirectBinding) {
					ret = CoreFoundation.CFArray.ArrayFromHandle<SimRuntime> (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, selSupportedRuntimesHandle));
				} else {
					ret = CoreFoundation.CFArray.ArrayFromHandle<SimRuntime> (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSupportedRuntimesHandle));
				}
				return ret;
			}
		}
	}
}
namespace Xamarin.Hosting.Bindings {
	/// <summary>
	/// Abstract model of the session delegate protocol: a managed subclass implements both
	/// callbacks, and the false argument registers it as a new Objective-C class, so native code
	/// can call into it.
	/// </summary>
	[Model]
	[Protocol]
	[Foundation.RegisterAttribute("SimulatorSessionDelegate", false)]
	public abstract class SimulatorSessionDelegate : Foundation.NSObject, ISimulatorSessionDelegate {
		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		protected SimulatorSessionDelegate () : base (NSObjectFlag.Empty)
		{
			// Always false here: the native counterpart is the managed subclass itself, so init
			// has to go to the superclass through objc_msgSendSuper.
			IsDirectBinding = false;
			InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected SimulatorSessionDelegate (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = false;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal SimulatorSessionDelegate (IntPtr handle) : base (handle)
		{
			IsDirectBinding = false;
		}

		/// <summary>
		/// Native callback when a session ends; the subclass decides what to do with the session
		/// and the error it is given.
		/// </summary>
		[Export ("session:didEndWithError:")]
		public abstract void SessionEnded (DTiPhoneSimulatorSession session, NSError error);

		[Export ("session:didStart:withError:")]
		public abstract void SessionStarted (DTiPhoneSimulatorSession session, bool started, NSError error);
	}
	/// <summary>
	/// Forwards the protocol's two messages to an existing native object that conforms to it; owns
	/// is passed to BaseWrapper and says whether the wrapper takes ownership of that handle.
	/// </summary>
	internal sealed class SimulatorSessionDelegateWrapper : BaseWrapper, ISimulatorSessionDelegate {
		public SimulatorSessionDelegateWrapper (IntPtr handle, bool owns)
			: base (handle, owns)
		{
		}
		[Export ("session:didEndWithError:")]
		public void SessionEnded (DTiPhoneSimulatorSession session, NSError error)
		{
			// GetNonNullHandle throws ArgumentNullException naming the parameter when the argument
			// is null, so both session and error must be supplied.
			var arg0 = session.GetNonNullHandle ("session");
			var arg1 = error.GetNonNullHandle ("error");
			// Here the selector is looked up on every call, unlike the cached handles of the bound
			// classes.
			CoreSimulator.Messaging.void_objc_msgSend_IntPtr_IntPtr (Handle, Selector.GetHandle ("session:didEndWithError:"), arg0, arg1);
		}
		[Export ("session:didStart:withError:")]
		public void SessionStarted (DTiPhoneSimulatorSession session, bool started, NSError error)
		{
			var arg0 = session.GetNonNullHandle ("session");
			var arg1 = error.GetNonNullHandle ("error");
			// The bool travels by value between the two object pointers, in the same order as the
			// selector's arguments.
			CoreSimulator.Messaging.void_objc_msgSend_IntPtr_bool_IntPtr (Handle, Selector.GetHandle ("session:didStart:withError:"), arg0, started, arg1);
		}
	}
}
namespace Xamarin.Hosting.Bindings {
	/// <summary>
	/// Binds the native SimVerifier, reached through the SharedVerifier class property.
	/// </summary>
	[Foundation.RegisterAttribute("SimVerifier", true)]
	public class SimVerifier : Foundation.NSObject {
		static readonly IntPtr selSharedVerifierHandle = ObjCRuntime.Selector.GetHandle ("sharedVerifier");
		static readonly IntPtr selVerifyAllHandle = ObjCRuntime.Selector.GetHandle ("verifyAll");
		static readonly IntPtr class_ptr = ObjCRuntime.Class.GetHandle ("SimVerifier");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		[EditorBrowsable (EditorBrowsableState.Advanced)][Export ("init")]
		public SimVerifier () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSend (this.Handle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (CoreSimulator.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, ObjCRuntime.Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected SimVerifier (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal SimVerifier (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		/// <summary>
		/// Nothing is returned and there is no error channel, so managed code learns nothing about
		/// the outcome of the verification.
		/// </summary>
		[Export ("verifyAll")]
		public virtual void VerifyAll ()
		{
			if (IsDirectBinding) {
				CoreSimulator.Messaging.void_objc_msgSend (this.Handle, selVerifyAllHandle);
			} else {
				CoreSimulator.Messaging.void_objc_msgSendSuper (this.SuperHandle, selVerifyAllHandle);
			}
		}

		/// <summary>
		/// Class method; Runtime.GetNSObject reuses a live managed peer for the returned pointer,
		/// so repeated reads of the same native instance yield the same wrapper while that wrapper
		/// is alive.
		/// </summary>
		public static SimVerifier SharedVerifier { [Export ("sharedVerifier")] get {
				return Runtime.GetNSObject<SimVerifier> (CoreSimulator.Messaging.IntPtr_objc_msgSend (class_ptr, selSharedVerifierHandle));
			}
		}
	}
}

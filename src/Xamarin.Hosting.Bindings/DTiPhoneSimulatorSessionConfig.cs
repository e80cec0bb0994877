/*
 * Wraps the native DTiPhoneSimulatorSessionConfig class so managed code can read and write its
 * simulator session settings as properties. The selector handles and the class handle are looked
 * up once, in static fields shared by all instances. Each constructor sets IsDirectBinding, and
 * every accessor reads it to choose between messaging the object's own handle and messaging the
 * superclass implementation. Getters turn returned native pointers into managed objects or
 * strings. Setters reject null and marshal the value into a native handle before sending it,
 * releasing any temporary native object they created once the send returns.
 */
using System;
using ObjCRuntime;
using Foundation;
using AppKit;
using CoreGraphics;
using CoreFoundation;
using System.ComponentModel;
using CoreSimulator;

namespace Xamarin.Hosting.Bindings
{
	/// <summary>
	/// Registered as a wrapper for an existing native class of that name, so no new native class is
	/// created for this type; its properties forward to the native implementation.
	/// </summary>
	[Register("DTiPhoneSimulatorSessionConfig", true)]
	public class DTiPhoneSimulatorSessionConfig : NSObject
	{
		/// <summary>
		/// Each selector handle is resolved once by name when the type initializes and reused by
		/// every call. The strings must match the native method names exactly, including the
		/// trailing colon on setters, which marks the single argument.
		/// </summary>
		static readonly IntPtr selApplicationToSimulateOnStartHandle = Selector.GetHandle ("applicationToSimulateOnStart");
		static readonly IntPtr selDeviceHandle = Selector.GetHandle ("device");
		static readonly IntPtr selLaunchForBackgroundFetchHandle = Selector.GetHandle ("launchForBackgroundFetch");
		static readonly IntPtr selLocalizedClientNameHandle = Selector.GetHandle ("localizedClientName");
		static readonly IntPtr selRuntimeHandle = Selector.GetHandle ("runtime");
		static readonly IntPtr selSetApplicationToSimulateOnStart_Handle = Selector.GetHandle ("setApplicationToSimulateOnStart:");
		static readonly IntPtr selSetDevice_Handle = Selector.GetHandle ("setDevice:");
		static readonly IntPtr selSetLaunchForBackgroundFetch_Handle = Selector.GetHandle ("setLaunchForBackgroundFetch:");
		static readonly IntPtr selSetLocalizedClientName_Handle = Selector.GetHandle ("setLocalizedClientName:");
		static readonly IntPtr selSetRuntime_Handle = Selector.GetHandle ("setRuntime:");
		static readonly IntPtr selSetShouldInstallApplicationToSimulate_Handle = Selector.GetHandle ("setShouldInstallApplicationToSimulate:");
		static readonly IntPtr selSetSimulatedApplicationLaunchArgs_Handle = Selector.GetHandle ("setSimulatedApplicationLaunchArgs:");
		static readonly IntPtr selSetSimulatedApplicationLaunchEnvironment_Handle = Selector.GetHandle ("setSimulatedApplicationLaunchEnvironment:");
		static readonly IntPtr selSetSimulatedApplicationShouldWaitForDebugger_Handle = Selector.GetHandle ("setSimulatedApplicationShouldWaitForDebugger:");
		static readonly IntPtr selSetSimulatedApplicationStdErrPath_Handle = Selector.GetHandle ("setSimulatedApplicationStdErrPath:");
		static readonly IntPtr selSetSimulatedApplicationStdOutPath_Handle = Selector.GetHandle ("setSimulatedApplicationStdOutPath:");
		static readonly IntPtr selSetSimulatedArchitecture_Handle = Selector.GetHandle ("setSimulatedArchitecture:");
		static readonly IntPtr selSetSimulatedDeviceFamily_Handle = Selector.GetHandle ("setSimulatedDeviceFamily:");
		static readonly IntPtr selSetSimulatedDeviceInfoName_Handle = Selector.GetHandle ("setSimulatedDeviceInfoName:");
		static readonly IntPtr selSetSimulatedDisplayHeight_Handle = Selector.GetHandle ("setSimulatedDisplayHeight:");
		static readonly IntPtr selSetSimulatedDisplayScale_Handle = Selector.GetHandle ("setSimulatedDisplayScale:");
		static readonly IntPtr selSetSimulatedSystemRoot_Handle = Selector.GetHandle ("setSimulatedSystemRoot:");
		static readonly IntPtr selShouldInstallApplicationToSimulateHandle = Selector.GetHandle ("shouldInstallApplicationToSimulate");
		static readonly IntPtr selSimulatedApplicationLaunchArgsHandle = Selector.GetHandle ("simulatedApplicationLaunchArgs");
		static readonly IntPtr selSimulatedApplicationLaunchEnvironmentHandle = Selector.GetHandle ("simulatedApplicationLaunchEnvironment");
		static readonly IntPtr selSimulatedApplicationShouldWaitForDebuggerHandle = Selector.GetHandle ("simulatedApplicationShouldWaitForDebugger");
		static readonly IntPtr selSimulatedApplicationStdErrPathHandle = Selector.GetHandle ("simulatedApplicationStdErrPath");
		static readonly IntPtr selSimulatedApplicationStdOutPathHandle = Selector.GetHandle ("simulatedApplicationStdOutPath");
		static readonly IntPtr selSimulatedArchitectureHandle = Selector.GetHandle ("simulatedArchitecture");
		static readonly IntPtr selSimulatedDeviceFamilyHandle = Selector.GetHandle ("simulatedDeviceFamily");
		static readonly IntPtr selSimulatedDeviceInfoNameHandle = Selector.GetHandle ("simulatedDeviceInfoName");
		static readonly IntPtr selSimulatedDisplayHeightHandle = Selector.GetHandle ("simulatedDisplayHeight");
		static readonly IntPtr selSimulatedDisplayScaleHandle = Selector.GetHandle ("simulatedDisplayScale");
		static readonly IntPtr selSimulatedSystemRootHandle = Selector.GetHandle ("simulatedSystemRoot");
		/// <summary>
		/// Returns the handle of the native class, which the runtime uses to allocate and identify
		/// instances of this wrapper.
		/// </summary>
		public override IntPtr ClassHandle { get { return class_ptr; } }
		/// <summary>
		/// Looked up by the native class name at type initialization, so the framework defining
		/// that class must already be loaded by then.
		/// </summary>
		static readonly IntPtr class_ptr = Class.GetHandle ("DTiPhoneSimulatorSessionConfig");

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		[Export ("init")]
		public DTiPhoneSimulatorSessionConfig () : base (NSObjectFlag.Empty)
		{
			// This is true only when the object's runtime type lives in the same assembly as the
			// binding. A subclass declared elsewhere gets false, and its messages go through
			// objc_msgSendSuper so they reach the native implementation instead of dispatching
			// back into managed overrides.
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				// The NSObjectFlag base constructor allocates without initializing.
				// InitializeHandle then adopts the pointer that init returns, which is the object
				// to keep even if it differs from the allocated one.
				InitializeHandle(Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				// For a subclass from another assembly, init is sent to the superclass
				// implementation for the same reason the accessors use the super path.
				InitializeHandle(Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		/// <summary>
		/// Lets a subclass skip the native init call; only the dispatch flag is set, so the
		/// subclass must initialize the handle itself.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		protected DTiPhoneSimulatorSessionConfig (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		/// <summary>
		/// Wraps an already existing native instance by its handle without sending init, then sets
		/// the dispatch flag like the other constructors.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		protected internal DTiPhoneSimulatorSessionConfig (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		/// <summary>
		/// Gets or sets the application specifier through the applicationToSimulateOnStart
		/// selectors; the value travels as a native object handle.
		/// </summary>
		public virtual DTiPhoneSimulatorApplicationSpecifier ApplicationToSimulateOnStart {
			[Export ("applicationToSimulateOnStart")]
			get {
				DTiPhoneSimulatorApplicationSpecifier ret;
				if (IsDirectBinding) {
					// GetNSObject returns the managed wrapper for the returned pointer, creating
					// one if needed, and yields null when the native side returns nil.
					ret = Runtime.GetNSObject<DTiPhoneSimulatorApplicationSpecifier> (Messaging.IntPtr_objc_msgSend (this.Handle, selApplicationToSimulateOnStartHandle));
				} else {
					ret = Runtime.GetNSObject<DTiPhoneSimulatorApplicationSpecifier> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selApplicationToSimulateOnStartHandle));
				}
				return ret;
			}

			[Export ("setApplicationToSimulateOnStart:")]
			set {
				// GetNonNullHandle throws ArgumentNullException naming "value" when value is null,
				// so this property can never be set to nil; the same check guards every
				// object-typed setter here.
				IntPtr arg0 = value.GetNonNullHandle ("value");
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetApplicationToSimulateOnStart_Handle, arg0);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetApplicationToSimulateOnStart_Handle, arg0);
				}
			}
		}

		/// <summary>
		/// The managed name Architecture maps to the simulatedArchitecture selectors; the property
		/// name and the native name differ.
		/// </summary>
		public virtual NSString Architecture {
			[Export ("simulatedArchitecture")]
			get {
				NSString ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSString> (Messaging.IntPtr_objc_msgSend (this.Handle, selSimulatedArchitectureHandle));
				} else {
					ret = Runtime.GetNSObject<NSString> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSimulatedArchitectureHandle));
				}
				return ret;
			}

			[Export ("setSimulatedArchitecture:")]
			set {
				IntPtr arg0 = value.GetNonNullHandle ("value");
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSimulatedArchitecture_Handle, arg0);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSimulatedArchitecture_Handle, arg0);
				}
			}
		}

		/// <summary>
		/// Numeric settings such as the device family, display height and display scale are
		/// exchanged as NSNumber objects rather than primitives, so they can be null when read and
		/// must be boxed before being set.
		/// </summary>
		public virtual NSNumber DeviceFamily {
			[Export ("simulatedDeviceFamily")]
			get {
				NSNumber ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSNumber> (Messaging.IntPtr_objc_msgSend (this.Handle, selSimulatedDeviceFamilyHandle));
				} else {
					ret = Runtime.GetNSObject<NSNumber> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSimulatedDeviceFamilyHandle));
				}
				return ret;
			}

			[Export ("setSimulatedDeviceFamily:")]
			set {
				IntPtr arg0 = value.GetNonNullHandle ("value");
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSimulatedDeviceFamily_Handle, arg0);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSimulatedDeviceFamily_Handle, arg0);
				}
			}
		}

		public virtual NSString DeviceInfoName {
			[Export ("simulatedDeviceInfoName")]
			get {
				NSString ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSString> (Messaging.IntPtr_objc_msgSend (this.Handle, selSimulatedDeviceInfoNameHandle));
				} else {
					ret = Runtime.GetNSObject<NSString> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSimulatedDeviceInfoNameHandle));
				}
				return ret;
			}

			[Export ("setSimulatedDeviceInfoName:")]
			set {
				IntPtr arg0 = value.GetNonNullHandle ("value");
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSimulatedDeviceInfoName_Handle, arg0);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSimulatedDeviceInfoName_Handle, arg0);
				}
			}
		}

		public virtual NSNumber DisplayHeight {
			[Export ("simulatedDisplayHeight")]
			get {
				NSNumber ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSNumber> (Messaging.IntPtr_objc_msgSend (this.Handle, selSimulatedDisplayHeightHandle));
				} else {
					ret = Runtime.GetNSObject<NSNumber> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSimulatedDisplayHeightHandle));
				}
				return ret;
			}

			[Export ("setSimulatedDisplayHeight:")]
			set {
				IntPtr arg0 = value.GetNonNullHandle ("value");
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSimulatedDisplayHeight_Handle, arg0);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSimulatedDisplayHeight_Handle, arg0);
				}
			}
		}

		public virtual NSNumber DisplayScale {
			[Export ("simulatedDisplayScale")]
			get {
				NSNumber ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSNumber> (Messaging.IntPtr_objc_msgSend (this.Handle, selSimulatedDisplayScaleHandle));
				} else {
					ret = Runtime.GetNSObject<NSNumber> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSimulatedDisplayScaleHandle));
				}
				return ret;
			}

			[Export ("setSimulatedDisplayScale:")]
			set {
				IntPtr arg0 = value.GetNonNullHandle ("value");
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSimulatedDisplayScale_Handle, arg0);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSimulatedDisplayScale_Handle, arg0);
				}
			}
		}

		/// <summary>
		/// Booleans are passed and returned directly through the bool variants of the messaging
		/// calls, with no wrapping or null case.
		/// </summary>
		public virtual bool LaunchForBackgroundFetch {
			[Export ("launchForBackgroundFetch")]
			get {
				if (IsDirectBinding) {
					return Messaging.bool_objc_msgSend (this.Handle, selLaunchForBackgroundFetchHandle);
				} else {
					return Messaging.bool_objc_msgSendSuper (this.SuperHandle, selLaunchForBackgroundFetchHandle);
				}
			}

			[Export ("setLaunchForBackgroundFetch:")]
			set {
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_bool (this.Handle, selSetLaunchForBackgroundFetch_Handle, value);
				} else {
					Messaging.void_objc_msgSendSuper_bool (this.SuperHandle, selSetLaunchForBackgroundFetch_Handle, value);
				}
			}
		}

		public virtual string LocalizedClientName {
			[Export ("localizedClientName")]
			get {
				if (IsDirectBinding) {
					// CFString.FromHandle copies the native string into a new managed string; a
					// nil result becomes null.
					return CoreFoundation.CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selLocalizedClientNameHandle));
				} else {
					return CoreFoundation.CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selLocalizedClientNameHandle));
				}
			}

			[Export ("setLocalizedClientName:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				// CreateNative builds a native string owned by this setter. It is released right
				// after the send, so the native setter must retain or copy it if it keeps the
				// value.
				IntPtr arg0 = CoreFoundation.CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetLocalizedClientName_Handle, arg0);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetLocalizedClientName_Handle, arg0);
				}
				// Balances CreateNative, freeing the temporary native string once the native
				// object has received it.
				CoreFoundation.CFString.ReleaseNative (arg0);
			}
		}

		public virtual bool ShouldInstallApplicationToSimulate {
			[Export ("shouldInstallApplicationToSimulate")]
			get {
				if (IsDirectBinding) {
					return Messaging.bool_objc_msgSend (this.Handle, selShouldInstallApplicationToSimulateHandle);
				} else {
					return Messaging.bool_objc_msgSendSuper (this.SuperHandle, selShouldInstallApplicationToSimulateHandle);
				}
			}

			[Export ("setShouldInstallApplicationToSimulate:")]
			set {
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_bool (this.Handle, selSetShouldInstallApplicationToSimulate_Handle, value);
				} else {
					Messaging.void_objc_msgSendSuper_bool (this.SuperHandle, selSetShouldInstallApplicationToSimulate_Handle, value);
				}
			}
		}

		/// <summary>
		/// The property named SimDevice maps to the device and setDevice: selectors.
		/// </summary>
		public virtual SimDevice SimDevice {
			[Export ("device")]
			get {
				SimDevice ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<SimDevice> (Messaging.IntPtr_objc_msgSend (this.Handle, selDeviceHandle));
				} else {
					ret = Runtime.GetNSObject<SimDevice> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selDeviceHandle));
				}
				return ret;
			}

			[Export ("setDevice:")]
			set {
				IntPtr arg0 = value.GetNonNullHandle ("value");
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetDevice_Handle, arg0);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetDevice_Handle, arg0);
				}
			}
		}

		/// <summary>
		/// The property named SimRuntime maps to the runtime and setRuntime: selectors; the value
		/// goes across as the wrapper's native handle.
		/// </summary>
		public virtual SimRuntime SimRuntime {
			[Export ("runtime")]
			get {
				SimRuntime ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<SimRuntime> (Messaging.IntPtr_objc_msgSend (this.Handle, selRuntimeHandle));
				} else {
					ret = Runtime.GetNSObject<SimRuntime> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selRuntimeHandle));
				}
				return ret;
			}

			[Export ("setRuntime:")]
			set {
				IntPtr arg0 = value.GetNonNullHandle ("value");
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetRuntime_Handle, arg0);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetRuntime_Handle, arg0);
				}
			}
		}

		public virtual string[] SimulatedApplicationLaunchArgs {
			[Export ("simulatedApplicationLaunchArgs")]
			get {
				if (IsDirectBinding) {
					// StringArrayFromHandle converts the returned native array into a managed
					// string array, one element for each array entry.
					return CoreFoundation.CFArray.StringArrayFromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selSimulatedApplicationLaunchArgsHandle));
				} else {
					return CoreFoundation.CFArray.StringArrayFromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSimulatedApplicationLaunchArgsHandle));
				}
			}

			[Export ("setSimulatedApplicationLaunchArgs:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				// NSArray.FromStrings builds a temporary native array from the managed strings.
				// Its handle is what gets sent, and the managed wrapper is disposed after the
				// call.
				var nsa_value = NSArray.FromStrings (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSimulatedApplicationLaunchArgs_Handle, nsa_value.Handle);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSimulatedApplicationLaunchArgs_Handle, nsa_value.Handle);
				}
				// Dispose drops this wrapper's reference to the temporary array, so the native
				// object keeps it only if its setter retained or copied it.
				nsa_value.Dispose ();
			}
		}

		/// <summary>
		/// Unlike the launch arguments, the environment is passed as an existing NSDictionary
		/// handle. No temporary is created here, so the caller keeps ownership of the dictionary.
		/// </summary>
		public virtual NSDictionary SimulatedApplicationLaunchEnvironment {
			[Export ("simulatedApplicationLaunchEnvironment")]
			get {
				NSDictionary ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<NSDictionary> (Messaging.IntPtr_objc_msgSend (this.Handle, selSimulatedApplicationLaunchEnvironmentHandle));
				} else {
					ret = Runtime.GetNSObject<NSDictionary> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSimulatedApplicationLaunchEnvironmentHandle));
				}
				return ret;
			}

			[Export ("setSimulatedApplicationLaunchEnvironment:")]
			set {
				IntPtr arg0 = value.GetNonNullHandle ("value");
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSimulatedApplicationLaunchEnvironment_Handle, arg0);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSimulatedApplicationLaunchEnvironment_Handle, arg0);
				}
			}
		}

		/// <summary>
		/// Read and written through the simulatedApplicationShouldWaitForDebugger selectors as a
		/// plain bool.
		/// </summary>
		public virtual bool SimulatedApplicationShouldWaitForDebugger {
			[Export ("simulatedApplicationShouldWaitForDebugger")]
			get {
				if (IsDirectBinding) {
					return Messaging.bool_objc_msgSend (this.Handle, selSimulatedApplicationShouldWaitForDebuggerHandle);
				} else {
					return Messaging.bool_objc_msgSendSuper (this.SuperHandle, selSimulatedApplicationShouldWaitForDebuggerHandle);
				}
			}

			[Export ("setSimulatedApplicationShouldWaitForDebugger:")]
			set {
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_bool (this.Handle, selSetSimulatedApplicationShouldWaitForDebugger_Handle, value);
				} else {
					Messaging.void_objc_msgSendSuper_bool (this.SuperHandle, selSetSimulatedApplicationShouldWaitForDebugger_Handle, value);
				}
			}
		}

		/// <summary>
		/// Follows the same string pattern as LocalizedClientName: a copied managed string on read,
		/// and a temporary native string that is released after the send on write.
		/// </summary>
		public virtual string SimulatedApplicationStdErrPath {
			[Export ("simulatedApplicationStdErrPath")]
			get {
				if (IsDirectBinding) {
					return CoreFoundation.CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selSimulatedApplicationStdErrPathHandle));
				} else {
					return CoreFoundation.CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSimulatedApplicationStdErrPathHandle));
				}
			}

			[Export ("setSimulatedApplicationStdErrPath:")]
			set {
				// Null is rejected before any native string is created, so nothing has to be
				// released on this path.
				if (value == null)
					throw new ArgumentNullException ("value");
				IntPtr arg0 = CoreFoundation.CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSimulatedApplicationStdErrPath_Handle, arg0);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSimulatedApplicationStdErrPath_Handle, arg0);
				}
				CoreFoundation.CFString.ReleaseNative (arg0);
			}
		}

		/// <summary>
		/// Mirrors the standard error path property, using the simulatedApplicationStdOutPath
		/// selectors instead.
		/// </summary>
		public virtual string SimulatedApplicationStdOutPath {
			[Export ("simulatedApplicationStdOutPath")]
			get {
				if (IsDirectBinding) {
					return CoreFoundation.CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selSimulatedApplicationStdOutPathHandle));
				} else {
					return CoreFoundation.CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSimulatedApplicationStdOutPathHandle));
				}
			}

			[Export ("setSimulatedApplicationStdOutPath:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				IntPtr arg0 = CoreFoundation.CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSimulatedApplicationStdOutPath_Handle, arg0);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSimulatedApplicationStdOutPath_Handle, arg0);
				}
				CoreFoundation.CFString.ReleaseNative (arg0);
			}
		}

		/// <summary>
		/// The system root is exchanged as a DTiPhoneSimulatorSystemRoot wrapper; a nil result
		/// reads back as null, and setting null throws.
		/// </summary>
		public virtual DTiPhoneSimulatorSystemRoot SimulatedSystemRoot {
			[Export ("simulatedSystemRoot")]
			get {
				DTiPhoneSimulatorSystemRoot ret;
				if (IsDirectBinding) {
					ret = Runtime.GetNSObject<DTiPhoneSimulatorSystemRoot> (Messaging.IntPtr_objc_msgSend (this.Handle, selSimulatedSystemRootHandle));
				} else {
					ret = Runtime.GetNSObject<DTiPhoneSimulatorSystemRoot> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSimulatedSystemRootHandle));
				}
				return ret;
			}

			[Export ("setSimulatedSystemRoot:")]
			set {
				IntPtr arg0 = value.GetNonNullHandle ("value");
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSimulatedSystemRoot_Handle, arg0);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSimulatedSystemRoot_Handle, arg0);
				}
			}
		}
	}
}

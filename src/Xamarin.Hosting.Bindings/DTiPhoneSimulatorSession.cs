/*
 * Binds the native Objective-C class DTiPhoneSimulatorSession so managed code can start and end a
 * simulator session, send app events to it, and get or set its delegate, config, PIDs, timeout
 * timer and UUID. Each member forwards one native message and does nothing else, so the class
 * enforces no order of calls. Selector and class handles are looked up once in static fields
 * shared by all instances. Every call picks one of two dispatch paths based on IsDirectBinding:
 * objc_msgSend on Handle, or objc_msgSendSuper on SuperHandle for managed subclasses declared in
 * other assemblies.
 */
using System;
using System.ComponentModel;
using ObjCRuntime;
using Foundation;
using CoreGraphics;
using CoreSimulator;
using CoreFoundation;

namespace Xamarin.Hosting.Bindings {
	/// <summary>
	/// The second argument marks this as a wrapper for an existing native class, so no new
	/// Objective-C class is registered under this name.
	/// </summary>
	[Register ("DTiPhoneSimulatorSession", true)]
	public class DTiPhoneSimulatorSession : NSObject {
		/// <summary>
		/// Resolved once when the type initializes, so each call passes a cached pointer instead of
		/// looking the selector up by name.
		/// </summary>
		static readonly IntPtr selBackgroundAllApps_Handle = Selector.GetHandle ("backgroundAllApps:");
		static readonly IntPtr selDelegateHandle = Selector.GetHandle ("delegate");
		static readonly IntPtr selDoFetchEventForPID_Handle = Selector.GetHandle ("doFetchEventForPID:");
		static readonly IntPtr selDoUbiquityFetchEventHandle = Selector.GetHandle ("doUbiquityFetchEvent");
		static readonly IntPtr selRequestEndWithTimeout_Handle = Selector.GetHandle ("requestEndWithTimeout:");
		static readonly IntPtr selRequestStartWithConfig_Timeout_Error_Handle = Selector.GetHandle ("requestStartWithConfig:timeout:error:");
		static readonly IntPtr selSessionConfigHandle = Selector.GetHandle ("sessionConfig");
		static readonly IntPtr selSessionLifecycleProgressHandle = Selector.GetHandle ("sessionLifecycleProgress");
		static readonly IntPtr selSetDelegate_Handle = Selector.GetHandle ("setDelegate:");
		static readonly IntPtr selSetSessionConfig_Handle = Selector.GetHandle ("setSessionConfig:");
		static readonly IntPtr selSetSessionLifecycleProgress_Handle = Selector.GetHandle ("setSessionLifecycleProgress:");
		static readonly IntPtr selSetSimulatedApplicationPID_Handle = Selector.GetHandle ("setSimulatedApplicationPID:");
		static readonly IntPtr selSetSimulatorPID_Handle = Selector.GetHandle ("setSimulatorPID:");
		static readonly IntPtr selSetTimeoutTimer_Handle = Selector.GetHandle ("setTimeoutTimer:");
		static readonly IntPtr selSetUuid_Handle = Selector.GetHandle ("setUuid:");
		static readonly IntPtr selSimulatedApplicationPIDHandle = Selector.GetHandle ("simulatedApplicationPID");
		static readonly IntPtr selSimulatorPIDHandle = Selector.GetHandle ("simulatorPID");
		static readonly IntPtr selTimeoutTimerHandle = Selector.GetHandle ("timeoutTimer");
		static readonly IntPtr selUuidHandle = Selector.GetHandle ("uuid");

		/// <summary>
		/// ClassHandle returns this pointer so the runtime allocates instances of the native class
		/// rather than of a managed subclass.
		/// </summary>
		static readonly IntPtr class_ptr = Class.GetHandle ("DTiPhoneSimulatorSession");
		public override IntPtr ClassHandle { get { return class_ptr; } }

		const string selBackgroundAllApps_ = "backgroundAllApps:";
		const string selDelegate = "delegate";
		const string selDoFetchEventForPID_ = "doFetchEventForPID:";
		const string selDoUbiquityFetchEvent = "doUbiquityFetchEvent";
		const string selRequestEndWithTimeout_ = "requestEndWithTimeout:";
		const string selRequestStartWithConfig_Timeout_Error_ = "requestStartWithConfig:timeout:error:";
		const string selSessionConfig = "sessionConfig";
		const string selSessionLifecycleProgress = "sessionLifecycleProgress";
		const string selSetDelegate_ = "setDelegate:";
		const string selSetSessionConfig_ = "setSessionConfig:";
		const string selSetSessionLifecycleProgress_ = "setSessionLifecycleProgress:";
		const string selSetSimulatedApplicationPID_ = "setSimulatedApplicationPID:";
		const string selSetSimulatorPID_ = "setSimulatorPID:";
		const string selSetTimeoutTimer_ = "setTimeoutTimer:";
		const string selSetUuid_ = "setUuid:";
		const string selSimulatedApplicationPID = "simulatedApplicationPID";
		const string selSimulatorPID = "simulatorPID";
		const string selTimeoutTimer = "timeoutTimer";
		const string selUuid = "uuid";

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public DTiPhoneSimulatorSession () : base (NSObjectFlag.Empty)
		{
			// A direct binding exists only when the runtime type is declared in the same assembly
			// as Messaging. Subclasses from other assemblies fall through to the super path, so
			// the native init runs instead of re-entering an init the subclass exports.
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;

			if (IsDirectBinding) {
				// InitializeHandle adopts the pointer that init returns, which can differ from the
				// allocated object.
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTiPhoneSimulatorSession (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTiPhoneSimulatorSession (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == CoreSimulator.Messaging.this_assembly;
		}

		[Export ("backgroundAllApps:")]
		public virtual void BackgroundAllApps (int pid)
		{
			if (IsDirectBinding) {
				CoreSimulator.Messaging.void_objc_msgSend_int (this.Handle, selBackgroundAllApps_Handle, pid);
			} else {
				CoreSimulator.Messaging.void_objc_msgSendSuper_int (this.SuperHandle, selBackgroundAllApps_Handle, pid);
			}
		}

		[Export ("doFetchEventForPID:")]
		public virtual void DoFetchEventForPid (int pid)
		{
			if (IsDirectBinding) {
				CoreSimulator.Messaging.void_objc_msgSend_int (this.Handle, selDoFetchEventForPID_Handle, pid);
			} else {
				CoreSimulator.Messaging.void_objc_msgSendSuper_int (this.SuperHandle, selDoFetchEventForPID_Handle, pid);
			}
		}

		[Export ("doUbiquityFetchEvent")]
		public virtual void DoUbiquityFetchEvent ()
		{
			if (IsDirectBinding) {
				CoreSimulator.Messaging.void_objc_msgSend (this.Handle, selDoUbiquityFetchEventHandle);
			} else {
				CoreSimulator.Messaging.void_objc_msgSendSuper (this.SuperHandle, selDoUbiquityFetchEventHandle);
			}
		}

		[Export ("requestEndWithTimeout:")]
		public virtual void RequestEndWithTimeout (double timeout)
		{
			if (IsDirectBinding) {
				CoreSimulator.Messaging.void_objc_msgSend_Double (this.Handle, selRequestEndWithTimeout_Handle, timeout);
			} else {
				CoreSimulator.Messaging.void_objc_msgSendSuper_Double (this.SuperHandle, selRequestEndWithTimeout_Handle, timeout);
			}
		}

		[Export ("requestStartWithConfig:timeout:error:")]
		public virtual bool RequestStartWithConfig (DTiPhoneSimulatorSessionConfig config, double timeout, out IntPtr error)
		{
			// A null config throws ArgumentNullException here, before any message is sent.
			var nativeConfig = config.GetNonNullHandle (nameof (config));
			if (IsDirectBinding) {
				return CoreSimulator.Messaging.bool_objc_msgSend_IntPtr_Double_out_IntPtr (this.Handle, selRequestStartWithConfig_Timeout_Error_Handle, nativeConfig, timeout, out error);
			} else {
				return CoreSimulator.Messaging.bool_objc_msgSendSuper_IntPtr_Double_out_IntPtr (this.SuperHandle, selRequestStartWithConfig_Timeout_Error_Handle, nativeConfig, timeout, out error);
			}
		}

		/// <summary>
		/// The getter returns null when the native delegate is nil. Otherwise Runtime.GetNSObject
		/// returns the existing managed wrapper for that pointer or creates one.
		/// </summary>
		public virtual SimulatorSessionDelegate Delegate {
			[Export ("delegate")]
			get {
				SimulatorSessionDelegate ret;
				if (this.IsDirectBinding) {
					ret = Runtime.GetNSObject<SimulatorSessionDelegate> (Messaging.IntPtr_objc_msgSend (this.Handle, selDelegateHandle));
				} else {
					ret = Runtime.GetNSObject<SimulatorSessionDelegate> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selDelegateHandle));
				}
				return ret;
			}
			[Export ("setDelegate:")]
			set {
				// Null is rejected, so the delegate cannot be cleared through this setter.
				var nativeValue = value.GetNonNullHandle (nameof (value));
				if (this.IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetDelegate_Handle, nativeValue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetDelegate_Handle, nativeValue);
				}
			}
		}
		/// <summary>
		/// Follows the same pattern as Delegate: the getter yields null for nil, and the setter
		/// throws on null before messaging.
		/// </summary>
		public virtual DTiPhoneSimulatorSessionConfig SessionConfig {
			[Export ("sessionConfig")]
			get {
				DTiPhoneSimulatorSessionConfig ret;
				if (this.IsDirectBinding) {
					ret = Runtime.GetNSObject<DTiPhoneSimulatorSessionConfig> (Messaging.IntPtr_objc_msgSend (this.Handle, selSessionConfigHandle));
				} else {
					ret = Runtime.GetNSObject<DTiPhoneSimulatorSessionConfig> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSessionConfigHandle));
				}
				return ret;
			}
			[Export ("setSessionConfig:")]
			set {
				var nativeValue = value.GetNonNullHandle (nameof (value));
				if (this.IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSessionConfig_Handle, nativeValue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSessionConfig_Handle, nativeValue);
				}
			}
		}
		/// <summary>
		/// A plain int property, passed by value in both directions with no wrapping.
		/// </summary>
		public virtual int SessionLifecycleProgress {
			[Export ("sessionLifecycleProgress")]
			get {
				if (this.IsDirectBinding) {
					return Messaging.int_objc_msgSend (this.Handle, selSessionLifecycleProgressHandle);
				} else {
					return Messaging.int_objc_msgSendSuper (this.SuperHandle, selSessionLifecycleProgressHandle);
				}
			}
			[Export ("setSessionLifecycleProgress:")]
			set {
				if (this.IsDirectBinding) {
					Messaging.void_objc_msgSend_int (this.Handle, selSetSessionLifecycleProgress_Handle, value);
				} else {
					Messaging.void_objc_msgSendSuper_int (this.SuperHandle, selSetSessionLifecycleProgress_Handle, value);
				}
			}
		}
		/// <summary>
		/// Unlike SimulatorPID, this PID is exchanged as a raw int rather than as an NSNumber
		/// object.
		/// </summary>
		public virtual int SimulatedApplicationPID {
			[Export ("simulatedApplicationPID")]
			get {
				if (this.IsDirectBinding) {
					return Messaging.int_objc_msgSend (this.Handle, selSimulatedApplicationPIDHandle);
				} else {
					return Messaging.int_objc_msgSendSuper (this.SuperHandle, selSimulatedApplicationPIDHandle);
				}
			}
			[Export ("setSimulatedApplicationPID:")]
			set {
				if (this.IsDirectBinding) {
					Messaging.void_objc_msgSend_int (this.Handle, selSetSimulatedApplicationPID_Handle, value);
				} else {
					Messaging.void_objc_msgSendSuper_int (this.SuperHandle, selSetSimulatedApplicationPID_Handle, value);
				}
			}
		}
		/// <summary>
		/// Here the PID is boxed in an NSNumber. The getter can return null when the native side
		/// holds nil, and the setter refuses null.
		/// </summary>
		public virtual NSNumber SimulatorPID {
			[Export ("simulatorPID")]
			get {
				NSNumber ret;
				if (this.IsDirectBinding) {
					ret = Runtime.GetNSObject<NSNumber> (Messaging.IntPtr_objc_msgSend (this.Handle, selSimulatorPIDHandle));
				} else {
					ret = Runtime.GetNSObject<NSNumber> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSimulatorPIDHandle));
				}
				return ret;
			}
			[Export ("setSimulatorPID:")]
			set {
				var nativeValue = value.GetNonNullHandle (nameof (value));
				if (this.IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSimulatorPID_Handle, nativeValue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSimulatorPID_Handle, nativeValue);
				}
			}
		}
		/// <summary>
		/// The getter wraps the native timer pointer, or returns null for nil. The setter throws on
		/// null, so the timer cannot be cleared through this property.
		/// </summary>
		public virtual NSTimer TimeoutTimer {
			[Export ("timeoutTimer")]
			get {
				NSTimer ret;
				if (this.IsDirectBinding) {
					ret = Runtime.GetNSObject<NSTimer> (Messaging.IntPtr_objc_msgSend (this.Handle, selTimeoutTimerHandle));
				} else {
					ret = Runtime.GetNSObject<NSTimer> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selTimeoutTimerHandle));
				}
				return ret;
			}
			[Export ("setTimeoutTimer:")]
			set {
				var nativeValue = value.GetNonNullHandle (nameof (value));
				if (this.IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetTimeoutTimer_Handle, nativeValue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetTimeoutTimer_Handle, nativeValue);
				}
			}
		}
		public virtual string UUID {
			[Export ("uuid")]
			get {
				if (this.IsDirectBinding) {
					// CFString.FromHandle copies the native string into a managed string, and
					// yields null when the handle is zero.
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selUuidHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selUuidHandle));
				}
			}
			[Export ("setUuid:")]
			set {
				if (value == null)
					throw new ArgumentNullException ("value");
				// Builds a temporary native string from the managed value for the duration of the
				// call.
				var nativeValue = CFString.CreateNative (value);
				if (this.IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetUuid_Handle, nativeValue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetUuid_Handle, nativeValue);
				}
				// The temporary string is released right after the message is sent. The native
				// object therefore has to retain or copy it if it keeps the value.
				CFString.ReleaseNative (nativeValue);
			}
		}
	}
}

using System;
using System.ComponentModel;
using CoreFoundation;
using Foundation;
using ObjCRuntime;
using Messaging = CoreSimulator.Messaging;

namespace Xamarin.Hosting.Bindings {
	[Register ("DTDKRemoteDeviceConnection", true)]
	public class DTDKRemoteDeviceConnection : NSObject {
		static readonly IntPtr selConnectionForDeviceRef_Handle = Selector.GetHandle ("connectionForDeviceRef:");
		static readonly IntPtr selIdentifierHandle = Selector.GetHandle ("identifier");
		static readonly IntPtr class_ptr = Class.GetHandle ("DTDKRemoteDeviceConnection");
		public override IntPtr ClassHandle { get { return class_ptr; } }
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public DTDKRemoteDeviceConnection () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTDKRemoteDeviceConnection (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTDKRemoteDeviceConnection (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
		[Export ("connectionForDeviceRef:")]
		public static DTDKRemoteDeviceConnection ConnectionForDeviceRef (nint am_device_handle)
		{
			return Runtime.GetNSObject<DTDKRemoteDeviceConnection> (Messaging.IntPtr_objc_msgSend_IntPtr (class_ptr, selConnectionForDeviceRef_Handle, am_device_handle));
		}
		virtual public string Identifier {
			[Export ("identifier")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selIdentifierHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selIdentifierHandle));
				}
			}
		}
	}
}

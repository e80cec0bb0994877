using System;
using System.ComponentModel;
using CoreFoundation;
using Foundation;
using ObjCRuntime;
using Messaging = CoreSimulator.Messaging;

namespace Xamarin.Hosting.Bindings {
	[Register ("DTDKApplicationItemBase", true)]
	public class DTDKApplicationItemBase : NSObject {
		static readonly IntPtr selContainerPathHandle = Selector.GetHandle ("containerPath");
		static readonly IntPtr selDeviceIdentifierHandle = Selector.GetHandle ("deviceIdentifier");
		static readonly IntPtr selIdentifierHandle = Selector.GetHandle ("identifier");
		static readonly IntPtr selNameHandle = Selector.GetHandle ("name");
		static readonly IntPtr selSubPathHandle = Selector.GetHandle ("subPath");
		static readonly IntPtr class_ptr = Class.GetHandle ("DTDKApplicationItemBase");
		public override IntPtr ClassHandle { get { return class_ptr; } }
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public DTDKApplicationItemBase () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTDKApplicationItemBase (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTDKApplicationItemBase (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
		virtual public string ContainerPath {
			[Export ("containerPath")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selContainerPathHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selContainerPathHandle));
				}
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
		virtual public string Name {
			[Export ("name")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selNameHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selNameHandle));
				}
			}
		}
		virtual public string SubPath {
			[Export ("subPath")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selSubPathHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSubPathHandle));
				}
			}
		}
	}
}

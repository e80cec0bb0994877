using System;
using System.ComponentModel;
using CoreFoundation;
using Foundation;
using ObjCRuntime;
using Messaging = CoreSimulator.Messaging;

namespace Xamarin.Hosting.Bindings {
	[Register ("DTXMessage", true)]
	public partial class DTXMessage : NSObject {
		static readonly IntPtr selErrorHandle = Selector.GetHandle ("error");
		static readonly IntPtr selErrorStatusHandle = Selector.GetHandle ("errorStatus");
		static readonly IntPtr selMessageWithSelector_ObjectArguments_Handle = Selector.GetHandle ("messageWithSelector:objectArguments:");
		static readonly IntPtr selMessageWithSelector_TypesAndArguments_Handle = Selector.GetHandle ("messageWithSelector:typesAndArguments:");
		static readonly IntPtr selObjectHandle = Selector.GetHandle ("object");
		static readonly IntPtr class_ptr = Class.GetHandle ("DTXMessage");
		public override IntPtr ClassHandle { get { return class_ptr; } }
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public DTXMessage () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTXMessage (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTXMessage (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
		[Export ("messageWithSelector:objectArguments:")]
		public static DTXMessage MessageWithSelector (Selector selector, string arg1, IntPtr zero)
		{
			if (selector == null)
				throw new ArgumentNullException (nameof (selector));
			if (arg1 == null)
				throw new ArgumentNullException (nameof (arg1));
			var nsarg1 = CFString.CreateNative (arg1);
			var __ret = Runtime.GetNSObject<DTXMessage> (Messaging.IntPtr_objc_msgSend_IntPtr_IntPtr_IntPtr (class_ptr, selMessageWithSelector_ObjectArguments_Handle, selector.Handle, nsarg1, zero));
			CFString.ReleaseNative (nsarg1);
			return __ret;
		}
		[Export ("messageWithSelector:objectArguments:")]
		public static DTXMessage MessageWithSelector (Selector selector, string identifier, NSDictionary options, IntPtr zero)
		{
			if (selector == null)
				throw new ArgumentNullException (nameof (selector));
			if (identifier == null)
				throw new ArgumentNullException (nameof (identifier));
			var nsoptions = options.GetNonNullHandle (nameof (options));
			var nsidentifier = CFString.CreateNative (identifier);
			var __ret = Runtime.GetNSObject<DTXMessage> (Messaging.IntPtr_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr (class_ptr, selMessageWithSelector_ObjectArguments_Handle, selector.Handle, nsidentifier, nsoptions, zero));
			CFString.ReleaseNative (nsidentifier);
			return __ret;
		}
		[Export ("messageWithSelector:objectArguments:")]
		public static DTXMessage MessageWithSelector (Selector selector, NSNumber pid, IntPtr zero)
		{
			if (selector == null)
				throw new ArgumentNullException (nameof (selector));
			var nspid = pid.GetNonNullHandle (nameof (pid));
			return Runtime.GetNSObject<DTXMessage> (Messaging.IntPtr_objc_msgSend_IntPtr_IntPtr_IntPtr (class_ptr, selMessageWithSelector_ObjectArguments_Handle, selector.Handle, nspid, zero));
		}
		[Export ("messageWithSelector:objectArguments:")]
		public static DTXMessage MessageWithSelector (Selector selector, IntPtr arg1, IntPtr arg2, IntPtr zero)
		{
			if (selector == null)
				throw new ArgumentNullException (nameof (selector));
			return Runtime.GetNSObject<DTXMessage> (Messaging.IntPtr_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr (class_ptr, selMessageWithSelector_ObjectArguments_Handle, selector.Handle, arg1, arg2, zero));
		}
		[Export ("messageWithSelector:typesAndArguments:")]
		public static DTXMessage MessageWithSelector (Selector selector, int t1, NSObject p1, int t2, int p2, int t3, NSObject p3, int t4, NSObject p4, int t5, NSObject p5, int t0, NSObject p0)
		{
			if (selector == null)
				throw new ArgumentNullException (nameof (selector));
			return Runtime.GetNSObject<DTXMessage> (Messaging.IntPtr_objc_msgSend_IntPtr_int_IntPtr_int_int_int_IntPtr_int_IntPtr_int_IntPtr_int_IntPtr (class_ptr, selMessageWithSelector_TypesAndArguments_Handle, selector.Handle, t1, p1.GetHandle (), t2, p2, t3, p3.GetHandle (), t4, p4.GetHandle (), t5, p5.GetHandle (), t0, p0.GetHandle ()));
		}
		virtual public NSError Error {
			[Export ("error")]
			get {
				if (IsDirectBinding) {
					return Runtime.GetNSObject<NSError> (Messaging.IntPtr_objc_msgSend (this.Handle, selErrorHandle));
				} else {
					return Runtime.GetNSObject<NSError> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selErrorHandle));
				}
			}
		}
		virtual public int ErrorStatus {
			[Export ("errorStatus")]
			get {
				if (IsDirectBinding) {
					return Messaging.int_objc_msgSend (this.Handle, selErrorStatusHandle);
				} else {
					return Messaging.int_objc_msgSendSuper (this.SuperHandle, selErrorStatusHandle);
				}
			}
		}
		virtual public NSObject Object {
			[Export ("object")]
			get {
				if (IsDirectBinding) {
					return Runtime.GetNSObject (Messaging.IntPtr_objc_msgSend (this.Handle, selObjectHandle));
				} else {
					return Runtime.GetNSObject (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selObjectHandle));
				}
			}
		}
	}
}

using System;
using System.ComponentModel;
using CoreFoundation;
using Foundation;
using ObjCRuntime;
using Messaging = CoreSimulator.Messaging;

namespace Xamarin.Hosting.Bindings {
	[Register ("DTAssetProviderService", true)]
	public class DTAssetProviderService : DTXService {
		static readonly IntPtr selBeginProvidingAssetsForLocalApplication_Connection_Completion_Handle = Selector.GetHandle ("beginProvidingAssetsForLocalApplication:connection:completion:");
		static readonly IntPtr class_ptr = Class.GetHandle ("DTAssetProviderService");
		public override IntPtr ClassHandle { get { return class_ptr; } }
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public DTAssetProviderService () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected DTAssetProviderService (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal DTAssetProviderService (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}
		[Export ("beginProvidingAssetsForLocalApplication:connection:completion:")]
		unsafe public static void BeginProvidingAssetsForLocalApplication (NSString path, DTXConnection connection, [BlockProxy (typeof (Trampolines.NIDAction))] Action completion)
		{
			var nspath = path.GetNonNullHandle (nameof (path));
			var nsconnection = connection.GetNonNullHandle (nameof (connection));
			if (completion == null)
				throw new ArgumentNullException (nameof (completion));
			BlockLiteral *block_ptr_completion;
			BlockLiteral block_completion;
			block_ptr_completion = &block_completion;
			block_completion.SetupBlockUnsafe (Trampolines.SDAction.Handler, completion);
			Messaging.void_objc_msgSend_IntPtr_IntPtr_IntPtr (class_ptr, selBeginProvidingAssetsForLocalApplication_Connection_Completion_Handle, nspath, nsconnection, (IntPtr) block_ptr_completion);
			block_ptr_completion->CleanupBlock ();
		}
	}
}

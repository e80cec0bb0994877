using System;
using System.Runtime.InteropServices;
using Xamarin.Hosting.Bindings;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace ObjCRuntime {
	internal static class Trampolines {
		internal static class SDAction {
			[MonoPInvokeCallback (typeof (DAction))]
			unsafe static void Invoke (IntPtr block)
			{
				var descriptor = (BlockLiteral *) block;
				var del = (System.Action) (descriptor->Target);
				if (del != null)
					del ();
			}
			internal static readonly DAction Handler = new DAction (Invoke);
		}

		internal sealed class NIDAction : TrampolineBlockBase {
			DAction invoker;

			public unsafe NIDAction (BlockLiteral *block) : base (block)
			{
				invoker = block->GetDelegateForBlock<DAction> ();
			}

			static public unsafe System.Action Create (IntPtr block)
			{
				if (block == IntPtr.Zero)
					return null;
				var descriptor = (BlockLiteral *) block;
				var del = (System.Action) TrampolineBlockBase.GetExistingManagedDelegate (block);
				return del != null ? del : new System.Action (new NIDAction (descriptor).Invoke);
			}

			void Invoke ()
			{
				invoker (BlockPointer);
			}
		}

		internal static class SDActionArity1V2 {
			[MonoPInvokeCallback (typeof (DActionArity1V2))]
			unsafe static void Invoke (IntPtr block, IntPtr obj)
			{
				var descriptor = (BlockLiteral *) block;
				var del = (System.Action<NSDictionary>) (descriptor->Target);
				if (del != null)
					del (Runtime.GetNSObject<NSDictionary> (obj));
			}
			internal static readonly DActionArity1V2 Handler = new DActionArity1V2 (Invoke);
		}

		internal sealed class NIDActionArity1V2 : TrampolineBlockBase {
			DActionArity1V2 invoker;

			public unsafe NIDActionArity1V2 (BlockLiteral *block) : base (block)
			{
				invoker = block->GetDelegateForBlock<DActionArity1V2> ();
			}

			static public unsafe System.Action<NSDictionary> Create (IntPtr block)
			{
				if (block == IntPtr.Zero)
					return null;
				var descriptor = (BlockLiteral *) block;
				var del = (System.Action<NSDictionary>) TrampolineBlockBase.GetExistingManagedDelegate (block);
				return del != null ? del : new System.Action<NSDictionary> (new NIDActionArity1V2 (descriptor).Invoke);
			}

			void Invoke (NSDictionary obj)
			{
				var __obj = obj.GetHandle ();
				invoker (BlockPointer, __obj);
			}
		}

		internal static class SDActionArity1V1 {
			[MonoPInvokeCallback (typeof (DActionArity1V1))]
			unsafe static void Invoke (IntPtr block, IntPtr obj)
			{
				var descriptor = (BlockLiteral *) block;
				var del = (System.Action<NSObject>) (descriptor->Target);
				if (del != null)
					del (Runtime.GetNSObject<NSObject> (obj));
			}
			internal static readonly DActionArity1V1 Handler = new DActionArity1V1 (Invoke);
		}

		internal sealed class NIDActionArity1V1 : TrampolineBlockBase {
			DActionArity1V1 invoker;

			public unsafe NIDActionArity1V1 (BlockLiteral *block) : base (block)
			{
				invoker = block->GetDelegateForBlock<DActionArity1V1> ();
			}

			static public unsafe System.Action<NSObject> Create (IntPtr block)
			{
				if (block == IntPtr.Zero)
					return null;
				var descriptor = (BlockLiteral *) block;
				var del = (System.Action<NSObject>) TrampolineBlockBase.GetExistingManagedDelegate (block);
				return del != null ? del : new System.Action<NSObject> (new NIDActionArity1V1 (descriptor).Invoke);
			}

			void Invoke (NSObject obj)
			{
				var __obj = obj.GetHandle ();
				invoker (BlockPointer, __obj);
			}
		}

		internal static class SDActionArity1V0 {
			[MonoPInvokeCallback (typeof (DActionArity1V0))]
			unsafe static void Invoke (IntPtr block, IntPtr obj)
			{
				var descriptor = (BlockLiteral *) block;
				var del = (System.Action<DTXMessage>) (descriptor->Target);
				if (del != null)
					del (Runtime.GetNSObject<DTXMessage> (obj));
			}
			internal static readonly DActionArity1V0 Handler = new DActionArity1V0 (Invoke);
		}

		internal sealed class NIDActionArity1V0 : TrampolineBlockBase {
			DActionArity1V0 invoker;

			public unsafe NIDActionArity1V0 (BlockLiteral *block) : base (block)
			{
				invoker = block->GetDelegateForBlock<DActionArity1V0> ();
			}

			static public unsafe System.Action<DTXMessage> Create (IntPtr block)
			{
				if (block == IntPtr.Zero)
					return null;
				var descriptor = (BlockLiteral *) block;
				var del = (System.Action<DTXMessage>) TrampolineBlockBase.GetExistingManagedDelegate (block);
				return del != null ? del : new System.Action<DTXMessage> (new NIDActionArity1V0 (descriptor).Invoke);
			}

			void Invoke (DTXMessage obj)
			{
				var __obj = obj.GetHandle ();
				invoker (BlockPointer, __obj);
			}
		}

		internal static class SDActionArity2V0 {
			[MonoPInvokeCallback (typeof (DActionArity2V0))]
			unsafe static void Invoke (IntPtr block, IntPtr arg1, int arg2)
			{
				var descriptor = (BlockLiteral *) block;
				var del = (System.Action<NSError,int>) (descriptor->Target);
				if (del != null)
					del (Runtime.GetNSObject<NSError> (arg1), arg2);
			}
			internal static readonly DActionArity2V0 Handler = new DActionArity2V0 (Invoke);
		}

		internal sealed class NIDActionArity2V0 : TrampolineBlockBase {
			DActionArity2V0 invoker;

			public unsafe NIDActionArity2V0 (BlockLiteral *block) : base (block)
			{
				invoker = block->GetDelegateForBlock<DActionArity2V0> ();
			}

			static public unsafe System.Action<NSError,int> Create (IntPtr block)
			{
				if (block == IntPtr.Zero)
					return null;
				var descriptor = (BlockLiteral *) block;
				var del = (System.Action<NSError,int>) TrampolineBlockBase.GetExistingManagedDelegate (block);
				return del != null ? del : new System.Action<NSError,int> (new NIDActionArity2V0 (descriptor).Invoke);
			}

			void Invoke (NSError arg1, int arg2)
			{
				var __arg1 = arg1.GetHandle ();
				invoker (BlockPointer, __arg1, arg2);
			}
		}

		internal static class SDApplicationsFetchedCallback {
			[MonoPInvokeCallback (typeof (DApplicationsFetchedCallback))]
			unsafe static void Invoke (IntPtr block, IntPtr numberA, IntPtr applications, IntPtr numberB)
			{
				var descriptor = (BlockLiteral *) block;
				var del = (ApplicationsFetchedCallback) (descriptor->Target);
				if (del != null)
					del (numberA, Runtime.GetNSObject<NSSet> (applications), numberB);
			}
			internal static readonly DApplicationsFetchedCallback Handler = new DApplicationsFetchedCallback (Invoke);
		}

		internal sealed class NIDApplicationsFetchedCallback : TrampolineBlockBase {
			DApplicationsFetchedCallback invoker;

			public unsafe NIDApplicationsFetchedCallback (BlockLiteral *block) : base (block)
			{
				invoker = block->GetDelegateForBlock<DApplicationsFetchedCallback> ();
			}

			static public unsafe ApplicationsFetchedCallback Create (IntPtr block)
			{
				if (block == IntPtr.Zero)
					return null;
				var descriptor = (BlockLiteral *) block;
				var del = (ApplicationsFetchedCallback) TrampolineBlockBase.GetExistingManagedDelegate (block);
				return del != null ? del : new ApplicationsFetchedCallback (new NIDApplicationsFetchedCallback (descriptor).Invoke);
			}

			void Invoke (IntPtr numberA, NSSet applications, IntPtr numberB)
			{
				var __applications = applications.GetHandle ();
				invoker (BlockPointer, numberA, __applications, numberB);
			}
		}

		[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
		[UserDelegateType (typeof (System.Action))]
		internal delegate void DAction (IntPtr block);

		[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
		[UserDelegateType (typeof (System.Action<DTXMessage>))]
		internal delegate void DActionArity1V0 (IntPtr block, IntPtr obj);

		[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
		[UserDelegateType (typeof (System.Action<NSObject>))]
		internal delegate void DActionArity1V1 (IntPtr block, IntPtr obj);

		[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
		[UserDelegateType (typeof (System.Action<NSDictionary>))]
		internal delegate void DActionArity1V2 (IntPtr block, IntPtr obj);

		[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
		[UserDelegateType (typeof (System.Action<NSError, int>))]
		internal delegate void DActionArity2V0 (IntPtr block, IntPtr arg1, int arg2);

		[UnmanagedFunctionPointer (CallingConvention.Cdecl)]
		[UserDelegateType (typeof (ApplicationsFetchedCallback))]
		internal delegate void DApplicationsFetchedCallback (IntPtr block, IntPtr numberA, IntPtr applications, IntPtr numberB);
	} /* class Trampolines */
} /* namespace ObjCRuntime */
namespace System.Runtime.CompilerServices {
	[AttributeUsage (AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
	internal sealed class NullableAttribute : Attribute {
		public readonly byte[] NullableFlags;
		public NullableAttribute (byte a) { NullableFlags = new byte [] { a }; }
		public NullableAttribute (byte[] a) { NullableFlags = a; }
	}
}

// Stand-in for Xamarin.Mac's ObjCRuntime block support (BlockLiteral, TrampolineBlockBase and their attributes) on Linux.
using System;
using System.Runtime.InteropServices;

namespace ObjCRuntime {
	[StructLayout (LayoutKind.Sequential)]
	public struct BlockLiteral {
		IntPtr isa;
		int flags;
		int reserved;
		IntPtr invoke;
		IntPtr block_descriptor;
		IntPtr local_handle;

		public object Target => local_handle == IntPtr.Zero ? null : GCHandle.FromIntPtr (local_handle).Target;

		public void SetupBlockUnsafe (Delegate trampoline, Delegate userDelegate)
		{
			isa = IntPtr.Zero;
			flags = 0;
			reserved = 0;
			block_descriptor = IntPtr.Zero;
			invoke = Marshal.GetFunctionPointerForDelegate (trampoline);
			local_handle = GCHandle.ToIntPtr (GCHandle.Alloc (userDelegate));
		}

		public void CleanupBlock ()
		{
			if (local_handle != IntPtr.Zero)
				GCHandle.FromIntPtr (local_handle).Free ();
			local_handle = IntPtr.Zero;
		}

		public T GetDelegateForBlock<T> () where T : Delegate
		{
			return Marshal.GetDelegateForFunctionPointer<T> (invoke);
		}
	}

	public abstract class TrampolineBlockBase {
		protected unsafe TrampolineBlockBase (BlockLiteral* block)
		{
			BlockPointer = (IntPtr) block;
		}

		protected IntPtr BlockPointer { get; }

		protected static unsafe object GetExistingManagedDelegate (IntPtr block)
		{
			return ((BlockLiteral*) block)->Target;
		}
	}

	[AttributeUsage (AttributeTargets.Method)]
	public sealed class MonoPInvokeCallbackAttribute : Attribute {
		public MonoPInvokeCallbackAttribute (Type t)
		{
			DelegateType = t;
		}

		public Type DelegateType { get; }
	}

	[AttributeUsage (AttributeTargets.Delegate)]
	public sealed class UserDelegateTypeAttribute : Attribute {
		public UserDelegateTypeAttribute (Type type)
		{
			UserDelegateType = type;
		}

		public Type UserDelegateType { get; }
	}

	[AttributeUsage (AttributeTargets.Parameter)]
	public sealed class BlockProxyAttribute : Attribute {
		public BlockProxyAttribute (Type type)
		{
			Type = type;
		}

		public Type Type { get; }
	}
}

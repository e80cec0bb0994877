// Stand-in for Xamarin.Mac's ObjCRuntime block support (BlockLiteral, TrampolineBlockBase and their attributes) on Linux.
using System;
using System.Runtime.InteropServices;

namespace ObjCRuntime {
	[StructLayout (LayoutKind.Sequential)]
	public struct BlockLiteral {
		// The layout of a block: its class, two ints, the function it calls, its description, then the delegate it carries.
		IntPtr cls;
		long bits;
		IntPtr function;
		IntPtr description;
		IntPtr user_delegate;

		public object Target => user_delegate == IntPtr.Zero ? null : GCHandle.FromIntPtr (user_delegate).Target;

		/// <summary>
		/// Only the function pointer and a GCHandle to userDelegate are set, and the rest stays
		/// zero; Xamarin.Mac also fills in the block's class, flags and descriptor.
		/// </summary>
		public void SetupBlockUnsafe (Delegate trampoline, Delegate userDelegate)
		{
			this = default;
			function = Marshal.GetFunctionPointerForDelegate (trampoline);
			user_delegate = GCHandle.ToIntPtr (GCHandle.Alloc (userDelegate));
		}

		public void CleanupBlock ()
		{
			if (user_delegate != IntPtr.Zero)
				GCHandle.FromIntPtr (user_delegate).Free ();
			user_delegate = IntPtr.Zero;
		}

		public T GetDelegateForBlock<T> () where T : Delegate
		{
			return Marshal.GetDelegateForFunctionPointer<T> (function);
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

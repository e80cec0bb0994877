/*
 * Wraps the native variadic message constructor so that callers pass a selector name and
 * arguments, with IntPtr.Zero supplied as the final argument.
 */
using System;
using ObjCRuntime;

namespace Xamarin.Hosting.Bindings {
	public partial class DTXMessage {
		public static DTXMessage Create (string selector, string arg1)
		{
			return MessageWithSelector (new Selector (selector), arg1, IntPtr.Zero);
		}

		public static DTXMessage Create (string selector, nint arg1, nint arg2)
		{
			return MessageWithSelector (new Selector (selector), arg1, arg2, IntPtr.Zero);
		}
	}
}

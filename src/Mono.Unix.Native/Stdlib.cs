/*
 * Returns the last P/Invoke error code, cast to Errno.
 */
using System.Runtime.InteropServices;

namespace Mono.Unix.Native {
	internal static class Stdlib {
		public static Errno GetLastError ()
		{
			return (Errno) Marshal.GetLastPInvokeError ();
		}
	}
}

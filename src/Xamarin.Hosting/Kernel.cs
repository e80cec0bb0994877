/*
 * Reads the host machine's UUID through the kernel's gethostuuid call and returns it as a string.
 * If the call fails, it logs the system error text and returns a newly generated UUID instead.
 */
using System.Runtime.InteropServices;

using Foundation;

namespace Xamarin.Hosting {
	public static class Kernel {
		[StructLayout (LayoutKind.Sequential)]
		struct timespec {
			nint tv_sec;
			nint tv_nsec;
		}

		[DllImport ("/usr/lib/system/libsystem_kernel.dylib", SetLastError = true)]
		extern static int gethostuuid (byte [] guid, ref timespec timespec);

		public static string GetHostUuid ()
		{
			timespec tspec = new timespec ();
			var guid = new byte [16];
			var rc = gethostuuid (guid, ref tspec);
			if (rc == 0) {
				return new NSUuid (guid).AsString ();
			} else {
				Services.Log ("gethostuuid failed: " + Marshal.PtrToStringAuto (Services.strerror (Marshal.GetLastWin32Error ())));
				return new NSUuid ().AsString ();
			}
		}
	}
}

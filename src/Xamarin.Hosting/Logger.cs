/*
 * Streams a device's system log to standard output. It first resolves the device through the
 * AMDevice search while pumping the main run loop, then starts the syslog relay service inside a
 * device session. It copies received bytes until a receive returns zero or less.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Xamarin.Hosting {
	public static class Logger {
		// Copies the device's syslog (com.apple.syslog_relay: text, each message ended by a NUL) to the console
		// until the stream ends.
		public static void LogToConsole (string deviceName)
		{
			RealDevice device = null;
			Exception error = null;
			var lookupDone = new ManualResetEvent (false);
			// The search's device notifications arrive on the main run loop, so this thread runs
			// that loop until the continuation signals lookupDone.
			DeviceDiscovery.FindDeviceWithAMDeviceAsync (deviceName).ContinueWith (t => {
				if (t.IsFaulted)
					error = t.Exception.InnerException;
				else
					device = t.Result;
				lookupDone.Set ();
			});
			Services.RunMainLoopUntil (lookupDone);
			if (error != null)
				ExceptionDispatchInfo.Throw (error);

			var service = IntPtr.Zero;
			device.ExecuteWithSession (() => service = device.SecureStartService ("com.apple.syslog_relay"));

			using (var stdout = Console.OpenStandardOutput ()) {
				var buffer = new byte [4096];
				var output = new byte [buffer.Length];
				// Starting with a newline means a NUL at the very start of the stream prints
				// nothing.
				var last = (byte) '\n';
				int read;
				while ((read = (int) MobileDevice.AMDServiceConnectionReceive (service, buffer, buffer.Length)) > 0) {
					var length = 0;
					for (var i = 0; i < read; i++) {
						var b = buffer [i];
						// Each NUL becomes a newline unless the previous output byte already was
						// one; last carries over between reads. For example, "a\n\0b\0" prints
						// "a\nb\n".
						if (b == 0) {
							if (last == '\n')
								continue;
							b = (byte) '\n';
						}
						output [length++] = last = b;
					}
					stdout.Write (output, 0, length);
					stdout.Flush ();
				}
			}
		}
	}
}

/*
 * Hands each line of standard input, read on one background thread, to whichever callback was
 * registered last. A callback that returns false unregisters itself. Calling Start while the
 * thread runs only swaps the callback. At end of input the thread clears itself, so a later Start
 * creates a new one.
 */
using System;
using System.Threading;

namespace Xamarin.Launcher {
	// Reads the lines written to stdin (by the IDE) and hands each to the current callback.
	static class LineReader {
		static readonly object lock_obj = new object ();
		static Func<string, bool> callback;
		static Thread thread;

		public static void Start (Func<string, bool> onLine)
		{
			lock (lock_obj) {
				callback = onLine;
				if (thread is not null)
					return;
				thread = new Thread (ReadLines) {
					IsBackground = true,
					Name = "LineReader",
				};
				thread.Start ();
			}
		}

		public static void Stop ()
		{
			lock (lock_obj)
				callback = null;
		}

		static void ReadLines ()
		{
			string line;
			while ((line = Console.In.ReadLine ()) is not null) {
				Func<string, bool> onLine;
				// The callback is copied under the lock and called outside it, so a slow callback
				// doesn't block Start or Stop on other threads.
				lock (lock_obj)
					onLine = callback;
				// Lines that arrive with no callback are dropped.
				if (onLine is null || onLine (line))
					continue;
				lock (lock_obj) {
					// A false return clears the callback only if no Start replaced it during the
					// call.
					if (callback == onLine)
						callback = null;
				}
			}
			lock (lock_obj)
				thread = null;
		}
	}
}

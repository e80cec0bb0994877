/*
 * Pumps an NSRunLoop on the calling thread in 100 ms slices until a task completes or an event is
 * set, so run-loop work keeps being processed while waiting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Foundation;

using Xamarin.Hosting;

namespace Xamarin.Utils {
	public static class NSRunLoopExtensions {
		static readonly TimeSpan slice = TimeSpan.FromMilliseconds (100);

		public static int RunUntilTaskCompletion (this NSRunLoop runLoop, Task<int> task)
		{
			while (!task.IsCompleted)
				runLoop.RunUntil (NSDate.Now.AddSeconds (slice.TotalSeconds));
			// A faulted or cancelled task is shown through ErrorHelper and gives 1.
			if (task.IsCompletedSuccessfully)
				return task.Result;
			// A cancelled task has no Exception, so a TaskCanceledException is shown in its place.
			ErrorHelper.Show (task.Exception ?? (Exception) new TaskCanceledException (task));
			return 1;
		}

		public static void RunUntilEvent (this NSRunLoop runLoop, ManualResetEvent evt)
		{
			while (!evt.WaitOne (0))
				runLoop.RunUntil (NSDate.Now.AddSeconds (slice.TotalSeconds));
		}
	}
}

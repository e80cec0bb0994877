// Stand-in for Xamarin.Mac's Foundation run loop (NSRunLoop, NSTimer) on Linux: timers fire on the thread that runs their loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Foundation {
	public enum NSRunLoopMode {
		Common = 1,
	}

	public class NSRunLoop : NSObject {
		static readonly NSRunLoop main = new NSRunLoop ();
		[ThreadStatic] static NSRunLoop current;

		readonly List<NSTimer> timers = new List<NSTimer> ();
		readonly AutoResetEvent wake = new AutoResetEvent (false);

		NSRunLoop ()
		{
		}

		public static NSRunLoop Main => main;

		public static NSRunLoop Current => NSThread.IsMain ? main : (current ??= new NSRunLoop ());

		public static NSString NSRunLoopCommonModes { get; } = new NSString ("kCFRunLoopCommonModes");

		// Every mode used here is a common mode, which the loop always runs.
		public void AddTimer (NSTimer timer, NSRunLoopMode forMode) => Schedule (timer);

		public void AddTimer (NSTimer timer, NSString forMode) => Schedule (timer);

		internal void Schedule (NSTimer timer)
		{
			lock (timers) {
				if (timer.IsValid && !timers.Contains (timer))
					timers.Add (timer);
				timer.loop = this;
			}
			wake.Set ();
		}

		internal void Remove (NSTimer timer)
		{
			lock (timers)
				timers.Remove (timer);
		}

		/// <summary>
		/// With no timers scheduled this waits until the date, whereas Foundation's runUntilDate:
		/// returns at once when the loop has no timers or input sources.
		/// </summary>
		public void RunUntil (NSDate date)
		{
			var limit = date.Value;
			while (true) {
				NSTimer due = null;
				var now = DateTime.UtcNow;
				var next = limit;
				lock (timers) {
					var first = timers.OrderBy (t => t.fireDate).FirstOrDefault ();
					if (first != null && first.fireDate <= now) {
						due = first;
						if (due.repeats)
							due.fireDate = due.fireDate + due.interval > now ? due.fireDate + due.interval : now + due.interval;
						else
							due.Invalidate ();
					} else if (first != null && first.fireDate < next) {
						next = first.fireDate;
					}
				}
				if (due != null) {
					due.action (due);
					continue;
				}
				if (now >= limit)
					return;
				wake.WaitOne (TimeSpan.FromMilliseconds (Math.Min ((next - now).TotalMilliseconds + 1, int.MaxValue)));
			}
		}
	}

	public class NSTimer : NSObject {
		internal DateTime fireDate;
		internal readonly TimeSpan interval;
		internal readonly bool repeats;
		internal readonly Action<NSTimer> action;
		internal NSRunLoop loop;

		NSTimer (TimeSpan when, bool repeats, Action<NSTimer> action)
		{
			// As NSTimer does, a repeating interval of zero or less becomes 0.1 ms.
			interval = repeats && when <= TimeSpan.Zero ? TimeSpan.FromTicks (1000) : when;
			fireDate = DateTime.UtcNow + interval;
			this.repeats = repeats;
			this.action = action;
		}

		internal bool IsValid { get; private set; } = true;

		public static NSTimer CreateTimer (double seconds, Action<NSTimer> action) => CreateTimer (TimeSpan.FromSeconds (seconds), action);

		public static NSTimer CreateTimer (TimeSpan when, Action<NSTimer> action) => new NSTimer (when, false, action);

		public static NSTimer CreateRepeatingTimer (TimeSpan when, Action<NSTimer> action) => new NSTimer (when, true, action);

		public static NSTimer CreateRepeatingScheduledTimer (double seconds, Action<NSTimer> action)
		{
			var timer = CreateRepeatingTimer (TimeSpan.FromSeconds (seconds), action);
			NSRunLoop.Current.Schedule (timer);
			return timer;
		}

		public void Invalidate ()
		{
			IsValid = false;
			loop?.Remove (this);
		}
	}
}

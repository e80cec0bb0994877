/*
 * Locates connected devices either by listing them with devicectl or by subscribing to
 * MobileDevice connection notifications. FindDeviceAsync prefers devicectl when Services enables
 * it. It falls back to the AMDevice search for devices that do not support devicectl, passing
 * along the UDID it already resolved. The AMDevice search registers a native callback on the main
 * run loop and reports each connected device to a predicate. It stops at the first accepted device
 * or at a timeout, then unsubscribes on the run loop. The static IncludeWirelessDevices switch
 * filters Wi-Fi devices out of every AMDevice search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Localization.Mlaunch;

namespace Xamarin.Hosting {
	public static class DeviceDiscovery {
		/// <summary>
		/// Bounds the predicate search used by FindDeviceAsync and FindDeviceWithAMDeviceAsync;
		/// EnumerateDevicesAsync takes its own timeout instead.
		/// </summary>
		static readonly TimeSpan find_timeout = TimeSpan.FromSeconds (5);

		public static bool IncludeWirelessDevices { get; set; } = true;

		// The device named 'name' (its name, UDID or identifier; any device when empty): through devicectl when it is in use and
		// supports the device, otherwise through the AMDevice API, which 'requireAMDevice' (TCP tunnels) asks for in any case.
		public static async Task<IRealDevice> FindDeviceAsync (string name, bool nullIfNotFound = false, bool skipWireless = false, bool requireAMDevice = false)
		{
			if (Services.UseDeviceCtl && !requireAMDevice) {
				IRealDevice device = (await GetDeviceCtlDevicesAsync ()).FirstOrDefault (v => IsMatch (name, v.Name, v.UDID, v.DeviceIdentifier) && !(skipWireless && v.InterfaceType == InterfaceType.Wifi));
				// The devicectl result is final when the AMDevice API is disabled, or when the
				// found device supports devicectl. Otherwise, for example an iOS 16 device or no
				// match at all, control falls through to the AMDevice search.
				if (!Services.UseAMDevice || device?.SupportsDeviceCtl == true) {
					if (device is null && !nullIfNotFound)
						throw CreateNotFoundError (name);
					return device;
				}
				// Searching again by the UDID devicectl resolved makes a name or identifier match
				// select the same device on the AMDevice side. When devicectl found nothing, the
				// original name is searched.
				if (device is not null)
					name = device.UDID;
			}
			return await FindDeviceWithAMDeviceAsync (name, nullIfNotFound, skipWireless);
		}

		/// <summary>
		/// The whole list is fetched before the first callback; returning true stops the iteration
		/// early.
		/// </summary>
		public static async Task FindDeviceWithDeviceCtlAsync (Func<IRealDevice, bool> callback)
		{
			foreach (var device in await GetDeviceCtlDevicesAsync ()) {
				if (callback (device))
					break;
			}
		}

		/// <summary>
		/// Runs 'devicectl list devices' on every call, with no caching. A reply without
		/// result.devices yields an empty list rather than an error.
		/// </summary>
		static async Task<List<DeviceCtlDevice>> GetDeviceCtlDevicesAsync ()
		{
			var result = await DeviceCtl.RunAsync (new string [] { "list", "devices" });
			// Disposed when the method returns. This is fine because each DeviceCtlDevice copies
			// its values out of the element in its constructor.
			using var doc = result.CreateJsonDocument ();
			var rv = new List<DeviceCtlDevice> ();
			if (doc.RootElement.TryGetProperty ("result", out var res) && res.TryGetProperty ("devices", out var devices)) {
				foreach (var device in devices.EnumerateArray ())
					rv.Add (new DeviceCtlDevice (device));
			}
			return rv;
		}

		public static async Task<RealDevice> FindDeviceWithAMDeviceAsync (string name, bool nullIfNotFound = false, bool skipWireless = false)
		{
			var device = await FindDeviceAsync (v => IsMatch (name, v.Name, v.UUID, v.DeviceIdentifier) && !(skipWireless && v.InterfaceType == InterfaceType.Wifi));
			if (device is null && !nullIfNotFound)
				throw CreateNotFoundError (name);
			return device;
		}

		/// <summary>
		/// Returning true ends the watch, so only the first matching device is kept; found stays
		/// null when nothing matches before the timeout.
		/// </summary>
		public static async Task<RealDevice> FindDeviceAsync (Func<RealDevice, bool> predicate)
		{
			RealDevice found = null;
			await WatchDevicesAsync (find_timeout, device => {
				if (!predicate (device))
					return false;
				found = device;
				return true;
			});
			return found;
		}

		/// <summary>
		/// Returning false keeps the watch open for the whole timeout, so every device that
		/// connects in that window gets an onDevice task. The tasks are awaited only after the
		/// watch ends, and any failed task faults the returned task.
		/// </summary>
		public static async Task EnumerateDevicesAsync (TimeSpan timeout, Func<RealDevice, Task> onDevice)
		{
			var tasks = new List<Task> ();
			await WatchDevicesAsync (timeout, device => {
				tasks.Add (onDevice (device));
				return false;
			});
			await Task.WhenAll (tasks);
		}

		// Reports each connected device (from the main run loop) to 'onDevice' until it returns true or the timeout expires.
		static async Task WatchDevicesAsync (TimeSpan timeout, Func<RealDevice, bool> onDevice)
		{
			// Asynchronous continuations keep the awaiting code from running inline inside the
			// native callback while the lock is held.
			var done = new TaskCompletionSource<bool> (TaskCreationOptions.RunContinuationsAsynchronously);
			var notification = IntPtr.Zero;
			// Invoked by MobileDevice for every notification; only Connected messages are handled.
			DeviceNotificationDelegate callback = (ref AMDeviceNotificationCallbackInfo info) => {
				if (info.message != AMDeviceNotificationMessage.Connected)
					return;
				// Serializes callbacks with the completion after the timeout. Once the task has a
				// result, later notifications return before reaching onDevice.
				lock (done) {
					if (done.Task.IsCompleted)
						return;
					try {
						if (!IncludeWirelessDevices && (InterfaceType) MobileDevice.AMDeviceGetInterfaceType (info.am_device) == InterfaceType.Wifi)
							return;
						RealDevice device;
						try {
							// RealDevice is built on a copy of the notification's device handle. A
							// device that fails here is logged and skipped, and the search goes
							// on.
							device = new RealDevice (MobileDevice.AMDeviceCreateCopy (info.am_device));
						} catch (MobileDeviceException e) {
							Services.Log (1, "Could not connect to the device {0}: {1}", MobileDevice.AMDeviceGetDeviceIdentifier (info.am_device), e.Message);
							return;
						}
						if (onDevice (device))
							done.TrySetResult (true);
					} catch (Exception e) {
						// Any other exception, including one thrown by onDevice, fails the whole
						// watch; the exception is rethrown by the final await.
						done.TrySetException (e);
					}
				}
			};
			// Subscribes on the run loop that delivers the callbacks. A nonzero status fails the
			// task at once, so the WhenAny below does not wait out the timeout.
			Services.InvokeOnRunLoop (() => {
				var rv = MobileDevice.AMDeviceNotificationSubscribe (callback, 0, 0, IntPtr.Zero, out notification);
				if (rv != 0)
					done.TrySetException (new MobileDeviceException (rv, "AMDeviceNotificationSubscribe"));
			});
			await Task.WhenAny (done.Task, Task.Delay (timeout));
			// Taking the lock waits for a callback already in progress. TrySetResult keeps an
			// earlier true result or exception, so false means only that the timeout was reached.
			lock (done)
				done.TrySetResult (false);
			Services.InvokeOnRunLoop (() => {
				if (notification != IntPtr.Zero)
					MobileDevice.AMDeviceNotificationUnsubscribe (notification);
				// Keeps the delegate reachable until after the unsubscribe has run, so native code
				// never calls into a collected delegate.
				GC.KeepAlive (callback);
			});
			await done.Task;
		}

		/// <summary>
		/// A null or empty name matches every device. The device name must match exactly, while the
		/// UDID and identifier compare case-insensitively, so "00008030-abc" matches the UDID
		/// "00008030-ABC".
		/// </summary>
		static bool IsMatch (string name, string deviceName, string udid, string identifier)
		{
			if (string.IsNullOrEmpty (name))
				return true;
			return name == deviceName || string.Equals (name, udid, StringComparison.OrdinalIgnoreCase) || string.Equals (name, identifier, StringComparison.OrdinalIgnoreCase);
		}

		static Exception CreateNotFoundError (string name)
		{
			// A null name appears as empty text in the message.
			return new HostingException (7, MLResources.HE0007, name ?? string.Empty);
		}
	}
}

/*
 * Declares a callback carrying an NSSet between two nint values, and ulong-backed device states
 * numbered from one.
 */
using System;

namespace Xamarin.Hosting.Bindings {
	public delegate void ApplicationsFetchedCallback (nint numberA, Foundation.NSSet applications, nint numberB);

	public enum DeviceState : ulong {
		Shutdown = 1,
		Booting = 2,
		Booted = 3,
		ShuttingDown = 4
	}
}

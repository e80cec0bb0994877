/*
 * Defines an AppKit application delegate whose launch and termination callbacks are empty.
 */
using Foundation;
using AppKit;

using ObjCRuntime;

using CoreFoundation;

namespace Xamarin.Launcher {
	/// <summary>
	/// Exposes the class to the Objective-C runtime under the name AppDelegate.
	/// </summary>
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate {
		public AppDelegate ()
		{
		}

		public override void DidFinishLaunching (NSNotification notification)
		{
		}

		public override void WillTerminate (NSNotification notification)
		{
		}
	}
}

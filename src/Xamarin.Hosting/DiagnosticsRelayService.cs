/*
 * Asks a connected device to restart or shut down. It starts the diagnostics relay service, sends
 * one plist request and checks that the reply's Status is "Success". Each request opens its own
 * service connection.
 */
using System;

using Foundation;

namespace Xamarin.Hosting {
	// com.apple.mobile.diagnostics_relay: plist requests { Request = Restart|Shutdown }, answered with { Status = Success }.
	public class DiagnosticsRelayService {
		readonly RealDevice device;

		public DiagnosticsRelayService (RealDevice device)
		{
			this.device = device;
		}

		public void RebootDevice ()
		{
			SendRequest ("Restart");
		}

		public void ShutdownDevice ()
		{
			SendRequest ("Shutdown");
		}

		void SendRequest (string request)
		{
			var service = device.SecureStartService ("com.apple.mobile.diagnostics_relay");
			using (var message = new NSMutableDictionary ()) {
				message.Add ((NSString) "Request", (NSString) request);
				// A missing reply or a missing Status leaves status null, which is reported as a
				// failure with an empty answer.
				var status = MobileDevice.SendMessage (service, message)? ["Status"]?.ToString ();
				if (status != "Success")
					throw new InvalidOperationException ($"The device answered '{status}' to the request '{request}'.");
			}
		}
	}
}

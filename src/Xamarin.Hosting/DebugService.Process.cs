using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

using Xamarin.Localization.Mlaunch;

namespace Xamarin.Hosting {
	// A process launched by the device's debugserver, followed through its gdb-remote stop packets.
	public partial class DebugService {
		// Sent before StartSession: each variable as QEnvironmentHexEncoded:<hex of NAME=VALUE>.
		public void SetEnvironment (Dictionary<string, string> environment)
		{
			if (environment == null)
				return;
			foreach (var kvp in environment) {
				// Hex encoding keeps characters such as '$' and '#', which frame gdb-remote
				// packets, out of the payload.
				var rv = SendCommand ("QEnvironmentHexEncoded:" + HexEncode (kvp.Key + "=" + kvp.Value));
				if (rv != "OK")
					throw ErrorHelper.CreateError (1101, MLResources.ML1101, rv);
			}
		}

		// The launched process, from the reply to qProcessInfo ("pid:<hex>;parent-pid:…;").
		public int GetProcessId ()
		{
			var rv = SendCommand ("qProcessInfo");
			foreach (var field in (rv ?? string.Empty).Split (';')) {
				if (field.StartsWith ("pid:", StringComparison.Ordinal))
					return pid = int.Parse (field.Substring (4), NumberStyles.HexNumber);
			}
			throw ErrorHelper.CreateError (1105, MLResources.ML1105);
		}

		public void KillProcess ()
		{
			SendCommand ("k", false);
		}

		// The processes that RunUntilExit follows. A debugserver ends a process that it launched when the connection
		// closes without a detach: those that mlaunch does not wait for are detached when it ends.
		static readonly List<DebugService> followed = new List<DebugService> ();
		readonly ManualResetEvent unfollowed = new ManualResetEvent (false);

		public static void DetachAll ()
		{
			DebugService [] services;
			// The list is copied under the lock so that sending "D" does not hold it while
			// RunUntilExit removes itself.
			lock (followed)
				services = followed.ToArray ();
			foreach (var service in services) {
				service.SendCommand ("D", false);
				// Waits at most 5 seconds per process for its RunUntilExit to finish, then moves
				// on.
				service.unfollowed.WaitOne (TimeSpan.FromSeconds (5));
			}
		}

		// Resumes the process and relays its output (O packets) until it exits (W: exit code), is killed (X: signal)
		// or is detached (OK). A stop by a signal (S/T) hands the signal back to the process, as if no debugger were attached.
		public void RunUntilExit (Action<byte []> output, Action<int?, int?> exited)
		{
			Continue ();
			lock (followed)
				followed.Add (this);
			try {
				var buffer = new byte [4096];
				var packet = new StringBuilder ();
				// State 0 waits for '$', state 1 collects the payload up to '#', and states 2 and
				// 3 skip the two checksum characters. Each complete packet is acknowledged with
				// "+".
				var state = 0;
				int read;
				while ((read = recv (buffer)) > 0) {
					for (var i = 0; i < read; i++) {
						var c = (char) buffer [i];
						switch (state) {
						case 0:
							if (c == '$') {
								packet.Clear ();
								state = 1;
							}
							break;
						case 1:
							if (c == '#')
								state = 2;
							else
								packet.Append (c);
							break;
						case 2:
							state = 3;
							break;
						case 3:
							state = 0;
							send ("+");
							if (HandleStopPacket (packet.ToString (), output, exited))
								return;
							break;
						}
					}
				}
				// The connection closed without a final stop packet, so neither an exit code nor a
				// signal is reported.
				exited (null, null);
			} finally {
				lock (followed)
					followed.Remove (this);
				// Set in the finally so that DetachAll stops waiting however the loop ends.
				unfollowed.Set ();
			}
		}

		bool HandleStopPacket (string packet, Action<byte []> output, Action<int?, int?> exited)
		{
			if (packet == "OK")
				return true;
			// Too short to carry a letter and two hex digits, so it is ignored.
			if (packet.Length < 3)
				return false;
			if (packet [0] == 'O') {
				// The payload is the output in hex. For example, "O68690a" gives "hi\n".
				output (Convert.FromHexString (packet.Substring (1)));
				return false;
			}
			// The two hex digits after the letter: "W00" means exit code 0, and "X09" means signal
			// 9.
			if (!int.TryParse (packet.Substring (1, 2), NumberStyles.HexNumber, null, out var value))
				return false;
			switch (packet [0]) {
			case 'W':
				exited (value, null);
				return true;
			case 'X':
				exited (null, value);
				return true;
			case 'S':
			case 'T':
				Services.Log ("The process {0} stopped with signal {1} ({2}).", pid, value, (GdbSignal) value);
				// SIGTRAP and SIGSTOP resume without a signal. Any other signal is delivered with
				// "C" plus two hex digits, e.g. signal 11 becomes "C0b".
				SendCommand (value == (int) GdbSignal.SIGTRAP || value == (int) GdbSignal.SIGSTOP ? "c" : "C" + value.ToString ("x2"), false);
				return false;
			}
			return false;
		}
	}
}

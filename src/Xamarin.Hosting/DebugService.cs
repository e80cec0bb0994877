/*
 * Drives debugserver on a connected Apple device with the GDB remote serial protocol, and prepares
 * lldb sessions against it. A DebugService wraps one device service connection. Protocol packets
 * go out through SendCommand, which frames and checksums them, and replies come back through
 * ReceiveCommand; both use send and recv, which pick either a raw file descriptor or the
 * MobileDevice connection calls. The lldb helpers open a service, bridge it to a loopback TCP port
 * with two pump threads, write an lldb command script naming that port, and wait until forwarding
 * ends. The native path calls Attach before Continue and KillOnStopAsync, because Attach stores
 * the pid that the kill packet uses.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Foundation;
using ObjCRuntime;

namespace Xamarin.Hosting {
	public partial class DebugService {
		/// <summary>
		/// Binds libc read and write with SetLastError, so a failing call's errno can be read
		/// through Marshal.GetLastWin32Error, as the forwarding loop does for EINTR.
		/// </summary>
		[DllImport (Constants.libSystemLibrary, EntryPoint="read", SetLastError=true)]
		static extern nint read (int fd, byte[] buf, nint count);

		[DllImport (Constants.libSystemLibrary, EntryPoint="write", SetLastError=true)]
		static extern nint write (int fd, byte[] buf, nint count);

		/// <summary>
		/// Process id stored by Attach; KillOnStopAsync formats it into the vKill packet, so Attach
		/// must run first.
		/// </summary>
		int pid;
		nint service;
		/// <summary>
		/// File descriptor from the connection, or -1 when none is available; use_socket is true
		/// only when a descriptor was obtained, and send and recv then go straight to write and
		/// read.
		/// </summary>
		int socket;
		bool use_socket;

		/// <summary>
		/// Chooses the secure proxy service for iOS and tvOS 14 or later and for watchOS 7 or
		/// later, and the plain name otherwise, including for every other device kind; secure
		/// reports which one was chosen.
		/// </summary>
		static string GetServiceName (RealDevice d, out bool secure)
		{
			if (d.IsIOS || d.IsTvOS) {
				secure = d.ProductVersion.Major >= 14;
			} else if (d.IsWatchOS) {
				secure = d.ProductVersion.Major >= 7;
			} else {
				secure = false;
			}
			return secure ? "com.apple.debugserver.DVTSecureSocketProxy" : "com.apple.debugserver";
		}

		public DebugService (RealDevice d)
		{
			bool secure;

			service = d.SecureStartService (GetServiceName (d, out secure));
			// On the secure service no descriptor is fetched, so use_socket stays false and all
			// traffic goes through the MobileDevice send and receive calls.
			if (!secure) {
				socket = MobileDevice.AMDServiceConnectionGetSocket (service);
				use_socket = socket != -1;
			}
		}

		/// <summary>
		/// Wraps an already started service and, unlike the public constructor, always tries to use
		/// its raw descriptor.
		/// </summary>
		DebugService (nint service)
		{
			this.service = service;
			socket = MobileDevice.AMDServiceConnectionGetSocket (service);
			use_socket = socket != -1;
		}

		/// <summary>
		/// Returns the first existing folder, going from the most to the least specific name, or
		/// null. For product type P, version text 14.2.1 and build B it tries "P 14.2.1 (B)",
		/// "14.2.1 (B)", "14.2 (B)", "14.2.1", "14.2", and then any entry whose name starts with
		/// "14.2".
		/// </summary>
		static string GetDeviceSupportDirectory (RealDevice device, string deviceSupport)
		{
			var version = device.ProductVersion;
			var productType = device.ProductType;
			// First try the full version dir
			var r = Path.Combine (deviceSupport, $"{productType} {version} ({device.BuildVersion})");
			if (Directory.Exists (r))
				return r;

			// Then try without the product type
			r = Path.Combine (deviceSupport, $"{version} ({device.BuildVersion})");
			if (Directory.Exists (r))
				return r;

			var majorMinor = new Version (device.ProductVersion.Major, device.ProductVersion.Minor);
			r = Path.Combine (deviceSupport, $"{majorMinor} ({device.BuildVersion})");
			if (Directory.Exists (r))
				return r;

			// Then try without the build version
			r = Path.Combine (deviceSupport, $"{version}");
			if (Directory.Exists (r))
				return r;

			// Try a major.minor match in existing dirs
			r = Path.Combine (deviceSupport, $"{majorMinor}");
			if (Directory.Exists (r))
				return r;

			// If we still don't have a match, search using a wildcard for any match that has the same major.minor, and pick the last one
			var match = Directory.GetDirectories (deviceSupport, $"{majorMinor}*", SearchOption.TopDirectoryOnly);
			// Sorting makes the choice repeatable: of "14.2.1 (B)" and "14.2.3 (C)", the one that
			// sorts last, "14.2.3 (C)", wins.
			Array.Sort (match);
			if (match.Length > 0) {
				r = match [match.Length - 1];
				Services.Log ("Found close match for device support directory for {0} {1} {2}: {3}", device.DeviceClass, version, device.BuildVersion, r);
				return r;
			}
			return null;
		}

		/// <summary>
		/// Maps the device class to a platform folder name and a runtime name, then looks first in
		/// the user's Xcode DeviceSupport folder and then inside the located Xcode bundle. Returns
		/// an empty string, not null, when the class is unknown or nothing matches.
		/// </summary>
		static string GetDeviceSupportDirectory (RealDevice device)
		{
			string deviceClass;
			string runtimeIdentifier;
			switch (device.DeviceClass) {
			case "Watch":
				deviceClass = "WatchOS";
				runtimeIdentifier = "watchOS";
				break;
			case "AppleTV":
				deviceClass = "AppleTVOS";
				runtimeIdentifier = "tvOS";
				break;
			case "iPhone":
			case "iPad":
				deviceClass = "iOS";
				runtimeIdentifier = "iOS";
				break;
			default:
				Services.Log ("Could not find device support directory for {0} {1} {2} (unknown device class)", device.DeviceClass, device.ProductVersionAsString, device.BuildVersion);
				return string.Empty;
			}

			var deviceSupport = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), "Library", "Developer", "Xcode", $"{runtimeIdentifier} DeviceSupport");
			if (Directory.Exists (deviceSupport)) {
				var ddir = GetDeviceSupportDirectory (device, deviceSupport);
				// A match in the user folder counts only if it has a Symbols subfolder, and that
				// subfolder is what gets returned; a match inside Xcode is returned as is.
				if (!string.IsNullOrEmpty (ddir)) {
					ddir = Path.Combine (ddir, "Symbols");
					if (Directory.Exists (ddir))
						return ddir;
				}
			}

			deviceSupport = Path.Combine (XcodeLocator.XcodeLocation, "Contents", "Developer", "Platforms", $"{deviceClass}.platform", "DeviceSupport");
			if (Directory.Exists (deviceSupport)) {
				var ddir = GetDeviceSupportDirectory (device, deviceSupport);
				if (!string.IsNullOrEmpty (ddir))
					return ddir;
			}
			Services.Log ("Could not find device support directory for {0} {1} {2} in {3}", device.DeviceClass, device.ProductVersionAsString, device.BuildVersion, deviceSupport);
			return string.Empty;
		}

		/// <summary>
		/// Does the setup on a thread-pool thread and returns a task that completes when port
		/// forwarding ends, or faults with any exception thrown during setup. The printed message
		/// tells the user to run lldb with the script while this task is pending.
		/// </summary>
		public static Task RunWithLldbAsync (RealDevice device, AppBundle bundle, string [] arguments, Dictionary<string, string> environment)
		{
			var tcs = new TaskCompletionSource<bool> ();
			ThreadPool.QueueUserWorkItem (async (v) => {
				try {
					// Fixed to false, so the iOS bundle identifier, the main executable and the
					// remote-ios platform are used.
					var isWatchApp = false;
					var srv = new DebugService (device);
					int port;
					// Forwarding starts before the script is built, because the script needs the
					// port it returns.
					var forwardTask = srv.ForwardToLocalPort (out port);

					var applications = device.LookupApplications ();
					// Installed apps are keyed by bundle identifier; the Path entry is the app's
					// location on the device, which is later mapped to the local executable.
					var application = (NSDictionary) applications [isWatchApp ? bundle.WatchOSAppBundle.BundleIdentifier : bundle.BundleIdentifier];
					var devicePath = application ["Path"];
					var cmds = new StringBuilder ();

					cmds.AppendFormat ("script mtouch_device_app=\"{0}\"\n", devicePath);
					cmds.AppendFormat ("script mtouch_connect_url=\"connect://127.0.0.1:{0}\"\n", port);
					var deviceSupport = GetDeviceSupportDirectory (device);
					if (!string.IsNullOrEmpty (deviceSupport)) {
						cmds.AppendFormat ("platform select -S \"{1}\" remote-{0}\n", isWatchApp ? "watchos" : "ios", deviceSupport);
					} else {
						cmds.AppendFormat ("platform select remote-{0}\n", isWatchApp ? "watchos" : "ios");
					}
					cmds.AppendFormat ("target create \"{0}\"\n", Path.GetFullPath (isWatchApp ? bundle.WatchOSAppBundle.WatchOSExtensionAppBundle.ExecutablePath : bundle.ExecutablePath));
					// woot, no clue where this one comes from, but we need it, otherwise the local executable can't be found on the device.
					cmds.AppendFormat ("script x=lldb.target.modules\n");
					// Maps the first module, the local executable created above, to its path on
					// the device.
					cmds.AppendFormat ("script lldb.target.modules[0].SetPlatformFileSpec(lldb.SBFileSpec(mtouch_device_app))\n");
					cmds.AppendFormat ("script error=lldb.SBError()\n");
					cmds.AppendFormat ("script lldb.target.Launch(lldb.SBLaunchInfo(None),error)\n");
					// The connect URL points at the loopback port that ForwardToLocalPort bridges
					// to the device's debugserver.
					cmds.AppendFormat ("script lldb.target.ConnectRemote(lldb.target.GetDebugger().GetListener(),mtouch_connect_url,None,error)\n");

					if (arguments != null && arguments.Length > 0) {
						cmds.Append ("settings set -- target.run-args");
						for (var i = 0; i < arguments.Length; i++) {
							cmds.Append (" ");
							// Backslashes are escaped before quotes, so the backslashes added for
							// quotes are not doubled again; an argument containing a space is then
							// wrapped in quotes, e.g. a "b becomes "a \"b".
							var arg = arguments [i].Replace ("\\", "\\\\").Replace ("\"", "\\\"");
							var quote = arg.IndexOf (' ') >= 0;
							if (quote)
								cmds.Append ('"');
							cmds.Append (arg);
							if (quote)
								cmds.Append ('"');
						}
						cmds.AppendLine ();
					}
					if (environment?.Count > 0) {
						foreach (var kvp in environment) {
							// Each pair gets its own settings line, with the same
							// backslash-then-quote escaping applied to "key=value".
							cmds.AppendFormat ("settings set target.env-vars \"{0}\"\n", (kvp.Key + "=" + kvp.Value).Replace ("\\", "\\\\").Replace ("\"", "\\\""));
						}
					}

					// The path is fixed, so each run overwrites the previous script.
					var fn = "/tmp/mtouch-lldb-prep-cmds";
					File.WriteAllText (fn, cmds.ToString ());
					Console.WriteLine ("You must now execute:\nlldb -s " + fn);
					// Completes once either forwarding direction stops.
					await forwardTask;
					tcs.SetResult (true);
				} catch (Exception e) {
					tcs.TrySetException (e);
				}
			});
			return tcs.Task;
		}

		/// <summary>
		/// Same setup as RunWithLldbAsync, except that the watch flag comes from the bundle, no run
		/// arguments are set, and the script ends by attaching to the given pid.
		/// </summary>
		public static Task AttachWithLldbAsync (RealDevice device, AppBundle bundle, int pid, Dictionary<string, string> environment)
		{
			var tcs = new TaskCompletionSource<bool> ();

			Console.WriteLine ("Preparing debug server on device.");
			ThreadPool.QueueUserWorkItem (async (v) => {
				try {
					var isWatchApp = bundle.IsWatchOSApp;
					var srv = new DebugService (device);
					int port;
					var forwardTask = srv.ForwardToLocalPort (out port);

					var applications = device.LookupApplications ();
					// The app is looked up by the bundle's own identifier even when the executable
					// chosen below is the watch extension's.
					var application = (NSDictionary) applications [bundle.BundleIdentifier];
					var devicePath = application ["Path"];
					var cmds = new StringBuilder ();

					cmds.AppendFormat ("script mtouch_device_app=\"{0}\"\n", devicePath);
					cmds.AppendFormat ("script mtouch_connect_url=\"connect://127.0.0.1:{0}\"\n", port);
					var deviceSupport = GetDeviceSupportDirectory (device);
					if (!string.IsNullOrEmpty (deviceSupport)) {
						cmds.AppendFormat ("platform select -S \"{1}\" remote-{0}\n", isWatchApp ? "watchos" : "ios", deviceSupport);
					} else {
						cmds.AppendFormat ("platform select remote-{0}\n", isWatchApp ? "watchos" : "ios");
					}
					cmds.AppendFormat ("target create \"{0}\"\n", Path.GetFullPath (isWatchApp ? bundle.WatchOSExtensionAppBundle.ExecutablePath : bundle.ExecutablePath));
					// woot, no clue where this one comes from, but we need it, otherwise the local executable can't be found on the device.
					cmds.AppendFormat ("script x=lldb.target.modules\n");
					cmds.AppendFormat ("script lldb.target.modules[0].SetPlatformFileSpec(lldb.SBFileSpec(mtouch_device_app))\n");
					cmds.AppendFormat ("script error=lldb.SBError()\n");
					cmds.AppendFormat ("script lldb.target.Launch(lldb.SBLaunchInfo(None),error)\n");
					cmds.AppendFormat ("script lldb.target.ConnectRemote(lldb.target.GetDebugger().GetListener(),mtouch_connect_url,None,error)\n");

					if (environment?.Count > 0) {
						foreach (var kvp in environment) {
							cmds.AppendFormat ("settings set target.env-vars \"{0}\"\n", (kvp.Key + "=" + kvp.Value).Replace ("\\", "\\\\").Replace ("\"", "\\\""));
						}
					}

					cmds.AppendFormat ("attach {0}\n", pid);

					var fn = "/tmp/mtouch-lldb-prep-cmds";
					File.WriteAllText (fn, cmds.ToString ());
					Console.WriteLine ("You must now execute:\nlldb -s " + fn);
					await forwardTask;
					tcs.SetResult (true);
				} catch (Exception e) {
					tcs.TrySetException (e);
				}
			});
			return tcs.Task;
		}

		/// <summary>
		/// Opens a fresh plain debugserver service, attaches to the pid and resumes it. Continue
		/// does not read a reply, so the stop packet is left for KillOnStopAsync.
		/// </summary>
		static DebugService AttachToNativeDebugger (RealDevice device, AppBundle bundle, int pid)
		{
			var service = new DebugService (device.CloneAndCreateService ("com.apple.debugserver"));

			Services.Log ("Attaching to pid: {0}", pid);
			service.Attach (pid);
			Services.Log ("Continuing");
			service.Continue ();
			Services.Log ("Attached to app.");
			return service;
		}

		/// <summary>
		/// Tries to attach up to ten times on a pool thread and logs each failure. The task result
		/// is the attached service, or null after all attempts fail; attach errors do not fault the
		/// task.
		/// </summary>
		public static Task<DebugService> AttachToNativeDebuggerAsync (RealDevice device, AppBundle bundle, int pid)
		{
			var tcs = new TaskCompletionSource<DebugService> ();
			ThreadPool.QueueUserWorkItem ((v) => {
				var tries = 10;
				var n = tries;
				do {
					Services.Log ("Attaching native debugger on device (attempt #{0}/{1}).", tries - n + 1, tries);
					try {
						tcs.SetResult (AttachToNativeDebugger (device, bundle, pid));
					} catch (Exception e) {
						Services.Log ("Exception while attaching native debugger on device: {0}", e);
						// In a do-while, continue jumps to the condition, so --n counts this
						// attempt; with n starting at 10, the log shows attempts 1 to 10.
						continue;
					}
					return;
				} while (--n > 0);

				// We never get connected?
				tcs.SetResult (null);
			});
			return tcs.Task;
		}

		/// <summary>
		/// Bridges a new loopback TCP listener to this service connection. It returns the port
		/// through out, plus a task that completes when either direction stops. The listener
		/// accepts a single client and is closed right after.
		/// </summary>
		Task ForwardToLocalPort (out int port)
		{
			var tcs = new TaskCompletionSource<bool> ();
			// This local shadows the field of the same name: inside these lambdas socket is the
			// listener, while send and recv still use the service connection.
			var socket = new System.Net.Sockets.Socket (System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
			socket.Bind (new System.Net.IPEndPoint (System.Net.IPAddress.Loopback, 0));
			socket.Listen (10);
			// The thread that reads from the device waits on this event until a client has
			// connected, because it writes into acceptedSocket.
			var acceptedEvent = new ManualResetEvent (false);
			System.Net.Sockets.Socket acceptedSocket = null;
			var forwardFromDevice = new Thread (() => {
				try {
					acceptedSocket = socket.Accept ();
					socket.Close ();
					acceptedEvent.Set ();
					byte [] buffer = new byte [4096];
					int received;
					// Copies client data to the device in chunks of up to 4096 bytes until the
					// client closes, resuming partial writes from the unsent part.
					while ((received = acceptedSocket.Receive (buffer)) > 0) {
						int sent = 0;
						while (sent < received) {
							// The range copies the unsent bytes into a new array, so a retry
							// starts at the right offset.
							int s = send (buffer [sent..received], received - sent);
							if (s == -1) {
								// Any failure other than an interrupted call ends this direction;
								// the finally block then closes the client and completes the task.
								if (Marshal.GetLastWin32Error () != (int) Mono.Unix.Native.Errno.EINTR)
									return;
								// We got interrupted. Try again.
								Console.WriteLine ("Interrupted. Trying to send again.");
								continue;
							}
							sent += s;
						}
					}
				} finally {
					acceptedSocket?.Close ();
					// Both threads complete the same task, so TrySetResult is used and only the
					// first call takes effect.
					tcs.TrySetResult (true);
				}
			});
			forwardFromDevice.IsBackground = true;
			forwardFromDevice.Start ();
			var forwardToDevice = new Thread (() => {
				try {
					byte [] buffer = new byte [4096];
					acceptedEvent.WaitOne ();
					int received;
					// Copies device data to the client until recv returns zero or a negative
					// value.
					while ((received = recv (buffer)) > 0) {
						int sent = 0;
						while (sent < received) {
							var rv = acceptedSocket.Send (buffer, sent, received - sent, System.Net.Sockets.SocketFlags.None);
							sent += rv;
						}
					}
				} finally {
					acceptedSocket.Close ();
					tcs.TrySetResult (true);
				}
			});
			forwardToDevice.IsBackground = true;
			forwardToDevice.Start ();
			// Bind used port 0, so the port the OS assigned is read back from the bound endpoint.
			port = ((System.Net.IPEndPoint) socket.LocalEndPoint).Port;
			return tcs.Task;
		}

		/// <summary>
		/// Sends the GDB 'A' packet, with each argument as "length,index,hex"; argv ["/a"] gives
		/// "A4,0,2f61". It then asks qLaunchSuccess. Any reply other than OK throws, and ELocked
		/// maps to error 1109.
		/// </summary>
		public void StartSession (params string [] argv)
		{
			var rv = new StringBuilder ();
			string response;

			rv.Append ('A');

			for (int i = 0; i < argv.Length; ++i) {
				if (i != 0)
					rv.Append (',');

				var h = HexEncode (argv [i]);

				rv.AppendFormat ("{0},{1},{2}", h.Length, i, h);
			}
			Console.WriteLine ("Launching {0}", string.Join (" ", argv));
			if ((response = SendCommand (rv.ToString (), true)) != "OK")
				throw ErrorHelper.CreateError (1101, string.Format (Xamarin.Localization.Mlaunch.MLResources.ML1101, response));

			response = SendCommand ("qLaunchSuccess", true);
			if (response != "OK") {
				if (response == "ELocked") {
					throw ErrorHelper.CreateError (1109, Xamarin.Localization.Mlaunch.MLResources.ML1109);
				}
				throw ErrorHelper.CreateError (1107, string.Format (Xamarin.Localization.Mlaunch.MLResources.ML1107, response));
			}
		}

		public void Kill (int pid)
		{
			// The pid goes out in lowercase hex, so 255 becomes "vAttach;ff". The following k is
			// sent without waiting for a reply.
			var rv = SendCommand ("vAttach;" + pid.ToString ("x"), true);
			if (string.IsNullOrEmpty (rv) || rv.StartsWith ("E"))
				throw ErrorHelper.CreateError (1102, "Could not attach to the app (to kill it): {0}", rv);
			SendCommand ("k", false);
		}

		public void Attach (int pid)
		{
			var rv = SendCommand ("vAttach;" + pid.ToString ("x"), true);
			if (string.IsNullOrEmpty (rv) || rv [0] == 'E')
				throw ErrorHelper.CreateError (1102, Xamarin.Localization.Mlaunch.MLResources.ML1102, rv);
			// Stored only after an attach reply that is not empty and does not start with E.
			this.pid = pid;
		}

		public void Continue ()
		{
			// With process_response false, SendCommand returns an empty string without reading.
			// The stop reply arrives later and is read by KillOnStopAsync.
			var rv = SendCommand ("c", false);
			if (!string.IsNullOrEmpty (rv))
				throw ErrorHelper.CreateError (1102, Xamarin.Localization.Mlaunch.MLResources.ML1102, rv);
		}

		public void Detach ()
		{
			var rv = SendCommand ("D");
			if (rv != "OK")
				throw ErrorHelper.CreateError (1103, Xamarin.Localization.Mlaunch.MLResources.ML1103);
		}

		/// <summary>
		/// Waits on a background thread for packets from debugserver. S or T carries the signal as
		/// two hex digits, so T05 gives 5, and leads to vKill and the end of the loop. X reports
		/// termination by a signal and W an exit status, and both end the loop; unknown packets are
		/// printed and the loop goes on.
		/// </summary>
		public Task KillOnStopAsync ()
		{
			var tcs = new TaskCompletionSource<bool> ();
			var t = new Thread (() => {
				try {
					var keep_going = true;
					while (keep_going) {
						var cmd = ReceiveCommand ();
						if (cmd.Length == 0) {
							Services.Log ("Received empty command.");
							continue;
						}

						int signum;
						switch (cmd [0]) {
						case 'S':
						case 'T':
							// A reply shorter than three characters, or one whose two digits are
							// not hex, gives signum -1.
							if (cmd.Length < 3 || !int.TryParse (cmd.Substring (1, 2), NumberStyles.HexNumber, null, out signum)) {
								signum = -1;
							}
							Console.WriteLine ($"Signal {signum} ({(GdbSignal) signum}) received. The application will be killed.");
							// Uses the pid stored by Attach, in uppercase hex, and waits for the
							// reply.
							var rv = SendCommand (string.Format ("vKill;{0:X}", pid));
							Services.Log ("Kill reply: {0}", rv);
							keep_going = false;
							break;
						case 'X':
							if (cmd.Length < 3 || !int.TryParse (cmd.Substring (1, 2), NumberStyles.HexNumber, null, out signum)) {
								signum = -1;
							}
							Console.WriteLine ("Process terminated with signal {0}.", signum);
							keep_going = false;
							break;
						case 'W':
							int status;
							if (cmd.Length < 3 || !int.TryParse (cmd.Substring (1, 2), NumberStyles.HexNumber, null, out status)) {
								status = -1;
							}
							Console.WriteLine ("Process exited with exit code {0}.", status);
							keep_going = false;
							break;
						default:
							Console.WriteLine ("Received unknown command: {0}", cmd);
							break;
						}
					}
					tcs.SetResult (true);
				} catch (Exception ex) {
					tcs.SetException (ex);
				}
			});
			t.IsBackground = true;
			t.Start ();
			return tcs.Task;
		}

		/// <summary>
		/// Returns the text between '$' and '#', or null when no '#' follows the first character.
		/// It first reads and drops one byte, the acknowledgement that precedes a reply in the GDB
		/// remote protocol, and it sends '+' back after parsing.
		/// </summary>
		string ReceiveCommand ()
		{
			var buffer = new byte [30];
			var sb = new StringBuilder ();
			var received = 0;
			string rv;

			// Spins until recv returns non-zero, which includes an error return.
			while (recv (buffer, 1) == 0)
				Thread.Yield ();
			
			do {
				// A zero read ends the loop once some data is buffered; before that, the loop
				// keeps yielding.
				while ((received = recv (buffer)) == 0) {
					if (sb.Length > 0)
						break;
					Thread.Yield ();
				}
				if (received > 0)
					sb.Append (Encoding.UTF8.GetString (buffer, 0, received));
			} while (received > 0 && (sb.ToString ().IndexOf ('#') is var hash && (hash < 0 || sb.Length < hash + 3)));
			
			if (sb [0] != '$')
				throw ErrorHelper.CreateError (1105, Xamarin.Localization.Mlaunch.MLResources.ML1105);


			var s = sb.ToString ();
			var end = s.IndexOf ('#');
			if (end > 0) {
				rv = s.Substring (1, end - 1);
			} else {
				rv = null;
			}

			send ("+");

			Services.Log ("Received command: {0}", rv);
			return rv;
		}


		/// <summary>
		/// Frames the command as $command#xx, where xx is the sum of its characters modulo 256 in
		/// two lowercase hex digits, so "c" becomes "$c#63". A short write throws 1104. With
		/// process_response false no reply is read, and the remote's acknowledgement waits for the
		/// next ReceiveCommand.
		/// </summary>
		string SendCommand (string command, bool process_response = true)
		{
			int checksum = 0;
			for (int i = 0; i < command.Length; i++)
				checksum += command [i];
			checksum &= 0xFF;

			var n = "$" + command + "#" + (checksum.ToString ("x2"));

			Services.Log ("Sending command: {0}", n);

			if (send (n) != n.Length)
				throw ErrorHelper.CreateError (1104, Xamarin.Localization.Mlaunch.MLResources.ML1104, n);

			if (!process_response)
				return string.Empty;
		
			// wait for start of response
			return ReceiveCommand ();
		}

		/// <summary>
		/// Writes two lowercase hex digits per UTF-8 byte, so "é" becomes "c3a9"; the capacity is
		/// only a starting size.
		/// </summary>
		string HexEncode (string str)
		{
			var rv = new StringBuilder (str.Length * 2);
			foreach (var b in Encoding.UTF8.GetBytes (str)) {
				rv.Append (b.ToString ("x2"));
			}
			return rv.ToString ();
		}

		int send (string buffer)
		{
			return send (buffer, buffer.Length);
		}

		/// <summary>
		/// Encodes the first len characters. The returned count is in bytes, which equals
		/// characters for the ASCII packets built here.
		/// </summary>
		int send (string buffer, int len)
		{
			return send (Encoding.UTF8.GetBytes (buffer, 0, len));
		}

		int send (byte [] buffer)
		{
			return send (buffer, buffer.Length);
		}

		int send (byte [] buffer, int len)
		{
			if (use_socket) {
				return (int) write (socket, buffer, len);
			} else {
				return (int) MobileDevice.AMDServiceConnectionSend (service, buffer, len);
			}
		}

		int recv (byte [] buffer)
		{
			return recv (buffer, buffer.Length);
		}

		/// <summary>
		/// Reads up to len bytes from the descriptor or the service connection. Callers treat zero
		/// as no data yet and stop on a negative value.
		/// </summary>
		int recv (byte [] buffer, int len)
		{
			if (use_socket) {
				return (int) read (socket, buffer, len);
			} else {
				return (int) MobileDevice.AMDServiceConnectionReceive (service, buffer, len);
			}
		}
	}
}

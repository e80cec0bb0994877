/*
 * Launches an installed app through a DebugService inside a device session and raises Launched
 * with its pid. It then either hands the process to lldb or relays its output and exit on a
 * background thread. Kill uses the live debug service while one exists; otherwise it opens a new
 * session to kill the recorded pid. debug_service is shared by the launching thread, the following
 * thread (which clears it on exit) and Kill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Foundation;

using Xamarin.Hosting.Bindings;

namespace Xamarin.Hosting {
	// An app installed on a device, launched and followed through the device's debugserver.
	public class DeviceApplication {
		readonly RealDevice device;
		readonly DTDKApplication application;
		DebugService debug_service;
		int pid;

		public DeviceApplication (RealDevice device, DTDKApplication application)
		{
			this.device = device;
			this.application = application;
		}

		public string BundleIdentifier => application.BundleIdentifier;

		public event EventHandler<ApplicationLaunchedEventArgs> Launched;
		public event EventHandler<ProcessExitedEventArgs> Exited;

		public async Task LaunchAssetsProviderAsync (string appPath)
		{
			var instruments = await ((IDevice) device).GetPrimaryInstrumentsServerAsync ();
			await Services.LaunchAssetsProviderAsync (() => instruments, appPath);
		}

		// Launches the app (after killing its running instances when 'terminateExisting' is set) and reports its pid,
		// its output (to 'stdoutPath', or the console) and its exit. When 'waitForNativeDebugger' is set the app is
		// left to lldb, as DebugService.AttachWithLldbAsync prepares it.
		public void Launch (string [] arguments, Dictionary<string, string> environment, bool terminateExisting, bool waitForNativeDebugger, AppBundle bundle, string stdoutPath)
		{
			device.ExecuteWithSession (() => {
				// The device's record of the installed app supplies both the executable name
				// matched below and the path used as argv[0].
				var info = (NSDictionary) device.LookupApplications () [BundleIdentifier];
				if (terminateExisting) {
					// Every running process whose name or file name equals the executable is
					// killed, each through a new DebugService.
					foreach (var running in AppListService.FindProcesses (device, info ["CFBundleExecutable"].ToString ()))
						new DebugService (device).Kill (running);
				}
				debug_service = new DebugService (device);
				// The environment is sent before StartSession, which is the order SetEnvironment
				// requires.
				debug_service.SetEnvironment (environment);
				var argv = new List<string> { info ["Path"].ToString () };
				if (arguments != null)
					argv.AddRange (arguments);
				debug_service.StartSession (argv.ToArray ());
				pid = debug_service.GetProcessId ();
			});
			// This is raised outside the session, once the pid is known.
			Launched?.Invoke (this, new ApplicationLaunchedEventArgs (pid));

			if (waitForNativeDebugger && bundle != null) {
				// Detaching lets the process outlive this debugserver connection so that lldb can
				// attach to it.
				debug_service.Detach ();
				debug_service = null;
				DebugService.AttachWithLldbAsync (device, bundle, pid, environment);
				return;
			}

			// The service is captured in a local because the exit callback sets the field to null.
			var service = debug_service;
			var thread = new Thread (() => {
				service.RunUntilExit ((data) => WriteOutput (stdoutPath, data), (exitCode, crashingSignal) => {
					debug_service = null;
					Exited?.Invoke (this, new ProcessExitedEventArgs (exitCode, crashingSignal));
				});
			});
			// The thread is a background thread, so it does not keep the process alive on its own.
			thread.IsBackground = true;
			thread.Start ();
		}

		static void WriteOutput (string path, byte [] data)
		{
			// The file is opened for each chunk, in append mode with shared read and write, so it
			// can be read while output arrives. An empty or null path sends the output to standard
			// output instead.
			using (var stream = string.IsNullOrEmpty (path) ? Console.OpenStandardOutput () : new FileStream (path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
				stream.Write (data, 0, data.Length);
		}

		public void Kill ()
		{
			// The field is read once because the following thread may clear it between the check
			// and the call.
			var service = debug_service;
			if (service != null) {
				service.KillProcess ();
			} else {
				device.ExecuteWithSession (() => new DebugService (device).Kill (pid));
			}
		}
	}
}

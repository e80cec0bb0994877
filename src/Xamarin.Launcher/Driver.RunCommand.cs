/*
 * Runs an external program to completion, gathering its standard output and standard error lines
 * into one StringBuilder in arrival order, and returns its exit code.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

using Foundation;
using Xamarin.Localization.Mlaunch;

namespace Xamarin.Launcher {
	static partial class Driver {
		/// <summary>
		/// envVariables is a flat list of key/value pairs. For example, { "A", "1", "B", "2" } sets
		/// A=1 and B=2. A nonzero exit returns that code and, unless suppressPrintOnErrors is set,
		/// prints the command and the captured output to stderr.
		/// </summary>
		public static int RunCommand (string path, string args, string [] envVariables = null, StringBuilder output = null, bool suppressPrintOnErrors = false, int verbosity = 0)
		{
			var psi = new ProcessStartInfo (path, args);
			psi.UseShellExecute = false;
			psi.RedirectStandardInput = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;

			// Each event is set when its stream's handler receives null Data, which marks the end
			// of that stream.
			var stdout_completed = new ManualResetEvent (initialState: false);
			var stderr_completed = new ManualResetEvent (initialState: false);

			if (output == null)
				output = new StringBuilder ();

			if (envVariables != null) {
				if ((envVariables.Length % 2) != 0)
					throw new Exception ("You passed an environment key without a value");

				for (int i = 0; i < envVariables.Length; i += 2)
					psi.EnvironmentVariables [envVariables [i]] = envVariables [i + 1];
			}

			if (verbosity > 0)
				Console.WriteLine ("{0} {1}", path, args);
			using (var p = Process.Start (psi)) {
				p.OutputDataReceived += (object sender, DataReceivedEventArgs ea) => {
					if (ea.Data is not null) {
						// Both handlers can run at the same time on different threads, so each
						// append locks the shared builder.
						lock (output) {
							output.AppendLine (ea.Data);
						}
					} else {
						stdout_completed.Set ();
					}
				};
				p.ErrorDataReceived += (object sender, DataReceivedEventArgs ea) => {
					if (ea.Data is not null) {
						lock (output) {
							output.AppendLine (ea.Data);
						}
					} else {
						stderr_completed.Set ();
					}
				};

				p.BeginOutputReadLine ();
				p.BeginErrorReadLine ();

				p.WaitForExit ();

				// WaitForExit can return before the last lines are delivered. These bounded waits
				// of up to one second each give the final lines time to reach the builder.
				stderr_completed.WaitOne (TimeSpan.FromSeconds (1));
				stdout_completed.WaitOne (TimeSpan.FromSeconds (1));

				if (p.ExitCode != 0) {
					if (!suppressPrintOnErrors)
						Console.Error.WriteLine ("Process exited with code {0}, command:\n{1} {2}{3}", p.ExitCode, path, args, output.Length > 0 ? "\n" + output.ToString () : string.Empty);
					return p.ExitCode;
				}

				if (verbosity > 0) {
					if (output.Length > 0 && !suppressPrintOnErrors) {
						Console.WriteLine (output.ToString ());
					}
				}
			}

			return 0;
		}
	}
}

// Stand-in for running an app on a simulator or a device: the bundle's executable (CFBundleExecutable) runs as a host
// process, with its arguments and environment, its output to the console or to files. Pid files record the processes
// the stand-in started, so that only those are ever killed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Claunia.PropertyList;

namespace XcodeTools {
	static class AppRunner {
		public static string GetBundleIdentifier (string bundlePath)
		{
			return State.GetString (State.ReadPlist (Path.Combine (bundlePath, "Info.plist")), "CFBundleIdentifier");
		}

		// The bundle's executable, or null when there is none this machine can run (a script or an ELF file).
		public static string FindExecutable (string bundlePath)
		{
			var name = State.GetString (State.ReadPlist (Path.Combine (bundlePath, "Info.plist")), "CFBundleExecutable");
			if (string.IsNullOrEmpty (name))
				return null;
			var path = Path.Combine (bundlePath, name);
			if (!File.Exists (path) || OperatingSystem.IsWindows () || (File.GetUnixFileMode (path) & UnixFileMode.UserExecute) == 0)
				return null;
			var magic = new byte [4];
			using (var fs = File.OpenRead (path))
				fs.ReadAtLeast (magic, magic.Length, false);
			if (magic [0] == '#' && magic [1] == '!')
				return path;
			if (magic [0] == 0x7F && magic [1] == 'E' && magic [2] == 'L' && magic [3] == 'F')
				return path;
			return null;
		}

		public static Process Start (string bundlePath, IList<string> arguments, IDictionary<string, string> environment, string stdoutPath, string stderrPath, bool suspended = false, Action<Process> started = null)
		{
			var executable = FindExecutable (bundlePath);
			if (executable is null)
				throw new InvalidOperationException ($"The app '{bundlePath}' has no executable that can run on this machine.");
			return StartProcess (executable, arguments, environment, stdoutPath, stderrPath, suspended, started);
		}

		// Starts 'file' through /bin/sh so that its output can go to files: a null path inherits the console.
		// An environment value of null removes the variable. The process waits until 'started' has run (e.g. to
		// record its pid before it prints anything); 'suspended' then stops it before it runs (SIGCONT resumes it).
		public static Process StartProcess (string file, IList<string> arguments, IDictionary<string, string> environment, string stdoutPath, string stderrPath, bool suspended = false, Action<Process> started = null)
		{
			var script = new StringBuilder ("o=$1; e=$2; shift 2; read _; ");
			if (suspended)
				script.Append ("kill -STOP $$; ");
			script.Append ("exec \"$@\" </dev/null");
			if (stdoutPath is not null)
				script.Append (" >\"$o\"");
			if (stderrPath is not null)
				script.Append (stderrPath == stdoutPath ? " 2>&1" : " 2>\"$e\"");

			var psi = new ProcessStartInfo ("/bin/sh") { UseShellExecute = false, RedirectStandardInput = true };
			psi.ArgumentList.Add ("-c");
			psi.ArgumentList.Add (script.ToString ());
			psi.ArgumentList.Add ("sh");
			psi.ArgumentList.Add (stdoutPath ?? string.Empty);
			psi.ArgumentList.Add (stderrPath ?? string.Empty);
			psi.ArgumentList.Add (file);
			if (arguments is not null) {
				foreach (var arg in arguments)
					psi.ArgumentList.Add (arg);
			}
			if (environment is not null) {
				foreach (var kvp in environment) {
					if (kvp.Value is null)
						psi.Environment.Remove (kvp.Key);
					else
						psi.Environment [kvp.Key] = kvp.Value;
				}
			}
			var process = Process.Start (psi);
			try {
				started?.Invoke (process);
			} finally {
				process.StandardInput.WriteLine ();
				process.StandardInput.Close ();
			}
			return process;
		}

		// A pid file holds the pid and the start time, so that a pid used again by another process is not taken for ours.
		public static void WritePidFile (string path, Process process)
		{
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			var tmp = path + ".tmp";
			File.WriteAllText (tmp, $"{process.Id} {process.StartTime.ToUniversalTime ().Ticks}\n");
			File.Move (tmp, path, true);
		}

		// The running process recorded in the pid file, or null.
		public static Process FindRunning (string path)
		{
			if (!File.Exists (path))
				return null;
			var parts = File.ReadAllText (path).Split (' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			if (parts.Length != 2 || !int.TryParse (parts [0], out var pid) || !long.TryParse (parts [1], out var ticks))
				return null;
			try {
				var process = Process.GetProcessById (pid);
				if (!process.HasExited && Math.Abs (process.StartTime.ToUniversalTime ().Ticks - ticks) < TimeSpan.TicksPerSecond)
					return process;
			} catch (ArgumentException) {
			} catch (InvalidOperationException) {
			}
			return null;
		}

		// Kills the process recorded in the pid file, if it still runs; returns whether there was one.
		public static bool Kill (string path)
		{
			var process = FindRunning (path);
			if (File.Exists (path))
				File.Delete (path);
			if (process is null)
				return false;
			process.Kill ();
			process.WaitForExit (5000);
			return true;
		}
	}
}

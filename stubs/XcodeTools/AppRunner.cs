// Stand-in for running an app on a simulator or a device: the bundle's executable (CFBundleExecutable) runs as a host
// process, with its arguments and environment, its output to the console, to pipes or to files. A record of each
// process that the stand-ins started lets only those be found and killed.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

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

		// The variables that the tool was given with 'prefix' (SIMCTL_CHILD_, DEVICECTL_CHILD_), for the app without it.
		public static Dictionary<string, string> GetChildEnvironment (string prefix)
		{
			var rv = new Dictionary<string, string> ();
			foreach (System.Collections.DictionaryEntry kvp in Environment.GetEnvironmentVariables ()) {
				var name = (string) kvp.Key;
				if (name.StartsWith (prefix, StringComparison.Ordinal)) {
					rv [name] = null;
					rv [name.Substring (prefix.Length)] = (string) kvp.Value;
				}
			}
			return rv;
		}

		// Starts 'file' through /bin/sh, with its arguments and environment (a null value removes a variable). Its output is
		// appended to the files given or, for null, goes to pipes ('pipe') or to this process's own. It runs once resumed
		// (so that its pid can be recorded before it prints anything); 'suspended' then stops it (SIGCONT continues it).
		// Written to after its reader is gone, it goes on.
		public static Process StartProcess (string file, IEnumerable<string> arguments, IDictionary<string, string> environment, string stdoutPath = null, string stderrPath = null, bool pipe = false, bool suspended = false)
		{
			var script = new StringBuilder ("trap '' PIPE; o=$1; e=$2; shift 2; read _; ");
			if (suspended)
				script.Append ("kill -STOP $$; ");
			script.Append ("exec \"$@\" </dev/null");
			if (stdoutPath is not null)
				script.Append (" >>\"$o\"");
			if (stderrPath is not null)
				script.Append (" 2>>\"$e\"");

			var psi = new ProcessStartInfo ("/bin/sh") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = pipe, RedirectStandardError = pipe };
			foreach (var arg in new [] { "-c", script.ToString (), "sh", stdoutPath, stderrPath, file }.Concat (arguments))
				psi.ArgumentList.Add (arg ?? string.Empty);
			foreach (var kvp in environment ?? new Dictionary<string, string> ()) {
				if (kvp.Value is null)
					psi.Environment.Remove (kvp.Key);
				else
					psi.Environment [kvp.Key] = kvp.Value;
			}
			return Process.Start (psi);
		}

		public static void Resume (Process process)
		{
			try {
				process.StandardInput.WriteLine ();
				process.StandardInput.Close ();
			} catch (Exception e) when (e is IOException || e is InvalidOperationException || e is ObjectDisposedException) {
				// Already running, or gone.
			}
		}

		// A record holds the pid and the start time, so that a pid used again by another process is not taken for ours,
		// with the executable and the bundle identifier. A process that has already exited is not recorded.
		public static void Record (string path, Process process, string executable, string bundleId)
		{
			long startTime;
			try {
				startTime = process.StartTime.ToUniversalTime ().Ticks;
			} catch (Exception e) when (e is InvalidOperationException || e is Win32Exception) {
				return;
			}
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			var record = new JsonObject {
				["processIdentifier"] = process.Id,
				["startTime"] = startTime,
				["executable"] = executable,
				["bundleIdentifier"] = bundleId,
			};
			File.WriteAllText (path + ".tmp", record.ToJsonString ());
			File.Move (path + ".tmp", path, true);
		}

		// The record at 'path' while its process runs; else null, and the record goes.
		public static JsonObject FindRunning (string path)
		{
			var record = File.Exists (path) ? JsonNode.Parse (File.ReadAllText (path)).AsObject () : null;
			if (record is null || IsRunning ((int) record ["processIdentifier"], (long) record ["startTime"]))
				return record;
			File.Delete (path);
			return null;
		}

		// A process that has exited but was not reaped (a zombie) does not run any more.
		static bool IsRunning (int pid, long startTime)
		{
			try {
				using var process = Process.GetProcessById (pid);
				if (process.HasExited || Math.Abs (process.StartTime.ToUniversalTime ().Ticks - startTime) >= TimeSpan.TicksPerSecond)
					return false;
			} catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is Win32Exception) {
				return false;
			}
			var stat = $"/proc/{pid}/stat";
			if (!File.Exists (stat))
				return true;
			var text = File.ReadAllText (stat);
			var state = text [text.LastIndexOf (')') + 2];
			return state != 'Z' && state != 'X';
		}

		// Kills the process of the record at 'path' and drops the record; returns whether it ran.
		public static bool Kill (string path)
		{
			var record = FindRunning (path);
			if (record is null)
				return false;
			Signal ((int) record ["processIdentifier"], 9);
			File.Delete (path);
			return true;
		}

		[DllImport ("libc", SetLastError = true)]
		static extern int kill (int pid, int sig);

		public static bool Signal (int pid, int signal)
		{
			return kill (pid, signal) == 0;
		}

		// The signal that ended a process (the exit code is then 128 + the signal, as the shell reports it), or 0.
		public static int GetSignal (int exitCode) => exitCode > 128 && exitCode < 128 + 65 ? exitCode - 128 : 0;

		// Copies the files of 'source' that differ at 'target', telling 'copied' of each (with the share done);
		// 'mirror' first removes from 'target' what 'source' does not have.
		public static void Copy (string source, string target, bool mirror, Action<string, int> copied = null)
		{
			if (mirror && Directory.Exists (target)) {
				foreach (var stale in Directory.GetFileSystemEntries (target, "*", SearchOption.AllDirectories).OrderByDescending (v => v.Length).Where (v => !Path.Exists (Path.Combine (source, Path.GetRelativePath (target, v))))) {
					if (Directory.Exists (stale))
						Directory.Delete (stale, true);
					else
						File.Delete (stale);
				}
			}
			foreach (var dir in Directory.GetDirectories (source, "*", SearchOption.AllDirectories).Prepend (source))
				Directory.CreateDirectory (Path.Combine (target, Path.GetRelativePath (source, dir)));
			var files = Directory.GetFiles (source, "*", SearchOption.AllDirectories);
			for (var i = 0; i < files.Length; i++) {
				var relative = Path.GetRelativePath (source, files [i]);
				var destination = Path.Combine (target, relative);
				if (File.Exists (destination) && File.ReadAllBytes (files [i]).AsSpan ().SequenceEqual (File.ReadAllBytes (destination)))
					continue;
				File.Copy (files [i], destination, true);
				copied?.Invoke (relative, 90 * (i + 1) / files.Length);
			}
		}
	}
}

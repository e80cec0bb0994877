// Stand-in for the devices that Xcode's devicectl sees. Each device is a folder <state>/Devices/<identifier>/ with
// device.json (devicectl's description of the device, deviceProperties.bootState "shutdown" for a device that is off,
// plus "lockState": "locked" or "unlocked"), apps/<bundle id>/<App>.app (the installed copies), processes/<pid> (the apps
// it runs), crashes/ (the system crash logs) and syslog (the output of the apps launched without a console).
// When <state>/Devices does not exist, it is created from DeviceDefaults.json.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace XcodeTools {
	class DeviceState {
		static readonly JsonSerializerOptions json_options = new JsonSerializerOptions { WriteIndented = true };

		public string Folder { get; }
		public JsonObject Properties { get; }

		DeviceState (string path)
		{
			Folder = path;
			Properties = JsonNode.Parse (File.ReadAllText (Path.Combine (path, "device.json"))).AsObject ();
		}

		public static string DevicesPath => Path.Combine (State.Root, "Devices");

		public string Identifier => (string) Properties ["identifier"];
		public string Name => (string) Properties ["deviceProperties"] ["name"];
		public string Udid => (string) Properties ["hardwareProperties"] ["udid"];
		public bool IsLocked => (string) Properties ["lockState"] == "locked";
		public bool IsShutDown => (string) Properties ["deviceProperties"] ["bootState"] == "shutdown";
		public string AppsPath => Path.Combine (Folder, "apps");
		public string ProcessesPath => Path.Combine (Folder, "processes");
		public string CrashesPath => Path.Combine (Folder, "crashes");
		public string SyslogPath => Path.Combine (Folder, "syslog");

		public static List<DeviceState> GetAll ()
		{
			if (!Directory.Exists (DevicesPath)) {
				// Filled aside and then moved into place, so that tools started at the same time see all the devices or none.
				var tmp = DevicesPath + ".tmp" + Environment.ProcessId;
				var defaults = JsonNode.Parse (File.ReadAllText (Path.Combine (AppContext.BaseDirectory, "DeviceDefaults.json")), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
				foreach (var device in defaults.AsArray ()) {
					var dir = Path.Combine (tmp, (string) device ["identifier"]);
					Directory.CreateDirectory (dir);
					File.WriteAllText (Path.Combine (dir, "device.json"), device.ToJsonString (json_options));
				}
				try {
					Directory.Move (tmp, DevicesPath);
				} catch (IOException) {
					Directory.Delete (tmp, true);
				}
			}
			return Directory.GetDirectories (DevicesPath)
				.Where (v => File.Exists (Path.Combine (v, "device.json")))
				.OrderBy (v => v, StringComparer.Ordinal)
				.Select (v => new DeviceState (v))
				.ToList ();
		}

		// devicectl's --device takes the identifier, the UDID or the name of the device.
		public static DeviceState Find (string device)
		{
			return GetAll ().FirstOrDefault (v => device == v.Name || string.Equals (device, v.Identifier, StringComparison.OrdinalIgnoreCase) || string.Equals (device, v.Udid, StringComparison.OrdinalIgnoreCase));
		}

		// The installed copy of the app, or null.
		public string FindApp (string bundleId)
		{
			var dir = Path.Combine (AppsPath, bundleId);
			return Directory.Exists (dir) ? Directory.GetDirectories (dir, "*.app").FirstOrDefault () : null;
		}

		public IEnumerable<string> GetApps ()
		{
			if (!Directory.Exists (AppsPath))
				return Array.Empty<string> ();
			return Directory.GetDirectories (AppsPath).OrderBy (v => v, StringComparer.Ordinal).Select (v => Directory.GetDirectories (v, "*.app").FirstOrDefault ()).Where (v => v is not null);
		}

		// A process that has already exited is not recorded.
		public void AddProcess (Process process, string executable, string bundleId)
		{
			long startTime;
			try {
				startTime = process.StartTime.ToUniversalTime ().Ticks;
			} catch (Exception e) when (e is InvalidOperationException || e is Win32Exception) {
				return;
			}
			Directory.CreateDirectory (ProcessesPath);
			var record = new JsonObject {
				["processIdentifier"] = process.Id,
				["startTime"] = startTime,
				["executable"] = executable,
				["bundleIdentifier"] = bundleId,
			};
			var path = Path.Combine (ProcessesPath, process.Id.ToString ());
			File.WriteAllText (path + ".tmp", record.ToJsonString ());
			File.Move (path + ".tmp", path, true);
		}

		public void RemoveProcess (int pid)
		{
			var path = Path.Combine (ProcessesPath, pid.ToString ());
			if (File.Exists (path))
				File.Delete (path);
		}

		// The recorded processes that still run; the records of the others are removed.
		public List<JsonObject> GetProcesses ()
		{
			var rv = new List<JsonObject> ();
			if (!Directory.Exists (ProcessesPath))
				return rv;
			foreach (var file in Directory.GetFiles (ProcessesPath)) {
				if (!int.TryParse (Path.GetFileName (file), out var pid))
					continue;
				var record = JsonNode.Parse (File.ReadAllText (file)).AsObject ();
				if (IsRunning (pid, (long) record ["startTime"]))
					rv.Add (record);
				else
					File.Delete (file);
			}
			return rv.OrderBy (v => (int) v ["processIdentifier"]).ToList ();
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

		[DllImport ("libc", SetLastError = true)]
		static extern int kill (int pid, int sig);

		public static bool Signal (int pid, int signal)
		{
			return kill (pid, signal) == 0;
		}
	}
}

// Stand-in for the devices that Xcode's devicectl sees. Each device is a folder <state>/Devices/<identifier>/ with
// device.json (devicectl's description of the device, deviceProperties.bootState "shutdown" for a device that is off,
// plus "lockState": "locked" or "unlocked"), apps/<bundle id>/<App>.app (the installed copies), processes/<pid> (the apps
// it runs), crashes/ (the system crash logs) and syslog (the output of the apps launched without a console).
// When <state>/Devices does not exist, it is created from DeviceDefaults.json.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace XcodeTools {
	class DeviceState {
		static readonly JsonSerializerOptions json_options = new JsonSerializerOptions { WriteIndented = true };
		static readonly object log_lock = new object ();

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

		// Whether 'path' is 'folder' or in it: a device's services reach nothing outside their folder.
		public static bool IsInside (string folder, string path) => (Path.GetFullPath (path) + "/").StartsWith (folder + "/", StringComparison.Ordinal);

		// The folder of an app, one name in apps/; or null.
		string GetAppFolder (string bundleId)
		{
			var dir = string.IsNullOrEmpty (bundleId) ? null : Path.GetFullPath (Path.Combine (AppsPath, bundleId));
			return Path.GetDirectoryName (dir) == AppsPath ? dir : null;
		}

		// The installed copy of the app, or null.
		public string FindApp (string bundleId)
		{
			var dir = GetAppFolder (bundleId);
			return Directory.Exists (dir) ? Directory.GetDirectories (dir, "*.app").FirstOrDefault () : null;
		}

		public IEnumerable<string> GetApps ()
		{
			if (!Directory.Exists (AppsPath))
				return Array.Empty<string> ();
			return Directory.GetDirectories (AppsPath).OrderBy (v => v, StringComparer.Ordinal).Select (v => Directory.GetDirectories (v, "*.app").FirstOrDefault ()).Where (v => v is not null);
		}

		// Installs the bundle as apps/<bundle id>/<name>.app in place of the one before; returns the bundle identifier, or null.
		public string Install (string source, Action<string, int> copied = null)
		{
			var bundleId = Directory.Exists (source) ? AppRunner.GetBundleIdentifier (source) : null;
			var dir = GetAppFolder (bundleId);
			if (dir is null)
				return null;
			var target = Path.Combine (dir, Path.GetFileName (source));
			if (Directory.Exists (dir)) {
				foreach (var other in Directory.GetDirectories (dir).Where (v => v != target))
					Directory.Delete (other, true);
			}
			AppRunner.Copy (source, target, true, copied);
			Log ("installd", $"Installed {bundleId} at {target}");
			return bundleId;
		}

		public bool Uninstall (string bundleId)
		{
			var app = FindApp (bundleId);
			if (app is null)
				return false;
			Directory.Delete (Path.GetDirectoryName (app), true);
			Log ("installd", $"Uninstalled {bundleId}");
			return true;
		}

		string GetProcessPath (int pid) => Path.Combine (ProcessesPath, pid.ToString ());

		public void AddProcess (Process process, string executable, string bundleId) => AppRunner.Record (GetProcessPath (process.Id), process, executable, bundleId);

		public bool Kill (int pid) => AppRunner.Kill (GetProcessPath (pid));

		// The recorded processes that still run.
		public List<JsonObject> GetProcesses ()
		{
			if (!Directory.Exists (ProcessesPath))
				return new List<JsonObject> ();
			return Directory.GetFiles (ProcessesPath).Where (v => int.TryParse (Path.GetFileName (v), out _)).Select (AppRunner.FindRunning).Where (v => v is not null).OrderBy (v => (int) v ["processIdentifier"]).ToList ();
		}

		public void Save ()
		{
			var path = Path.Combine (Folder, "device.json");
			File.WriteAllText (path + ".tmp", Properties.ToJsonString (json_options));
			File.Move (path + ".tmp", path, true);
		}

		// A line of the device's log, as the device's own services write them.
		public void Log (string process, string message)
		{
			AppendLog (Encoding.UTF8.GetBytes ($"{DateTime.Now.ToString ("MMM dd HH:mm:ss", CultureInfo.InvariantCulture)} {Name} {process}[{Environment.ProcessId}] <Notice>: {message}\n"));
		}

		// One writer at a time: a file opened to append is written where its end was when it was opened.
		public void AppendLog (byte [] data)
		{
			lock (log_lock) {
				using var log = new FileStream (SyslogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
				log.Write (data);
			}
		}
	}
}

// Stand-in for Xcode's `xcrun simctl`: simulators kept as files in the state folder (State.cs), in the layout of macOS's
// ~/Library/Developer/CoreSimulator/Devices/<UDID> (device.plist, data/), created on first use from SimulatorData.json.
// Installing copies the bundle; launching runs its executable as a host process (AppRunner.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Claunia.PropertyList;

namespace XcodeTools {
	static class SimCtl {
		const int Shutdown = 1;
		const int Booted = 3;

		class SimCtlException : Exception {
			public int Code;
			public SimCtlException (int code, string message) : base (message) { Code = code; }
		}

		class Runtime {
			public string Identifier, Name, Version, BuildVersion, Platform;
		}

		class DeviceType {
			public string Identifier, Name, ProductFamily, Platform;
			public long MinRuntimeVersion, MaxRuntimeVersion;
		}

		class Device {
			public string UDID, Name, Runtime, DeviceType;
			public int StateValue;
			public string Dir => Path.Combine (State.DevicesPath, UDID);
			public string DataPath => Path.Combine (Dir, "data");
			public string BundlesPath => Path.Combine (DataPath, "Containers", "Bundle", "Application");
			public string DataContainersPath => Path.Combine (DataPath, "Containers", "Data", "Application");
			public string PidsPath => Path.Combine (Dir, "pids");
			public string PidFile (string bundleId) => Path.Combine (PidsPath, bundleId + ".pid");
			public string StateName => StateValue == Booted ? "Booted" : "Shutdown";
		}

		static List<Runtime> runtimes;
		static List<DeviceType> deviceTypes;

		public static int Run (string [] args)
		{
			LoadData ();
			try {
				// This stub has only these six subcommands. The real `simctl` also has boot,
				// erase, delete, uninstall, terminate and more, and it accepts `--set <path>`
				// ahead of the subcommand. Here any of those reaches the default branch and
				// returns 64, even though the usage text names `--set`.
				switch (args.Length == 0 ? string.Empty : args [0]) {
				case "list": return List (args [1..]);
				case "create": return Create (args [1..]);
				case "shutdown": return ShutdownCommand (args [1..]);
				case "bootstatus": return BootStatus (args [1..]);
				case "install": return Install (args [1..]);
				case "launch": return Launch (args [1..]);
				default:
					Console.Error.WriteLine ("usage: simctl [--set <path>] <subcommand> ...\nSubcommands: bootstatus create install launch list shutdown");
					return args.Length == 0 ? 0 : 64;
				}
			} catch (SimCtlException e) {
				Console.Error.WriteLine ("An error was encountered processing the command (domain=com.apple.CoreSimulator.SimError, code={0}):", e.Code);
				Console.Error.WriteLine (e.Message);
				return e.Code;
			}
		}

		static void LoadData ()
		{
			var text = File.ReadAllText (Path.Combine (AppContext.BaseDirectory, "SimulatorData.json"));
			using var doc = JsonDocument.Parse (text, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
			string S (JsonElement e, string name) => e.GetProperty (name).GetString ();
			runtimes = doc.RootElement.GetProperty ("runtimes").EnumerateArray ().Select (e => new Runtime {
				Identifier = S (e, "identifier"), Name = S (e, "name"), Version = S (e, "version"), BuildVersion = S (e, "buildversion"), Platform = S (e, "platform"),
			}).ToList ();
			deviceTypes = doc.RootElement.GetProperty ("devicetypes").EnumerateArray ().Select (e => new DeviceType {
				Identifier = S (e, "identifier"), Name = S (e, "name"), ProductFamily = S (e, "productFamily"), Platform = S (e, "platform"),
				MinRuntimeVersion = e.GetProperty ("minRuntimeVersion").GetInt64 (), MaxRuntimeVersion = e.GetProperty ("maxRuntimeVersion").GetInt64 (),
			}).ToList ();
		}

		// CoreSimulator's packed version: major << 16 | minor << 8 | patch.
		static long PackVersion (string version)
		{
			var v = Version.Parse (version.Contains ('.') ? version : version + ".0");
			return (v.Major << 16) | (v.Minor << 8) | Math.Max (v.Build, 0);
		}

		static bool Supports (Runtime runtime, DeviceType type)
		{
			var version = PackVersion (runtime.Version);
			return runtime.Platform == type.Platform && version >= type.MinRuntimeVersion && version <= type.MaxRuntimeVersion;
		}

		static string NewUDID () => Guid.NewGuid ().ToString ().ToUpperInvariant ();

		static Device ReadDevice (string dir)
		{
			var plist = State.ReadPlist (Path.Combine (dir, "device.plist"));
			if (plist is null)
				return null;
			return new Device {
				UDID = State.GetString (plist, "UDID"),
				Name = State.GetString (plist, "name"),
				Runtime = State.GetString (plist, "runtime"),
				DeviceType = State.GetString (plist, "deviceType"),
				StateValue = ((NSNumber) plist ["state"]).ToInt (),
			};
		}

		static void WriteDevice (Device device)
		{
			var dict = new NSDictionary ();
			dict.Add ("UDID", device.UDID);
			dict.Add ("deviceType", device.DeviceType);
			dict.Add ("name", device.Name);
			dict.Add ("runtime", device.Runtime);
			dict.Add ("state", device.StateValue);
			State.WritePlist (dict, Path.Combine (device.Dir, "device.plist"));
		}

		static Device CreateDevice (string name, DeviceType type, Runtime runtime)
		{
			var device = new Device { UDID = NewUDID (), Name = name, Runtime = runtime.Identifier, DeviceType = type.Identifier, StateValue = Shutdown };
			Directory.CreateDirectory (device.DataPath);
			WriteDevice (device);
			return device;
		}

		static string DeviceSetPath => Path.Combine (State.DevicesPath, "device_set.plist");

		// The first use creates a simulator of every device type for every runtime that supports it, and pairs
		// the watches with the iPhones, as Xcode does.
		static void EnsureDefaults ()
		{
			if (File.Exists (DeviceSetPath))
				return;
			using (State.Lock ()) {
				if (File.Exists (DeviceSetPath))
					return;
				var created = new List<(Device Device, DeviceType Type)> ();
				foreach (var runtime in runtimes) {
					foreach (var type in deviceTypes.Where (t => Supports (runtime, t)))
						created.Add ((CreateDevice (type.Name, type, runtime), type));
				}
				var phones = created.Where (v => v.Type.ProductFamily == "iPhone").ToList ();
				var watches = created.Where (v => v.Type.ProductFamily == "Apple Watch").ToList ();
				var pairs = new NSDictionary ();
				for (var i = 0; i < Math.Min (phones.Count, watches.Count); i++) {
					var pair = new NSDictionary ();
					pair.Add ("companion", phones [i].Device.UDID);
					pair.Add ("gizmo", watches [i].Device.UDID);
					pairs.Add (NewUDID (), pair);
				}
				var set = new NSDictionary ();
				set.Add ("DevicePairs", pairs);
				State.WritePlist (set, DeviceSetPath);
			}
		}

		static List<Device> LoadDevices ()
		{
			EnsureDefaults ();
			return Directory.GetDirectories (State.DevicesPath).Select (ReadDevice).Where (d => d is not null).OrderBy (d => d.Name, StringComparer.Ordinal).ToList ();
		}

		static List<(string UDID, string Companion, string Gizmo)> LoadPairs ()
		{
			EnsureDefaults ();
			var pairs = State.ReadPlist (DeviceSetPath) ["DevicePairs"] as NSDictionary;
			return pairs.Select (kvp => (kvp.Key, State.GetString ((NSDictionary) kvp.Value, "companion"), State.GetString ((NSDictionary) kvp.Value, "gizmo"))).ToList ();
		}

		static Device FindDevice (string spec)
		{
			// Devices are matched only by UDID, without regard to case. The real `simctl` also
			// accepts a device name or the word "booted" here, and `shutdown` also takes "all". In
			// this stub each of those gives error 148.
			return LoadDevices ().FirstOrDefault (d => string.Equals (d.UDID, spec, StringComparison.OrdinalIgnoreCase)) ?? throw new SimCtlException (148, $"Invalid device: {spec}");
		}

		static Device FindBootedDevice (string spec)
		{
			var device = FindDevice (spec);
			if (device.StateValue != Booted)
				throw new SimCtlException (149, $"Unable to lookup in current state: {device.StateName}");
			return device;
		}

		static void SetState (Device device, int state)
		{
			device.StateValue = state;
			WriteDevice (device);
		}

		static void ShutdownDevice (Device device)
		{
			foreach (var file in Directory.Exists (device.PidsPath) ? Directory.GetFiles (device.PidsPath, "*.pid") : [])
				AppRunner.Kill (file);
			SetState (device, Shutdown);
		}

		// Used by the stand-in Simulator (Open.cs).
		public static void BootForSimulator (string udid)
		{
			var device = FindDevice (udid);
			if (device.StateValue != Booted)
				SetState (device, Booted);
		}

		public static void ShutdownForSimulator (string udid)
		{
			var device = FindDevice (udid);
			if (device.StateValue == Booted)
				ShutdownDevice (device);
		}

		public static int Report (Action action)
		{
			LoadData ();
			try {
				action ();
				return 0;
			} catch (SimCtlException e) {
				Console.Error.WriteLine (e.Message);
				return 1;
			}
		}

		static JsonObject RuntimeJson (Runtime r)
		{
			return new JsonObject {
				["buildversion"] = r.BuildVersion,
				["runtimeRoot"] = Path.Combine (State.CoreSimulatorPath, "Profiles", "Runtimes", r.Name + ".simruntime", "Contents", "Resources", "RuntimeRoot"),
				["identifier"] = r.Identifier,
				["version"] = r.Version,
				["isAvailable"] = true,
				["name"] = r.Name,
			};
		}

		static JsonObject DeviceTypeJson (DeviceType t)
		{
			return new JsonObject {
				["productFamily"] = t.ProductFamily,
				["maxRuntimeVersion"] = t.MaxRuntimeVersion,
				["identifier"] = t.Identifier,
				["minRuntimeVersion"] = t.MinRuntimeVersion,
				["name"] = t.Name,
			};
		}

		static JsonObject DeviceJson (Device d)
		{
			return new JsonObject {
				["dataPath"] = d.DataPath,
				["logPath"] = Path.Combine (State.Root, "Logs", "CoreSimulator", d.UDID),
				["udid"] = d.UDID,
				["isAvailable"] = runtimes.Any (r => r.Identifier == d.Runtime) && deviceTypes.Any (t => t.Identifier == d.DeviceType),
				["deviceTypeIdentifier"] = d.DeviceType,
				["state"] = d.StateName,
				["name"] = d.Name,
			};
		}

		// Only as JSON, which is what mlaunch reads.
		static int List (string [] args)
		{
			var sections = args.Where (v => v is not "-j" and not "--json").ToList ();
			// The real `simctl list` also takes filters such as "available" or a search term after
			// the section name. This stub rejects them with 64, as it does any second section.
			if (sections.Count == args.Length || sections.Count > 1 || sections.Any (v => v is not "devices" and not "devicetypes" and not "runtimes" and not "pairs"))
				throw new SimCtlException (64, "usage: simctl list -j | --json [devices | devicetypes | runtimes | pairs]");
			var section = sections.FirstOrDefault ();
			var devices = LoadDevices ();
			var root = new JsonObject ();
			if (section is null or "devicetypes")
				root ["devicetypes"] = new JsonArray (deviceTypes.Select (DeviceTypeJson).ToArray ());
			if (section is null or "runtimes")
				root ["runtimes"] = new JsonArray (runtimes.Select (RuntimeJson).ToArray ());
			if (section is null or "devices") {
				var obj = new JsonObject ();
				foreach (var id in runtimes.Select (r => r.Identifier).Union (devices.Select (d => d.Runtime)))
					obj [id] = new JsonArray (devices.Where (d => d.Runtime == id).Select (DeviceJson).ToArray ());
				root ["devices"] = obj;
			}
			if (section is null or "pairs") {
				var obj = new JsonObject ();
				foreach (var pair in LoadPairs ())
					obj [pair.UDID] = new JsonObject { ["watch"] = new JsonObject { ["udid"] = pair.Gizmo }, ["phone"] = new JsonObject { ["udid"] = pair.Companion } };
				root ["pairs"] = obj;
			}
			Console.WriteLine (root.ToJsonString (new JsonSerializerOptions { WriteIndented = true }));
			return 0;
		}

		static void Usage (string [] args, int min, int max, string usage)
		{
			if (args.Length < min || args.Length > max)
				throw new SimCtlException (64, "usage: simctl " + usage);
		}

		static int Create (string [] args)
		{
			// Exactly three arguments are required here, matched by identifier. The real `simctl
			// create` lets the runtime be left out, in which case it picks the newest compatible
			// one, and it also accepts device type and runtime names.
			Usage (args, 3, 3, "create <name> <device type id> <runtime id>");
			var type = deviceTypes.FirstOrDefault (t => t.Identifier == args [1]) ?? throw new SimCtlException (148, $"Invalid device type: {args [1]}");
			var runtime = runtimes.FirstOrDefault (r => r.Identifier == args [2]) ?? throw new SimCtlException (148, $"Invalid runtime: {args [2]}");
			if (!Supports (runtime, type))
				throw new SimCtlException (148, $"Incompatible device type: {type.Name} is not supported by {runtime.Name}");
			EnsureDefaults ();
			Console.WriteLine (CreateDevice (args [0], type, runtime).UDID);
			return 0;
		}

		static int ShutdownCommand (string [] args)
		{
			Usage (args, 1, 1, "shutdown <device>");
			var device = FindDevice (args [0]);
			if (device.StateValue != Booted)
				throw new SimCtlException (149, $"Unable to shutdown device in current state: {device.StateName}");
			ShutdownDevice (device);
			return 0;
		}

		static int BootStatus (string [] args)
		{
			// The real `bootstatus` takes `-b` as an option and, without it, waits for a boot that
			// something else starts. This stub requires exactly `<device> -b`. It also marks the
			// device Booted at once, in its plist, rather than waiting for a boot.
			Usage (args, 2, 2, "bootstatus <device> -b");
			var device = FindDevice (args [0]);
			if (args [1] != "-b")
				throw new SimCtlException (64, "usage: simctl bootstatus <device> -b");
			Console.WriteLine ($"Monitoring boot status for {device.Name} ({device.UDID}).");
			if (device.StateValue != Booted)
				SetState (device, Booted);
			Console.WriteLine ("Device booted.");
			return 0;
		}

		static string FindContainer (string parent, string bundleId)
		{
			if (!Directory.Exists (parent))
				return null;
			foreach (var dir in Directory.GetDirectories (parent)) {
				var metadata = State.ReadPlist (Path.Combine (dir, ".com.apple.mobile_container_manager.metadata.plist"));
				if (State.GetString (metadata, "MCMMetadataIdentifier") == bundleId)
					return dir;
			}
			return null;
		}

		static string FindApp (Device device, string bundleId)
		{
			var container = FindContainer (device.BundlesPath, bundleId);
			return container is null ? null : Directory.GetDirectories (container, "*.app").FirstOrDefault ();
		}

		static string CreateContainer (string parent, string bundleId)
		{
			var dir = FindContainer (parent, bundleId);
			if (dir is not null)
				Directory.Delete (dir, true);
			dir = Path.Combine (parent, NewUDID ());
			var metadata = new NSDictionary ();
			metadata.Add ("MCMMetadataIdentifier", bundleId);
			State.WritePlist (metadata, Path.Combine (dir, ".com.apple.mobile_container_manager.metadata.plist"));
			return dir;
		}

		static int Install (string [] args)
		{
			Usage (args, 2, 2, "install <device> <path>");
			var device = FindBootedDevice (args [0]);
			var path = Path.GetFullPath (args [1].TrimEnd ('/'));
			if (!Directory.Exists (path))
				throw new SimCtlException (2, $"Failed to install the requested application\nThe application could not be found at {path}.");
			var bundleId = AppRunner.GetBundleIdentifier (path);
			if (string.IsNullOrEmpty (bundleId))
				throw new SimCtlException (22, "Failed to install the requested application\nThe application's Info.plist does not contain a valid CFBundleIdentifier.");
			AppRunner.Kill (device.PidFile (bundleId));
			// Install here only copies the bundle into a fresh container named by a new UDID. The
			// real `simctl install` also registers the app with the simulator and checks that it
			// was built for that platform.
			AppRunner.Copy (path, Path.Combine (CreateContainer (device.BundlesPath, bundleId), Path.GetFileName (path)), false);
			if (FindContainer (device.DataContainersPath, bundleId) is null)
				CreateContainer (device.DataContainersPath, bundleId);
			return 0;
		}

		static int Launch (string [] args)
		{
			bool console = false, waitForDebugger = false;
			string stdout = null, stderr = null;
			var i = 0;
			for (; i < args.Length && args [i].StartsWith ('-'); i++) {
				var arg = args [i];
				if (arg == "--console")
					console = true;
				else if (arg == "--wait-for-debugger")
					waitForDebugger = true;
				else if (arg.StartsWith ("--stdout=", StringComparison.Ordinal))
					stdout = Path.GetFullPath (arg.Substring ("--stdout=".Length));
				else if (arg.StartsWith ("--stderr=", StringComparison.Ordinal))
					stderr = Path.GetFullPath (arg.Substring ("--stderr=".Length));
				else
					throw new SimCtlException (64, $"Invalid option: {arg}");
			}
			Usage (args [i..], 2, int.MaxValue, "launch [--wait-for-debugger] [--console] [--stdout=<path>] [--stderr=<path>] <device> <bundle identifier> [<arguments>]");
			var device = FindBootedDevice (args [i]);
			var bundleId = args [i + 1];
			var appArgs = args [(i + 2)..];
			var app = FindApp (device, bundleId);
			if (app is null)
				throw new SimCtlException (4, $"The request to open \"{bundleId}\" failed.\nThe operation couldn't be completed. Application info provider (FBSApplicationLibrary) returned nil for \"{bundleId}\"");
			var executable = AppRunner.FindExecutable (app) ?? throw new SimCtlException (4, $"The request to open \"{bundleId}\" failed.\nThe app's executable can not run on this machine.");

			var pidFile = device.PidFile (bundleId);
			var running = AppRunner.FindRunning (pidFile);
			if (running is not null) {
				Console.WriteLine ($"{bundleId}: {running ["processIdentifier"]}");
				return 0;
			}

			if (!console) {
				// The app keeps running after simctl exits: a background `simctl launch --console`, in a session of its own
				// (as the apps of a simulator are), is its parent and reaps it.
				var keeperArgs = new List<string> { Environment.ProcessPath, typeof (SimCtl).Assembly.Location, "xcrun", "simctl", "launch", "--console" };
				if (stdout is not null)
					keeperArgs.Add ("--stdout=" + stdout);
				if (stderr is not null)
					keeperArgs.Add ("--stderr=" + stderr);
				if (waitForDebugger)
					keeperArgs.Add ("--wait-for-debugger");
				keeperArgs.Add (device.UDID);
				keeperArgs.Add (bundleId);
				keeperArgs.AddRange (appArgs);
				using var keeper = AppRunner.StartProcess ("setsid", keeperArgs, null, "/dev/null", "/dev/null");
				AppRunner.Resume (keeper);
				while (!File.Exists (pidFile)) {
					if (keeper.HasExited && !File.Exists (pidFile))
						throw new SimCtlException (4, $"The request to open \"{bundleId}\" failed.");
					Thread.Sleep (20);
				}
				Console.WriteLine ($"{bundleId}: {JsonNode.Parse (File.ReadAllText (pidFile)) ["processIdentifier"]}");
				return 0;
			}

			// The files take the app's output from its start.
			foreach (var path in new [] { stdout, stderr }.Where (v => v is not null))
				File.WriteAllText (path, string.Empty);
			// The app's executable runs directly as a host process, with `SIMCTL_CHILD_` variables
			// passed through by AppRunner. The real `simctl launch` asks the simulator's launchd
			// to start the app inside the simulated runtime.
			using var process = AppRunner.StartProcess (executable, appArgs, AppRunner.GetChildEnvironment ("SIMCTL_CHILD_"), stdout, stderr, suspended: waitForDebugger);
			AppRunner.Record (pidFile, process, executable, bundleId);
			Console.WriteLine ($"{bundleId}: {process.Id}");
			AppRunner.Resume (process);
			process.WaitForExit ();
			return 0;
		}
	}
}

// Stand-in for Xcode's devicectl (xcrun devicectl): the subcommands mlaunch uses, over the devices of DeviceState.
// Each writes devicectl's JSON (its result or its error, as far as mlaunch reads them) to the file given with --json-output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace XcodeTools {
	static class DeviceCtl {
		class DeviceCtlException : Exception {
			public int ExitCode { get; }

			public DeviceCtlException (string message, int exitCode = 1)
				: base (message)
			{
				ExitCode = exitCode;
			}
		}

		/// <summary>
		/// Only these subcommands are known here; devicectl's others, such as device info details,
		/// are rejected as unknown with exit code 64.
		/// </summary>
		static readonly string [] commands = {
			"list devices", "device install app", "device uninstall app", "device info apps", "device info processes",
			"device info files", "device info lockState", "device copy from", "device process launch", "device process signal",
		};
		static readonly string [] value_options = {
			"--device", "--json-output", "--bundle-id", "--domain-type", "--source", "--destination", "--pid", "--signal", "--filter",
		};
		static readonly string [] flag_options = { "--console", "--terminate-existing" };

		static Dictionary<string, string> options;
		static HashSet<string> flags;
		static List<string> positional;

		public static int Run (string [] args)
		{
			var command = commands.FirstOrDefault (v => args.Take (v.Count (c => c == ' ') + 1).SequenceEqual (v.Split (' ')));
			JsonNode result = null;
			DeviceCtlException error = null;
			try {
				if (command is null)
					throw new DeviceCtlException ($"Unknown subcommand '{string.Join (" ", args.TakeWhile (v => !v.StartsWith ("-")))}'.", 64);
				ParseOptions (args.Skip (command.Count (c => c == ' ') + 1).ToList (), command == "device process launch");
				result = Execute (command);
			} catch (DeviceCtlException e) {
				error = e;
				Console.Error.WriteLine ($"ERROR: {e.Message}");
			}
			if (options is not null && options.TryGetValue ("--json-output", out var jsonPath))
				WriteJson (jsonPath, result, error);
			return error?.ExitCode ?? 0;
		}

		// A launch passes the arguments after the bundle identifier, that are not devicectl's own options, to the app.
		static void ParseOptions (List<string> args, bool isLaunch)
		{
			options = new Dictionary<string, string> ();
			flags = new HashSet<string> ();
			positional = new List<string> ();
			var terminated = false;
			for (var i = 0; i < args.Count; i++) {
				var arg = args [i];
				if (!terminated && arg == "--") {
					terminated = true;
				} else if (!terminated && value_options.Contains (arg)) {
					if (i + 1 == args.Count)
						throw new DeviceCtlException ($"Missing value for '{arg}'.", 64);
					options [arg] = args [++i];
				} else if (!terminated && flag_options.Contains (arg)) {
					flags.Add (arg);
				} else if (!terminated && arg.StartsWith ("-") && !(isLaunch && positional.Count > 0)) {
					throw new DeviceCtlException ($"Unknown option '{arg}'.", 64);
				} else {
					positional.Add (arg);
				}
			}
		}

		static string GetOption (string name)
		{
			if (!options.TryGetValue (name, out var value))
				throw new DeviceCtlException ($"Missing expected argument '{name}'.", 64);
			return value;
		}

		static void CheckPositional (int count, string description)
		{
			if (positional.Count < count)
				throw new DeviceCtlException ($"Missing expected argument '<{description}>'.", 64);
			if (positional.Count > count)
				throw new DeviceCtlException ($"Unexpected argument '{positional [count]}'.", 64);
		}

		static JsonNode Execute (string command)
		{
			if (command == "list devices") {
				CheckPositional (0, "");
				return ListDevices ();
			}
			var name = GetOption ("--device");
			var device = DeviceState.Find (name) ?? throw new DeviceCtlException ($"The specified device was not found: '{name}'.");
			if (device.IsShutDown)
				throw new DeviceCtlException ($"The device '{device.Name}' is not connected.");
			switch (command) {
			case "device install app":
				CheckPositional (1, "path");
				return InstallApp (device, positional [0]);
			case "device uninstall app":
				CheckPositional (1, "bundle-identifier");
				return UninstallApp (device, positional [0]);
			case "device info apps":
				CheckPositional (0, "");
				return ListApps (device);
			case "device info processes":
				CheckPositional (0, "");
				return ListProcesses (device);
			case "device info files":
				CheckPositional (0, "");
				return ListFiles (device);
			case "device info lockState":
				CheckPositional (0, "");
				Console.WriteLine ($"{device.Name}: {(device.IsLocked ? "locked" : "unlocked")}");
				return new JsonObject { ["passcodeRequired"] = device.IsLocked };
			case "device copy from":
				CheckPositional (0, "");
				return CopyFrom (device);
			case "device process launch":
				if (positional.Count == 0)
					CheckPositional (1, "bundle-identifier-or-path");
				return Launch (device, positional [0], positional.Skip (1).ToList ());
			default:
				CheckPositional (0, "");
				return SignalProcess (device);
			}
		}

		static JsonNode ListDevices ()
		{
			return new JsonObject { ["devices"] = new JsonArray (DeviceState.GetAll ().Select (v => (JsonNode) v.Properties).ToArray ()) };
		}

		static string GetUrl (string path, bool directory = false)
		{
			return new Uri (directory ? path + "/" : path).AbsoluteUri;
		}

		static JsonNode InstallApp (DeviceState device, string path)
		{
			path = Path.GetFullPath (path.TrimEnd ('/'));
			var bundleId = device.Install (path) ?? throw new DeviceCtlException ($"The item at '{path}' is not a valid bundle.");
			Console.WriteLine ($"App installed: {bundleId}");
			return null;
		}

		static JsonNode UninstallApp (DeviceState device, string bundleId)
		{
			if (!device.Uninstall (bundleId))
				throw new DeviceCtlException ($"The app '{bundleId}' is not installed on the device '{device.Name}'.");
			Console.WriteLine ($"App uninstalled: {bundleId}");
			return null;
		}

		static JsonNode ListApps (DeviceState device)
		{
			var apps = new JsonArray ();
			options.TryGetValue ("--bundle-id", out var filter);
			foreach (var app in device.GetApps ()) {
				var bundleId = AppRunner.GetBundleIdentifier (app);
				if (filter is null || filter == bundleId)
					apps.Add (new JsonObject { ["bundleIdentifier"] = bundleId, ["url"] = GetUrl (app, true) });
			}
			return new JsonObject { ["apps"] = apps };
		}

		// --filter takes the one form of NSPredicate that is used: "executable.path == '<path>'".
		static JsonNode ListProcesses (DeviceState device)
		{
			string path = null;
			if (options.TryGetValue ("--filter", out var filter)) {
				var match = Regex.Match (filter, @"^\s*executable\.path\s*==\s*'(.*)'\s*$");
				if (!match.Success)
					throw new DeviceCtlException ($"Unsupported filter: {filter}", 64);
				path = match.Groups [1].Value;
			}
			var processes = new JsonArray ();
			foreach (var record in device.GetProcesses ()) {
				var executable = (string) record ["executable"];
				if (path is null || path == executable)
					processes.Add (new JsonObject { ["processIdentifier"] = (int) record ["processIdentifier"], ["executable"] = GetUrl (executable) });
			}
			return new JsonObject { ["runningProcesses"] = processes };
		}

		static string GetDomainPath (DeviceState device)
		{
			var domain = GetOption ("--domain-type");
			if (domain != "systemCrashLogs")
				throw new DeviceCtlException ($"Unsupported domain type: '{domain}'.");
			return device.CrashesPath;
		}

		static JsonNode ListFiles (DeviceState device)
		{
			var root = GetDomainPath (device);
			var files = new JsonArray ();
			foreach (var entry in (Directory.Exists (root) ? Directory.GetFileSystemEntries (root, "*", SearchOption.AllDirectories) : []).Order (StringComparer.Ordinal))
				files.Add (new JsonObject { ["name"] = Path.GetRelativePath (root, entry), ["resources"] = new JsonObject { ["isDirectory"] = Directory.Exists (entry) } });
			return new JsonObject { ["files"] = files };
		}

		// As on a device, a source outside the domain's folder is not found.
		static JsonNode CopyFrom (DeviceState device)
		{
			var root = GetDomainPath (device);
			var sourceName = GetOption ("--source");
			var destination = Path.GetFullPath (GetOption ("--destination"));
			var source = Path.GetFullPath (Path.Combine (root, sourceName));
			if (!DeviceState.IsInside (root, source) || (!Path.Exists (source) && source != root))
				throw new DeviceCtlException ($"The file '{sourceName}' does not exist on the device '{device.Name}'.");
			if (File.Exists (source))
				File.Copy (source, Directory.Exists (destination) ? Path.Combine (destination, Path.GetFileName (source)) : destination, true);
			else if (Directory.Exists (source))
				AppRunner.Copy (source, destination, false);
			else
				Directory.CreateDirectory (destination);
			return null;
		}

		static JsonNode Launch (DeviceState device, string bundleId, List<string> arguments)
		{
			var app = device.FindApp (bundleId) ?? throw new DeviceCtlException ($"The app '{bundleId}' is not installed on the device '{device.Name}'.");
			if (device.IsLocked)
				throw new DeviceCtlException ($"Unable to launch '{bundleId}' because the device '{device.Name}' is locked.");
			var executable = AppRunner.FindExecutable (app) ?? throw new DeviceCtlException ($"The app '{bundleId}' has no executable that can run on this machine.");
			if (flags.Contains ("--terminate-existing")) {
				foreach (var record in device.GetProcesses ().Where (v => (string) v ["bundleIdentifier"] == bundleId))
					device.Kill ((int) record ["processIdentifier"]);
			}

			// Without a console the app's output goes to the device's log; with one it goes to devicectl's output.
			var console = flags.Contains ("--console");
			var log = console ? null : device.SyslogPath;
			using var process = AppRunner.StartProcess (executable, arguments, AppRunner.GetChildEnvironment ("DEVICECTL_CHILD_"), log, log, console);
			device.AddProcess (process, executable, bundleId);
			AppRunner.Resume (process);
			var processInfo = new JsonObject { ["processIdentifier"] = process.Id, ["executable"] = GetUrl (executable) };
			if (!console) {
				Console.WriteLine ($"Launched application with {bundleId} bundle identifier.");
				return new JsonObject { ["process"] = processInfo };
			}

			var relays = new [] {
				process.StandardOutput.BaseStream.CopyToAsync (Console.OpenStandardOutput ()),
				process.StandardError.BaseStream.CopyToAsync (Console.OpenStandardError ()),
			};
			process.WaitForExit ();
			// Processes that the app started may keep its output open after it ends: only the output of the app is waited for.
			Task.WaitAny (Task.WhenAll (relays), Task.Delay (1000));
			var termination = new JsonObject ();
			var signal = AppRunner.GetSignal (process.ExitCode);
			if (signal != 0) {
				termination ["terminatingSignal"] = signal;
				WriteCrashLog (device, bundleId, executable, signal);
			} else {
				termination ["exitCode"] = process.ExitCode;
			}
			return new JsonObject { ["process"] = processInfo, ["terminationResult"] = termination };
		}

		static void WriteCrashLog (DeviceState device, string bundleId, string executable, int signal)
		{
			Directory.CreateDirectory (device.CrashesPath);
			var name = Path.GetFileName (executable);
			var log = new JsonObject { ["app_name"] = name, ["bundleID"] = bundleId, ["timestamp"] = DateTime.UtcNow.ToString ("yyyy-MM-ddTHH:mm:ssZ"), ["signal"] = signal };
			File.WriteAllText (Path.Combine (device.CrashesPath, $"{name}-{DateTime.Now:yyyy-MM-dd-HHmmss}.ips"), log.ToJsonString () + "\n");
		}

		static JsonNode SignalProcess (DeviceState device)
		{
			if (!int.TryParse (GetOption ("--pid"), out var pid) || !int.TryParse (GetOption ("--signal"), out var signal))
				throw new DeviceCtlException ("The values of '--pid' and '--signal' must be numbers.", 64);
			if (!device.GetProcesses ().Any (v => (int) v ["processIdentifier"] == pid))
				throw new DeviceCtlException ($"The process {pid} was not found on the device '{device.Name}'.");
			if (!AppRunner.Signal (pid, signal))
				throw new DeviceCtlException ($"Could not send the signal {signal} to the process {pid}.");
			Console.WriteLine ($"Signal {signal} sent to the process {pid}.");
			return null;
		}

		static void WriteJson (string path, JsonNode result, DeviceCtlException error)
		{
			var json = error is null ? new JsonObject { ["result"] = result } : new JsonObject {
				["error"] = new JsonObject { ["userInfo"] = new JsonObject { ["NSLocalizedDescription"] = new JsonObject { ["string"] = error.Message } } },
			};
			File.WriteAllText (path, json.ToJsonString ());
		}
	}
}

// Stand-in for macOS's open and for the Simulator app: `open -a Simulator --args -CurrentDeviceUDID UDID` starts the
// Simulator on that device, which boots it; `osascript -e 'quit app "Simulator"'` quits the Simulator, which shuts
// down the devices it booted (and so ends the apps the stand-in started on them, by pid).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace XcodeTools {
	static class Open {
		static string SimulatorDevicesPath => Path.Combine (State.CoreSimulatorPath, "Simulator.devices");

		public static int Run (string [] args)
		{
			string app = null, udid = null;
			for (var i = 0; i < args.Length; i++) {
				if (args [i] == "-a" && i + 1 < args.Length) {
					app = args [++i];
				} else if (args [i] == "--args") {
					for (i++; i < args.Length; i++) {
						if (args [i] == "-CurrentDeviceUDID" && i + 1 < args.Length)
							udid = args [++i];
					}
				}
			}
			if (app is null) {
				Console.Error.WriteLine ("Usage: open -a <application> [--args arguments]");
				return 1;
			}
			if (Path.GetFileNameWithoutExtension (app.TrimEnd ('/')) != "Simulator") {
				Console.Error.WriteLine ($"Unable to find application named '{app}'");
				return 1;
			}
			if (udid is null)
				return 0;
			return SimCtl.Report (() => {
				SimCtl.BootForSimulator (udid);
				Directory.CreateDirectory (State.CoreSimulatorPath);
				var devices = File.Exists (SimulatorDevicesPath) ? File.ReadAllLines (SimulatorDevicesPath).ToList () : new List<string> ();
				if (!devices.Contains (udid))
					File.AppendAllLines (SimulatorDevicesPath, new [] { udid });
			});
		}

		public static int RunOsaScript (string [] args)
		{
			var script = args.Length == 2 && args [0] == "-e" ? args [1].Trim () : null;
			if (script != "quit app \"Simulator\"") {
				Console.Error.WriteLine ("osascript: only `-e 'quit app \"Simulator\"'` is supported by this stand-in");
				return 1;
			}
			if (!File.Exists (SimulatorDevicesPath))
				return 0;
			var devices = File.ReadAllLines (SimulatorDevicesPath);
			File.Delete (SimulatorDevicesPath);
			return SimCtl.Report (() => {
				foreach (var udid in devices)
					SimCtl.ShutdownForSimulator (udid);
			});
		}
	}
}

// Stand-in for Xcode's command-line tools and macOS's open: the entry point that the scripts in stubs/bin call.
// The first argument names the tool: "xcrun simctl …", "xcrun devicectl …" or "open …".
using System;

namespace XcodeTools {
	static class Program {
		static int Main (string [] args)
		{
			if (args.Length >= 2 && args [0] == "xcrun" && args [1] == "simctl")
				return SimCtl.Run (args [2..]);
			if (args.Length >= 2 && args [0] == "xcrun" && args [1] == "devicectl")
				return DeviceCtl.Run (args [2..]);
			if (args.Length >= 1 && args [0] == "open")
				return Open.Run (args [1..]);
			if (args.Length >= 1 && args [0] == "osascript")
				return Open.RunOsaScript (args [1..]);
			Console.Error.WriteLine ("xcrun: error: unable to find utility \"{0}\", not a developer tool or in PATH", args.Length > 1 ? args [1] : string.Empty);
			return 72;
		}
	}
}

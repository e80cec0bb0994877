// Stand-in for the folder where macOS keeps the simulators and the Xcode tools' data (~/Library/Developer).
// XCODE_STUB_STATE points it elsewhere (tests); the stand-in tools share it.
using System;
using System.IO;
using System.Threading;
using Claunia.PropertyList;

namespace XcodeTools {
	static class State {
		public static string Root {
			get {
				var root = Environment.GetEnvironmentVariable ("XCODE_STUB_STATE");
				if (string.IsNullOrEmpty (root))
					root = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), "Library", "Developer");
				return Path.GetFullPath (root);
			}
		}

		public static string CoreSimulatorPath => Path.Combine (Root, "CoreSimulator");

		public static string DevicesPath => Path.Combine (CoreSimulatorPath, "Devices");

		public static NSDictionary ReadPlist (string path)
		{
			return File.Exists (path) ? PropertyListParser.Parse (path) as NSDictionary : null;
		}

		public static void WritePlist (NSDictionary dict, string path)
		{
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			var tmp = path + ".tmp";
			PropertyListParser.SaveAsXml (dict, new FileInfo (tmp));
			File.Move (tmp, path, true);
		}

		public static string GetString (NSDictionary dict, string key)
		{
			return dict != null && dict.TryGetValue (key, out var value) ? value.ToString () : null;
		}

		// Held while the state is changed by several steps, so that tools run at the same time do not mix them.
		public static IDisposable Lock ()
		{
			Directory.CreateDirectory (CoreSimulatorPath);
			var path = Path.Combine (CoreSimulatorPath, ".lock");
			while (true) {
				try {
					return new FileStream (path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
				} catch (IOException) {
					Thread.Sleep (50);
				}
			}
		}
	}
}

using System;
using System.Diagnostics;
using System.IO;

namespace Xamarin.Launcher.Tests {
	// Runs the built mlaunch with the stand-ins of stubs/ first on PATH, and a state folder of its own that also holds its TMPDIR.
	class Mlaunch : IDisposable {
		/// <summary>
		/// Walks up from the test output folder to the one holding mlaunch.slnx. If no ancestor has
		/// it, the walk reaches null and Path.Combine throws.
		/// </summary>
		public static readonly string Root = FindRoot ();
		/// <summary>
		/// Each instance gets a fresh folder, and Dispose deletes it recursively.
		/// </summary>
		public readonly string State = Directory.CreateTempSubdirectory ("mlaunch-state").FullName;

		/// <summary>
		/// These hold only the last Run or Xcrun, as each call overwrites them.
		/// </summary>
		public int ExitCode;
		public string Output, Error;
		Process process;

		static string FindRoot ()
		{
			var dir = AppContext.BaseDirectory;
			while (!File.Exists (Path.Combine (dir, "mlaunch.slnx")))
				dir = Path.GetDirectoryName (dir);
			return dir;
		}

		public int Run (params string [] args)
		{
			return Start ("dotnet", Path.Combine (AppContext.BaseDirectory, "mlaunch.dll"), args);
		}

		// The stand-in xcrun, to look at the state that a job left.
		public int Xcrun (params string [] args)
		{
			return Start (Path.Combine (Root, "stubs", "bin", "xcrun"), null, args);
		}

		/// <summary>
		/// 'first' goes before 'args' when not null, for example the mlaunch.dll path after
		/// "dotnet".
		/// </summary>
		int Start (string program, string first, string [] args)
		{
			var psi = new ProcessStartInfo (program) {
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				RedirectStandardInput = true,
			};
			if (first is not null)
				psi.ArgumentList.Add (first);
			foreach (var arg in args)
				psi.ArgumentList.Add (arg);
			// Prepended, so the tools in stubs/bin shadow those of the same name later on PATH.
			psi.Environment ["PATH"] = Path.Combine (Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable ("PATH");
			psi.Environment ["XCODE_STUB_STATE"] = State;
			psi.Environment ["TMPDIR"] = Directory.CreateDirectory (Path.Combine (State, "tmp")).FullName;
			// Kept in a field so Kill, called from another thread, reaches the running process.
			using var p = process = Process.Start (psi);
			// Closing stdin gives the child end-of-file instead of an input it could wait on.
			p.StandardInput.Close ();
			// Stderr is drained in the background while stdout is read. Reading them one after the
			// other could block once the child fills the unread pipe.
			var stderr = p.StandardError.ReadToEndAsync ();
			Output = p.StandardOutput.ReadToEnd ();
			p.WaitForExit ();
			Error = stderr.Result;
			return ExitCode = p.ExitCode;
		}

		// An app bundle whose executable prints its arguments and the MLAUNCH_TEST variable, then exits with 3.
		public string CreateApp (string bundleId = "com.example.hello", string script = null)
		{
			// The bundle id is part of the path, so apps with different ids don't overwrite each
			// other.
			var app = Path.Combine (State, "build", bundleId, "Hello.app");
			Directory.CreateDirectory (app);
			File.WriteAllText (Path.Combine (app, "Info.plist"), $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<plist version=""1.0""><dict>
<key>CFBundleIdentifier</key><string>{bundleId}</string>
<key>CFBundleExecutable</key><string>Hello</string>
<key>CFBundleName</key><string>Hello</string>
</dict></plist>");
			var exe = Path.Combine (app, "Hello");
			File.WriteAllText (exe, script ?? "#!/bin/sh\necho \"args: $*\"\necho \"env: $MLAUNCH_TEST\"\nexit 3\n");
			// 0x1ED is octal 0755: rwx for the owner, r-x for group and others.
			File.SetUnixFileMode (exe, (UnixFileMode) 0x1ED);
			return app;
		}

		public void Kill ()
		{
			// Kills the whole process tree, not just dotnet. It does nothing before the first run.
			process?.Kill (true);
		}

		public void Dispose ()
		{
			Directory.Delete (State, true);
		}
	}
}

/*
 * Exercises mlaunch's simulator commands end to end against an iOS 18.0 iPhone 16 simulator. Every
 * test creates its own disposable Mlaunch and passes it command-line options through Run. It then
 * checks the exit code and the files written under that instance's State directory, its Output or
 * Error text, or the state of the resulting process or device.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

using Xunit;

namespace Xamarin.Launcher.Tests {
	public class SimulatorTests {
		/// <summary>
		/// Runtime doubles as the identifier expected in the listing XML and as the key for the
		/// simctl JSON lookup.
		/// </summary>
		const string Runtime = "com.apple.CoreSimulator.SimRuntime.iOS-18-0";
		const string Device = ":v2:runtime=" + Runtime + ",devicetype=com.apple.CoreSimulator.SimDeviceType.iPhone-16";

		[Fact]
		public void ListSimulators ()
		{
			using var mlaunch = new Mlaunch ();
			var xml = Path.Combine (mlaunch.State, "sims.xml");
			Assert.Equal (0, mlaunch.Run ("--listsim=" + xml));
			// Only the root's first Simulator element is examined.
			var sim = XDocument.Load (xml).Root.Element ("Simulator");
			Assert.Contains (Runtime, sim.Element ("SupportedRuntimes").Elements ("SimRuntime").Select (v => v.Element ("Identifier").Value));
			Assert.Contains ("iPhone 16", sim.Element ("SupportedDeviceTypes").Elements ("SimDeviceType").Select (v => v.Element ("Name").Value));
			var device = sim.Element ("AvailableDevices").Elements ("SimDevice").First (v => v.Attribute ("Name").Value == "iPhone 16");
			Assert.Equal (Runtime, device.Element ("SimRuntime").Value);
			// The listed DataPath must name a directory that really exists on disk, not just a
			// well-formed path.
			Assert.True (Directory.Exists (device.Element ("DataPath").Value));
		}

		// Installed and launched in one run; --quiet-simulator leaves the Simulator app closed.
		[Fact]
		public void InstallAndLaunchByBundleId ()
		{
			using var mlaunch = new Mlaunch ();
			var stdout = Path.Combine (mlaunch.State, "stdout.txt");
			// The expected stdout proves that --argument and --setenv both reached the launched
			// app.
			Assert.Equal (0, mlaunch.Run ("--installsim=" + mlaunch.CreateApp (), "--launchsimbundleid=com.example.hello", "--device=" + Device, "--quiet-simulator", "--argument=first", "--setenv=MLAUNCH_TEST=value", "--stdout=" + stdout, "--wait-for-exit"));
			Assert.Equal ("args: first\nenv: value\n", File.ReadAllText (stdout));
			Assert.False (File.Exists (Path.Combine (mlaunch.State, "CoreSimulator", "Simulator.devices")));
		}

		// The app waits, stopped, for a debugger to resume it.
		[Fact]
		public void DebugSimLeavesTheAppStopped ()
		{
			using var mlaunch = new Mlaunch ();
			Assert.Equal (0, mlaunch.Run ("--debugsim=" + mlaunch.CreateApp (), "--device=" + Device, "--wait-for-exit=false"));
			// Single fails the test if zero or several pid files exist anywhere under State.
			var pidFile = Directory.GetFiles (mlaunch.State, "com.example.hello.pid", SearchOption.AllDirectories).Single ();
			using var record = JsonDocument.Parse (File.ReadAllText (pidFile));
			// The pid file is JSON whose processIdentifier field holds the launched app's process
			// id.
			using var app = Process.GetProcessById (record.RootElement.GetProperty ("processIdentifier").GetInt32 ());
			try {
				Assert.Equal ('T', DeviceTests.StateOf (app.Id));
			} finally {
				// Killing in finally keeps the stopped process from lingering even when the
				// assertion fails.
				app.Kill ();
			}
		}

		[Fact]
		public void LaunchSimWaitsForExit ()
		{
			using var mlaunch = new Mlaunch ();
			// Because the script sleeps before echoing done, seeing done in stdout shows Run
			// returned only after the app exited.
			var app = mlaunch.CreateApp (script: "#!/bin/sh\necho \"args: $*\"\necho oops >&2\nsleep 1\necho done\n");
			var stdout = Path.Combine (mlaunch.State, "stdout.txt");
			var stderr = Path.Combine (mlaunch.State, "stderr.txt");
			Assert.Equal (0, mlaunch.Run ("--launchsim=" + app, "--device=" + Device, "--stdout=" + stdout, "--stderr=" + stderr, "--wait-for-exit", "--", "tail"));
			// Arguments after "--" arrive prefixed, so "tail" becomes "--app-arg tail".
			Assert.Equal ("args: --app-arg tail\ndone\n", File.ReadAllText (stdout));
			Assert.Equal ("oops\n", File.ReadAllText (stderr));
		}

		[Fact]
		public void LaunchSimulatorBootsTheDevice ()
		{
			using var mlaunch = new Mlaunch ();
			Assert.Equal (0, mlaunch.Run ("--launchsimulator", "--device=" + Device));
			Assert.Equal (0, mlaunch.Xcrun ("simctl", "list", "devices", "--json"));
			// Output holds the simctl stdout captured by the preceding Xcrun call.
			using var json = JsonDocument.Parse (mlaunch.Output);
			var device = json.RootElement.GetProperty ("devices").GetProperty (Runtime).EnumerateArray ().First (v => v.GetProperty ("name").GetString () == "iPhone 16");
			Assert.Equal ("Booted", device.GetProperty ("state").GetString ());
		}

		/// <summary>
		/// Cases cover a missing app path, an unknown UDID, an unrecognized device key and a bundle
		/// id that is not installed.
		/// </summary>
		[Theory]
		[InlineData ("error ML0069:", "--launchsim=/no/such/App.app")]
		[InlineData ("error ML1216:", "--launchsimbundleid=com.example.hello", "--device=:v2:udid=NO-SUCH-UDID")]
		[InlineData ("error ML1216:", "--launchsimulator", "--device=:v2:color=red")]
		[InlineData ("error ML1210:", "--launchsimbundleid=com.example.notinstalled", "--device=" + Device)]
		public void SimulatorErrors (string error, params string [] args)
		{
			using var mlaunch = new Mlaunch ();
			Assert.NotEqual (0, mlaunch.Run (args));
			// The code is matched as a substring anywhere in the error text.
			Assert.Contains (error, mlaunch.Error);
		}
	}
}

using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using Xunit;

namespace Xamarin.Launcher.Tests {
	// The device jobs through devicectl (Xcode 16), against the stand-in's default devices.
	public class DeviceTests {
		internal const string iPhone = "--devname=Stub iPhone";
		internal const string iPhoneFolder = "Devices/3D7C5A1E-6B2F-4C8A-9E41-7F0B2D6C8A15";
		/// <summary>
		/// exec replaces the shell with sleep, so the pid that mlaunch reports stays the pid of the
		/// process that runs for 60 seconds, long enough for a test to check and kill it.
		/// </summary>
		internal const string SleepScript = "#!/bin/sh\necho started\nexec sleep 60\n";

		// Both routes on (devicectl and MobileDevice): each device once, as devicectl sees it.
		[Fact]
		public void ListDevices ()
		{
			using var mlaunch = new Mlaunch ();
			Assert.Equal (0, mlaunch.Run ("--listdev", "--timeout=1"));
			Assert.Equal ("Stub iPhone: 00008110-001A2B3C4D5E801E\nStub iPad: 00008103-000C19A83E68801E\n", mlaunch.Output);

			var xml = Path.Combine (mlaunch.State, "devices.xml");
			// The XML goes to the file named in --listdev=, not to standard output;
			// --list-extra-data adds the version, interface and chip fields checked below.
			Assert.Equal (0, mlaunch.Run ("--listdev=" + xml, "--output-format=xml", "--list-extra-data", "--timeout=1"));
			var device = XDocument.Load (xml).Root.Elements ("Device").Single (v => v.Element ("Name").Value == "Stub iPhone");
			Assert.Equal ("17.5.1", device.Element ("ProductVersion").Value);
			Assert.Equal ("Usb", device.Element ("InterfaceType").Value);
			Assert.Equal ("7364823094823454", device.Element ("UniqueChipID").Value);
		}

		[Fact]
		public void InstallAndUninstall ()
		{
			using var mlaunch = new Mlaunch ();
			Assert.Equal (0, mlaunch.Run ("--installdev=" + mlaunch.CreateApp (), iPhone));
			Assert.Equal (0, mlaunch.Run ("--isappinstalled=com.example.hello", iPhone));
			Assert.Equal (0, mlaunch.Run ("--uninstalldevbundleid=com.example.hello", iPhone));
			Assert.Equal (1, mlaunch.Run ("--isappinstalled=com.example.hello", iPhone));
			Assert.Contains ("The application 'com.example.hello' is not installed", mlaunch.Output);
		}

		[Fact]
		public void LaunchWaitsForExit ()
		{
			using var mlaunch = new Mlaunch ();
			var app = mlaunch.CreateApp ();
			Assert.Equal (0, mlaunch.Run ("--installdev=" + app, iPhone));
			// With --wait-for-exit, mlaunch's exit code is the app's: CreateApp's script echoes
			// its arguments and MLAUNCH_TEST, then exits with 3.
			Assert.Equal (3, mlaunch.Run ("--launchdevbundleid=com.example.hello", iPhone, "--argument=first", "--setenv=MLAUNCH_TEST=value", "--wait-for-exit"));
			Assert.Contains ("args: first\nenv: value\n", mlaunch.Output);
			Assert.Contains ("The app 'com.example.hello' exited with exit code 3", mlaunch.Output);
			// Words after -- reach the app, which, as the expected output shows, receives them
			// with --app-arg before them.
			Assert.Equal (3, mlaunch.Run ("--launchdev=" + app, iPhone, "--wait-for-exit", "--", "tail"));
			Assert.Contains ("args: --app-arg tail\n", mlaunch.Output);
			Assert.Equal (3, mlaunch.Run ("--debugdev=" + app, iPhone, "--wait-for-exit"));
		}

		internal static string DeviceJson (Mlaunch mlaunch) => Path.Combine (mlaunch.State, iPhoneFolder, "device.json");

		internal static void Edit (Mlaunch mlaunch, string from, string to)
		{
			// Rewrites device.json as text, so every occurrence of the quoted value changes;
			// device.json must already exist, which an earlier mlaunch job ensures.
			File.WriteAllText (DeviceJson (mlaunch), File.ReadAllText (DeviceJson (mlaunch)).Replace (from, to));
		}

		[Fact]
		public void LaunchWaitsForUnlock ()
		{
			using var mlaunch = new Mlaunch ();
			Assert.Equal (0, mlaunch.Run ("--installdev=" + mlaunch.CreateApp (), iPhone));
			Edit (mlaunch, "\"unlocked\"", "\"locked\"");
			// Runs on another task because the launch blocks while the device is locked; after
			// three seconds it must still be pending, and setting lockState back to unlocked lets
			// it run the app and return its exit code 3.
			var launch = Task.Run (() => mlaunch.Run ("--launchdevbundleid=com.example.hello", iPhone, "--wait-for-unlock", "--wait-for-exit"));
			Thread.Sleep (3000);
			Assert.False (launch.IsCompleted);
			Edit (mlaunch, "\"locked\"", "\"unlocked\"");
			Assert.Equal (3, launch.Result);
		}

		internal static int Launch (Mlaunch mlaunch, params string [] options)
		{
			// Without --wait-for-exit the launch returns 0 once the app has started, and the pid
			// is read from the "with pid N" text; com.example.sleep must be installed first.
			Assert.Equal (0, mlaunch.Run (new [] { "--launchdevbundleid=com.example.sleep", iPhone }.Concat (options).ToArray ()));
			return int.Parse (Regex.Match (mlaunch.Output, "with pid ([0-9]+)").Groups [1].Value);
		}

		// The process's state letter in /proc (R, S, T: stopped, Z: exited, not reaped), or null when there is no such process.
		internal static char? StateOf (int pid)
		{
			var stat = $"/proc/{pid}/stat";
			// The state letter follows the ") " that closes the command name: "1234 (sleep) S 1 …"
			// splits into "1234 (sleep" and "S 1 …", giving 'S'.
			return File.Exists (stat) ? File.ReadAllText (stat).Split (") ") [1] [0] : null;
		}

		/// <summary>
		/// A zombie has exited but keeps its /proc entry until reaped, so it counts as not running.
		/// </summary>
		internal static bool IsRunning (int pid) => StateOf (pid) is char state && state != 'Z';

		[Fact]
		public void KillByPid ()
		{
			using var mlaunch = new Mlaunch ();
			Assert.Equal (0, mlaunch.Run ("--installdev=" + mlaunch.CreateApp ("com.example.sleep", SleepScript), iPhone));
			var pid = Launch (mlaunch);
			Assert.True (IsRunning (pid));
			Assert.Equal (0, mlaunch.Run ("--killdev=" + pid, iPhone));
			Assert.False (IsRunning (pid));
		}

		// Two crash reports on "Stub iPhone": Hello-1.ips ("first") and Hello-2.ips ("second"); returns their folder.
		internal static string CreateCrashReports (Mlaunch mlaunch)
		{
			Assert.Equal (0, mlaunch.Run ("--listdev", "--use-amdevice:false"));
			var crashes = Directory.CreateDirectory (Path.Combine (mlaunch.State, iPhoneFolder, "crashes")).FullName;
			File.WriteAllText (Path.Combine (crashes, "Hello-1.ips"), "first");
			File.WriteAllText (Path.Combine (crashes, "Hello-2.ips"), "second");
			return crashes;
		}

		[Fact]
		public void CrashReports ()
		{
			using var mlaunch = new Mlaunch ();
			CreateCrashReports (mlaunch);
			var list = Path.Combine (mlaunch.State, "list.txt");
			Assert.Equal (0, mlaunch.Run ("--list-crash-reports=" + list, iPhone));
			// Sorted before comparing, since the order of the list is not checked.
			Assert.Equal (new [] { "Hello-1.ips", "Hello-2.ips" }, File.ReadAllLines (list).OrderBy (v => v));

			var one = Path.Combine (mlaunch.State, "one.ips");
			Assert.Equal (0, mlaunch.Run ("--download-crash-report=Hello-2.ips", "--download-crash-report-to=" + one, iPhone));
			Assert.Equal ("second", File.ReadAllText (one));

			var all = Directory.CreateDirectory (Path.Combine (mlaunch.State, "all")).FullName;
			Assert.Equal (0, mlaunch.Run ("--download-crash-reports-to=" + all, iPhone));
			Assert.Equal ("first", File.ReadAllText (Path.Combine (all, "Hello-1.ips")));
		}

		[Fact]
		public void DeviceLookup ()
		{
			using var mlaunch = new Mlaunch ();
			// The device is found by its UDID too, so exit code 1 comes from the missing app, not
			// from the lookup.
			Assert.Equal (1, mlaunch.Run ("--isappinstalled=com.example.hello", "--devname=00008110-001A2B3C4D5E801E"));
			Assert.Contains ("is not installed", mlaunch.Output);
			Assert.NotEqual (0, mlaunch.Run ("--isappinstalled=com.example.hello", "--devname=No Such Device"));
			Assert.Contains ("error HE0007: Could not connect to the device 'No Such Device'", mlaunch.Error);
		}
	}
}

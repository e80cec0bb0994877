using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

using Xunit;

using static Xamarin.Launcher.Tests.DeviceTests;

namespace Xamarin.Launcher.Tests {
	// The jobs that go through the MobileDevice framework (AMDevice), against its stand-in.
	public class MobileDeviceTests {
		/// <summary>
		/// Turns devicectl off for a job, so it goes through the MobileDevice framework.
		/// </summary>
		const string NoDeviceCtl = "--use-device-ctl:false";

		[Fact]
		public void ListDevicesWithExtraData ()
		{
			using var mlaunch = new Mlaunch ();
			// Here the XML is read from standard output, since --listdev names no file.
			Assert.Equal (0, mlaunch.Run ("--listdev", "--output-format=xml", "--timeout=1", NoDeviceCtl));
			var devices = XDocument.Parse (mlaunch.Output).Root.Elements ("Device").ToList ();
			// Sorted, because the order of the devices is not checked.
			Assert.Equal (new [] { "Stub iPad", "Stub iPhone" }, devices.Select (v => v.Element ("Name").Value).OrderBy (v => v));
			var iphone = devices.Single (v => v.Element ("Name").Value == "Stub iPhone");
			Assert.Equal ("False", iphone.Element ("IsLocked").Value);
			Assert.Equal ("D73AP", iphone.Element ("HardwareModel").Value);
		}

		[Fact]
		public void InstallListKillAndUninstallApps ()
		{
			using var mlaunch = new Mlaunch ();
			var app = mlaunch.CreateApp ("com.example.sleep", SleepScript);
			Assert.Equal (0, mlaunch.Run ("--installdev=" + app, iPhone, NoDeviceCtl));
			Assert.Contains ("Application bundle 'com.example.sleep' installed on 'Stub iPhone'", mlaunch.Output);
			Assert.Equal (0, mlaunch.Run ("--isappinstalled=com.example.sleep", iPhone, NoDeviceCtl));
			var pid = Launch (mlaunch);
			// The pid of the app launched by the default route must show in the app list; both
			// streams are searched, since which one carries the list is not checked.
			Assert.Equal (0, mlaunch.Run ("--listapps", iPhone));
			Assert.Contains ($"<integer>{pid}</integer>", mlaunch.Error + mlaunch.Output);
			// --killdev is given the app's path here, and must still end the process launched from
			// it.
			Assert.Equal (0, mlaunch.Run ("--killdev=" + app, iPhone));
			Assert.False (IsRunning (pid));
			pid = Launch (mlaunch, NoDeviceCtl);
			// detached when mlaunch ended, the app runs on
			Assert.True (IsRunning (pid));
			Assert.Equal (0, mlaunch.Run ("--killdev=" + pid, iPhone, NoDeviceCtl));
			Assert.False (IsRunning (pid));
			Assert.Equal (0, mlaunch.Run ("--uninstalldevbundleid=com.example.sleep", iPhone, NoDeviceCtl));
			Assert.Equal (1, mlaunch.Run ("--isappinstalled=com.example.sleep", iPhone, NoDeviceCtl));
		}

		[Fact]
		public void LaunchWaitsForExit ()
		{
			using var mlaunch = new Mlaunch ();
			var app = mlaunch.CreateApp ();
			Assert.Equal (0, mlaunch.Run ("--installdev=" + app, iPhone, NoDeviceCtl));
			// Unlike the devicectl route, mlaunch exits with 0 here although the app exits with 3;
			// the app's code appears only in the termination message.
			Assert.Equal (0, mlaunch.Run ("--launchdev=" + app, iPhone, NoDeviceCtl, "--argument=first", "--setenv=MLAUNCH_TEST=value", "--wait-for-exit"));
			Assert.Contains ("args: first\nenv: value\n", mlaunch.Output);
			Assert.Contains ("Application 'com.example.hello' terminated (with exit code '3'", mlaunch.Output);
		}

		// "Stub iPad" is reached over Wi-Fi.
		[Fact]
		public void LaunchOnWirelessDevice ()
		{
			using var mlaunch = new Mlaunch ();
			Assert.Equal (0, mlaunch.Run ("--installdev=" + mlaunch.CreateApp (), "--devname=Stub iPad", NoDeviceCtl));
			Assert.Equal (0, mlaunch.Run ("--launchdevbundleid=com.example.hello", "--devname=Stub iPad", NoDeviceCtl, "--wait-for-exit"));
			Assert.Contains ("terminated (with exit code '3'", mlaunch.Output);
		}

		// lldb's commands file connects to the debugserver's forwarded port and attaches to the launched app.
		[Fact]
		public void DebugPreparesLldb ()
		{
			using var mlaunch = new Mlaunch ();
			var appex = CreateAppWithExtension (mlaunch, "com.apple.share-services", "#!/bin/sh\necho extension\n");
			// The app is two folders above the extension: Hello.app/PlugIns/Ext.appex.
			var app = Path.GetDirectoryName (Path.GetDirectoryName (appex));
			Assert.Equal (0, mlaunch.Run ("--installdev=" + app, iPhone, NoDeviceCtl));
			Assert.Equal (0, mlaunch.Run ("--debugdev=" + app, iPhone, NoDeviceCtl));
			// mlaunch prints the lldb command with the path of a commands file, which the test
			// reads and then deletes.
			var file = Regex.Match (mlaunch.Output, "You must now execute:\nlldb -s (.+)\n").Groups [1].Value;
			var commands = File.ReadAllText (file);
			File.Delete (file);
			Assert.Matches ("script mtouch_connect_url=\"connect://127.0.0.1:[0-9]+\"\n", commands);
			Assert.Contains ("attach " + Regex.Match (mlaunch.Output, "with pid ([0-9]+)").Groups [1].Value + "\n", commands);

			// an observed extension is left stopped for the debugger, and mlaunch waits for it
			var observe = Task.Run (() => mlaunch.Run ("--debugdev=" + app, "--observe-extension=" + appex, iPhone));
			// Still running after five seconds means it waits; Kill ends mlaunch's whole process
			// tree, after which the job must end without an unhandled exception on its error
			// stream.
			Assert.False (observe.Wait (5000));
			mlaunch.Kill ();
			observe.Wait ();
			Assert.DoesNotContain ("Unhandled exception", mlaunch.Error);
		}

		[Fact]
		public void CrashReports ()
		{
			using var mlaunch = new Mlaunch ();
			var crashes = CreateCrashReports (mlaunch);
			var list = Path.Combine (mlaunch.State, "list.txt");
			Assert.Equal (0, mlaunch.Run ("--list-crash-reports=" + list, iPhone, NoDeviceCtl));
			Assert.Equal (new [] { "Hello-1.ips", "Hello-2.ips" }, File.ReadAllLines (list).Order ());

			// a report that could not be saved (the target exists) stays on the device
			var one = Path.Combine (mlaunch.State, "one.ips");
			File.WriteAllText (one, "old");
			// The same arguments run twice: first onto a target file that exists, then onto one
			// that does not.
			string [] downloadOne = ["--download-crash-report=Hello-2.ips", "--download-crash-report-to=" + one, "--delete-crash-report", iPhone, NoDeviceCtl];
			Assert.Equal (0, mlaunch.Run (downloadOne));
			Assert.Contains ("warning ML1026:", mlaunch.Error);
			// Both reports stay on the device after the save that failed, although the job still
			// exits with 0.
			Assert.Equal (2, Directory.GetFiles (crashes).Length);
			File.Delete (one);
			Assert.Equal (0, mlaunch.Run (downloadOne));
			Assert.Equal ("second", File.ReadAllText (one));
			// After a saved download, --delete-crash-report removes only that report, leaving
			// Hello-1.ips.
			Assert.Equal (new [] { "Hello-1.ips" }, Directory.GetFiles (crashes).Select (Path.GetFileName));
			var all = Directory.CreateDirectory (Path.Combine (mlaunch.State, "all")).FullName;
			// A Hello-1.ips already in the target folder keeps the remaining report on the device
			// on the first run; once it is removed, the second run saves it and empties crashes/.
			File.WriteAllText (Path.Combine (all, "Hello-1.ips"), "old");
			string [] downloadAll = ["--download-crash-reports-to=" + all, "--delete-crash-report", iPhone, NoDeviceCtl];
			Assert.Equal (0, mlaunch.Run (downloadAll));
			Assert.Single (Directory.GetFiles (crashes));
			File.Delete (Path.Combine (all, "Hello-1.ips"));
			Assert.Equal (0, mlaunch.Run (downloadAll));
			Assert.Equal ("first", File.ReadAllText (Path.Combine (all, "Hello-1.ips")));
			Assert.Empty (Directory.GetFiles (crashes));
		}

		[Fact]
		public void LogShowsTheDeviceLog ()
		{
			using var mlaunch = new Mlaunch ();
			Assert.Equal (0, mlaunch.Run ("--installdev=" + mlaunch.CreateApp (), iPhone, NoDeviceCtl));
			// --logdev follows the log and does not end by itself, so it runs on a task and is
			// killed; Output is set only once the killed process's standard output closes.
			var log = Task.Run (() => mlaunch.Run ("--logdev", iPhone));
			// the log is followed until mlaunch is stopped
			Assert.False (log.Wait (3000));
			mlaunch.Kill ();
			log.Wait ();
			// The install above wrote an installd line to the device's syslog, which the followed
			// log must show.
			Assert.Contains ("installd", mlaunch.Output);
			Assert.Contains ("Installed com.example.hello", mlaunch.Output);
		}

		[Fact]
		public void RebootAndShutdown ()
		{
			using var mlaunch = new Mlaunch ();
			// Reboot and shutdown take the default route, as NoDeviceCtl is not given.
			Assert.Equal (0, mlaunch.Run ("--rebootdev", iPhone));
			Assert.Contains ("Rebooted 'Stub iPhone'", mlaunch.Output);
			Assert.Equal (0, mlaunch.Run ("--shutdowndev", iPhone));
			// Spaces are removed because device.json is written indented, with a space after each
			// colon.
			Assert.Contains ("\"bootState\":\"shutdown\"", File.ReadAllText (DeviceJson (mlaunch)).Replace (" ", ""));
			// Once the device is shut down, a reboot fails with ML1035.
			Assert.NotEqual (0, mlaunch.Run ("--rebootdev", iPhone));
			Assert.Contains ("error ML1035:", mlaunch.Error);
		}

		[Fact]
		public void UnpairedDevice ()
		{
			using var mlaunch = new Mlaunch ();
			// Creates the device folders from the defaults before device.json is edited, as
			// CreateCrashReports does.
			Assert.Equal (0, mlaunch.Run ("--listdev", "--use-amdevice:false"));
			// With the iPhone marked unpaired in device.json, the MobileDevice install must fail
			// with ML1900.
			Edit (mlaunch, "\"paired\"", "\"unpaired\"");
			Assert.NotEqual (0, mlaunch.Run ("--installdev=" + mlaunch.CreateApp (), iPhone, NoDeviceCtl));
			Assert.Contains ("error ML1900:", mlaunch.Error);
		}

		// An app with an extension in its PlugIns, at the extension point given; the extension runs 'script'.
		static string CreateAppWithExtension (Mlaunch mlaunch, string extensionPoint, string script)
		{
			var app = mlaunch.CreateApp ();
			var appex = Directory.CreateDirectory (Path.Combine (app, "PlugIns", "Ext.appex")).FullName;
			// The extension's bundle id sits under com.example.hello, CreateApp's default, and
			// NSExtensionPointIdentifier sets which extension point it belongs to.
			File.WriteAllText (Path.Combine (appex, "Info.plist"), $"<plist version=\"1.0\"><dict><key>CFBundleIdentifier</key><string>com.example.hello.ext</string><key>CFBundleExecutable</key><string>Ext</string><key>NSExtension</key><dict><key>NSExtensionPointIdentifier</key><string>{extensionPoint}</string></dict></dict></plist>");
			File.WriteAllText (Path.Combine (appex, "Ext"), script);
			// The same file mode that CreateApp gives the app's executable.
			File.SetUnixFileMode (Path.Combine (appex, "Ext"), (UnixFileMode) 0x1ED);
			return appex;
		}

		static string DeviceLog (Mlaunch mlaunch) => File.ReadAllText (Path.Combine (mlaunch.State, iPhoneFolder, "syslog"));

		[Fact]
		public void ObserveExtension ()
		{
			using var mlaunch = new Mlaunch ();
			var appex = CreateAppWithExtension (mlaunch, "com.apple.share-services", "#!/bin/sh\necho \"$* $MLAUNCH_TEST\"\nexit 3\n");
			string [] observe = ["--launchdevbundleid=none", "--observe-extension=" + appex, "--argument=one", "--setenv=MLAUNCH_TEST=calm", iPhone, "-v"];
			// Before the install, the job fails with ML0047 and exit code 1; after it, the
			// extension gets the --argument and --setenv values, printing "one calm", and its exit
			// code 3 is reported.
			Assert.Equal (1, mlaunch.Run (observe));
			Assert.Contains ("error ML0047:", mlaunch.Error);
			Assert.Equal (0, mlaunch.Run ("--installdev=" + Path.GetDirectoryName (Path.GetDirectoryName (appex)), iPhone));
			Assert.Equal (0, mlaunch.Run (observe));
			Assert.Contains ("one calm\n", mlaunch.Output);
			Assert.Matches ("Process '[0-9]+' exited with exit code 3 ", mlaunch.Output);
			Assert.DoesNotContain ("ML0015", mlaunch.Error);
		}

		// SpringBoard runs the widget when the notification center is shown; the home button is pressed once it ends.
		[Fact]
		public void TodayView ()
		{
			using var mlaunch = new Mlaunch ();
			var appex = CreateAppWithExtension (mlaunch, "com.apple.widget-extension", "#!/bin/sh\necho widget\n");
			Assert.Equal (0, mlaunch.Run ("--installdev=" + Path.GetDirectoryName (Path.GetDirectoryName (appex)), iPhone));
			// The todayviewforextensions: prefix is followed by the extension's bundle id, and the
			// widget's own output must reach mlaunch's output.
			Assert.Equal (0, mlaunch.Run ("--launchdevbundleid=todayviewforextensions:com.example.hello.ext", "--observe-extension=" + appex, iPhone, "-v"));
			Assert.Contains ("widget\n", mlaunch.Output);
			Assert.Contains ("Pressed home button on device: 'Stub iPhone'", mlaunch.Output);
			// (.|\n)* lets the match span lines, so the log must show the notification center
			// being shown before it is closed.
			Assert.Matches ("Showing the notification center(.|\n)*closing the notification center", DeviceLog (mlaunch));
		}

		// The assets are served before the app runs, and mlaunch waits for the app.
		[Fact]
		public void ProvideAssets ()
		{
			using var mlaunch = new Mlaunch ();
			var app = mlaunch.CreateApp ();
			Assert.Equal (0, mlaunch.Run ("--installdev=" + app, iPhone, NoDeviceCtl));
			// The app's own folder is given as the assets, and there is no --wait-for-exit, yet
			// the termination with code 3 must be reported.
			Assert.Equal (0, mlaunch.Run ("--launchdev=" + app, "--provide-assets=" + app, iPhone, NoDeviceCtl));
			Assert.Contains ("Application 'com.example.hello' terminated (with exit code '3'", mlaunch.Output);
			Assert.Contains ("Serving the on-demand resources of " + app, DeviceLog (mlaunch));
		}

		// A tunnel from a device port (a listener here: the stand-in's device ports are this machine's) to a Mac port;
		// bytes cross it both ways, then both ends close, which ends it.
		static int Tunnel (Mlaunch mlaunch, params string [] options)
		{
			// Port 0 lets the system choose a free port for the device end.
			using var server = new TcpListener (IPAddress.Loopback, 0);
			server.Start ();
			// FreePort's listener is already stopped, leaving the port free for mlaunch to listen
			// on as the Mac end.
			var macPort = FreePort ();
			var run = Task.Run (() => mlaunch.Run (options.Append ($"--tcp-tunnel={((IPEndPoint) server.LocalEndpoint).Port}:{macPort}").ToArray ()));
			try {
				// Connect retries until mlaunch listens on the Mac port; the accept then returns
				// the connection that mlaunch opened to the device end.
				using (var client = Connect (macPort))
				using (var device = server.AcceptTcpClient ()) {
					client.GetStream ().Write (Encoding.ASCII.GetBytes ("ping"));
					Assert.Equal ("ping", Read (device.GetStream (), 4));
					device.GetStream ().Write (Encoding.ASCII.GetBytes ("pong"));
					Assert.Equal ("pong", Read (client.GetStream (), 4));
				}
				// Closing both ends above must make mlaunch exit on its own within 30 seconds.
				Assert.True (run.Wait (30000));
				return run.Result;
			} finally {
				// When an assertion fails or an exception is thrown, mlaunch may still be running,
				// so it is killed and the task can end.
				if (!run.IsCompleted)
					mlaunch.Kill ();
			}
		}

		[Fact]
		public void TcpTunnel ()
		{
			using var mlaunch = new Mlaunch ();
			Assert.Equal (0, Tunnel (mlaunch, iPhone));
		}

		[Fact]
		public void LaunchWithTcpTunnel ()
		{
			using var mlaunch = new Mlaunch ();
			var app = mlaunch.CreateApp ();
			Assert.Equal (0, mlaunch.Run ("--installdev=" + app, iPhone));
			// Installed through the default route; the launch with a tunnel must both carry the
			// bytes and report the launch with its pid.
			Assert.Equal (0, Tunnel (mlaunch, "--launchdev=" + app, iPhone));
			Assert.Contains ("The app 'com.example.hello' launched with pid", mlaunch.Output);
		}

		static int FreePort ()
		{
			// Binding port 0 makes the system pick a free port, which is read before the listener
			// is disposed.
			using var listener = new TcpListener (IPAddress.Loopback, 0);
			listener.Start ();
			return ((IPEndPoint) listener.LocalEndpoint).Port;
		}

		static TcpClient Connect (int port)
		{
			// Tries up to 101 times, 100 ms apart: for i from 0 to 99 a refused connection is
			// caught, while at i = 100 the filter is false and the SocketException reaches the
			// caller, about ten seconds in.
			for (var i = 0; ; i++) {
				try {
					return new TcpClient ("127.0.0.1", port);
				} catch (SocketException) when (i < 100) {
					System.Threading.Thread.Sleep (100);
				}
			}
		}

		static string Read (Stream stream, int count)
		{
			var buffer = new byte [count];
			// ReadExactly blocks until count bytes have come, and throws EndOfStreamException if
			// the stream ends first.
			stream.ReadExactly (buffer);
			return Encoding.ASCII.GetString (buffer);
		}
	}
}

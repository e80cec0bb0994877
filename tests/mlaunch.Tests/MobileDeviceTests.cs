using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

using Xunit;

using static Xamarin.Launcher.Tests.DeviceTests;

namespace Xamarin.Launcher.Tests {
	// The jobs that go through the MobileDevice framework (AMDevice), against its stand-in.
	public class MobileDeviceTests {
		const string NoDeviceCtl = "--use-device-ctl:false";

		static string DeviceJson (Mlaunch mlaunch) => Path.Combine (mlaunch.State, iPhoneFolder, "device.json");

		[Fact]
		public void ListDevicesWithExtraData ()
		{
			using var mlaunch = new Mlaunch ();
			Assert.Equal (0, mlaunch.Run ("--listdev", "--output-format=xml", "--timeout=1", NoDeviceCtl));
			var devices = XDocument.Parse (mlaunch.Output).Root.Elements ("Device").ToList ();
			Assert.Equal (new [] { "Stub iPad", "Stub iPhone" }, devices.Select (v => v.Element ("Name").Value).OrderBy (v => v));
			var iphone = devices.Single (v => v.Element ("Name").Value == "Stub iPhone");
			Assert.Equal ("False", iphone.Element ("IsLocked").Value);
			Assert.Equal ("D73AP", iphone.Element ("HardwareModel").Value);
		}

		[Fact]
		public void InstallListAndKillApps ()
		{
			using var mlaunch = new Mlaunch ();
			var app = mlaunch.CreateApp ("com.example.sleep", SleepScript);
			Assert.Equal (0, mlaunch.Run ("--installdev=" + app, iPhone, NoDeviceCtl));
			Assert.Contains ("Application bundle 'com.example.sleep' installed on 'Stub iPhone'", mlaunch.Output);
			Assert.Equal (0, mlaunch.Run ("--isappinstalled=com.example.sleep", iPhone, NoDeviceCtl));
			var pid = Launch (mlaunch);
			Assert.Equal (0, mlaunch.Run ("--listapps", iPhone));
			Assert.Contains ($"<integer>{pid}</integer>", mlaunch.Error + mlaunch.Output);
			Assert.Equal (0, mlaunch.Run ("--killdev=" + app, iPhone));
			Assert.False (IsRunning (pid));
		}

		[Fact]
		public void LogShowsTheDeviceLog ()
		{
			using var mlaunch = new Mlaunch ();
			Assert.Equal (0, mlaunch.Run ("--installdev=" + mlaunch.CreateApp (), iPhone, NoDeviceCtl));
			Assert.Equal (0, mlaunch.Run ("--logdev", iPhone));
			Assert.Contains ("installd", mlaunch.Output);
			Assert.Contains ("Installed com.example.hello", mlaunch.Output);
		}

		[Fact]
		public void RebootAndShutdown ()
		{
			using var mlaunch = new Mlaunch ();
			Assert.Equal (0, mlaunch.Run ("--rebootdev", iPhone));
			Assert.Contains ("Rebooted 'Stub iPhone'", mlaunch.Output);
			Assert.Equal (0, mlaunch.Run ("--shutdowndev", iPhone));
			Assert.Contains ("\"bootState\":\"shutdown\"", File.ReadAllText (DeviceJson (mlaunch)).Replace (" ", ""));
			Assert.NotEqual (0, mlaunch.Run ("--rebootdev", iPhone));
			Assert.Contains ("error ML1035:", mlaunch.Error);
		}

		[Fact]
		public void UnpairedDevice ()
		{
			using var mlaunch = new Mlaunch ();
			Assert.Equal (0, mlaunch.Run ("--listdev", "--use-amdevice:false"));
			File.WriteAllText (DeviceJson (mlaunch), File.ReadAllText (DeviceJson (mlaunch)).Replace ("\"paired\"", "\"unpaired\""));
			Assert.NotEqual (0, mlaunch.Run ("--installdev=" + mlaunch.CreateApp (), iPhone, NoDeviceCtl));
			Assert.Contains ("error ML1900:", mlaunch.Error);
		}

		[Fact]
		public void TcpTunnel ()
		{
			using var mlaunch = new Mlaunch ();
			using var server = new TcpListener (IPAddress.Loopback, 0);
			server.Start ();
			var devicePort = ((IPEndPoint) server.LocalEndpoint).Port;
			var macPort = FreePort ();
			var tunnel = Task.Run (() => mlaunch.Run ($"--tcp-tunnel={devicePort}:{macPort}", iPhone));
			try {
				using var client = Connect (macPort);
				using var device = server.AcceptTcpClient ();
				client.GetStream ().Write (Encoding.ASCII.GetBytes ("ping"));
				Assert.Equal ("ping", Read (device.GetStream (), 4));
				device.GetStream ().Write (Encoding.ASCII.GetBytes ("pong"));
				Assert.Equal ("pong", Read (client.GetStream (), 4));
			} finally {
				mlaunch.Kill ();
			}
		}

		static int FreePort ()
		{
			using var listener = new TcpListener (IPAddress.Loopback, 0);
			listener.Start ();
			return ((IPEndPoint) listener.LocalEndpoint).Port;
		}

		static TcpClient Connect (int port)
		{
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
			stream.ReadExactly (buffer);
			return Encoding.ASCII.GetString (buffer);
		}
	}
}

/*
 * Checks mlaunch's command-line handling without any device job: help, version, option errors and
 * the Xcode chosen by --sdkroot. Each test runs the built mlaunch in its own state folder and
 * checks the exit code and the text of its output or error.
 */
using System.IO;

using Xunit;

namespace Xamarin.Launcher.Tests {
	public class DriverTests {
		/// <summary>
		/// The empty InlineData runs mlaunch with no arguments at all, which must print the help as
		/// well.
		/// </summary>
		[Theory]
		[InlineData ("--help")]
		[InlineData]
		public void HelpListsTheOptions (params string [] args)
		{
			using var mlaunch = new Mlaunch ();
			Assert.Equal (0, mlaunch.Run (args));
			Assert.Contains ("Usage is: Xamarin.Launcher [options]", mlaunch.Output);
			Assert.Contains ("--listsim=VALUE", mlaunch.Output);
			Assert.Contains ("--tcp-tunnel[=VALUE]", mlaunch.Output);
		}

		[Fact]
		public void Version ()
		{
			using var mlaunch = new Mlaunch ();
			Assert.Equal (0, mlaunch.Run ("--version"));
			Assert.StartsWith ("Xamarin.Launcher 1.1.109", mlaunch.Output);
		}

		/// <summary>
		/// Each row gives the start of the expected error and the arguments that cause it; every
		/// row must fail with a nonzero exit code.
		/// </summary>
		[Theory]
		[InlineData ("error ML1001: Could not find the app '/no/such/dir/App.app'", "--launchdev=/no/such/dir/App.app")]
		[InlineData ("error ML0002:", "--setenv=NOVALUE")]
		[InlineData ("error ML0018:", "--no-such-option")]
		[InlineData ("error ML0026:", "--output-format=json")]
		[InlineData ("error ML0026: Could not parse the command line argument '--tcp-tunnel-mode': No --tcp-tunnel specified", "--tcp-tunnel-mode=outbound")]
		[InlineData ("error ML0026:", "--tcp-tunnel=1:2", "--tcp-tunnel-host=nowhere")]
		[InlineData ("error ML1907:", "--launchsimwatch=App.app")]
		[InlineData ("error ML0026:", "--wait-for-exit=maybe")]
		[InlineData ("error ML0081:", "--download-crash-report=crash.ips")]
		[InlineData ("error ML0055:", "--sdkroot=/no/such/Xcode.app", "--listdev")]
		public void OptionErrors (string error, params string [] args)
		{
			using var mlaunch = new Mlaunch ();
			Assert.NotEqual (0, mlaunch.Run (args));
			Assert.Contains (error, mlaunch.Error);
		}

		/// <summary>
		/// A minimal Xcode.app inside the state folder, with Contents/MacOS/Xcode and
		/// Contents/Developer; a null version leaves out version.plist, and with it the version.
		/// </summary>
		static string CreateXcode (Mlaunch mlaunch, string version)
		{
			var xcode = Path.Combine (mlaunch.State, "Xcode.app");
			Directory.CreateDirectory (Path.Combine (xcode, "Contents", "MacOS"));
			Directory.CreateDirectory (Path.Combine (xcode, "Contents", "Developer"));
			File.WriteAllText (Path.Combine (xcode, "Contents", "MacOS", "Xcode"), "");
			if (version is not null)
				File.WriteAllText (Path.Combine (xcode, "Contents", "version.plist"), $"<plist version=\"1.0\"><dict><key>CFBundleShortVersionString</key><string>{version}</string></dict></plist>");
			return xcode;
		}

		[Fact]
		public void XcodeErrors ()
		{
			using var mlaunch = new Mlaunch ();
			// The root folder holds no Xcode, giving ML0057; the Xcode without version.plist,
			// reached through its Contents/Developer path, gives ML0058.
			Assert.NotEqual (0, mlaunch.Run ("--sdkroot=/", "--listdev"));
			Assert.Contains ("error ML0057:", mlaunch.Error);
			Assert.NotEqual (0, mlaunch.Run ("--sdkroot=" + CreateXcode (mlaunch, null) + "/Contents/Developer", "--listdev"));
			Assert.Contains ("error ML0058:", mlaunch.Error);
		}

		[Fact]
		public void XcodeBefore15UsesAMDevice ()
		{
			using var mlaunch = new Mlaunch ();
			// Here --sdkroot names the Xcode.app folder itself, and with version 14.3 the listing
			// must carry IsLocked even though --list-extra-data is not given.
			Assert.Equal (0, mlaunch.Run ("--sdkroot=" + CreateXcode (mlaunch, "14.3"), "--listdev", "--output-format=xml", "--timeout=1"));
			// the extra data that only the MobileDevice framework gives
			Assert.Contains ("<IsLocked>False</IsLocked>", mlaunch.Output);
		}
	}
}

/*
 * Describes an app bundle in two ways behind one abstract type. PlistBasedAppBundle reads the
 * Info.plist of a bundle directory on disk, loading it once on first use, and finds nested watch
 * apps and extensions by scanning its Watch and PlugIns subdirectories. IdBasedAppBundle knows
 * only a bundle identifier and, optionally, a device family, and returns null for everything that
 * needs files. WatchExtensionBundleIdentifier combines these properties to reach a watch extension
 * either from a watch app itself or from the app containing one.
 */
using System;
using System.IO;
using System.Linq;

using Foundation;

using Xamarin.Launcher;
using Xamarin.Localization.Mlaunch;
using Xamarin.MacDev;

namespace Xamarin.Hosting {
	public class AppBundleInfo {
		public string CFBundleIdentifier { get; set; }
		public string NSExtensionPointIdentifier { get; set; }
	}

	public abstract class AppBundle {
		public abstract string BundleIdentifier { get; }
		public abstract string BundlePath { get; }
		public abstract string ExecutablePath { get; }
		public abstract bool IsWatchOSApp { get; }
		public abstract AppBundleInfo InfoPList { get; }
		public abstract AppBundle ContainerBundle { get; }
		public abstract AppBundle WatchOSAppBundle { get; }
		public abstract AppBundle WatchOSExtensionAppBundle { get; }

		public string WatchExtensionBundleIdentifier => (IsWatchOSApp ? this : WatchOSAppBundle)?.WatchOSExtensionAppBundle?.BundleIdentifier;

		public abstract void Validate ();
	}

	public class PlistBasedAppBundle : AppBundle {
		readonly string path;
		NSDictionary plist;

		public PlistBasedAppBundle (string appBundlePath)
		{
			path = appBundlePath;
		}

		/// <summary>
		/// The plist is loaded on first access and then cached, so a bundle whose properties are
		/// never read does no file I/O.
		/// </summary>
		NSDictionary Plist => plist ??= Driver.FromPList (Path.Combine (path, "Info.plist"));

		NSObject GetValue (NSDictionary dict, string key)
		{
			// A null dictionary or a missing key gives null, which lets nested lookups such as
			// NSExtension then NSExtensionPointIdentifier chain without separate checks.
			return dict is not null && dict.TryGetValue ((NSString) key, out var value) ? value : null;
		}

		string GetString (string key) => (GetValue (Plist, key) as NSString)?.ToString ();

		/// <summary>
		/// A missing key, or a value that is not an NSNumber, counts as false.
		/// </summary>
		bool GetBoolean (string key) => (GetValue (Plist, key) as NSNumber)?.BoolValue == true;

		public override string BundleIdentifier => GetString ("CFBundleIdentifier");
		public override string BundlePath => path;

		public override string ExecutablePath {
			get {
				var executable = GetString ("CFBundleExecutable");
				return executable is null ? null : Path.Combine (path, executable);
			}
		}

		/// <summary>
		/// Either key being true marks the bundle as a watch app.
		/// </summary>
		public override bool IsWatchOSApp => GetBoolean ("WKWatchKitApp") || GetBoolean ("WKApplication");

		public override AppBundleInfo InfoPList => new AppBundleInfo {
			CFBundleIdentifier = BundleIdentifier,
			NSExtensionPointIdentifier = (GetValue (GetValue (Plist, "NSExtension") as NSDictionary, "NSExtensionPointIdentifier") as NSString)?.ToString (),
		};

		public override AppBundle ContainerBundle {
			get {
				// This goes two levels up, so "A.app/Watch/W.app" and "A.app/PlugIns/E.appex" both
				// give "A.app". The trailing separator is trimmed first so that "W.app/" doesn't
				// add a level. Only a parent ending in ".app", case ignored, counts as a
				// container.
				var container = Path.GetDirectoryName (Path.GetDirectoryName (Path.TrimEndingDirectorySeparator (path)));
				if (string.IsNullOrEmpty (container) || !container.EndsWith (".app", StringComparison.OrdinalIgnoreCase))
					return null;
				return new PlistBasedAppBundle (container);
			}
		}

		public override AppBundle WatchOSAppBundle => FindBundles ("Watch", "*.app").FirstOrDefault ();

		/// <summary>
		/// This is the first extension, by name, whose NSExtensionPointIdentifier is
		/// com.apple.watchkit.
		/// </summary>
		public override AppBundle WatchOSExtensionAppBundle => FindBundles ("PlugIns", "*.appex").FirstOrDefault (v => v.InfoPList.NSExtensionPointIdentifier == "com.apple.watchkit");

		PlistBasedAppBundle [] FindBundles (string subdirectory, string pattern)
		{
			var dir = Path.Combine (path, subdirectory);
			if (!Directory.Exists (dir))
				return Array.Empty<PlistBasedAppBundle> ();
			// Matches are sorted ordinally so that FirstOrDefault picks the same bundle every time
			// when several match.
			return Directory.GetDirectories (dir, pattern).OrderBy (v => v, StringComparer.Ordinal).Select (v => new PlistBasedAppBundle (v)).ToArray ();
		}

		public override void Validate ()
		{
			if (!Directory.Exists (path))
				throw ErrorHelper.CreateError (MlaunchError.DIRECTORY_DOESNT_EXIST, path);
			// The directory is checked before the identifier because reading the identifier loads
			// Info.plist from that directory; an absent or empty identifier fails with error 25.
			if (string.IsNullOrEmpty (BundleIdentifier))
				throw ErrorHelper.CreateError (25, "The app '{0}' does not have a bundle identifier (CFBundleIdentifier) in its Info.plist.", path);
		}
	}

	public class IdBasedAppBundle : AppBundle {
		readonly string bundleId;
		readonly AppleDeviceFamily? productFamily;

		public IdBasedAppBundle (string bundleId)
		{
			this.bundleId = bundleId;
		}

		public IdBasedAppBundle (string bundleId, AppleDeviceFamily productFamily)
			: this (bundleId)
		{
			this.productFamily = productFamily;
		}

		public override string BundleIdentifier => bundleId;
		/// <summary>
		/// This is true only when the family given is Watch, and false when no family was given.
		/// </summary>
		public override bool IsWatchOSApp => productFamily == AppleDeviceFamily.Watch;
		public override AppBundleInfo InfoPList => new AppBundleInfo { CFBundleIdentifier = bundleId };

		// A bundle known only by its identifier has no files on this machine.
		public override string BundlePath => null;
		public override string ExecutablePath => null;
		public override AppBundle ContainerBundle => null;
		public override AppBundle WatchOSAppBundle => null;
		public override AppBundle WatchOSExtensionAppBundle => null;

		public override void Validate ()
		{
			if (string.IsNullOrEmpty (bundleId))
				throw new ArgumentNullException (nameof (bundleId));
		}
	}
}

/*
 * Holds the Xcode location set by Initialize and reads its version lazily from
 * Contents/version.plist; changing the location clears the cached version so it is read again.
 */
using System;
using System.IO;

using Foundation;

namespace Xamarin.Hosting {
	public static class XcodeLocator {
		static Version xcode_version;

		public static string XcodeLocation { get; private set; }

		public static Version XcodeVersion {
			get {
				if (xcode_version is null && XcodeLocation is not null) {
					// A short version such as "15.2" parses as 15.2, but a one-component value
					// such as "15" makes the Version constructor throw.
					using (var plist = FromPList (Path.Combine (XcodeLocation, "Contents", "version.plist")))
						xcode_version = new Version ((NSString) plist ["CFBundleShortVersionString"]);
				}
				return xcode_version;
			}
		}

		public static void Initialize (string xcodeLocation)
		{
			if (xcodeLocation is null || xcodeLocation == XcodeLocation)
				return;
			XcodeLocation = xcodeLocation;
			xcode_version = null;
		}

		public static NSDictionary FromPList (string path)
		{
			return NSMutableDictionary.FromFile (path);
		}

		public static void ToPList (NSDictionary dict, string path)
		{
			// WriteToFile with true writes atomically; a false result becomes an IOException.
			if (!dict.WriteToFile (path, true))
				throw new IOException ($"Could not write the property list '{path}'.");
		}
	}
}

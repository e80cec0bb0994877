/*
 * Installs, upgrades, uninstalls and looks up apps on a RealDevice by calling MobileDevice's
 * secure install functions with its AMDevice handle. Local paths are turned into directory CFUrls,
 * and options dictionaries mark the package as "Developer". Any nonzero native status is raised as
 * MobileDeviceException. Lookups read the device's application dictionary by bundle id and return
 * null when the app or the key is absent.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using CoreFoundation;
using Foundation;

namespace Xamarin.Hosting {
	// The device's installation proxy, through MobileDevice's own install/uninstall/lookup functions.
	public class InstallationProxyService {
		readonly RealDevice device;

		public InstallationProxyService (RealDevice device)
		{
			this.device = device;
		}

		// The local directory MobileDevice keeps the last installed copy of an app in, to send only what changed.
		public static string GetShadowDirectory (string appPath)
		{
			// Hashing the full path gives relative and absolute spellings of the same bundle the
			// same folder. The first 8 hash bytes become 16 hex characters, as in
			// <temp>/mlaunch-shadow/<16 hex chars>.
			var hash = SHA256.HashData (Encoding.UTF8.GetBytes (Path.GetFullPath (appPath)));
			var rv = Path.Combine (Path.GetTempPath (), "mlaunch-shadow", Convert.ToHexString (hash, 0, 8));
			// Creates the folder on first use; an existing folder, and its earlier contents, are
			// left as they are.
			Directory.CreateDirectory (rv);
			return rv;
		}

		static CFUrl CreateUrl (string path)
		{
			return CFUrl.FromUrlString (new Uri (Path.GetFullPath (path) + "/").AbsoluteUri, null);
		}

		static NSMutableDictionary CreateOptions ()
		{
			var options = new NSMutableDictionary ();
			options.Add ((NSString) "PackageType", (NSString) "Developer");
			return options;
		}

		static void Check (uint rv, string function)
		{
			if (rv != 0)
				throw new MobileDeviceException (rv, function);
		}

		public void InstallApplicationBundle (string path, string bundleId, ProgressCallback callback, string shadow_directory = null)
		{
			using (var url = CreateUrl (path)) {
				using (var options = CreateOptions ()) {
					options.Add ((NSString) "CFBundleIdentifier", (NSString) bundleId);
					// Without a shadow directory the ShadowParentKey option is omitted.
					using (var shadow = shadow_directory == null ? null : CreateUrl (shadow_directory)) {
						using (var key = (NSString) "ShadowParentKey") {
							if (shadow != null)
								options.LowlevelSetObject (shadow.Handle, key.Handle);
							// The options hold the bundle identifier and, when given, the shadow
							// URL; every wrapper is disposed only after this call returns.
							Check (MobileDevice.AMDeviceSecureInstallApplicationBundle (device.AMDevice, url.Handle, options.Handle, callback, IntPtr.Zero), "AMDeviceSecureInstallApplicationBundle");
						}
					}
				}
			}
		}

		public void UninstallBundleId (string bundleId, ProgressCallback callback)
		{
			using (var id = new NSString (bundleId))
				Check (MobileDevice.AMDeviceSecureUninstallApplication (IntPtr.Zero, device.AMDevice, id.Handle, IntPtr.Zero, callback, IntPtr.Zero), "AMDeviceSecureUninstallApplication");
		}

		// 'url' is the local app that AMDeviceSecureTransferPath has sent to the device.
		public void SafeUpgradeApplication (CFUrl url, ProgressCallback callback)
		{
			using (var options = CreateOptions ())
				Check (MobileDevice.AMDeviceSecureUpgradeApplication (IntPtr.Zero, device.AMDevice, url.Handle, options.Handle, callback, IntPtr.Zero), "AMDeviceSecureUpgradeApplication");
		}

		// 'url' is the local app that has been uploaded to the device's PublicStaging directory.
		public void InstallApplication (CFUrl url, ProgressCallback callback)
		{
			using (var options = CreateOptions ())
				Check (MobileDevice.AMDeviceSecureInstallApplication (IntPtr.Zero, device.AMDevice, url.Handle, options.Handle, callback, IntPtr.Zero), "AMDeviceSecureInstallApplication");
		}

		NSDictionary LookupApplicationInfo (string bundleId)
		{
			// Returns null when the device lookup yields nothing, when the bundle id is absent, or
			// when its entry is not a dictionary.
			return device.LookupApplications ()? [bundleId] as NSDictionary;
		}

		public string LookupApplication (string bundleId)
		{
			// The app's path on the device, or null when unknown.
			return LookupApplicationInfo (bundleId)? ["Path"]?.ToString ();
		}

		public string LookupApplicationExecutable (string bundleId)
		{
			return LookupApplicationInfo (bundleId)? ["CFBundleExecutable"]?.ToString ();
		}
	}
}

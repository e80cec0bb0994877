/*
 * Installs, launches, kills, lists and retrieves crash reports for apps on a physical iOS device
 * through MobileDevice services. Each public entry point runs its work inside
 * ExecuteWithSessionAsync, which finds the device by name, starts a session, runs an action and
 * always attempts to stop the session afterwards. Installation picks a strategy from
 * GetUploadMode, based on marker files under the Xamarin.iOS framework directory and on the
 * MobileDevice version, and then runs one session for the upload and a second one for the install.
 * Transfer and install calls report progress through InstallProgressCallback, whose output depends
 * on Driver.InstallProgress and Driver.Verbosity. Several operations show failures through
 * ErrorHelper.Show and return normally, while install and launch failures become numbered errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Threading.Tasks;
using System.Collections.Generic;

using CoreFoundation;
using ObjCRuntime;
using Foundation;

using Xamarin.Hosting;
using Xamarin.Debugging;

using Xamarin.Localization.Mlaunch;
using Xamarin.Launcher;

namespace Xamarin.Installation {
	public class Installer {
		/// <summary>
		/// Work to run against a device whose session ExecuteWithSessionAsync has already started.
		/// </summary>
		private delegate Task Executor (RealDevice dev);

		/// <summary>
		/// Transfer and install strategies. The install path below acts only on Old, Delta and
		/// Bundle.
		/// </summary>
		internal enum UploadModes {
			Old,
			Delta,
			Bundle,
			Bundle2,
			DeviceCtl,
		}

		/// <summary>
		/// Passes false for the delta-connection flag, so this property can never yield DeviceCtl.
		/// </summary>
		internal static Installer.UploadModes UploadMode {
			get {
				return GetUploadMode (false);
			}
		}

		/// <summary>
		/// Checks run in a fixed order and the first match wins. An old-install-mode marker wins
		/// over everything, even a fast-install-mode marker, because that marker is only checked
		/// afterwards. Next, a MobileDevice version below 757.1 forces Delta. Then come the delta
		/// and bundle marker files. DeviceCtl is chosen only when deltaConnection is true and
		/// Services.UseDeviceCtl is set. Bundle2 is the fallback.
		/// </summary>
		internal static Installer.UploadModes GetUploadMode (bool deltaConnection)
		{
			if (File.Exists (Path.Combine ("/Library/Frameworks/Xamarin.iOS.framework/Versions/Current", "old-install-mode"))) {
				Console.WriteLine ("Using old install mode because the file " + Path.Combine ("/Library/Frameworks/Xamarin.iOS.framework/Versions/Current", "old-install-mode") + " is present.");
				return UploadModes.Old;
			}

			// Sanity check: if the fast-install-mode file exists, then we're not allowed to use fast install.
			if (File.Exists (Path.Combine ("/Library/Frameworks/Xamarin.iOS.framework/Versions/Current", "fast-install-mode")))
				throw ErrorHelper.CreateError (1034, MLResources.ML1034, Path.Combine ("/Library/Frameworks/Xamarin.iOS.framework/Versions/Current", "fast-install-mode"));

			// This comes before the marker-file checks, so on such a version a bundle-install-mode
			// file is ignored.
			if (MobileDevice.MobileDeviceVersionNumber < 757.1) {
				Console.WriteLine ($"Using delta install mode because the version of the installed MobileDevice.framework is {MobileDevice.MobileDeviceVersionNumber}.");
				return UploadModes.Delta;
			}

			if (File.Exists (Path.Combine ("/Library/Frameworks/Xamarin.iOS.framework/Versions/Current", "delta-install-mode"))) {
				Console.WriteLine ("Using delta install mode because the file " + Path.Combine ("/Library/Frameworks/Xamarin.iOS.framework/Versions/Current", "delta-install-mode") + " is present.");
				return UploadModes.Delta;
			} else if (File.Exists (Path.Combine ("/Library/Frameworks/Xamarin.iOS.framework/Versions/Current", "bundle-install-mode"))) {
				Console.WriteLine ("Using bundle install mode because the file " + Path.Combine ("/Library/Frameworks/Xamarin.iOS.framework/Versions/Current", "bundle-install-mode") + " is present.");
				return UploadModes.Bundle;
			} else if (deltaConnection && Services.UseDeviceCtl) {
				return UploadModes.DeviceCtl;
			} else {
				return UploadModes.Bundle2;
			}
		}

		/// <summary>
		/// Opening and closing the session here gives the callers a single place for device lookup
		/// and cleanup.
		/// </summary>
		static async Task ExecuteWithSessionAsync (string? deviceName, Executor action)
		{
			var iphone = await DeviceDiscovery.FindDeviceWithAMDeviceAsync (deviceName);
			// From here on, the finally block calls StopSession even if the action throws.
			iphone.StartSession ();
			try {
				await action (iphone);
			} finally {
				// Any failure from StopSession is swallowed. This means the action's own
				// exception, or its success, is what reaches the caller.
				try {
					iphone.StopSession ();
				} catch {
					// ignore this
				}
			}
		}

		/// <summary>
		/// Used by Old mode. If the app carries an embedded.mobileprovision, that profile must list
		/// this device. Otherwise the method logs a message and returns without uploading anything.
		/// The profile is installed on the device only when no installed profile has the same UUID.
		/// The app directory is then copied over AFC into PublicStaging.
		/// </summary>
		static void UploadApplication (RealDevice iphone, string app)
		{
			string path = Path.Combine (app, "embedded.mobileprovision");
			if (File.Exists (path)) {
				IntPtr profile = MobileDevice.MISProfileCreateWithFile (path);
				string uuid = CFString.FromHandle (MobileDevice.MISProvisioningProfileGetUUID (profile)); // do not free
				string[] devices = MobileDevice.MISProvisioningProfileGetProvisionedDevices (profile);
				// An empty or null device list also ends the method before the upload.
				if (devices is null || devices.Length == 0) {
					Console.WriteLine ("This application has been signed with a provisioning profile which does not include any device");
					return;
				} else {
					bool missing = true;
					NSArray pps = iphone.CopyProvisioningProfiles ();
					if (pps is null) {
						Console.WriteLine ("The provisioning profiles could not be copied into the device");
						return;
					}

					// Scans the whole list with an ordinal comparison against the device UUID. Any
					// single match is enough.
					bool current = false;
					for (int i = 0; i < devices.Length; i++) {
						string device = devices [i];
						if (String.Equals (device, iphone.UUID, StringComparison.Ordinal))
							current = true;
					}

					if (!current) {
						Console.WriteLine ("This application has been signed with a provisioning profile which does not include this device");
						return;
					}

					// Compares UUIDs of the profiles already on the device. The first match stops
					// the scan and skips the profile install.
					for (nuint i = 0; i < pps.Count; i++) {
						var profileHandle = pps.GetItem<NSObject> (i).Handle;
						string xuuid = CFString.FromHandle (MobileDevice.MISProvisioningProfileGetUUID (profileHandle)); // do not free
						if (String.Equals (xuuid, uuid, StringComparison.Ordinal)) {
							missing = false;
							break;
						}
					}
					if (missing) {
						Console.WriteLine ("Installing provisioning profile...");
						iphone.InstallProvisioningProfile (profile);
					}
				}
			}

			var fileservice = new AFCService (iphone);

			Console.WriteLine ("Initializing file service...");
			fileservice.Open ();

			// The AFC service is closed even if UploadDirectory throws.
			try {
				Console.WriteLine ("Uploading application");
				fileservice.UploadDirectory ("PublicStaging", app);
			} finally {
				fileservice.Close ();
			}
			Console.WriteLine ("Finalizing file service...");
		}

		/// <summary>
		/// Native progress callback passed to the MobileDevice transfer and install calls. The
		/// dictionary may carry an Error entry, which is printed and ends processing, or Status and
		/// PercentComplete entries. Updates without a PercentComplete are dropped. Any exception is
		/// caught and printed, so it never escapes back into the native caller.
		/// </summary>
		internal static void InstallProgressCallback (IntPtr dict, IntPtr context)
		{
			try {
				using var info = ObjCRuntime.Runtime.GetNSObject<NSDictionary>(dict);

				if (info.ContainsKey((NSString)"Error")) {
					var errorType = (NSString)info["Error"];
					var description = (NSString)info["ErrorDescription"];
					Console.WriteLine(" {0}: {1}", errorType, description);
					return;
				}

				var status = (NSString)info["Status"];
				var complete = (NSNumber)info["PercentComplete"];
				if (complete is null)
					return;

				int completeValue = complete.Int32Value;

				// With InstallProgress on, the raw percentage is printed, preceded by the Path
				// entry if there is one. Otherwise output appears only at verbosity above 2.
				if (Driver.InstallProgress) {
					var keys = info.Keys;
					var values = info.Values;
					for (int i = 0; i < keys.Length; ++i) {
						var key = (NSString)keys[i];
						if ((string)key == "Path") {
							var path = (string)(NSString)values[i];
							Console.WriteLine(" {0} - Path: {1}", status, path);
							break;
						}
					}
					Console.WriteLine (" {0} - PercentComplete: {1}%", status, completeValue.ToString ());
				} else if (Driver.Verbosity > 2) {
					// Maps 0–100 onto 50–100. For example, 40 percent prints as 50 + 20 = 70.
					Console.WriteLine(" {0}: {1}%", status, 50 + (completeValue/2));

					// Above verbosity 3, every entry is dumped. Byte counts are read as 64-bit and
					// file counts as 32-bit. Any key not listed prints as "Unknown".
					if (Driver.Verbosity > 3) {
						var keys = info.Keys;
						var values = info.Values;
						for (int i = 0; i < keys.Length; ++i) {
							var key = keys [i];
							var value = values [i];

							string valuestring = string.Empty;

							switch ((string)(NSString) key) {
							case "TotalBytes":
							case "NumBytes":
								valuestring = ((NSNumber)info [(NSString) key]).Int64Value.ToString ();
								break;
							case "TotalFiles":
							case "NumFiles":
							case "PercentComplete":
								valuestring = ((NSNumber)info [(NSString) key]).Int32Value.ToString ();
								break;
							case "Status":
							case "Path":
								valuestring = (string) (NSString) value;
								break;
							default:
								valuestring = "Unknown";
								break;
							}

							Console.WriteLine (@"  {0}: {1}", key, valuestring);
						}
					}
				}
			}
			catch (Exception ex) {
				Console.WriteLine(@"Progress reporting failed: {0}", ex.Message);
			}
		}

		public static CFUrl UrlFromString (string str)
		{
			string escaped = "file://localhost" + Uri.EscapeDataString (Path.GetFullPath (str)).Replace ("%2F", "/") + "/";
			return CFUrl.FromUrlString (escaped, null)!; // Full file URL should not fail.
		}

		/// <summary>
		/// Builds the same string as UrlFromString, but returns an NSUrl.
		/// </summary>
		public static NSUrl NSUrlFromString (string str)
		{
			string escaped = "file://localhost" + Uri.EscapeDataString (Path.GetFullPath (str)).Replace ("%2F", "/") + "/";
			return NSUrl.FromString (escaped)!; // Full file URL should not fail.
		}

		/// <summary>
		/// Used by Delta mode before SafeUpgradeApplication. The options dictionary sets
		/// PackageType to Developer.
		/// </summary>
		static void SafeTransferApplication (RealDevice iphone, string ipa)
		{
			Console.WriteLine("Uploading application");
			using (var url = UrlFromString (ipa))
			using (var key = new NSString ("PackageType"))
			using (var value = new NSString ("Developer"))
			using (var dict = NSDictionary.FromObjectAndKey(value, key))
			{
				// Any nonzero status is turned into a FailedInstallException carrying that status
				// and the call name.
				uint err = MobileDevice.AMDeviceSecureTransferPath (IntPtr.Zero, iphone.AMDevice, url.Handle, dict.Handle, InstallProgressCallback, IntPtr.Zero);
				if (err != 0) {
					throw new FailedInstallException (err, "AMDeviceSecureTransferPath");
				}
			}
			Console.WriteLine ("Application uploaded");
		}

		/// <summary>
		/// Used by Bundle mode. The bundle identifier is read from the app's plist and passed along
		/// with the app path.
		/// </summary>
		static void InstallApplicationBundle (RealDevice iphone, string app)
		{
			var proxy = new InstallationProxyService (iphone);

			Driver.Log ("Installing application bundle");
			// The app directory must contain a readable Info.plist for the identifier lookup.
			var bundle = new PlistBasedAppBundle (app);
			proxy.InstallApplicationBundle (app, bundle.BundleIdentifier, InstallProgressCallback);

			Driver.Log ("Application bundle installed");
		}

		/// <summary>
		/// Delta-mode install step. It runs in the session after SafeTransferApplication has
		/// uploaded the app.
		/// </summary>
		static void SafeUpgradeApplication (RealDevice iphone, string app)
		{
			var ins_proxy = new InstallationProxyService (iphone);
			Console.WriteLine("Installing application");
			using (var url = UrlFromString (app)) {
				ins_proxy.SafeUpgradeApplication(url, InstallProgressCallback);
			}
			Console.WriteLine("Application installed");
		}

		/// <summary>
		/// Old-mode install step. It runs in the session after UploadApplication has staged the
		/// app.
		/// </summary>
		static void InstallApplication (RealDevice iphone, string app)
		{
			var ins_proxy = new InstallationProxyService (iphone);
			Console.WriteLine("Installing application");
			using (var url = UrlFromString (app)) {
				ins_proxy.InstallApplication(url, InstallProgressCallback);
			}
			Console.WriteLine("Application installed");
		}

		/// <summary>
		/// Translates three specific MobileDevice codes into their own numbered errors. Every other
		/// MobileDeviceException becomes error 1006, which includes the app, the device and the
		/// original message. Other exception types pass through unchanged.
		/// </summary>
		public static async Task InstallApplicationAsync (string? deviceName, string app)
		{
			try {
				await InstallApplicationWithoutSymbolsAsync (deviceName, app);
			} catch (MobileDeviceException ex) {
				switch (ex.Code) {
				case 0xE8008015:
					throw ErrorHelper.CreateError (1018, ex, MLResources.ML1018, deviceName);
				case 0xE8008016:
					throw ErrorHelper.CreateError (1019, ex, MLResources.ML1019, deviceName);
				case 0xE8008017:
					throw ErrorHelper.CreateError (1024, ex, MLResources.ML1024, deviceName);
				default:
					throw ErrorHelper.CreateError (1006, ex, MLResources.ML1006, app, deviceName, ex.Message);
				}
			}
		}

		/// <summary>
		/// UploadMode is read again in each session, so both switches see the same marker files
		/// only if those files do not change in between. In the first session, only Delta and Old
		/// upload anything. Bundle installs in the second session straight from the local
		/// directory.
		/// </summary>
		static async Task InstallApplicationWithoutSymbolsAsync (string? deviceName, string app)
		{
			await ExecuteWithSessionAsync(deviceName, async dev => {
				switch (UploadMode) {
				case UploadModes.Delta:
					SafeTransferApplication (dev, app);
					break;
				case UploadModes.Old:
					UploadApplication (dev, app);
					break;
				}
				Driver.Watch ("Transfer/upload", 2);
				await Task.CompletedTask;
			});

			// A fresh session is used for the install step. Between the two sessions, the device
			// is looked up again by name.
			await ExecuteWithSessionAsync(deviceName, async dev => {
				switch (UploadMode) {
				case UploadModes.Delta:
					SafeUpgradeApplication (dev, app);
					break;
				case UploadModes.Old:
					InstallApplication (dev, app);
					break;
				case UploadModes.Bundle:
					InstallApplicationBundle (dev, app);
					break;
				}
				Driver.Watch ("Install", 2);
				await Task.CompletedTask;
			});	
		}

		/// <summary>
		/// The developer disk image is mounted before the installation proxy is queried. Any
		/// MobileDeviceException is reported as error 1023 for the given bundle id.
		/// </summary>
		static async Task<string> FindApplicationAsync (RealDevice d, string appId)
		{
			try {
				await d.MountDeveloperDiskImageAsync ();
				InstallationProxyService iproxy = new InstallationProxyService (d);
				return iproxy.LookupApplication (appId);
			} catch (MobileDeviceException ex) {
				throw ErrorHelper.CreateError (1023, ex, MLResources.ML1023, appId, ex.Message);
			}
		}

		/// <summary>
		/// The argument list must begin with the on-device app path. StartSession starts the app
		/// and Detach leaves it running.
		/// </summary>
		static async Task LaunchApplicationAsync (RealDevice d, List<string> arguments)
		{
			await d.MountDeveloperDiskImageAsync ();
			var debugService = new DebugService (d);
			debugService.StartSession (arguments.ToArray ());
			debugService.Detach ();
		}

		/// <summary>
		/// Uses two sessions. The first resolves the bundle id to an on-device path. The second
		/// launches that path, followed by the caller's arguments.
		/// </summary>
		public static async Task LaunchApplicationAsync (string? deviceName, string appId, List<string> arguments)
		{
			string? appName = null;
			var args = new List<string> ();

			Driver.Log (0, "Launching '{0}' on the device '{1}'", appId, deviceName);

			// In this lookup session, only LauncherException code 1108 aborts the launch, as a
			// FailedInstallException. Any other failure is shown and leaves appName null.
			await ExecuteWithSessionAsync(deviceName, async (d) => {
				try {
					appName = await FindApplicationAsync (d, appId);
					if (appName is null)
						Console.WriteLine ("Could not find the application '{0}' on the device '{1}'.", appId, d.Name);
				} catch (LauncherException mex) {
					ErrorHelper.Show (mex);
					if (mex.Code == 1108) 
						throw new FailedInstallException ((uint)mex.Code, "Look for earlier warnings");
				} catch (Exception ex) {
					ErrorHelper.Show (ex);
				}			
				await Task.CompletedTask;
			});

			// A missing app or a failed lookup ends the call quietly, without launching.
			if (appName is null)
				return;

			args.Add (appName);
			args.AddRange (arguments);

			// LauncherException is rethrown as is. Any other failure becomes error 1020, which
			// names the app, the device and the cause.
			await ExecuteWithSessionAsync(deviceName, async (d) => { 
					try {
						await LaunchApplicationAsync (d, args);
					} catch (LauncherException) {
						throw;
					} catch (Exception ex) {
						throw ErrorHelper.CreateError (1020, ex, MLResources.ML1020, appId, d.Name, ex.Message);
					}
				});
		}

		public static async Task ListApplicationsAsync (string? deviceName)
		{
			await ExecuteWithSessionAsync (deviceName, async (d) => {
				try {
					// The application list goes to standard error, not standard output.
					Console.Error.WriteLine(new StreamReader (AppListService.GetApplicationList (d)).ReadToEnd ());
				} catch (Exception ex) {
					ErrorHelper.Error (1012, ex, MLResources.ML1012, deviceName, ex.Message);
				}
				await Task.CompletedTask;
			});
		}

		/// <summary>
		/// Failures, including a missing app, become warning 1003 and never propagate.
		/// </summary>
		public static async Task KillApplicationAsync (string? deviceName, string appId)
		{
			Driver.Log (1, "Killing the application '{0}' on the device '{1}'", appId, deviceName);
			await ExecuteWithSessionAsync(deviceName, async (d) => {
				try {
					await KillApplicationAsync (d, appId);
				} catch (Exception ex) {
					ErrorHelper.Show (ErrorHelper.CreateWarning (1003, ex, MLResources.ML1003, appId));
				}
			});
		}

		/// <summary>
		/// Same as the bundle-id overload, but targets a process id directly without looking
		/// anything up.
		/// </summary>
		public static async Task KillApplicationAsync (string? deviceName, int appPid)
		{
			Driver.Log (1, "Killing the application '{0}' on the device '{1}'", appPid, deviceName);
			await ExecuteWithSessionAsync(deviceName, async (d) => {
				try {
					await KillApplicationAsync (d, appPid);
				} catch (Exception ex) {
					ErrorHelper.Show (ErrorHelper.CreateWarning (1003, ex, MLResources.ML1003, appPid));
				}
			});
		}

		/// <summary>
		/// Resolves the bundle id to its executable name, then scans the device's process list. It
		/// kills every entry whose executablePath equals that name or ends in it as a file name,
		/// provided the entry has a pid.
		/// </summary>
		static async Task KillApplicationAsync (RealDevice d, string appId)
		{
			await d.MountDeveloperDiskImageAsync ();

			InstallationProxyService iproxy = new InstallationProxyService (d);
			var appName = iproxy.LookupApplicationExecutable (appId);
			XmlDocument document = AppListService.GetApplicationListXml (d);
			
			foreach (XmlNode item in document.SelectNodes ("/plist/array/dict")) {
				string displayName = string.Empty;
				string executablePath = string.Empty;
				string pid = string.Empty;

				// Treats each dict as alternating key and value child nodes. The child count is
				// assumed to be even.
				for (var i = 0; i < item.ChildNodes.Count; i += 2) {
					var key = item.ChildNodes [i];
					var val = item.ChildNodes [i + 1];

					switch (key.InnerText) {
					case "displayName":
						displayName = val.InnerText;
						break;
					case "executablePath":
						executablePath = val.InnerText;
						break;
					case "pid":
						pid = val.InnerText;
						break;
					}
				}
				// Entries without a pid are skipped, so int.Parse only sees non-empty values.
				if ((executablePath == appName || Path.GetFileName (executablePath) == appName) && !string.IsNullOrEmpty (pid)) {
					var debugService = new DebugService (d);
					debugService.Kill (int.Parse (pid));
					Console.WriteLine ("Killed the process '{0}' with pid {1}.", displayName, pid);
				}
			}
		}

		static async Task KillApplicationAsync (RealDevice d, int appPid)
		{
			await d.MountDeveloperDiskImageAsync ();
			var debugService = new DebugService (d);
			debugService.Kill (appPid);
			Console.WriteLine ("Killed the process with pid {0}.", appPid);
		}

		/// <summary>
		/// With an empty filename, it prints each report name, plus its metadata above verbosity 3.
		/// Otherwise it writes the names, one per line, to that file. Failures become warning 1025.
		/// </summary>
		public static async Task ListCrashReportsAsync (string? deviceName, string filename, bool recurse = false)
		{
			await ExecuteWithSessionAsync (deviceName, async d => {
				List<System.Tuple<string, Dictionary<string, string>>> logs;

				try {
					using (CrashReportService service = new CrashReportService (d)) {
						service.Open ();
						
						logs = service.ListFiles (recurse);

						if (string.IsNullOrEmpty (filename)) {
							foreach (var file in logs) {
								Console.WriteLine (file.Item1);
								if (Driver.Verbosity > 3) {
									foreach (var item in file.Item2)
										Console.WriteLine ("    " + item.Key + "=" + item.Value);
								}
							}
						} else {
							File.WriteAllLines (filename, logs.Select (v => v.Item1).ToArray ());
						}
					}
				}
				catch (Exception ex) {
					ErrorHelper.Show (ErrorHelper.CreateWarning (1025, ex, MLResources.ML1025, deviceName ?? d.Name));
				}

				await Task.CompletedTask;
			});
		}

		/// <summary>
		/// Each report is saved under target_directory and then, if requested, deleted from the
		/// device. A file is deleted only after it has been written successfully. Per-file failures
		/// become warning 1026 and the loop moves on to the next file.
		/// </summary>
		public static async Task DownloadCrashReportsAsync (string? deviceName, string target_directory, bool delete = false)
		{
			await ExecuteWithSessionAsync (deviceName, async d => {
				List<string> logs;

				try {
					using (CrashReportService service = new CrashReportService (d)) {
						service.Open ();
						
						logs = service.ListFiles (false).Select (v => v.Item1).ToList ();
						
						Driver.Log (1, "Downloading {0} files from '{2}' to {1}", logs.Count, target_directory, deviceName ?? d.Name);
						foreach (var file in logs) {
							try {
								// Report names that resolve outside target_directory are refused
								// with a warning and are neither read nor deleted.
								var target_filepath = GetPathInsideDirectory (target_directory, file);
								if (target_filepath is null) {
									ErrorHelper.Show (ErrorHelper.CreateWarning (1026, MLResources.ML1026, deviceName ?? d.Name, file));
									continue;
								}
								// CreateNew throws if the file already exists, so existing local
								// files are never overwritten. That throw is handled as a failed
								// save.
								using (var stream = new FileStream (target_filepath, FileMode.CreateNew)) {
									service.ReadFile (file, stream);
									Driver.Log (1, "Downloaded: {0}", file);
								}
							}
							catch (Exception ex) {
								ErrorHelper.Show (ErrorHelper.CreateWarning (1026, ex, MLResources.ML1026, deviceName ?? d.Name, file));
								continue; // not saved: keep it on the device
							}
							if (delete) {
								try {
									service.DeleteFile (file);
								}
								catch (Exception ex) {
									ErrorHelper.Show (ErrorHelper.CreateWarning (1026, ex, MLResources.ML1026_A, deviceName ?? d.Name, file));
								}
							}
						}
					}
				}
				catch (Exception ex) {
					ErrorHelper.Show (ErrorHelper.CreateWarning (1026, ex, MLResources.ML1026, deviceName ?? d.Name));
				}

				await Task.CompletedTask;
			});
		}

		/// <summary>
		/// Returns the full path only if it lies inside the base directory. An empty directory
		/// means the current one. For example, with base "/tmp/logs", "a.crash" gives
		/// "/tmp/logs/a.crash", while "../x" resolves to "/tmp/x" and gives null.
		/// </summary>
		static string? GetPathInsideDirectory (string directory, string file)
		{
			var baseDir = Path.GetFullPath (string.IsNullOrEmpty (directory) ? "." : directory);
			var fullPath = Path.GetFullPath (Path.Combine (baseDir, file));
			// Appending the separator stops a sibling such as "/tmp/logs2" from passing the prefix
			// test for "/tmp/logs".
			var prefix = Path.EndsInDirectorySeparator (baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
			return fullPath.StartsWith (prefix, StringComparison.Ordinal) ? fullPath : null;
		}

		/// <summary>
		/// Single-file version of DownloadCrashReportsAsync. The target path is used as given,
		/// without the inside-directory check.
		/// </summary>
		public static async Task DownloadCrashReportAsync (string? deviceName, string file_to_download, string target_filepath, bool delete = false)
		{
			await ExecuteWithSessionAsync (deviceName, async d => {
				try {
					using (CrashReportService service = new CrashReportService (d)) {
						service.Open ();

						try {
							// The stream is closed before the success message is printed, and
							// before any delete.
							using (var stream = new FileStream (target_filepath, FileMode.CreateNew)) {
								service.ReadFile (file_to_download, stream);
							}
							Console.WriteLine ("Crash report {0} saved to {1}", file_to_download, target_filepath);
						}
						catch (Exception ex) {
							ErrorHelper.Show (ErrorHelper.CreateWarning (1026, ex, MLResources.ML1026, deviceName ?? d.Name, file_to_download));
							return; // not saved: keep it on the device
						}

						if (delete) {
							try {
								service.DeleteFile (file_to_download);
							}
							catch (Exception ex) {
								ErrorHelper.Show (ErrorHelper.CreateWarning (1026, ex, MLResources.ML1026_A, deviceName ?? d.Name, file_to_download));
							}
						}
					}
				}
				catch (Exception ex) {
					ErrorHelper.Show (ErrorHelper.CreateWarning (1026, ex, MLResources.ML1026, deviceName ?? d.Name, file_to_download));
				}
				await Task.CompletedTask;
			});
		}

		/// <summary>
		/// The result is captured from inside the session. If the query throws, the method shows
		/// the error and returns false.
		/// </summary>
		public static async Task<bool> IsApplicationInstalled (string? deviceName, string appId)
		{
			var result = false;
			await ExecuteWithSessionAsync (deviceName, async d => {
				try {
					result = d.IsApplicationInstalled (appId);
				} catch (LauncherException l) {
					ErrorHelper.Show (l);
					ErrorHelper.Show (ErrorHelper.CreateWarning (1004, MLResources.ML1004));
				} catch (Exception e) {
					ErrorHelper.Show (e);
				}
				await Task.CompletedTask;
			});
			return result;
		}
	}
}

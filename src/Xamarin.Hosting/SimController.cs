/*
 * Lists, chooses, creates and boots simulators, and installs and launches apps on them. Each
 * public operation first loads a SimList snapshot of runtimes, device types, devices and watch
 * pairs. The snapshot comes either from parsing `simctl list --json` or from CoreSimulator's
 * objects, so the selection logic sees one shape of data whichever backend is active. ChooseDevice
 * resolves a SimulatorSpec against the snapshot, and FindDeviceAsync creates a device when none
 * fits and then reloads to find it. Every simctl call goes through RunAsync, and nothing is cached
 * between calls, so each lookup re-reads the current state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;

using Xamarin.Hosting.Bindings;
using Xamarin.Launcher;
using Xamarin.Localization.Mlaunch;
using Xamarin.MacDev;
using Xamarin.Utils;

namespace Xamarin.Hosting {
	// The simulator jobs: through `xcrun simctl` when Services.UseSimCtl, else through CoreSimulator (Services).
	public static class SimController {
		class RuntimeEntry {
			public string Identifier, Name, VersionString, BuildVersion, Root;
			public uint Version;
			/// <summary>
			/// Takes the text after the last dot up to the first dash:
			/// "com.apple.CoreSimulator.SimRuntime.iOS-17-2" gives "iOS", which is compared with
			/// PlatformOf's names.
			/// </summary>
			public string Platform => Identifier.Substring (Identifier.LastIndexOf ('.') + 1).Split ('-') [0];
		}

		/// <summary>
		/// MinRuntimeVersion and MaxRuntimeVersion use the same packed form as
		/// RuntimeEntry.Version, so Supports can compare them directly.
		/// </summary>
		class DeviceTypeEntry {
			public SimDeviceTypeInfo Info;
			public uint MinRuntimeVersion, MaxRuntimeVersion;
			public bool Supports64Bits;
		}

		/// <summary>
		/// Runtime and DeviceType hold identifiers, matched against RuntimeEntry.Identifier and
		/// DeviceTypeEntry.Info.Identifier.
		/// </summary>
		class DeviceEntry {
			public string UDID, Name, Runtime, DeviceType, State, DataPath, LogPath;
		}

		/// <summary>
		/// Companion is the phone's UDID and Gizmo the watch's, as read from simctl's "phone" and
		/// "watch" keys; UDID identifies the pair itself.
		/// </summary>
		class PairEntry {
			public string UDID, Companion, Gizmo;
		}

		class SimList {
			public List<RuntimeEntry> Runtimes = new List<RuntimeEntry> ();
			public List<DeviceTypeEntry> DeviceTypes = new List<DeviceTypeEntry> ();
			public List<DeviceEntry> Devices = new List<DeviceEntry> ();
			public List<PairEntry> Pairs = new List<PairEntry> ();
		}

		/// <summary>
		/// Writes the snapshot as an MTouch/Simulator XML document with four sections. Runtime
		/// versions are written in packed form: 17.2 appears as 1114624.
		/// </summary>
		public static async Task ListSimulatorsAsync (string outputXmlPath)
		{
			var list = await LoadAsync ();
			// UTF8Encoding(false) keeps a byte order mark out of the file.
			var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding (false) };
			// `using var` disposes, and so flushes, the writer only when the method ends, after
			// WriteEndDocument.
			using var writer = XmlWriter.Create (outputXmlPath, settings);
			writer.WriteStartDocument ();
			writer.WriteStartElement ("MTouch");
			writer.WriteAttributeString ("Version", "0");
			writer.WriteAttributeString ("Revision", "0");
			writer.WriteElementString ("SdkRoot", Driver.DeveloperDirectory);
			writer.WriteStartElement ("Simulator");

			writer.WriteStartElement ("SupportedRuntimes");
			foreach (var runtime in list.Runtimes) {
				writer.WriteStartElement ("SimRuntime");
				writer.WriteNonNullElementString ("Name", runtime.Name);
				writer.WriteNonNullElementString ("Identifier", runtime.Identifier);
				writer.WriteNonNullElementString ("Version", runtime.Version);
				writer.WriteNonNullElementString ("BuildVersion", runtime.BuildVersion);
				writer.WriteNonNullElementString ("SimulatorRoot", runtime.Root);
				writer.WriteEndElement ();
			}
			writer.WriteEndElement ();

			writer.WriteStartElement ("SupportedDeviceTypes");
			foreach (var type in list.DeviceTypes) {
				writer.WriteStartElement ("SimDeviceType");
				writer.WriteNonNullElementString ("Name", type.Info.Name);
				writer.WriteNonNullElementString ("Identifier", type.Info.Identifier);
				writer.WriteNonNullElementString ("ProductFamilyId", type.Info.ProductFamilyId);
				writer.WriteNonNullElementString ("MinRuntimeVersion", type.MinRuntimeVersion);
				writer.WriteNonNullElementString ("MaxRuntimeVersion", type.MaxRuntimeVersion);
				writer.WriteNonNullElementString ("Supports64Bits", type.Supports64Bits);
				writer.WriteEndElement ();
			}
			writer.WriteEndElement ();

			writer.WriteStartElement ("AvailableDevices");
			foreach (var device in list.Devices) {
				writer.WriteStartElement ("SimDevice");
				// UDID and Name are attributes while the other fields are child elements; the
				// device State is not written.
				writer.WriteAttributeString ("UDID", device.UDID);
				writer.WriteAttributeString ("Name", device.Name);
				writer.WriteNonNullElementString ("SimRuntime", device.Runtime);
				writer.WriteNonNullElementString ("SimDeviceType", device.DeviceType);
				writer.WriteNonNullElementString ("DataPath", device.DataPath);
				writer.WriteNonNullElementString ("LogPath", device.LogPath);
				writer.WriteEndElement ();
			}
			writer.WriteEndElement ();

			writer.WriteStartElement ("AvailableDevicePairs");
			foreach (var pair in list.Pairs) {
				writer.WriteStartElement ("SimDevicePair");
				writer.WriteAttributeString ("UDID", pair.UDID);
				writer.WriteNonNullElementString ("Companion", pair.Companion);
				writer.WriteNonNullElementString ("Gizmo", pair.Gizmo);
				writer.WriteEndElement ();
			}
			writer.WriteEndElement ();

			// These two close Simulator and MTouch, in that order.
			writer.WriteEndElement ();
			writer.WriteEndElement ();
			writer.WriteEndDocument ();
		}

		public static async Task<ISimulatedDevice> FindDeviceAsync (SimulatorSpec spec)
		{
			var list = await LoadAsync ();
			var entry = ChooseDevice (list, spec, out var runtime, out var type);
			if (entry is null) {
				// When entry is null, ChooseDevice has set both type and runtime or has thrown, so
				// neither can be null here.
				Services.Log ("Creating a {0} simulator with {1}", type.Info.Name, runtime.Name);
				if (Services.UseSimCtl) {
					// `simctl create <name> <device type id> <runtime id>` names the new device
					// after its device type.
					var rv = await RunSimCtlAsync (new [] { "create", type.Info.Name, type.Info.Identifier, runtime.Identifier });
					if (rv.ExitCode != 0)
						throw ErrorHelper.CreateError (1204, MLResources.ML1204, type.Info.Name, rv.Message);
				} else {
					// RunContinuationsAsynchronously keeps the rest of this method from running
					// inline on whatever thread invokes the creation callback.
					var created = new TaskCompletionSource<bool> (TaskCreationOptions.RunContinuationsAsynchronously);
					// First throws if CoreSimulator no longer lists the runtime or device type
					// that the snapshot named.
					var simRuntime = Services.GetSupportedRuntimes ().First (v => v.Identifier == runtime.Identifier);
					var simDeviceType = Services.GetSupportedDeviceTypes ().First (v => v.Identifier == type.Info.Identifier);
					Services.GetDefaultDeviceSet ().CreateDevice (simDeviceType, simRuntime, type.Info.Name, () => created.TrySetResult (true));
					await created.Task;
				}
				// Creation does not hand back a DeviceEntry, so the list is reloaded. Before
				// creation no available device matched this runtime and type, so the first match
				// is expected to be the new one.
				list = await LoadAsync ();
				entry = list.Devices.FirstOrDefault (d => d.Runtime == runtime.Identifier && d.DeviceType == type.Info.Identifier);
				if (entry is null)
					throw ErrorHelper.CreateError (1204, MLResources.ML1204, type.Info.Name, runtime.Name);
			}
			Services.Log ("Using the simulator {0} ({1})", entry.Name, entry.UDID);
			// Under simctl the device object is built from the snapshot; otherwise CoreSimulator's
			// default device set is asked for it by UDID.
			if (Services.UseSimCtl)
				return CreateDevice (list, entry);
			return Services.GetDefaultDeviceSet ().Find (entry.UDID);
		}

		public static async Task InstallAsync (SimulatorInstallConfig config)
		{
			if (!Services.UseSimCtl) {
				await Services.InstallApplicationInSimulatorAsync (config);
				return;
			}

			// Under simctl the caller must supply a SimCtlDevice; any other device type fails this
			// cast.
			var device = (SimCtlDevice) config.Device;
			var booted = await BootAsync (device);
			try {
				Services.Log ("Installing {0} on '{1}'", config.AppBundle.BundlePath, device.Name);
				var rv = await RunSimCtlAsync (new [] { "install", device.UDID, config.AppBundle.BundlePath });
				if (rv.ExitCode != 0)
					throw ErrorHelper.CreateError (1207, MLResources.ML1207, config.AppBundle.BundlePath, device.Name, rv.Message);
			} finally {
				// Shuts down only a device that this call booted, so a device that was already
				// running stays up.
				if (booted)
					Shutdown (device);
			}
		}

		public static async Task LaunchAsync (SimulatorLaunchConfig config)
		{
			if (!Services.UseSimCtl) {
				await Services.LaunchApplicationInSimulatorAsync (config);
				return;
			}

			var device = (SimCtlDevice) config.Device;
			// The Simulator app is opened before installing. InstallAsync shuts down again any
			// device that it boots itself, so the BootAsync below may boot it a second time.
			if (!config.DontLaunch)
				await Services.LaunchSimulatorAsync (device);
			if (!config.DontInstall)
				await InstallAsync (new SimulatorInstallConfig { AppBundle = config.AppBundle, Device = device });
			await BootAsync (device);
			// Without an assets path this returns at once. With one, a SimCtlDevice's
			// GetPrimaryInstrumentsServerAsync faults with HostingException 8, so the launch stops
			// here.
			await SimulatorApplication.LaunchAssetsProviderAsync (device, config.AssetsPath);
			Services.PrepareAppLaunch (config.Environment);

			// Without output files, waiting for the app means following it on simctl's console.
			var bundleId = config.AppBundle.BundleIdentifier;
			var console = config.WaitForExit && string.IsNullOrEmpty (config.StdoutPath) && string.IsNullOrEmpty (config.StderrPath);
			// Options must precede the UDID and bundle id, and app arguments follow them: with
			// WaitForExit and no output paths, for example, this gives "launch --console <udid>
			// <bundle id> <args…>".
			var args = new List<string> { "launch" };
			if (console)
				args.Add ("--console");
			if (!string.IsNullOrEmpty (config.StdoutPath))
				args.Add ("--stdout=" + config.StdoutPath);
			if (!string.IsNullOrEmpty (config.StderrPath))
				args.Add ("--stderr=" + config.StderrPath);
			if (config.WaitForNativeDebugger)
				args.Add ("--wait-for-debugger");
			args.Add (device.UDID);
			args.Add (bundleId);
			if (config.Arguments is not null)
				args.AddRange (config.Arguments);

			var launched = new TaskCompletionSource<int> (TaskCreationOptions.RunContinuationsAsynchronously);
			// simctl hands each variable named SIMCTL_CHILD_X to the launched app as X.
			var run = RunSimCtlAsync (args, Services.ComputeCtlEnvironment (config.Environment, "SIMCTL_CHILD_"), (line) => {
				// Once the pid is known, stdout lines belong to the app: they are echoed to our
				// stdout and returning true keeps them out of the result.
				if (launched.Task.IsCompleted) {
					Console.WriteLine (line);
					return true;
				}
				// simctl reports a launch as "<bundle id>: <pid>", so "com.example.app: 4321"
				// yields pid 4321. Any other earlier line returns false and is kept for the error
				// message.
				var prefix = bundleId + ": ";
				if (line.StartsWith (prefix, StringComparison.Ordinal) && int.TryParse (line.Substring (prefix.Length), out var pid)) {
					launched.TrySetResult (pid);
					return true;
				}
				return false;
			}, (line) => {
				// Stderr before the launch is kept for the error message; afterwards it is the
				// app's, and is echoed to our stderr.
				if (!launched.Task.IsCompleted)
					return false;
				Console.Error.WriteLine (line);
				return true;
			});
			// If simctl exits before printing the pid line, the launch failed; awaiting run then
			// yields its collected output for the message.
			if (await Task.WhenAny (launched.Task, run) != launched.Task) {
				var rv = await run;
				throw ErrorHelper.CreateError (1210, MLResources.ML1210, bundleId, device.Name, rv.Message);
			}

			var appPid = await launched.Task;
			config.OnLaunched (bundleId, appPid);
			// With --console, simctl stays attached until the app ends, so run finishing means the
			// app exited. It is not awaited, so LaunchAsync returns right after the launch.
			if (console) {
				_ = run.ContinueWith ((v) => config.OnExited (), TaskScheduler.Default);
			} else {
				// Without --console, simctl returns once the app has started, so the exit can only
				// be seen by polling the pid.
				await run;
				if (config.WaitForExit)
					_ = WaitForProcessExitAsync (appPid).ContinueWith ((v) => config.OnExited (), TaskScheduler.Default);
			}
		}

		// The app is not our child: poll until its pid is gone, as on macOS.
		static async Task WaitForProcessExitAsync (int pid)
		{
			while (true) {
				try {
					using (var process = Process.GetProcessById (pid)) {
						if (process.HasExited)
							return;
					}
				} catch (ArgumentException) {
					// GetProcessById throws ArgumentException when no process has that pid, which
					// is taken as the app having exited.
					return;
				}
				await Task.Delay (250).ConfigureAwait (false);
			}
		}

		/// <summary>
		/// Always queries simctl, whatever Services.UseSimCtl says, and blocks the caller. A UDID
		/// absent from the list, including one whose device is unavailable, raises error 1216.
		/// </summary>
		internal static string GetState (string udid)
		{
			// Task.Run runs the async load on the thread pool, so blocking on its result does not
			// depend on the caller's synchronization context.
			var list = Task.Run (LoadWithSimCtlAsync).GetAwaiter ().GetResult ();
			var device = list.Devices.FirstOrDefault (d => d.UDID == udid);
			if (device is null)
				throw ErrorHelper.CreateError (1216, MLResources.ML1216, udid);
			return device.State;
		}

		internal static bool Shutdown (SimCtlDevice device)
		{
			Services.Log ("Shutting down '{0}'", device.Name);
			var rv = Task.Run (() => RunSimCtlAsync (new [] { "shutdown", device.UDID })).GetAwaiter ().GetResult ();
			if (rv.ExitCode != 0)
				Services.Log ("Failed to shut down '{0}': {1}", device.Name, rv.Message);
			// A failed shutdown is only logged; the caller learns of it solely from the false
			// result.
			return rv.ExitCode == 0;
		}

		// Boots the device unless it is booted; returns whether it did.
		static async Task<bool> BootAsync (SimCtlDevice device)
		{
			// Reading StateString runs a full `simctl list` through GetState.
			if (device.StateString == "Booted")
				return false;
			Services.Log ("Booting '{0}'", device.Name);
			// `bootstatus -b` boots the device if needed and waits until the boot has finished.
			var rv = await RunSimCtlAsync (new [] { "bootstatus", device.UDID, "-b" });
			if (rv.ExitCode != 0)
				throw ErrorHelper.CreateError (1205, MLResources.ML1205, device.Name, rv.Message);
			return true;
		}

		/// <summary>
		/// With watch true, udid is the phone's and the paired watch is returned; with watch false
		/// the reverse. The result is null when no pair contains udid, or when the other device is
		/// not in the available list.
		/// </summary>
		internal static async Task<IDevice> FindPairedDeviceAsync (string udid, bool watch)
		{
			var list = await LoadWithSimCtlAsync ();
			var pair = list.Pairs.FirstOrDefault (p => (watch ? p.Companion : p.Gizmo) == udid);
			var other = pair is null ? null : list.Devices.FirstOrDefault (d => d.UDID == (watch ? pair.Gizmo : pair.Companion));
			return other is null ? null : CreateDevice (list, other);
		}

		static SimCtlDevice CreateDevice (SimList list, DeviceEntry entry)
		{
			// A device type missing from the list yields an info holding only its identifier, so
			// its ProductFamilyId keeps the default value.
			var type = list.DeviceTypes.FirstOrDefault (t => t.Info.Identifier == entry.DeviceType)?.Info ?? new SimDeviceTypeInfo { Identifier = entry.DeviceType };
			return new SimCtlDevice (entry.UDID, entry.Name, type, entry.DataPath);
		}

		static string PlatformOf (AppleDeviceFamily family)
		{
			// Any family other than Watch or TV, iPad included, counts as iOS.
			return family == AppleDeviceFamily.Watch ? "watchOS" : family == AppleDeviceFamily.TV ? "tvOS" : "iOS";
		}

		static bool Supports (RuntimeEntry runtime, DeviceTypeEntry type)
		{
			// The range is inclusive at both ends, and the platform must match as well: an iOS
			// runtime never supports a watch type, whatever its version.
			return runtime.Platform == PlatformOf (type.Info.ProductFamilyId) && runtime.Version >= type.MinRuntimeVersion && runtime.Version <= type.MaxRuntimeVersion;
		}

		// The device that the spec asks for; null when there is none yet of the runtime and device type it names
		// (both returned then, so that one can be created).
		static DeviceEntry ChooseDevice (SimList list, SimulatorSpec spec, out RuntimeEntry runtime, out DeviceTypeEntry type)
		{
			runtime = null;
			type = null;
			// A UDID wins over every other field and is matched case-insensitively, so runtime and
			// device type are then ignored.
			if (!string.IsNullOrEmpty (spec.UDID)) {
				var device = list.Devices.FirstOrDefault (d => string.Equals (d.UDID, spec.UDID, StringComparison.OrdinalIgnoreCase));
				if (device is null)
					throw ErrorHelper.CreateError (1216, MLResources.ML1216, spec.UDID);
				return device;
			}

			if (!string.IsNullOrEmpty (spec.DeviceType)) {
				// A device type may be given by identifier or by display name; the first match in
				// list order is used.
				type = list.DeviceTypes.FirstOrDefault (t => t.Info.Identifier == spec.DeviceType || t.Info.Name == spec.DeviceType);
				if (type is null)
					throw ErrorHelper.CreateError (1202, MLResources.ML1202, spec.DeviceType);
			}

			if (!string.IsNullOrEmpty (spec.Runtime)) {
				// An explicit runtime is matched only by exact identifier.
				runtime = list.Runtimes.FirstOrDefault (r => r.Identifier == spec.Runtime);
			} else {
				var platform = type is null ? "iOS" : PlatformOf (type.Info.ProductFamilyId);
				// An SDKVersion of "17.2" keeps runtimes whose VersionString has major 17 and
				// minor 2, such as "17.2" or "17.2.1", and the highest packed version among them
				// wins. A malformed SDKVersion makes Version.Parse throw.
				var sdk = string.IsNullOrEmpty (spec.SDKVersion) ? null : Version.Parse (spec.SDKVersion);
				var t = type;
				runtime = list.Runtimes
					.Where (r => r.Platform == platform && (t is null || Supports (r, t)))
					.Where (r => sdk is null || (Version.TryParse (r.VersionString, out var v) && v.Major == sdk.Major && v.Minor == sdk.Minor))
					.OrderByDescending (r => r.Version)
					.FirstOrDefault ();
			}
			if (runtime is null)
				throw ErrorHelper.CreateError (1216, MLResources.ML1216, spec.Spec ?? $"iOS {spec.SDKVersion}");

			bool IsPhone (string typeId) => list.DeviceTypes.FirstOrDefault (v => v.Info.Identifier == typeId)?.Info.ProductFamilyId == AppleDeviceFamily.IPhone;
			var r = runtime;
			var typeId = type?.Info.Identifier;
			// Among devices of the runtime and, if given, the type, a booted one comes first, then
			// iPhone types; ties keep list order, since OrderBy is stable.
			var chosen = list.Devices
				.Where (d => d.Runtime == r.Identifier && (typeId is null || d.DeviceType == typeId))
				.OrderBy (d => d.State == "Booted" ? 0 : 1)
				.ThenBy (d => IsPhone (d.DeviceType) ? 0 : 1)
				.FirstOrDefault ();
			// With no device and no requested type, an iPhone type that supports the runtime is
			// preferred, so FindDeviceAsync has a type to create the device with.
			if (chosen is null && type is null) {
				type = list.DeviceTypes.Where (v => Supports (r, v)).OrderBy (v => v.Info.ProductFamilyId == AppleDeviceFamily.IPhone ? 0 : 1).FirstOrDefault ();
				if (type is null)
					throw ErrorHelper.CreateError (1216, MLResources.ML1216, spec.Spec ?? runtime.Name);
			}
			return chosen;
		}

		static Task<SimList> LoadAsync ()
		{
			if (Services.UseSimCtl)
				return LoadWithSimCtlAsync ();
			return Task.FromResult (LoadWithCoreSimulator ());
		}

		static AppleDeviceFamily ParseProductFamily (string family)
		{
			// Any other value, including null, maps to IPhone.
			switch (family) {
			case "iPad":
				return AppleDeviceFamily.IPad;
			case "Apple Watch":
				return AppleDeviceFamily.Watch;
			case "Apple TV":
				return AppleDeviceFamily.TV;
			default:
				return AppleDeviceFamily.IPhone;
			}
		}

		// CoreSimulator's packed version: major << 16 | minor << 8 | patch.
		static uint PackVersion (string version)
		{
			// Version.Parse needs at least two components, so "17" becomes "17.0". A missing third
			// component gives Build -1, which Math.Max turns into 0: "17.2" packs to 0x110200,
			// "17.2.1" to 0x110201.
			var v = Version.Parse (version.Contains ('.') ? version : version + ".0");
			return (uint) ((v.Major << 16) | (v.Minor << 8) | Math.Max (v.Build, 0));
		}

		static async Task<SimList> LoadWithSimCtlAsync ()
		{
			// ConfigureAwait(false) lets the parsing continue on a pool thread, which matters to
			// the blocking callers GetState and Shutdown.
			var rv = await RunSimCtlAsync (new [] { "list", "--json" }).ConfigureAwait (false);
			if (rv.ExitCode != 0)
				throw ErrorHelper.CreateError (1203, MLResources.ML1203_A, rv.Message);
			var list = new SimList ();
			using var doc = JsonDocument.Parse (rv.Output);
			var root = doc.RootElement;
			foreach (var e in root.GetProperty ("runtimes").EnumerateArray ()) {
				if (e.GetBooleanProperty ("isAvailable") == false)
					continue;
				list.Runtimes.Add (new RuntimeEntry {
					Identifier = e.GetStringProperty ("identifier"),
					Name = e.GetStringProperty ("name"),
					VersionString = e.GetStringProperty ("version"),
					BuildVersion = e.GetStringProperty ("buildversion"),
					Root = e.GetStringProperty ("runtimeRoot"),
					Version = PackVersion (e.GetStringProperty ("version")),
				});
			}
			foreach (var e in root.GetProperty ("devicetypes").EnumerateArray ()) {
				list.DeviceTypes.Add (new DeviceTypeEntry {
					Info = new SimDeviceTypeInfo {
						Identifier = e.GetStringProperty ("identifier"),
						Name = e.GetStringProperty ("name"),
						ProductFamilyId = ParseProductFamily (e.GetStringProperty ("productFamily")),
					},
					MinRuntimeVersion = e.GetProperty ("minRuntimeVersion").GetUInt32 (),
					MaxRuntimeVersion = e.GetProperty ("maxRuntimeVersion").GetUInt32 (),
					Supports64Bits = true, // every simulator of a simctl-era Xcode is 64-bit
				});
			}
			// "devices" is an object keyed by runtime identifier, each value an array of devices,
			// so the key becomes each DeviceEntry's Runtime.
			foreach (var runtime in root.GetProperty ("devices").EnumerateObject ()) {
				foreach (var e in runtime.Value.EnumerateArray ()) {
					if (e.GetBooleanProperty ("isAvailable") == false)
						continue;
					list.Devices.Add (new DeviceEntry {
						UDID = e.GetStringProperty ("udid"),
						Name = e.GetStringProperty ("name"),
						Runtime = runtime.Name,
						DeviceType = e.GetStringProperty ("deviceTypeIdentifier"),
						State = e.GetStringProperty ("state"),
						DataPath = e.GetStringProperty ("dataPath"),
						LogPath = e.GetStringProperty ("logPath"),
					});
				}
			}
			// "pairs" is an object keyed by the pair's UUID, each value holding a "phone" and a
			// "watch" object with their udid.
			foreach (var pair in root.GetProperty ("pairs").EnumerateObject ()) {
				list.Pairs.Add (new PairEntry {
					UDID = pair.Name,
					Companion = pair.Value.GetStringProperty ("phone", "udid"),
					Gizmo = pair.Value.GetStringProperty ("watch", "udid"),
				});
			}
			return list;
		}

		static SimList LoadWithCoreSimulator ()
		{
			// Services is initialized before the CoreSimulator queries below.
			Services.Initialize (false, true);
			var list = new SimList ();
			foreach (var runtime in Services.GetSupportedRuntimes ()) {
				list.Runtimes.Add (new RuntimeEntry {
					Identifier = runtime.Identifier,
					Name = runtime.Name,
					VersionString = runtime.VersionString,
					BuildVersion = runtime.BuildVersionString,
					Root = runtime.Root,
					Version = runtime.Version,
				});
			}
			foreach (var type in Services.GetSupportedDeviceTypes ()) {
				list.DeviceTypes.Add (new DeviceTypeEntry {
					Info = new SimDeviceTypeInfo { Identifier = type.Identifier, Name = type.Name, ProductFamilyId = type.ProductFamilyId },
					MinRuntimeVersion = type.MinRuntimeVersion,
					MaxRuntimeVersion = type.MaxRuntimeVersion,
					Supports64Bits = type.Supports64Bits,
				});
			}
			var set = Services.GetDefaultDeviceSet ();
			foreach (var device in set.AvailableDevices) {
				list.Devices.Add (new DeviceEntry {
					UDID = device.UDID.AsString (),
					Name = device.Name,
					Runtime = device.SimRuntime.Identifier,
					DeviceType = device.DeviceType.Identifier,
					State = device.StateString,
					DataPath = device.DataPath,
					LogPath = device.LogPath,
				});
			}
			foreach (var pair in set.AvailableDevicePairs)
				list.Pairs.Add (new PairEntry { UDID = pair.UUID.AsString (), Companion = pair.Companion.UDID.AsString (), Gizmo = pair.Gizmo.UDID.AsString () });
			return list;
		}

		/// <summary>
		/// Message puts stderr before stdout and trims the result; it is what the error messages
		/// quote.
		/// </summary>
		internal struct RunResult {
			public int ExitCode;
			public string Output;
			public string Error;
			public string Message => (Error + Output).Trim ();
		}

		static Task<RunResult> RunSimCtlAsync (IEnumerable<string> args, Dictionary<string, string> environment = null, Func<string, bool> onOutput = null, Func<string, bool> onError = null)
		{
			// xcrun resolves simctl inside the Xcode named by DEVELOPER_DIR, which RunAsync sets.
			return RunAsync ("xcrun", new [] { "simctl" }.Concat (args), environment, onOutput, onError);
		}

		// Runs a tool of Xcode's (of the Xcode in use) or of the system; each line of output that the callbacks
		// do not take is kept in the result. Its stdin is closed: mlaunch's own stdin is read by mlaunch.
		internal static async Task<RunResult> RunAsync (string tool, IEnumerable<string> args, Dictionary<string, string> environment = null, Func<string, bool> onOutput = null, Func<string, bool> onError = null)
		{
			// Stdin is redirected only so that it can be closed after start; an unredirected child
			// would inherit mlaunch's stdin.
			var psi = new ProcessStartInfo (tool) {
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			foreach (var arg in args)
				psi.ArgumentList.Add (arg);
			if (!string.IsNullOrEmpty (Driver.DeveloperDirectory))
				psi.Environment ["DEVELOPER_DIR"] = Driver.DeveloperDirectory;
			// The caller's variables are applied after DEVELOPER_DIR, so they can override it.
			if (environment is not null) {
				foreach (var kvp in environment)
					psi.Environment [kvp.Key] = kvp.Value;
			}
			Services.Log (1, "{0} {1}", tool, string.Join (" ", psi.ArgumentList));

			var output = new StringBuilder ();
			var error = new StringBuilder ();
			using var process = new Process { StartInfo = psi };
			process.OutputDataReceived += (sender, e) => {
				// A null Data marks the end of the stream. A line is kept when no callback is
				// given or the callback returns false.
				if (e.Data is not null && onOutput?.Invoke (e.Data) != true) {
					// The handlers run on reader threads, so appends are locked.
					lock (output)
						output.AppendLine (e.Data);
				}
			};
			process.ErrorDataReceived += (sender, e) => {
				if (e.Data is not null && onError?.Invoke (e.Data) != true) {
					lock (error)
						error.AppendLine (e.Data);
				}
			};
			process.Start ();
			process.StandardInput.Close ();
			process.BeginOutputReadLine ();
			process.BeginErrorReadLine ();
			await process.WaitForExitAsync ().ConfigureAwait (false);
			// The parameterless WaitForExit also waits until the asynchronous readers have
			// delivered their last lines, so both builders are complete before they are read.
			process.WaitForExit ();
			return new RunResult { ExitCode = process.ExitCode, Output = output.ToString (), Error = error.ToString () };
		}
	}
}

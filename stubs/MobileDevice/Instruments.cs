// Stands in for Xcode's DTXConnectionServices (the connection to a device's instruments server, its channels and their
// messages), for DTDeviceKit's asset provider service and for the device's instruments server: its xpc control service
// runs the extensions of the apps installed on the device, its process control service follows their output and their
// end, finds processes by bundle identifier and hands events to SpringBoard. The processes are run and followed as the
// debugserver's are (Inferior). SpringBoard is one of the device's own services, which run in the process that stands
// in for the device: its pid is that process's.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

using Foundation;
using ObjCRuntime;
using XcodeTools;

using P = Claunia.PropertyList;

namespace MobileDeviceStandIn {
	class InstrumentsConnection {
		public RemoteDeviceToken Token;
	}

	class Channel {
		public InstrumentsConnection Connection;
		public string Identifier;
		public IntPtr DispatchTarget;
		public IntPtr MessageHandler;
	}

	// A DTXMessage: a selector and its arguments; as a reply, an error status with its error, or an object.
	class Message {
		public string Selector;
		public object [] Arguments;
		public int ErrorStatus;
		public NSError Error;
		public NSObject Object;

		public static Message Failure (string description) => new Message {
			ErrorStatus = 1,
			Error = new NSError ((NSString) "DTXMessage", 1, NSDictionary.FromObjectAndKey ((NSString) description, (NSString) "NSLocalizedDescription")),
		};
	}

	// A client's request to hear of an extension: it runs with the client's environment, arguments and options.
	class Observation {
		public string DeviceIdentifier;
		public string BundleIdentifier;
		public Channel Channel;
		public int RequestingProcess;
		public Dictionary<string, string> Environment;
		public List<string> Arguments;
		public NSDictionary Options;
	}

	static class Instruments {
		const string XpcControl = "com.apple.instruments.server.services.device.xpccontrol";
		const string ProcessControl = "com.apple.instruments.server.services.processcontrol";
		const string Widget = "com.apple.widget-extension";

		static readonly List<Observation> observations = new List<Observation> ();

		static int SpringBoard => Environment.ProcessId;

		// The primary instruments server comes with the developer disk image: one connection per token.
		internal static IntPtr GetServer (RemoteDeviceToken token)
		{
			if (token.State is not DeviceState device || !Host.IsDeveloperDiskImageMounted (device))
				return IntPtr.Zero;
			lock (token) {
				if (token.Instruments == IntPtr.Zero)
					token.Instruments = Host.Add (new InstrumentsConnection { Token = token });
				return token.Instruments;
			}
		}

		internal static int GetCapabilityVersion (string service) => service == XpcControl || service == ProcessControl ? 1 : 0;

		internal static void ProvideAssets (string path, InstrumentsConnection connection, IntPtr completion)
		{
			connection?.Token.State?.Log ("DTAssetProviderService", $"Serving the on-demand resources of {path}");
			ObjC.CallBlock (completion, IntPtr.Zero);
		}

		internal static Message Handle (Channel channel, Message request)
		{
			var device = channel.Connection.Token.State;
			if (device is null || device.IsShutDown)
				return Message.Failure ("The device is not connected.");
			switch (channel.Identifier, request?.Selector) {
			case (XpcControl, "observeServicesWithIdentifier:requestingProcess:environment:arguments:options:"):
				return Observe (channel, device, request.Arguments);
			case (ProcessControl, "startObservingPid:"):
				return StartObserving (channel, device, (request.Arguments.FirstOrDefault () as NSNumber)?.Int32Value ?? 0);
			case (ProcessControl, "processIdentifierForBundleIdentifier:"):
				return FindProcess (device, request.Arguments.FirstOrDefault ()?.ToString ());
			case (ProcessControl, "sendProcessControlEvent:toPid:"):
				return SendEvent (device, request.Arguments.FirstOrDefault () as NSData, (request.Arguments.ElementAtOrDefault (1) as NSNumber)?.Int32Value ?? 0);
			default:
				return Message.Failure ($"The service '{channel.Identifier}' does not answer '{request?.Selector}'.");
			}
		}

		// The installed extension (an .appex in the PlugIns of an installed app) with the bundle identifier, or null.
		static string FindExtension (DeviceState device, string bundleId)
		{
			return device.GetApps ().Select (v => Path.Combine (v, "PlugIns")).Where (Directory.Exists).SelectMany (v => Directory.GetDirectories (v, "*.appex")).FirstOrDefault (v => AppRunner.GetBundleIdentifier (v) == bundleId);
		}

		static string GetExtensionPoint (string extension) => State.GetString (State.ReadPlist (Path.Combine (extension, "Info.plist"))? ["NSExtension"] as P.NSDictionary, "NSExtensionPointIdentifier");

		// SpringBoard requests a widget when it shows the notification center; nothing else on this device would request
		// any other extension, so that is requested at once.
		static Message Observe (Channel channel, DeviceState device, object [] arguments)
		{
			var id = arguments [0]?.ToString ();
			var extension = FindExtension (device, id);
			if (extension is null)
				return Message.Failure ($"No extension with the identifier '{id}' is installed on the device.");
			if (AppRunner.FindExecutable (extension) is null)
				return Message.Failure ($"The extension '{id}' has no executable that can run on this machine.");
			var observation = new Observation {
				DeviceIdentifier = device.Identifier,
				BundleIdentifier = id,
				Channel = channel,
				RequestingProcess = (int) arguments [1],
				Environment = (arguments [2] as NSDictionary)?.ToDictionary (v => v.Key.ToString (), v => v.Value.ToString ()),
				Arguments = (arguments [3] as NSArray)?.items.Select (v => v.ToString ()).ToList (),
				Options = arguments [4] as NSDictionary,
			};
			lock (observations)
				observations.Add (observation);
			if (GetExtensionPoint (extension) != Widget)
				Start (device, extension, observation.RequestingProcess);
			return new Message ();
		}

		// On its own thread: the extension runs from its installed copy (stopped at its start unless the client's options
		// say otherwise); its observer hears of it before it runs.
		static void Start (DeviceState device, string extension, int requestedBy)
		{
			var id = AppRunner.GetBundleIdentifier (extension);
			Observation observation;
			lock (observations)
				observation = observations.LastOrDefault (v => v.DeviceIdentifier == device.Identifier && v.BundleIdentifier == id);
			var suspended = observation is not null && (observation.Options? ["StartSuspendedKey"] as NSNumber)?.BoolValue != false;
			new Thread (() => {
				var executable = AppRunner.FindExecutable (extension);
				var process = AppRunner.StartProcess (executable, observation?.Arguments ?? new List<string> (), observation?.Environment, pipe: true, suspended: suspended);
				device.AddProcess (process, executable, id);
				new Inferior (device, process, executable, "xpcproxy");
				device.Log ("xpcproxy", $"Launched {id} ({Path.GetFileName (executable)}[{process.Id}]) for the process {requestedBy}");
				if (observation is not null)
					Dispatch (observation.Channel, "xpcServiceObserved:withProcessIdentifier:requestedByProcess:options:", new NSString (id), process.Id, requestedBy, observation.Options);
				AppRunner.Resume (process);
			}) { IsBackground = true }.Start ();
		}

		// From now on the output and the end of a process that this device runs reach the channel's dispatch target.
		static Message StartObserving (Channel channel, DeviceState device, int pid)
		{
			Inferior inferior = null;
			lock (Inferior.All) {
				if (device.GetProcesses ().Any (v => (int) v ["processIdentifier"] == pid))
					Inferior.All.TryGetValue (pid, out inferior);
			}
			if (inferior is null)
				return Message.Failure ($"The process {pid} cannot be observed.");
			var decoder = Encoding.UTF8.GetDecoder ();
			inferior.Follow (data => {
				var chars = new char [decoder.GetCharCount (data, false)];
				decoder.GetChars (data, chars, false);
				Dispatch (channel, "outputReceived:fromProcess:atTime:", new NSString (new string (chars)), pid, Stopwatch.GetTimestamp ());
			}, (code, signal) => Dispatch (channel, "processWithPID:terminatedWithExitCode:orCrashingSignal:", NSNumber.FromInt32 (pid), NSNumber.FromInt32 (code), NSNumber.FromInt32 (signal)));
			return new Message ();
		}

		static Message FindProcess (DeviceState device, string bundleId)
		{
			var pid = bundleId == "com.apple.springboard" ? SpringBoard : (int?) device.GetProcesses ().LastOrDefault (v => (string) v ["bundleIdentifier"] == bundleId)? ["processIdentifier"];
			return pid is null ? Message.Failure ($"No process of '{bundleId}' runs on the device.") : new Message { Object = NSNumber.FromInt32 (pid.Value) };
		}

		// SpringBoard's events: the notification center shown with a widget, which it starts; the home button, which closes
		// it and ends the widgets that still run.
		static Message SendEvent (DeviceState device, NSData data, int pid)
		{
			var e = Unarchive (data);
			var type = e?.GetValueOrDefault ("PCEventType");
			switch (type) {
			case "ShowNotificationCenter" when pid == SpringBoard:
				var widget = e.GetValueOrDefault ("WidgetIdentifier");
				var extension = FindExtension (device, widget);
				if (extension is null || GetExtensionPoint (extension) != Widget || AppRunner.FindExecutable (extension) is null)
					return Message.Failure ($"No widget with the identifier '{widget}' can run on the device.");
				device.Log ("SpringBoard", $"Showing the notification center, with the widget {widget}");
				Start (device, extension, SpringBoard);
				return new Message ();
			case "PressHomeButton":
				device.Log ("SpringBoard", "The home button was pressed: closing the notification center");
				foreach (var process in device.GetProcesses ().Where (v => GetExtensionPoint (Path.GetDirectoryName ((string) v ["executable"])) == Widget))
					device.Kill ((int) process ["processIdentifier"]);
				return new Message ();
			default:
				return Message.Failure ($"The event '{type}' cannot be sent to the process {pid}.");
			}
		}

		// The dictionary of strings that NSKeyedArchiver wrote, or null.
		static Dictionary<string, string> Unarchive (NSData data)
		{
			try {
				var archive = (P.NSDictionary) P.PropertyListParser.Parse (data.Bytes);
				var objects = (P.NSArray) archive ["$objects"];
				P.NSObject Get (P.NSObject uid) => objects [(int) ((P.UID) uid).ToUInt64 ()];
				var root = (P.NSDictionary) Get (((P.NSDictionary) archive ["$top"]) ["root"]);
				var keys = (P.NSArray) root ["NS.keys"];
				var values = (P.NSArray) root ["NS.objects"];
				return Enumerable.Range (0, keys.Count).ToDictionary (i => Get (keys [i]).ToString (), i => Get (values [i]).ToString ());
			} catch (Exception e) when (e is InvalidCastException || e is NullReferenceException || e is FormatException || e is ArgumentException || e is P.PropertyListFormatException) {
				return null;
			}
		}

		// A message to the channel's dispatch target: its exported method is called when its class conforms to a protocol
		// that inherits DTXAllowedRPC and declares the selector; any other goes to the channel's message handler.
		static void Dispatch (Channel channel, string selector, params object [] arguments)
		{
			var target = Runtime.GetNSObject (channel.DispatchTarget);
			var method = target?.GetType ().GetMethods (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault (v => v.GetCustomAttribute<ExportAttribute> ()?.Selector == selector);
			if (method is not null && ObjC.Allows (target.ClassHandle, selector)) {
				var parameters = method.GetParameters ();
				method.Invoke (target, arguments.Select ((v, i) => v is null || parameters [i].ParameterType.IsInstanceOfType (v) ? v : Convert.ChangeType (v, parameters [i].ParameterType)).ToArray ());
			} else {
				ObjC.CallBlock (channel.MessageHandler, Host.Add (new Message { Selector = selector, Arguments = arguments }));
			}
		}
	}
}

// Stands in for libobjc: objc_msgSend as DTDeviceKit's and DTXConnectionServices' classes answer it (the remote device
// connection, the device token and its applications; the instruments connection, its channels and messages, see
// Instruments.cs), for the selectors the project's bindings send to the objects made here (a selector handle is its
// name); any other message is answered as nil answers: zero. The classes are those the stand-in provides and those
// registered at run time (Xamarin.Mac's managed classes); the protocols are DTXConnectionServices' DTXAllowedRPC and
// those registered at run time, with their selectors and the classes that conform to them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

using CoreFoundation;
using Foundation;
using ObjCRuntime;
using XcodeTools;

namespace MobileDeviceStandIn {
	class RemoteDeviceConnection {
		public DeviceRef Device;
	}

	class RemoteDeviceToken {
		public string Identifier;
		public RemoteDeviceConnection Connection;
		public IntPtr Instruments;

		public DeviceState State => Connection?.Device.State ?? DeviceState.Find (Identifier);
	}

	class RemoteApplication {
		public NSDictionary Info;
	}

	class ObjCClass {
		public string Name;
		public readonly List<Protocol> Protocols = new List<Protocol> ();
	}

	class Protocol {
		public string Name;
		public bool Registered;
		public readonly List<Protocol> Protocols = new List<Protocol> ();
		public readonly HashSet<string> Selectors = new HashSet<string> ();

		public bool Inherits (Protocol other) => this == other || Protocols.Any (v => v.Inherits (other));

		public bool Declares (string selector) => Selectors.Contains (selector) || Protocols.Any (v => v.Declares (selector));
	}

	static unsafe class ObjC {
		static Type application_type;
		static readonly Protocol allowed_rpc = new Protocol { Name = "DTXAllowedRPC", Registered = true };
		static readonly Dictionary<string, IntPtr> protocols = new Dictionary<string, IntPtr> { { allowed_rpc.Name, Host.Add (allowed_rpc) } };
		// The classes of DTXConnectionServices and DTDeviceKit that the project sends class messages to.
		static readonly Dictionary<string, IntPtr> classes = new [] { "DTXConnection", "DTXChannel", "DTXMessage", "DTAssetProviderService" }.ToDictionary (v => v, v => Host.Add (new ObjCClass { Name = v }));

		[UnmanagedCallersOnly]
		static IntPtr objc_msgSend (IntPtr receiver, IntPtr selector, IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5, IntPtr a6, IntPtr a7, IntPtr a8, IntPtr a9, IntPtr a10, IntPtr a11, IntPtr a12, IntPtr a13) => Send (receiver, selector, [a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12, a13]);

		// struct objc_super: the receiver, then the class to start from.
		[UnmanagedCallersOnly]
		static IntPtr objc_msgSendSuper (IntPtr super, IntPtr selector, IntPtr a1, IntPtr a2, IntPtr a3, IntPtr a4, IntPtr a5, IntPtr a6, IntPtr a7, IntPtr a8, IntPtr a9, IntPtr a10, IntPtr a11, IntPtr a12, IntPtr a13) => Send (super == IntPtr.Zero ? IntPtr.Zero : *(IntPtr*) super, selector, [a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12, a13]);

		static IntPtr Find (Dictionary<string, IntPtr> table, IntPtr name)
		{
			lock (table)
				return table.TryGetValue (Marshal.PtrToStringUTF8 (name) ?? string.Empty, out var handle) ? handle : IntPtr.Zero;
		}

		[UnmanagedCallersOnly]
		static IntPtr objc_getClass (IntPtr name) => Find (classes, name);

		// A class made at run time; nil when a class of that name exists. The superclass plays no part here.
		[UnmanagedCallersOnly]
		static IntPtr objc_allocateClassPair (IntPtr superclass, IntPtr name, nint extraBytes) => Find (classes, name) == IntPtr.Zero ? Host.Add (new ObjCClass { Name = Marshal.PtrToStringUTF8 (name) }) : IntPtr.Zero;

		[UnmanagedCallersOnly]
		static void objc_registerClassPair (IntPtr cls)
		{
			if (Host.Get<ObjCClass> (cls) is ObjCClass c)
				lock (classes)
					classes.TryAdd (c.Name, cls);
		}

		[UnmanagedCallersOnly]
		static IntPtr objc_getProtocol (IntPtr name) => Find (protocols, name);

		// A protocol made at run time, changed until it is registered; nil when a protocol of that name exists.
		[UnmanagedCallersOnly]
		static IntPtr objc_allocateProtocol (IntPtr name) => Find (protocols, name) == IntPtr.Zero ? Host.Add (new Protocol { Name = Marshal.PtrToStringUTF8 (name) }) : IntPtr.Zero;

		[UnmanagedCallersOnly]
		static void protocol_addProtocol (IntPtr protocol, IntPtr addition)
		{
			if (Host.Get<Protocol> (protocol) is Protocol p && !p.Registered && Host.Get<Protocol> (addition) is Protocol a)
				p.Protocols.Add (a);
		}

		/// <summary>
		/// The stub drops the types and the required and instance flags and keeps only the
		/// selector, while libobjc records all of them.
		/// </summary>
		[UnmanagedCallersOnly]
		static void protocol_addMethodDescription (IntPtr protocol, IntPtr name, IntPtr types, int isRequired, int isInstance)
		{
			if (Host.Get<Protocol> (protocol) is Protocol p && !p.Registered)
				p.Selectors.Add (Marshal.PtrToStringUTF8 (name));
		}

		[UnmanagedCallersOnly]
		static void objc_registerProtocol (IntPtr protocol)
		{
			if (Host.Get<Protocol> (protocol) is not Protocol p || p.Registered)
				return;
			p.Registered = true;
			lock (protocols)
				protocols.TryAdd (p.Name, protocol);
		}

		[UnmanagedCallersOnly]
		static int class_addProtocol (IntPtr cls, IntPtr protocol)
		{
			if (Host.Get<ObjCClass> (cls) is not ObjCClass c || Host.Get<Protocol> (protocol) is not Protocol p)
				return 0;
			lock (c.Protocols) {
				if (c.Protocols.Contains (p))
					return 0;
				c.Protocols.Add (p);
				return 1;
			}
		}

		// Whether the class conforms to a protocol that inherits DTXAllowedRPC and declares the selector.
		internal static bool Allows (IntPtr cls, string selector)
		{
			if (Host.Get<ObjCClass> (cls) is not ObjCClass c)
				return false;
			lock (c.Protocols)
				return c.Protocols.Any (v => v.Registered && v.Inherits (allowed_rpc) && v.Declares (selector));
		}

		// As Block_copy: the block on the heap, holding its own reference to the delegate it carries (its last field).
		internal static IntPtr CopyBlock (IntPtr block)
		{
			if (block == IntPtr.Zero)
				return IntPtr.Zero;
			// Every call makes a new heap copy here. Block_copy would instead return a block
			// already on the heap with its count raised. The stub also calls no copy helper from
			// the block's descriptor.
			var size = sizeof (BlockLiteral);
			var copy = Marshal.AllocHGlobal (size);
			Buffer.MemoryCopy ((void*) block, (void*) copy, size, size);
			Marshal.WriteIntPtr (copy, size - IntPtr.Size, GCHandle.ToIntPtr (GCHandle.Alloc (((BlockLiteral*) block)->Target)));
			return copy;
		}

		// A block (isa, flags, reserved, invoke, …) is called with itself and its argument.
		internal static void CallBlock (IntPtr block, IntPtr argument)
		{
			if (block != IntPtr.Zero)
				((delegate* unmanaged<IntPtr, IntPtr, void>) Marshal.ReadIntPtr (block, 2 * IntPtr.Size)) (block, argument);
		}

		[UnmanagedCallersOnly]
		static IntPtr DTDKRemoteDeviceTokenCreateWithDeviceIdentifier (IntPtr identifier) => Host.Add (new RemoteDeviceToken { Identifier = CFString.FromHandle (identifier) });

		static IntPtr Send (IntPtr receiver, IntPtr selector, IntPtr [] args)
		{
			var arg1 = args [0];
			switch (Host.Get<object> (receiver), Marshal.PtrToStringUTF8 (selector)) {
			case (_, "connectionForDeviceRef:"):
				return Host.Get<DeviceRef> (arg1) is DeviceRef device ? Host.Add (new RemoteDeviceConnection { Device = device }) : IntPtr.Zero;
			case (RemoteDeviceConnection connection, "identifier"):
				return Host.Create (connection.Device.State?.Udid);
			case (RemoteDeviceToken token, "addConnection:"):
				token.Connection = Host.Get<RemoteDeviceConnection> (arg1);
				break;
			case (RemoteDeviceToken token, "deviceName"):
				return Host.Create (token.State?.Name);
			case (RemoteDeviceToken token, "isPasscodeLockedObj"):
				return token.State is DeviceState state ? NSNumber.FromInt32 (state.IsLocked ? 1 : 0).Handle : IntPtr.Zero;
			case (RemoteDeviceToken token, "mountDeveloperDiskImageWithError:"):
				return Mount (token.State) ? 1 : 0;
			case (RemoteDeviceToken token, "fetchApplications:"):
				FetchApplications (token.State, arg1);
				break;
			case (RemoteApplication application, "bundleIdentifier"):
				return application.Info? ["CFBundleIdentifier"]?.Handle ?? IntPtr.Zero;
			case (RemoteDeviceToken token, "primaryInstrumentsServer"):
				return Instruments.GetServer (token);
			case (ObjCClass { Name: "DTXMessage" }, "messageWithSelector:objectArguments:"):
				return Host.Add (new Message { Selector = Marshal.PtrToStringUTF8 (arg1), Arguments = args.Skip (1).TakeWhile (v => v != IntPtr.Zero).Select (Runtime.GetNSObject).ToArray () });
			case (ObjCClass { Name: "DTXMessage" }, "messageWithSelector:typesAndArguments:"):
				return Host.Add (new Message { Selector = Marshal.PtrToStringUTF8 (arg1), Arguments = GetTypedArguments (args.Skip (1).ToArray ()) });
			case (ObjCClass { Name: "DTAssetProviderService" }, "beginProvidingAssetsForLocalApplication:connection:completion:"):
				Instruments.ProvideAssets (CFString.FromHandle (arg1), Host.Get<InstrumentsConnection> (args [1]), args [2]);
				break;
			case (InstrumentsConnection, "remoteCapabilityVersion:"):
				return Instruments.GetCapabilityVersion (CFString.FromHandle (arg1));
			case (InstrumentsConnection connection, "makeChannelWithIdentifier:"):
				return Host.Add (new Channel { Connection = connection, Identifier = CFString.FromHandle (arg1) });
			case (Channel channel, "setDispatchTarget:"):
				channel.DispatchTarget = arg1;
				break;
			case (Channel channel, "setMessageHandler:"):
				channel.MessageHandler = CopyBlock (arg1);
				break;
			case (Channel channel, "sendControlAsync:replyHandler:" or "sendControlSync:replyHandler:"):
				CallBlock (args [1], Host.Add (Instruments.Handle (channel, Host.Get<Message> (arg1))));
				break;
			case (Message message, "errorStatus"):
				return message.ErrorStatus;
			case (Message message, "error"):
				return message.Error?.Handle ?? IntPtr.Zero;
			case (Message message, "object"):
				return message.Object?.Handle ?? IntPtr.Zero;
			}
			// Any other message gives zero here, while libobjc raises an exception when a non-nil
			// receiver does not recognize the selector.
			return IntPtr.Zero;
		}

		// Pairs of a type and a value, up to the type 0: 3 an int, 11 an object.
		static object [] GetTypedArguments (IntPtr [] args)
		{
			var rv = new List<object> ();
			for (var i = 0; i + 1 < args.Length && (int) args [i] != 0; i += 2)
				rv.Add ((int) args [i] == 3 ? (int) args [i + 1] : Runtime.GetNSObject (args [i + 1]));
			return rv.ToArray ();
		}

		// Mounted, the developer disk image stays so until the device restarts; its services (debugserver) come with it.
		static bool Mount (DeviceState device)
		{
			if (device is null)
				return false;
			if (!Host.IsDeveloperDiskImageMounted (device)) {
				device.Properties ["deviceProperties"] ["ddiServicesAvailable"] = true;
				device.Save ();
				device.Log ("MobileStorageMounter", "Mounted the developer disk image");
			}
			return true;
		}

		static IEnumerable<Type> GetTypes (Assembly assembly)
		{
			try {
				return assembly.GetTypes ();
			} catch (ReflectionTypeLoadException e) {
				return e.Types.Where (v => v is not null);
			}
		}

		// The block (isa, flags, reserved, invoke, …) is called with the set of the device's apps before the message
		// returns; each is an instance of the managed class registered as DTDKApplication.
		static void FetchApplications (DeviceState device, IntPtr block)
		{
			application_type ??= AppDomain.CurrentDomain.GetAssemblies ().Where (v => !v.IsDynamic).SelectMany (GetTypes).FirstOrDefault (v => v.GetCustomAttribute<RegisterAttribute> (false)?.Name == "DTDKApplication");
			var apps = new NSMutableSet ();
			foreach (var app in device?.GetApps () ?? Enumerable.Empty<string> ()) {
				var handle = Host.Add (new RemoteApplication { Info = NSDictionary.FromFile (Path.Combine (app, "Info.plist")) });
				if (application_type is not null)
					apps.Add ((NSObject) Activator.CreateInstance (application_type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object [] { handle }, null));
			}
			var invoke = Marshal.ReadIntPtr (block, 2 * IntPtr.Size);
			((delegate* unmanaged<IntPtr, IntPtr, IntPtr, IntPtr, void>) invoke) (block, IntPtr.Zero, apps.Handle, IntPtr.Zero);
		}
	}
}

// Stands in for libobjc's objc_msgSend as DTDeviceKit's classes answer it: the remote device connection, the device
// token (lock state, developer disk image, applications) and its applications, for the selectors the project's bindings
// send to the objects made here (a selector handle is its name). Any other message is answered as nil answers: zero.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

using CoreFoundation;
using Foundation;
using XcodeTools;

namespace MobileDeviceStandIn {
	class RemoteDeviceConnection {
		public DeviceRef Device;
	}

	class RemoteDeviceToken {
		public string Identifier;
		public RemoteDeviceConnection Connection;

		public DeviceState State => Connection?.Device.State ?? DeviceState.Find (Identifier);
	}

	class RemoteApplication {
		public NSDictionary Info;
	}

	static unsafe class ObjC {
		static Type application_type;

		[UnmanagedCallersOnly]
		static IntPtr objc_msgSend (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4) => Send (receiver, selector, arg1);

		// struct objc_super: the receiver, then the class to start from.
		[UnmanagedCallersOnly]
		static IntPtr objc_msgSendSuper (IntPtr super, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4) => Send (super == IntPtr.Zero ? IntPtr.Zero : *(IntPtr*) super, selector, arg1);

		// Without Xcode's DTXConnectionServices loaded, no protocol is registered: nil, as macOS answers.
		[UnmanagedCallersOnly]
		static IntPtr objc_getProtocol (IntPtr name) => IntPtr.Zero;

		[UnmanagedCallersOnly]
		static IntPtr DTDKRemoteDeviceTokenCreateWithDeviceIdentifier (IntPtr identifier) => Host.Add (new RemoteDeviceToken { Identifier = CFString.FromHandle (identifier) });

		static IntPtr Send (IntPtr receiver, IntPtr selector, IntPtr arg1)
		{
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
			}
			return IntPtr.Zero;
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

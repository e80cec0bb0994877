/*
 * P/Invoke surface for the private MobileDevice framework, with thin wrappers that convert between
 * .NET strings and CoreFoundation handles. The imports cover device notifications, connections and
 * sessions, value queries, service connections, app install and lookup, provisioning profiles and
 * AFC file access. Callers here treat any nonzero status as failure, and SendMessage turns one
 * into a MobileDeviceException. The framework version number is read from its exported symbol once
 * per process and cached.
 */
using System;
using System.Runtime.InteropServices;

using CoreFoundation;
using Foundation;
using ObjCRuntime;

namespace Xamarin.Hosting {
	public static class MobileDevice {
		/// <summary>
		/// The framework is loaded directly from this absolute path.
		/// </summary>
		const string Library = "/System/Library/PrivateFrameworks/MobileDevice.framework/MobileDevice";

		/// <summary>
		/// CoreFoundation's XML property-list format value, which SendMessage uses to serialize
		/// messages.
		/// </summary>
		public const int kCFPropertyListXMLFormat_v1_0 = 100;

		static double? version_number;

		// The framework's Apple-generic version symbol: 'const double MobileDeviceVersionNumber'.
		public static double MobileDeviceVersionNumber {
			get {
				if (!version_number.HasValue)
					version_number = BitConverter.Int64BitsToDouble ((long) Dlfcn.GetIntPtr (Dlfcn.dlopen (Library, 0), "MobileDeviceVersionNumber"));
				return version_number.Value;
			}
		}

		[DllImport (Library)]
		public static extern uint AMDeviceNotificationSubscribe (DeviceNotificationDelegate callback, uint unused0, uint unused1, IntPtr context, out IntPtr notification);

		[DllImport (Library)]
		public static extern uint AMDeviceNotificationUnsubscribe (IntPtr notification);

		[DllImport (Library)]
		public static extern uint AMDeviceConnect (nint device);

		[DllImport (Library)]
		public static extern uint AMDeviceDisconnect (nint device);

		[DllImport (Library)]
		public static extern uint AMDeviceGetConnectionID (nint device);

		[DllImport (Library)]
		public static extern nint AMDeviceCreateCopy (nint device);

		[DllImport (Library)]
		static extern IntPtr AMDeviceCopyDeviceIdentifier (nint device);

		public static string AMDeviceGetDeviceIdentifier (nint device)
		{
			// By Core Foundation's Copy rule the caller owns the returned string, so it is
			// released after being converted.
			var handle = AMDeviceCopyDeviceIdentifier (device);
			var rv = CFString.FromHandle (handle);
			CFString.ReleaseNative (handle);
			return rv;
		}

		[DllImport (Library)]
		public static extern int AMDeviceIsPaired (nint device);

		/// <summary>
		/// The native result is a one-byte boolean, while .NET marshals bool as four bytes by
		/// default.
		/// </summary>
		[DllImport (Library)]
		[return: MarshalAs (UnmanagedType.I1)]
		public static extern bool AMDeviceIsValid (nint device);

		[DllImport (Library)]
		public static extern nint AMDeviceCopyPairedCompanion (nint device);

		[DllImport (Library)]
		public static extern int AMDeviceGetInterfaceType (nint device);

		[DllImport (Library, EntryPoint = "AMDeviceCopyValue")]
		static extern IntPtr AMDeviceCopyValue (nint device, IntPtr domain, IntPtr key);

		public static nint AMDeviceCopyValue (nint device, string domain, string key, out uint error)
		{
			// A null domain is passed to native code as a null pointer.
			using (var cfdomain = domain == null ? null : new NSString (domain)) {
				using (var cfkey = new NSString (key)) {
					var rv = AMDeviceCopyValue (device, cfdomain == null ? IntPtr.Zero : cfdomain.Handle, cfkey.Handle);
					// The native call returns only a value, so a null result is reported as
					// kAMDMissingValueError and any other result as 0. By the Copy rule the caller
					// owns a non-null result.
					error = rv == IntPtr.Zero ? MobileDeviceException.kAMDMissingValueError : 0;
					return rv;
				}
			}
		}

		[DllImport (Library)]
		public static extern uint AMDeviceGetWirelessBuddyFlags (nint device, out ulong flags);

		[DllImport (Library)]
		public static extern uint AMDeviceLookupApplications (nint device, nint options, out IntPtr result);

		[DllImport (Library)]
		public static extern uint AMDeviceValidatePairing (nint device);

		[DllImport (Library)]
		public static extern uint AMDeviceStartSession (nint device);

		[DllImport (Library)]
		public static extern uint AMDeviceStopSession (nint device);

		[DllImport (Library)]
		public static extern uint AMDeviceSecureStartService (nint device, nint service_name, nint options, out nint service_connection, nint unused);

		[DllImport (Library)]
		public static extern nint AMDeviceInstallProvisioningProfile (nint device, nint profile);

		[DllImport (Library)]
		public static extern nint AMDeviceCopyProvisioningProfiles (nint device, nint unknown);

		[DllImport (Library)]
		public static extern uint AMDeviceSecureTransferPath (nint zero, nint device, nint url, nint options, ProgressCallback callback, nint context);

		[DllImport (Library)]
		public static extern uint AMDeviceSecureInstallApplicationBundle (nint device, nint url, nint options, ProgressCallback callback, nint context);

		[DllImport (Library)]
		public static extern uint AMDeviceSecureInstallApplication (nint zero, nint device, nint url, nint options, ProgressCallback callback, nint context);

		[DllImport (Library)]
		public static extern uint AMDeviceSecureUpgradeApplication (nint zero, nint device, nint url, nint options, ProgressCallback callback, nint context);

		[DllImport (Library)]
		public static extern uint AMDeviceSecureUninstallApplication (nint zero, nint device, nint bundle_id, nint options, ProgressCallback callback, nint context);

		[DllImport (Library)]
		public static extern int AMDServiceConnectionGetSocket (nint service_connection);

		[DllImport (Library)]
		public static extern nint AMDServiceConnectionSend (nint service_connection, byte [] buffer, nint length);

		/// <summary>
		/// Returns the number of bytes received; Receive and Logger stop on zero or less.
		/// </summary>
		[DllImport (Library)]
		public static extern nint AMDServiceConnectionReceive (nint service_connection, byte [] buffer, nint length);

		[DllImport (Library)]
		public static extern uint AMDServiceConnectionSendMessage (nint service_connection, nint message, nint format);

		[DllImport (Library)]
		public static extern uint AMDServiceConnectionReceiveMessage (nint service_connection, out nint message, out nint format);

		[DllImport (Library)]
		public static extern int USBMuxConnectByPort (uint connection_id, ushort port_network_order, out int socket);

		[DllImport (Library)]
		static extern nint MISProfileCreateWithFile (nint allocator, nint path);

		public static nint MISProfileCreateWithFile (string path)
		{
			// The path string is disposed once the native call returns, and the profile handle
			// goes to the caller.
			using (var cfpath = new NSString (path))
				return MISProfileCreateWithFile (IntPtr.Zero, cfpath.Handle);
		}

		[DllImport (Library)]
		public static extern nint MISProvisioningProfileGetUUID (nint profile);

		/// <summary>
		/// An explicit entry point lets the public wrapper keep the native name and return a string
		/// array.
		/// </summary>
		[DllImport (Library, EntryPoint = "MISProvisioningProfileGetProvisionedDevices")]
		static extern IntPtr GetProvisionedDevices (nint profile);

		public static string [] MISProvisioningProfileGetProvisionedDevices (nint profile)
		{
			return CFArray.StringArrayFromHandle (GetProvisionedDevices (profile));
		}

		[DllImport (Library)]
		public static extern int AFCConnectionOpen (nint service_connection, uint io_timeout, out IntPtr connection);

		[DllImport (Library)]
		public static extern int AFCConnectionClose (IntPtr connection);

		[DllImport (Library)]
		public static extern int AFCDirectoryOpen (IntPtr connection, string path, out IntPtr directory);

		[DllImport (Library)]
		public static extern int AFCDirectoryRead (IntPtr connection, IntPtr directory, out IntPtr entry);

		[DllImport (Library)]
		public static extern int AFCDirectoryClose (IntPtr connection, IntPtr directory);

		[DllImport (Library)]
		public static extern int AFCDirectoryCreate (IntPtr connection, string path);

		[DllImport (Library)]
		public static extern int AFCRemovePath (IntPtr connection, string path);

		[DllImport (Library)]
		public static extern int AFCFileInfoOpen (IntPtr connection, string path, out IntPtr info);

		[DllImport (Library)]
		public static extern int AFCKeyValueRead (IntPtr info, out IntPtr key, out IntPtr value);

		[DllImport (Library)]
		public static extern int AFCKeyValueClose (IntPtr info);

		[DllImport (Library)]
		public static extern int AFCFileRefOpen (IntPtr connection, string path, ulong mode, out ulong file);

		[DllImport (Library)]
		public static extern int AFCFileRefRead (IntPtr connection, ulong file, byte [] buffer, ref nuint length);

		[DllImport (Library)]
		public static extern int AFCFileRefWrite (IntPtr connection, ulong file, byte [] buffer, nuint length);

		[DllImport (Library)]
		public static extern int AFCFileRefClose (IntPtr connection, ulong file);

		// Sends a plist message on a service connection and returns the reply.
		public static NSDictionary SendMessage (nint service_connection, NSDictionary message)
		{
			// The message is sent in XML plist format; a nonzero status throws before any reply is
			// awaited.
			var rv = AMDServiceConnectionSendMessage (service_connection, message.Handle, kCFPropertyListXMLFormat_v1_0);
			if (rv != 0)
				throw new MobileDeviceException (rv, "AMDServiceConnectionSendMessage");
			// The reply's format is not used.
			rv = AMDServiceConnectionReceiveMessage (service_connection, out var reply, out var format);
			if (rv != 0)
				throw new MobileDeviceException (rv, "AMDServiceConnectionReceiveMessage");
			return Runtime.GetINativeObject<NSDictionary> (reply, true); // the reply is owned
		}

		// Reads exactly 'length' bytes from a service connection (fewer only at the end of the stream).
		public static byte [] Receive (nint service_connection, int length)
		{
			// The chunk buffer is reused, and each receive asks only for the bytes still missing,
			// so no read overshoots length. For example, length 10 filled by reads of 6 and 4 ends
			// the loop at 10.
			var buffer = new byte [length];
			var chunk = new byte [length];
			var read = 0;
			while (read < length) {
				var n = (int) AMDServiceConnectionReceive (service_connection, chunk, length - read);
				// A zero or negative result ends the loop early, and the buffer is then trimmed to
				// the bytes actually received.
				if (n <= 0)
					break;
				Buffer.BlockCopy (chunk, 0, buffer, read, n);
				read += n;
			}
			if (read < length)
				Array.Resize (ref buffer, read);
			return buffer;
		}
	}
}

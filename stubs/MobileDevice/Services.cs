// Stands in for the services MobileDevice.framework starts on a device: each connection is one end of a socket pair
// whose other end a thread of the device answers (diagnostics relay, syslog relay, os_trace relay, debugserver);
// the AFC services (com.apple.afc, com.apple.crashreportcopymobile) are a folder of the device (see Afc.cs).
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

using CoreFoundation;
using Foundation;
using ObjCRuntime;
using XcodeTools;

namespace MobileDeviceStandIn {
	// An AMDServiceConnectionRef.
	class Service {
		public int Socket = -1;
		public string Root;
	}

	static unsafe class Services {
		const int InvalidServiceError = unchecked ((int) 0xE8000022);
		const int XmlFormat = 100;

		[DllImport ("libc", SetLastError = true)]
		static extern int socketpair (int domain, int type, int protocol, int* sv);

		[DllImport ("libc", SetLastError = true)]
		static extern nint read (int fd, byte* buffer, nint count);

		[DllImport ("libc", SetLastError = true)]
		static extern nint write (int fd, byte* buffer, nint count);

		[DllImport ("libc", SetLastError = true)]
		internal static extern int dup (int fd);

		[UnmanagedCallersOnly]
		static int AMDeviceSecureStartService (IntPtr device, IntPtr name, IntPtr options, IntPtr* connection, IntPtr unused)
		{
			var d = Host.GetState (device);
			if (d is null)
				return Host.UnknownError;
			var service = new Service ();
			switch (CFString.FromHandle (name)) {
			case "com.apple.afc":
				service.Root = Host.GetMediaPath (d);
				break;
			case "com.apple.crashreportcopymobile":
				service.Root = d.CrashesPath;
				break;
			case "com.apple.mobile.diagnostics_relay":
				Start (service, s => DiagnosticsRelay (s, d));
				break;
			case "com.apple.syslog_relay":
				Start (service, s => SyslogRelay (s, d));
				break;
			case "com.apple.os_trace_relay":
				Start (service, s => OsTraceRelay (s, d));
				break;
			case "com.apple.debugserver":
			case "com.apple.debugserver.DVTSecureSocketProxy":
				// The debugserver comes with the developer disk image.
				if (!Host.IsDeveloperDiskImageMounted (d))
					return InvalidServiceError;
				Start (service, s => new DebugServer (d, s).Run ());
				break;
			default:
				return InvalidServiceError;
			}
			if (service.Root is not null)
				Directory.CreateDirectory (service.Root);
			else if (service.Socket == -1)
				return Host.UnknownError;
			*connection = Host.Add (service);
			return 0;
		}

		static void Start (Service service, Action<NetworkStream> serve)
		{
			var fds = stackalloc int [2];
			if (socketpair (1 /* AF_UNIX */, 1 /* SOCK_STREAM */, 0, fds) != 0)
				return;
			service.Socket = fds [0];
			var stream = new NetworkStream (new Socket (new SafeSocketHandle (fds [1], true)), true);
			var thread = new Thread (() => {
				try {
					using (stream)
						serve (stream);
				} catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) {
					// The client went away.
				}
			});
			thread.IsBackground = true;
			thread.Start ();
		}

		internal static NSMutableDictionary ReadPlist (byte [] data)
		{
			var path = Path.GetTempFileName ();
			try {
				File.WriteAllBytes (path, data);
				return NSMutableDictionary.FromFile (path);
			} finally {
				File.Delete (path);
			}
		}

		internal static byte [] WritePlist (NSDictionary dict)
		{
			var path = Path.GetTempFileName ();
			try {
				dict.WriteToFile (path, false);
				return File.ReadAllBytes (path);
			} finally {
				File.Delete (path);
			}
		}

		static NSMutableDictionary Dictionary (string key, NSObject value)
		{
			var rv = new NSMutableDictionary ();
			rv.Add ((NSString) key, value);
			return rv;
		}

		// A message: its length (4 bytes, big-endian), then the plist.
		static byte [] Frame (byte [] plist)
		{
			var rv = new byte [4 + plist.Length];
			BinaryPrimitives.WriteInt32BigEndian (rv, plist.Length);
			plist.CopyTo (rv, 4);
			return rv;
		}

		static NSDictionary ReadMessage (Stream stream)
		{
			var header = new byte [4];
			stream.ReadExactly (header);
			var data = new byte [BinaryPrimitives.ReadInt32BigEndian (header)];
			stream.ReadExactly (data);
			return ReadPlist (data);
		}

		// com.apple.mobile.diagnostics_relay: { Request = Restart | Shutdown }, done before the answer { Status = Success }.
		static void DiagnosticsRelay (Stream stream, DeviceState device)
		{
			var request = ReadMessage (stream)? ["Request"]?.ToString ();
			var status = "UnknownRequest";
			if (request == "Restart" || request == "Shutdown") {
				Host.Power (device, request == "Shutdown");
				status = "Success";
			}
			stream.Write (Frame (WritePlist (Dictionary ("Status", (NSString) status))));
		}

		// com.apple.syslog_relay: the device's log, each line ended by a NUL, followed as it grows.
		static void SyslogRelay (Stream stream, DeviceState device)
		{
			var position = 0L;
			var line = new MemoryStream ();
			while (true) {
				if (File.Exists (device.SyslogPath)) {
					using var log = new FileStream (device.SyslogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
					if (log.Length < position)
						position = 0;
					log.Position = position;
					int b;
					while ((b = log.ReadByte ()) != -1) {
						position++;
						if (b != '\n') {
							line.WriteByte ((byte) b);
							continue;
						}
						line.WriteByte (0);
						stream.Write (line.GetBuffer (), 0, (int) line.Length);
						line.SetLength (0);
					}
				}
				Thread.Sleep (250);
			}
		}

		// com.apple.os_trace_relay: { Request = PidList } is answered with a byte (1), the length (4 bytes, big-endian) and
		// { Status = RequestSuccessful, Payload = { "<pid>" = { ProcessName } } } for the apps that run on the device.
		static void OsTraceRelay (Stream stream, DeviceState device)
		{
			var reply = Dictionary ("Status", (NSString) "RequestFailed");
			if (ReadMessage (stream)? ["Request"]?.ToString () == "PidList") {
				var payload = new NSMutableDictionary ();
				foreach (var process in device.GetProcesses ())
					payload.Add ((NSString) process ["processIdentifier"].ToString (), Dictionary ("ProcessName", (NSString) Path.GetFileName ((string) process ["executable"])));
				reply = Dictionary ("Status", (NSString) "RequestSuccessful");
				reply.Add ((NSString) "Payload", payload);
			}
			var data = WritePlist (reply);
			var header = new byte [5];
			header [0] = 1;
			BinaryPrimitives.WriteInt32BigEndian (header.AsSpan (1), data.Length);
			stream.Write (header);
			stream.Write (data);
		}

		[UnmanagedCallersOnly]
		static int AMDServiceConnectionGetSocket (IntPtr connection) => Host.Get<Service> (connection)?.Socket ?? -1;

		[UnmanagedCallersOnly]
		static nint AMDServiceConnectionSend (IntPtr connection, byte* buffer, nint length) => write (Host.Get<Service> (connection)?.Socket ?? -1, buffer, length);

		[UnmanagedCallersOnly]
		static nint AMDServiceConnectionReceive (IntPtr connection, byte* buffer, nint length) => read (Host.Get<Service> (connection)?.Socket ?? -1, buffer, length);

		static bool WriteAll (int socket, byte [] data)
		{
			fixed (byte* p = data) {
				for (nint sent = 0, n; sent < data.Length; sent += n) {
					if ((n = write (socket, p + sent, data.Length - sent)) <= 0)
						return false;
				}
			}
			return true;
		}

		static bool ReadAll (int socket, byte [] data)
		{
			fixed (byte* p = data) {
				for (nint received = 0, n; received < data.Length; received += n) {
					if ((n = read (socket, p + received, data.Length - received)) <= 0)
						return false;
				}
			}
			return true;
		}

		[UnmanagedCallersOnly]
		static int AMDServiceConnectionSendMessage (IntPtr connection, IntPtr message, nint format)
		{
			// The format argument is ignored: every message is written as an XML property list.
			// The framework writes the message in the format it is given.
			var socket = Host.Get<Service> (connection)?.Socket ?? -1;
			var dict = Runtime.GetNSObject<NSDictionary> (message);
			return dict is not null && WriteAll (socket, Frame (WritePlist (dict))) ? 0 : Host.UnknownError;
		}

		[UnmanagedCallersOnly]
		static int AMDServiceConnectionReceiveMessage (IntPtr connection, IntPtr* message, nint* format)
		{
			var socket = Host.Get<Service> (connection)?.Socket ?? -1;
			var header = new byte [4];
			if (!ReadAll (socket, header))
				return Host.UnknownError;
			var data = new byte [BinaryPrimitives.ReadInt32BigEndian (header)];
			if (!ReadAll (socket, data) || ReadPlist (data) is not NSDictionary dict)
				return Host.UnknownError;
			*message = dict.Handle;
			*format = XmlFormat;
			return 0;
		}
	}
}

/*
 * Moves files to and from a device over an AFC connection. The constructors only record the device
 * and the service name. Open starts that service through the device's secure start and opens the
 * connection, and the other methods use the handle that Open stores until Close clears it. Uploads
 * walk a local tree and listings walk the remote tree, both recursively; uploads and reads copy
 * data in 64 KiB chunks. Any nonzero result from a checked call becomes a MobileDeviceException
 * naming the function. CrashReportService reuses all of this under another service name and closes
 * the connection when disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Xamarin.Hosting {
	// A file service of the device spoken to with MobileDevice's AFC (Apple File Conduit) functions.
	public class AFCService {
		/// <summary>
		/// These are the mode values passed to AFCFileRefOpen: ReadFile opens with ReadMode and
		/// Upload with WriteMode.
		/// </summary>
		const ulong ReadMode = 1;
		const ulong WriteMode = 3;

		readonly RealDevice device;
		readonly string service_name;
		/// <summary>
		/// This is zero until Open succeeds and zero again after Close, and the file methods pass
		/// it on as it is, so Open must come first.
		/// </summary>
		IntPtr connection;

		public AFCService (RealDevice device)
			: this (device, "com.apple.afc")
		{
		}

		protected AFCService (RealDevice device, string serviceName)
		{
			this.device = device;
			service_name = serviceName;
		}

		static void Check (int rv, string function)
		{
			// Zero is success for the AFC functions. Any other value is cast to uint and thrown
			// with the name of the function that returned it.
			if (rv != 0)
				throw new MobileDeviceException ((uint) rv, function);
		}

		public void Open ()
		{
			var service = device.SecureStartService (service_name);
			Check (MobileDevice.AFCConnectionOpen (service, 0, out connection), "AFCConnectionOpen");
		}

		public void Close ()
		{
			// This lets Close be called again, or without Open, and do nothing;
			// CrashReportService.Dispose calls it unconditionally.
			if (connection == IntPtr.Zero)
				return;
			MobileDevice.AFCConnectionClose (connection);
			connection = IntPtr.Zero;
		}

		// Copies the local directory into 'remoteDirectory', as remoteDirectory/<name of the local directory>.
		public void UploadDirectory (string remoteDirectory, string localDirectory)
		{
			MobileDevice.AFCDirectoryCreate (connection, remoteDirectory);
			// Trailing slashes are trimmed before the last segment is taken, so "/tmp/Foo/" gives
			// "Foo" and not an empty name; for example, remoteDirectory "Documents" with
			// localDirectory "/tmp/Foo/" uploads into "Documents/Foo".
			Upload (remoteDirectory + "/" + Path.GetFileName (Path.GetFullPath (localDirectory).TrimEnd ('/')), localDirectory);
		}

		void Upload (string remote, string local)
		{
			// Each level creates its remote directory before opening files in it, and it recurses
			// into subdirectories only after its own files are written.
			MobileDevice.AFCDirectoryCreate (connection, remote);
			foreach (var file in Directory.GetFiles (local)) {
				// This opens the remote file of the same name, and the finally closes its handle
				// even when a write throws.
				Check (MobileDevice.AFCFileRefOpen (connection, remote + "/" + Path.GetFileName (file), WriteMode, out var handle), "AFCFileRefOpen");
				try {
					using (var fs = File.OpenRead (file)) {
						var buffer = new byte [65536];
						int read;
						// Only the bytes actually read are written, so a 70,000-byte file goes out
						// as 65,536 bytes and then 4,464.
						while ((read = fs.Read (buffer, 0, buffer.Length)) > 0)
							Check (MobileDevice.AFCFileRefWrite (connection, handle, buffer, (nuint) read), "AFCFileRefWrite");
					}
				} finally {
					MobileDevice.AFCFileRefClose (connection, handle);
				}
			}
			foreach (var dir in Directory.GetDirectories (local))
				Upload (remote + "/" + Path.GetFileName (dir), dir);
		}

		Dictionary<string, string> GetFileInfo (string path)
		{
			var rv = new Dictionary<string, string> ();
			Check (MobileDevice.AFCFileInfoOpen (connection, path, out var info), "AFCFileInfoOpen");
			try {
				// Reading stops at the first nonzero result or a null key, and a repeated key
				// keeps its last value. Keys and values are UTF-8 C strings, such as "st_ifmt"
				// with "S_IFDIR".
				while (MobileDevice.AFCKeyValueRead (info, out var key, out var value) == 0 && key != IntPtr.Zero)
					rv [Marshal.PtrToStringUTF8 (key)] = Marshal.PtrToStringUTF8 (value);
			} finally {
				MobileDevice.AFCKeyValueClose (info);
			}
			return rv;
		}

		// Paths are relative to the service's root; directories are descended into only when 'recurse' is set.
		public List<Tuple<string, Dictionary<string, string>>> ListFiles (bool recurse)
		{
			var rv = new List<Tuple<string, Dictionary<string, string>>> ();
			// An empty directory string means the root: it is opened as "/" and keeps the returned
			// paths free of a leading slash.
			ListFiles (string.Empty, recurse, rv);
			return rv;
		}

		void ListFiles (string directory, bool recurse, List<Tuple<string, Dictionary<string, string>>> files)
		{
			Check (MobileDevice.AFCDirectoryOpen (connection, directory.Length == 0 ? "/" : directory, out var dir), "AFCDirectoryOpen");
			try {
				while (MobileDevice.AFCDirectoryRead (connection, dir, out var entry) == 0 && entry != IntPtr.Zero) {
					var name = Marshal.PtrToStringUTF8 (entry);
					// The self and parent entries are skipped; descending into them would never
					// end.
					if (name == "." || name == "..")
						continue;
					// For example, entry "b" in directory "a" gives "a/b", and at the root it
					// gives "b".
					var path = directory.Length == 0 ? name : directory + "/" + name;
					var info = GetFileInfo (path);
					// Directories are never added to the list, only their contents and only when
					// recurse is set. Entries without st_ifmt, or with another type, are listed as
					// files together with their info.
					if (info.TryGetValue ("st_ifmt", out var type) && type == "S_IFDIR") {
						if (recurse)
							ListFiles (path, recurse, files);
					} else {
						files.Add (Tuple.Create (path, info));
					}
				}
			} finally {
				MobileDevice.AFCDirectoryClose (connection, dir);
			}
		}

		public void ReadFile (string file, Stream target)
		{
			Check (MobileDevice.AFCFileRefOpen (connection, file, ReadMode, out var handle), "AFCFileRefOpen");
			try {
				var buffer = new byte [65536];
				while (true) {
					var length = (nuint) buffer.Length;
					// length goes in as the buffer's capacity and comes back as the count of bytes
					// read, and zero ends the loop.
					Check (MobileDevice.AFCFileRefRead (connection, handle, buffer, ref length), "AFCFileRefRead");
					if (length == 0)
						break;
					target.Write (buffer, 0, (int) length);
				}
			} finally {
				MobileDevice.AFCFileRefClose (connection, handle);
			}
		}

		public void DeleteFile (string file)
		{
			Check (MobileDevice.AFCRemovePath (connection, file), "AFCRemovePath");
		}
	}

	// The device's crash reports (com.apple.crashreportcopymobile, an AFC service rooted in the crash report directory).
	public class CrashReportService : AFCService, IDisposable {
		public CrashReportService (RealDevice device)
			: base (device, "com.apple.crashreportcopymobile")
		{
		}

		public void Dispose ()
		{
			Close ();
		}
	}
}

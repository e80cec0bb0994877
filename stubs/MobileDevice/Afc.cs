// Stands in for MobileDevice.framework's AFC (Apple File Conduit) functions: an AFC connection works on the folder
// of the device that its service serves (com.apple.afc: media/, com.apple.crashreportcopymobile: crashes/).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using XcodeTools;

namespace MobileDeviceStandIn {
	class AfcConnection {
		public string Root;
		public ulong LastFile;
		public readonly Dictionary<ulong, FileStream> Files = new Dictionary<ulong, FileStream> ();

		// As on a device, a path that leaves the service's folder is not found.
		public string GetPath (IntPtr path)
		{
			var rv = Path.Combine (Root, Marshal.PtrToStringUTF8 (path).TrimStart ('/'));
			return DeviceState.IsInside (Root, rv) ? rv : throw new FileNotFoundException (rv);
		}
	}

	// The entries of a directory or the keys and values of a file's information, read one at a time.
	class AfcList {
		public string [] Items;
		public int Next;
		public IntPtr Key, Value;

		public void Free ()
		{
			Marshal.FreeCoTaskMem (Key);
			Marshal.FreeCoTaskMem (Value);
			Key = Value = IntPtr.Zero;
		}
	}

	static unsafe class Afc {
		const int UnknownError = 1;
		const int NotFoundError = 8;

		static int Run (Action action)
		{
			try {
				action ();
				return 0;
			} catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException) {
				return NotFoundError;
			} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException) {
				return UnknownError;
			}
		}

		[UnmanagedCallersOnly]
		static int AFCConnectionOpen (IntPtr service, uint ioTimeout, IntPtr* connection)
		{
			var root = Host.Get<Service> (service)?.Root;
			if (root is null)
				return UnknownError;
			*connection = Host.Add (new AfcConnection { Root = root });
			return 0;
		}

		[UnmanagedCallersOnly]
		static int AFCConnectionClose (IntPtr connection)
		{
			var c = Host.Get<AfcConnection> (connection);
			if (c is null)
				return UnknownError;
			foreach (var file in c.Files.Values)
				file.Dispose ();
			Host.Remove (connection);
			return 0;
		}

		[UnmanagedCallersOnly]
		static int AFCDirectoryOpen (IntPtr connection, IntPtr path, IntPtr* directory)
		{
			var c = Host.Get<AfcConnection> (connection);
			return Run (() => {
				var entries = Directory.GetFileSystemEntries (c.GetPath (path)).Select (Path.GetFileName).Order (StringComparer.Ordinal);
				*directory = Host.Add (new AfcList { Items = new [] { ".", ".." }.Concat (entries).ToArray () });
			});
		}

		// The entry stays valid until the next read or the close.
		[UnmanagedCallersOnly]
		static int AFCDirectoryRead (IntPtr connection, IntPtr directory, IntPtr* entry)
		{
			var list = Host.Get<AfcList> (directory);
			if (list is null)
				return UnknownError;
			list.Free ();
			if (list.Next < list.Items.Length)
				list.Key = Marshal.StringToCoTaskMemUTF8 (list.Items [list.Next++]);
			*entry = list.Key;
			return 0;
		}

		[UnmanagedCallersOnly]
		static int AFCDirectoryClose (IntPtr connection, IntPtr directory) => Close (directory);

		static int Close (IntPtr list)
		{
			var l = Host.Get<AfcList> (list);
			if (l is null)
				return UnknownError;
			l.Free ();
			Host.Remove (list);
			return 0;
		}

		[UnmanagedCallersOnly]
		static int AFCDirectoryCreate (IntPtr connection, IntPtr path)
		{
			var c = Host.Get<AfcConnection> (connection);
			return Run (() => Directory.CreateDirectory (c.GetPath (path)));
		}

		// A directory is removed only when it is empty.
		[UnmanagedCallersOnly]
		static int AFCRemovePath (IntPtr connection, IntPtr path)
		{
			var c = Host.Get<AfcConnection> (connection);
			return Run (() => {
				var p = c.GetPath (path);
				if (Directory.Exists (p))
					Directory.Delete (p, false);
				else if (File.Exists (p))
					File.Delete (p);
				else
					throw new FileNotFoundException (p);
			});
		}

		// st_size, st_blocks, st_nlink, st_ifmt (S_IFDIR or S_IFREG), st_mtime and st_birthtime (nanoseconds since 1970).
		[UnmanagedCallersOnly]
		static int AFCFileInfoOpen (IntPtr connection, IntPtr path, IntPtr* info)
		{
			var c = Host.Get<AfcConnection> (connection);
			return Run (() => {
				var p = c.GetPath (path);
				FileSystemInfo fsi = Directory.Exists (p) ? new DirectoryInfo (p) : new FileInfo (p);
				if (!fsi.Exists)
					throw new FileNotFoundException (p);
				var size = fsi is FileInfo fi ? fi.Length : 0;
				var nanoseconds = (Func<DateTime, string>) (v => ((v.ToUniversalTime () - DateTime.UnixEpoch).Ticks * 100).ToString ());
				*info = Host.Add (new AfcList {
					Items = new [] {
						"st_size", size.ToString (),
						"st_blocks", ((size + 511) / 512).ToString (),
						"st_nlink", "1",
						"st_ifmt", fsi is DirectoryInfo ? "S_IFDIR" : "S_IFREG",
						"st_mtime", nanoseconds (fsi.LastWriteTime),
						"st_birthtime", nanoseconds (fsi.CreationTime),
					},
				});
			});
		}

		[UnmanagedCallersOnly]
		static int AFCKeyValueRead (IntPtr info, IntPtr* key, IntPtr* value)
		{
			var list = Host.Get<AfcList> (info);
			if (list is null)
				return UnknownError;
			list.Free ();
			if (list.Next < list.Items.Length) {
				list.Key = Marshal.StringToCoTaskMemUTF8 (list.Items [list.Next++]);
				list.Value = Marshal.StringToCoTaskMemUTF8 (list.Items [list.Next++]);
			}
			*key = list.Key;
			*value = list.Value;
			return 0;
		}

		[UnmanagedCallersOnly]
		static int AFCKeyValueClose (IntPtr info) => Close (info);

		// Mode 1 reads; mode 3 writes, creating or truncating the file.
		[UnmanagedCallersOnly]
		static int AFCFileRefOpen (IntPtr connection, IntPtr path, ulong mode, ulong* file)
		{
			var c = Host.Get<AfcConnection> (connection);
			return Run (() => {
				// Any mode other than 1 creates or truncates the file and opens it for reading and
				// writing. In AFC, mode 2 opens an existing file for reading and writing without
				// truncating it. Modes 5 and 6 append to the file.
				var stream = mode == 1 ? new FileStream (c.GetPath (path), FileMode.Open, FileAccess.Read) : new FileStream (c.GetPath (path), FileMode.Create, FileAccess.ReadWrite);
				lock (c.Files)
					c.Files [*file = ++c.LastFile] = stream;
			});
		}

		static FileStream GetFile (IntPtr connection, ulong file)
		{
			var c = Host.Get<AfcConnection> (connection);
			if (c is null)
				return null;
			lock (c.Files)
				return c.Files.TryGetValue (file, out var stream) ? stream : null;
		}

		[UnmanagedCallersOnly]
		static int AFCFileRefRead (IntPtr connection, ulong file, byte* buffer, nuint* length)
		{
			var stream = GetFile (connection, file);
			return stream is null ? UnknownError : Run (() => *length = (nuint) stream.Read (new Span<byte> (buffer, (int) *length)));
		}

		[UnmanagedCallersOnly]
		static int AFCFileRefWrite (IntPtr connection, ulong file, byte* buffer, nuint length)
		{
			var stream = GetFile (connection, file);
			return stream is null ? UnknownError : Run (() => stream.Write (new ReadOnlySpan<byte> (buffer, (int) length)));
		}

		[UnmanagedCallersOnly]
		static int AFCFileRefClose (IntPtr connection, ulong file)
		{
			var c = Host.Get<AfcConnection> (connection);
			var stream = GetFile (connection, file);
			if (stream is null)
				return UnknownError;
			lock (c.Files)
				c.Files.Remove (file);
			return Run (stream.Dispose);
		}
	}
}

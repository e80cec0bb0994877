// Stand-in for Xamarin.Mac's ObjCRuntime.Dlfcn on Linux: macOS library paths are mapped to this machine's libraries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ObjCRuntime {
	public static class Dlfcn {
		public enum RTLD {
			Default = -2,
		}

		static readonly List<IntPtr> loaded = new List<IntPtr> ();
		[ThreadStatic] static string error;

		static string MobileDeviceLibrary => Path.Combine (AppContext.BaseDirectory, "libMobileDevice.so");

		internal static string MapLibrary (string name)
		{
			switch (name) {
			case "/usr/lib/libSystem.dylib":
			case "/usr/lib/libc.dylib":
			case "libc":
				return "libc.so.6";
			// gethostuuid, which libc lacks, is answered there.
			case "/usr/lib/system/libsystem_kernel.dylib":
			case "/System/Library/PrivateFrameworks/MobileDevice.framework/MobileDevice":
			case "/usr/lib/libobjc.dylib":
				return File.Exists (MobileDeviceLibrary) ? MobileDeviceLibrary : null;
			default:
				return null;
			}
		}

		internal static IntPtr Resolve (string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
		{
			var path = MapLibrary (libraryName);
			if (path == null || !NativeLibrary.TryLoad (path, out var handle))
				return IntPtr.Zero;
			lock (loaded)
				loaded.Add (handle);
			return handle;
		}

		/// <summary>
		/// The mode is ignored and a null path throws here, while the C dlopen takes RTLD flags and
		/// gives the main program's handle for null.
		/// </summary>
		public static IntPtr dlopen (string path, int mode)
		{
			try {
				var handle = NativeLibrary.Load (MapLibrary (path) ?? path);
				lock (loaded)
					loaded.Add (handle);
				return handle;
			} catch (Exception e) when (e is DllNotFoundException || e is BadImageFormatException) {
				error = e.Message;
				return IntPtr.Zero;
			}
		}

		public static string dlerror ()
		{
			var rv = error;
			error = null;
			return rv;
		}

		/// <summary>
		/// A symbol that is not found sets no message for dlerror here, unlike the C dlsym.
		/// </summary>
		public static IntPtr dlsym (RTLD handle, string symbol)
		{
			return Lookup ((int) handle, symbol);
		}

		public static IntPtr GetIntPtr (IntPtr handle, string symbol)
		{
			var address = Lookup (handle, symbol);
			return address == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr (address);
		}

		static IntPtr Lookup (IntPtr handle, string symbol)
		{
			if (handle == IntPtr.Zero)
				return IntPtr.Zero;
			if (handle != (int) RTLD.Default)
				return NativeLibrary.TryGetExport (handle, symbol, out var address) ? address : IntPtr.Zero;
			var handles = new List<IntPtr> { NativeLibrary.GetMainProgramHandle () };
			lock (loaded)
				handles.AddRange (loaded);
			foreach (var h in handles) {
				if (NativeLibrary.TryGetExport (h, symbol, out var address))
					return address;
			}
			return IntPtr.Zero;
		}
	}
}

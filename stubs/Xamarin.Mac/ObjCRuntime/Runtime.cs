// Stand-in for Xamarin.Mac's ObjCRuntime (Runtime, Class, Selector, INativeObject, Constants, …) on Linux: handles are keys of a managed table, there is no Objective-C runtime.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

using Foundation;

namespace ObjCRuntime {
	public interface INativeObject {
		IntPtr Handle { get; }
	}

	public static class NativeObjectExtensions {
		public static IntPtr GetHandle (this INativeObject self)
		{
			return self == null ? IntPtr.Zero : self.Handle;
		}

		public static IntPtr GetNonNullHandle (this INativeObject self, string argumentName)
		{
			if (self == null)
				ThrowHelper.ThrowArgumentNullException (argumentName);
			return self.Handle;
		}
	}

	public static class ThrowHelper {
		public static void ThrowArgumentNullException (string argumentName)
		{
			throw new ArgumentNullException (argumentName);
		}
	}

	public static class Constants {
		public const string libSystemLibrary = "/usr/lib/libSystem.dylib";
	}

	public static class PlatformHelper {
		// The stand-in answers as macOS 14.5, the oldest macOS that runs the stand-in Xcode 16.
		static readonly Version SystemVersion = new Version (14, 5);

		public static bool CheckSystemVersion (int major, int minor)
		{
			return SystemVersion >= new Version (major, minor);
		}
	}

	public static class Runtime {
		static readonly Dictionary<IntPtr, NSObject> objects = new Dictionary<IntPtr, NSObject> ();
		static readonly List<Assembly> assemblies = new List<Assembly> ();

		public static string OriginalWorkingDirectory { get; internal set; } = Environment.CurrentDirectory;

		internal static IntPtr Register (NSObject obj, IntPtr handle = default)
		{
			lock (objects) {
				if (handle != IntPtr.Zero) {
					objects.TryAdd (handle, obj);
				} else {
					// A new allocation: any entry for the same address belonged to freed memory.
					handle = Marshal.AllocHGlobal (IntPtr.Size);
					objects [handle] = obj;
				}
			}
			return handle;
		}

		internal static void Unregister (NSObject obj, IntPtr handle, bool allocated)
		{
			lock (objects) {
				if (objects.TryGetValue (handle, out var o) && o == obj)
					objects.Remove (handle);
			}
			if (allocated)
				Marshal.FreeHGlobal (handle);
		}

		/// <summary>
		/// Only records the assembly; Xamarin.Mac also registers the assembly's classes with the
		/// Objective-C runtime.
		/// </summary>
		public static void RegisterAssembly (Assembly a)
		{
			lock (assemblies)
				assemblies.Add (a);
		}

		public static NSObject GetNSObject (IntPtr ptr)
		{
			return GetINativeObject<NSObject> (ptr, false);
		}

		public static T GetNSObject<T> (IntPtr ptr) where T : NSObject
		{
			return GetINativeObject<T> (ptr, false);
		}

		public static T GetINativeObject<T> (IntPtr ptr, bool owns) where T : class, INativeObject
		{
			if (ptr == IntPtr.Zero)
				return null;
			lock (objects) {
				if (objects.TryGetValue (ptr, out var existing))
					return existing as T;
			}
			var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			var ctor = typeof (T).GetConstructor (flags, null, new [] { typeof (IntPtr), typeof (bool) }, null);
			if (ctor != null)
				return (T) ctor.Invoke (new object [] { ptr, owns });
			ctor = typeof (T).GetConstructor (flags, null, new [] { typeof (IntPtr) }, null);
			if (ctor == null)
				throw new MissingMethodException ($"Cannot create an instance of {typeof (T).FullName} for the handle 0x{ptr:x}: it was not created in this process and the type has no (IntPtr) constructor.");
			return (T) ctor.Invoke (new object [] { ptr });
		}
	}

	public class Class : INativeObject {
		[DllImport ("/usr/lib/libobjc.dylib")]
		static extern IntPtr class_getName (IntPtr cls);

		[DllImport ("/usr/lib/libobjc.dylib")]
		static extern IntPtr objc_getClass (string name);

		[DllImport ("/usr/lib/libobjc.dylib")]
		static extern IntPtr objc_allocateClassPair (IntPtr superclass, string name, nint extraBytes);

		[DllImport ("/usr/lib/libobjc.dylib")]
		static extern void objc_registerClassPair (IntPtr cls);

		internal Class (IntPtr handle)
		{
			Handle = handle;
		}

		public IntPtr Handle { get; }

		public string Name => Marshal.PtrToStringUTF8 (class_getName (Handle));

		// libobjc (mapped by NSApplication.Init) answers; without it no class is registered, as macOS answers for an absent class.
		public static IntPtr GetHandle (string name)
		{
			try {
				return objc_getClass (name);
			} catch (DllNotFoundException) {
				return IntPtr.Zero;
			}
		}

		// A binding's class is the platform's; a managed class is registered with libobjc when it is first asked for, as
		// Xamarin.Mac's dynamic registrar does.
		public static IntPtr GetHandle (Type type)
		{
			var attribute = type.GetCustomAttribute<RegisterAttribute> (false);
			var name = attribute?.Name ?? type.FullName;
			try {
				var handle = objc_getClass (name);
				if (handle != IntPtr.Zero || attribute?.IsWrapper == true)
					return handle;
				// A class that libobjc lacks is registered here as a new root class with no
				// superclass and no methods, unlike Xamarin.Mac, whose registrar gives it its base
				// type's class and the type's exported methods.
				handle = objc_allocateClassPair (IntPtr.Zero, name, 0);
				if (handle == IntPtr.Zero)
					return objc_getClass (name);
				objc_registerClassPair (handle);
				return handle;
			} catch (DllNotFoundException) {
				return IntPtr.Zero;
			}
		}
	}

	public class Selector : INativeObject {
		static readonly Dictionary<string, IntPtr> selectors = new Dictionary<string, IntPtr> ();

		public Selector (string name)
		{
			Handle = GetHandle (name);
		}

		public IntPtr Handle { get; }

		/// <summary>
		/// Here a selector handle is a cached unmanaged copy of the name, the same pointer for the
		/// same name, not a selector registered with libobjc as in Xamarin.Mac.
		/// </summary>
		public static IntPtr GetHandle (string name)
		{
			lock (selectors) {
				if (!selectors.TryGetValue (name, out var handle))
					selectors [name] = handle = Marshal.StringToHGlobalAnsi (name);
				return handle;
			}
		}
	}

	public abstract class BaseWrapper : NSObject {
		// No reference counting without the Objective-C runtime: 'owns' changes nothing.
		public BaseWrapper (IntPtr handle, bool owns) : base (handle)
		{
		}
	}

	public enum ArgumentSemantic {
		Retain = 2,
	}
}

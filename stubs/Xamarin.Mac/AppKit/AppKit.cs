// Stand-in for Xamarin.Mac's AppKit (NSApplication.Init, NSApplicationDelegate) on Linux: Init maps the macOS libraries that [DllImport]s name to this machine's.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using Foundation;
using ObjCRuntime;

namespace AppKit {
	public class NSApplication : NSObject {
		static bool initialized;

		public static void Init ()
		{
			// A repeat call returns here; Xamarin.Mac's Init throws InvalidOperationException
			// instead.
			if (initialized)
				return;
			initialized = true;
			Runtime.OriginalWorkingDirectory = Environment.CurrentDirectory;
			AppDomain.CurrentDomain.AssemblyLoad += (sender, args) => SetResolver (args.LoadedAssembly);
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies ())
				SetResolver (assembly);

			var standIn = Path.Combine (AppContext.BaseDirectory, "MobileDevice.dll");
			if (File.Exists (standIn))
				Assembly.LoadFrom (standIn).GetType ("MobileDeviceStandIn.Host")?.GetMethod ("Initialize", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes)?.Invoke (null, null);
		}

		static void SetResolver (Assembly assembly)
		{
			if (assembly.IsDynamic)
				return;
			try {
				NativeLibrary.SetDllImportResolver (assembly, Dlfcn.Resolve);
			} catch (InvalidOperationException) {
				// The assembly has its own resolver.
			}
		}
	}

	public abstract class NSApplicationDelegate : NSObject {
		/// <summary>
		/// These are abstract here, so a subclass must override both, whereas Xamarin.Mac's
		/// versions are virtual.
		/// </summary>
		public abstract void DidFinishLaunching (NSNotification notification);

		public abstract void WillTerminate (NSNotification notification);
	}
}

/*
 * Binds the native CoreSimulator class SimRuntime to managed code, so that each property getter or
 * setter sends the matching Objective-C selector to the wrapped native object. Selector names are
 * kept as string constants and turned into static selector handles once, next to the cached class
 * handle. Every instance call chooses between objc_msgSend on Handle and objc_msgSendSuper on
 * SuperHandle according to IsDirectBinding, which each constructor sets. Most properties route
 * through the private helpers GetObject, SetObject, SetString, GetUInt32 and SetUInt32. Dump
 * prints the properties as an indented tree, and the static SupportedRuntimes asks the class
 * itself for its runtime list.
 */
using System;
using System.ComponentModel;
using CoreFoundation;
using Foundation;
using ObjCRuntime;
using CoreSimulator;

namespace Xamarin.Hosting.Bindings {
	/// <summary>
	/// The second Register argument marks this type as a wrapper around an existing native class of
	/// the same name, rather than a new class to be created in the Objective-C runtime.
	/// </summary>
	[Register ("SimRuntime", true)]
	public class SimRuntime : NSObject, IDumpable {
		/// <summary>
		/// These strings must match the native selector names exactly, because the static fields at
		/// the end of the class resolve them into selector handles, and a misspelt name would
		/// resolve to a selector the object does not answer.
		/// </summary>
		const string selAliases = "aliases";
		const string selAvailable = "available";
		const string selBuildVersionString = "buildVersionString";
		const string selBundle = "bundle";
		const string selEnvironment_extra = "environment_extra";
		const string selIdentifier = "identifier";
		const string selIsAvailableWithError_ = "isAvailableWithError:";
		const string selMaxHostVersion = "maxHostVersion";
		const string selMinHostVersion = "minHostVersion";
		const string selName = "name";
		const string selPlatformPath = "platformPath";
		const string selRequiredHostServices = "requiredHostServices";
		const string selRoot = "root";
		const string selSetAliases_ = "setAliases:";
		const string selSetBuildVersionString_ = "setBuildVersionString:";
		const string selSetBundle_ = "setBundle:";
		const string selSetEnvironment_extra_ = "setEnvironment_extra:";
		const string selSetIdentifier_ = "setIdentifier:";
		const string selSetMaxHostVersion_ = "setMaxHostVersion:";
		const string selSetMinHostVersion_ = "setMinHostVersion:";
		const string selSetName_ = "setName:";
		const string selSetPlatformPath_ = "setPlatformPath:";
		const string selSetRequiredHostServices_ = "setRequiredHostServices:";
		const string selSetRoot_ = "setRoot:";
		const string selSetSupportedFeatures_ = "setSupportedFeatures:";
		const string selSetSupportedFeaturesConditionalOnDeviceType_ = "setSupportedFeaturesConditionalOnDeviceType:";
		const string selSetSupportedProductFamilyIDs_ = "setSupportedProductFamilyIDs:";
		const string selSetVersion_ = "setVersion:";
		const string selSetVersionString_ = "setVersionString:";
		const string selSupportedFeatures = "supportedFeatures";
		const string selSupportedFeaturesConditionalOnDeviceType = "supportedFeaturesConditionalOnDeviceType";
		const string selSupportedProductFamilyIDs = "supportedProductFamilyIDs";
		const string selSupportedRuntimes = "supportedRuntimes";
		const string selVerifyRuntime = "verifyRuntime";
		const string selVersion = "version";
		const string selVersionString = "versionString";

		/// <summary>
		/// Writes a header line that prints the object itself, then one line per property. For
		/// arrays and dictionaries it writes a label line and calls Dump on the value with the
		/// deeper indent, so nested contents line up below their label.
		/// </summary>
		public void Dump (string indent)
		{
			Console.WriteLine (indent + "Runtime: {0}", this);
			// Children are indented four spaces deeper than the header; for example, an indent of
			// two spaces gives six spaces for each property line.
			indent = indent + "    ";

			Console.WriteLine (indent + "Aliases:");
			Aliases.Dump (indent);
			Console.WriteLine (indent + "Available: {0}", Available);
			Console.WriteLine (indent + "BuildVersionString: {0}", BuildVersionString);
			Console.WriteLine (indent + "Bundle: {0}", Bundle);
			Console.WriteLine (indent + "EnvironmentExtra: {0}", EnvironmentExtra);
			Console.WriteLine (indent + "Identifier: {0}", Identifier);
			Console.WriteLine (indent + "MaxHostVersion: {0}", MaxHostVersion);
			Console.WriteLine (indent + "MinHostVersion: {0}", MinHostVersion);
			Console.WriteLine (indent + "Name: {0}", Name);
			// PlatformPath is only read and printed when the located Xcode's major version is
			// below 9; on 9 and later its selector is never sent from here.
			if (XcodeLocator.XcodeVersion.Major < 9)
				Console.WriteLine (indent + "PlatformPath: {0}", PlatformPath);
			Console.WriteLine (indent + "RequiredHostServices:");
			RequiredHostServices.Dump (indent);
			Console.WriteLine (indent + "Root: {0}", Root);
			Console.WriteLine (indent + "SupportedFeatures:");
			SupportedFeatures.Dump (indent);
			Console.WriteLine (indent + "SupportedFeaturesConditionalOnDeviceType:");
			SupportedFeaturesConditionalOnDeviceType.Dump (indent);
			Console.WriteLine (indent + "SupportedProductFamilyIDS:");
			SupportedProductFamilyIDS.Dump (indent);
			Console.WriteLine (indent + "Version: {0}", Version);
			Console.WriteLine (indent + "VersionString: {0}", VersionString);
		}

		/// <summary>
		/// Parses VersionString on each read. System.Version.Parse needs two to four numeric parts,
		/// so "11.2" gives 11.2, while a one-part string such as "11" throws ArgumentException and
		/// a null string throws ArgumentNullException.
		/// </summary>
		public System.Version OSVersion {
			get {
				return System.Version.Parse (VersionString);
			}
		}

		/// <summary>
		/// Returns the class handle cached in class_ptr, which the NSObject base class uses to know
		/// which native class it wraps.
		/// </summary>
		public override IntPtr ClassHandle {
			get { return class_ptr; }
		}

		/// <summary>
		/// The NSObjectFlag base constructor leaves initialization to this body, which sends init
		/// and passes the returned pointer to InitializeHandle together with the selector name.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public SimRuntime () : base (NSObjectFlag.Empty)
		{
			// True only when the runtime type is defined in the same assembly as Messaging. A
			// subclass from another assembly gets false, so calls go to the native superclass
			// through SuperHandle and do not dispatch back into a managed override.
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding)
				InitializeHandle (Messaging.IntPtr_objc_msgSend (Handle, Selector.GetHandle ("init")), "init");
			else
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (SuperHandle, Selector.GetHandle ("init")), "init");
		}

		/// <summary>
		/// For subclasses that run their own initialization; only IsDirectBinding is set here.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected SimRuntime (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		/// <summary>
		/// Wraps an already existing native pointer, which is the path taken when
		/// Runtime.GetNSObject or CFArray.ArrayFromHandle produce SimRuntime instances from native
		/// results.
		/// </summary>
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal SimRuntime (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		/// <summary>
		/// The native method writes an error object pointer through the ref argument. errorHandle
		/// starts at IntPtr.Zero, so if nothing is written, Runtime.GetNSObject returns null and
		/// error is null. The bool result is returned as the native side gave it.
		/// </summary>
		[Export ("isAvailableWithError:")]
		public virtual bool IsAvailable (out NSObject error)
		{
			IntPtr errorHandle = IntPtr.Zero;
			bool result;
			if (IsDirectBinding)
				result = Messaging.bool_objc_msgSend_ref_IntPtr (Handle, selIsAvailableWithError_Handle, ref errorHandle);
			else
				result = Messaging.bool_objc_msgSendSuper_ref_IntPtr (SuperHandle, selIsAvailableWithError_Handle, ref errorHandle);
			error = Runtime.GetNSObject<NSObject> (errorHandle);
			return result;
		}

		[Export ("verifyRuntime")]
		public virtual bool VerifyRuntime ()
		{
			if (IsDirectBinding)
				return Messaging.bool_objc_msgSend (Handle, selVerifyRuntimeHandle);
			return Messaging.bool_objc_msgSendSuper (SuperHandle, selVerifyRuntimeHandle);
		}

		/// <summary>
		/// Returns the raw object pointer for a getter selector; callers wrap it with
		/// Runtime.GetNSObject or CFString.FromHandle, depending on the property type.
		/// </summary>
		IntPtr GetObject (IntPtr selector)
		{
			if (IsDirectBinding)
				return Messaging.IntPtr_objc_msgSend (Handle, selector);
			return Messaging.IntPtr_objc_msgSendSuper (SuperHandle, selector);
		}

		/// <summary>
		/// Sends a one-argument setter with the value's native handle. Null is rejected, so no
		/// object property can be cleared to nil through its setter.
		/// </summary>
		void SetObject (IntPtr selector, INativeObject value)
		{
			if (value == null)
				throw new ArgumentNullException ("value");
			if (IsDirectBinding)
				Messaging.void_objc_msgSend_IntPtr (Handle, selector, value.Handle);
			else
				Messaging.void_objc_msgSendSuper_IntPtr (SuperHandle, selector, value.Handle);
		}

		/// <summary>
		/// Converts the managed string to a native CFString, passes it to the setter, then releases
		/// the native copy. After that release the receiver holds the string only if it retained or
		/// copied it.
		/// </summary>
		void SetString (IntPtr selector, string value)
		{
			if (value == null)
				throw new ArgumentNullException ("value");
			var nativeValue = CFString.CreateNative (value);
			if (IsDirectBinding)
				Messaging.void_objc_msgSend_IntPtr (Handle, selector, nativeValue);
			else
				Messaging.void_objc_msgSendSuper_IntPtr (SuperHandle, selector, nativeValue);
			CFString.ReleaseNative (nativeValue);
		}

		/// <summary>
		/// Reads an unsigned 32-bit return value; the property getters pass their own selector
		/// handle.
		/// </summary>
		uint GetUInt32 (IntPtr selector)
		{
			if (IsDirectBinding)
				return Messaging.UInt32_objc_msgSend (Handle, selector);
			return Messaging.UInt32_objc_msgSendSuper (SuperHandle, selector);
		}

		/// <summary>
		/// Sends a setter that takes a single unsigned 32-bit argument, with no range check on the
		/// managed side.
		/// </summary>
		void SetUInt32 (IntPtr selector, uint value)
		{
			if (IsDirectBinding)
				Messaging.void_objc_msgSend_UInt32 (Handle, selector, value);
			else
				Messaging.void_objc_msgSendSuper_UInt32 (SuperHandle, selector, value);
		}

		/// <summary>
		/// Object-valued properties share this pattern: the getter wraps the returned pointer as
		/// the declared Foundation type, and the setter passes the object's handle through
		/// SetObject.
		/// </summary>
		public virtual NSArray Aliases {
			[Export ("aliases")]
			get { return Runtime.GetNSObject<NSArray> (GetObject (selAliasesHandle)); }
			[Export ("setAliases:")]
			set { SetObject (selSetAliases_Handle, value); }
		}

		/// <summary>
		/// Read-only: there is no setter, and it selects the native call path directly instead of
		/// going through a helper.
		/// </summary>
		public virtual bool Available {
			[Export ("available")]
			get {
				if (IsDirectBinding)
					return Messaging.bool_objc_msgSend (Handle, selAvailableHandle);
				return Messaging.bool_objc_msgSendSuper (SuperHandle, selAvailableHandle);
			}
		}

		/// <summary>
		/// String-valued properties read through CFString.FromHandle and write through SetString,
		/// so each write allocates and then releases a temporary native string.
		/// </summary>
		public virtual string BuildVersionString {
			[Export ("buildVersionString")]
			get { return CFString.FromHandle (GetObject (selBuildVersionStringHandle)); }
			[Export ("setBuildVersionString:")]
			set { SetString (selSetBuildVersionString_Handle, value); }
		}

		public virtual NSBundle Bundle {
			[Export ("bundle")]
			get { return Runtime.GetNSObject<NSBundle> (GetObject (selBundleHandle)); }
			[Export ("setBundle:")]
			set { SetObject (selSetBundle_Handle, value); }
		}

		public virtual NSDictionary EnvironmentExtra {
			[Export ("environment_extra")]
			get { return Runtime.GetNSObject<NSDictionary> (GetObject (selEnvironment_extraHandle)); }
			[Export ("setEnvironment_extra:")]
			set { SetObject (selSetEnvironment_extra_Handle, value); }
		}

		public virtual string Identifier {
			[Export ("identifier")]
			get { return CFString.FromHandle (GetObject (selIdentifierHandle)); }
			[Export ("setIdentifier:")]
			set { SetString (selSetIdentifier_Handle, value); }
		}

		/// <summary>
		/// Passed as a raw uint in both directions; no conversion or validation happens in managed
		/// code.
		/// </summary>
		public virtual uint MaxHostVersion {
			[Export ("maxHostVersion")]
			get { return GetUInt32 (selMaxHostVersionHandle); }
			[Export ("setMaxHostVersion:")]
			set { SetUInt32 (selSetMaxHostVersion_Handle, value); }
		}

		public virtual uint MinHostVersion {
			[Export ("minHostVersion")]
			get { return GetUInt32 (selMinHostVersionHandle); }
			[Export ("setMinHostVersion:")]
			set { SetUInt32 (selSetMinHostVersion_Handle, value); }
		}

		public virtual string Name {
			[Export ("name")]
			get { return CFString.FromHandle (GetObject (selNameHandle)); }
			[Export ("setName:")]
			set { SetString (selSetName_Handle, value); }
		}

		/// <summary>
		/// Dump reads this only for Xcode versions below 9, but the property itself places no
		/// version condition on the call.
		/// </summary>
		public virtual string PlatformPath {
			[Export ("platformPath")]
			get { return CFString.FromHandle (GetObject (selPlatformPathHandle)); }
			[Export ("setPlatformPath:")]
			set { SetString (selSetPlatformPath_Handle, value); }
		}

		public virtual NSDictionary RequiredHostServices {
			[Export ("requiredHostServices")]
			get { return Runtime.GetNSObject<NSDictionary> (GetObject (selRequiredHostServicesHandle)); }
			[Export ("setRequiredHostServices:")]
			set { SetObject (selSetRequiredHostServices_Handle, value); }
		}

		public virtual string Root {
			[Export ("root")]
			get { return CFString.FromHandle (GetObject (selRootHandle)); }
			[Export ("setRoot:")]
			set { SetString (selSetRoot_Handle, value); }
		}

		public virtual NSDictionary SupportedFeatures {
			[Export ("supportedFeatures")]
			get { return Runtime.GetNSObject<NSDictionary> (GetObject (selSupportedFeaturesHandle)); }
			[Export ("setSupportedFeatures:")]
			set { SetObject (selSetSupportedFeatures_Handle, value); }
		}

		public virtual NSDictionary SupportedFeaturesConditionalOnDeviceType {
			[Export ("supportedFeaturesConditionalOnDeviceType")]
			get { return Runtime.GetNSObject<NSDictionary> (GetObject (selSupportedFeaturesConditionalOnDeviceTypeHandle)); }
			[Export ("setSupportedFeaturesConditionalOnDeviceType:")]
			set { SetObject (selSetSupportedFeaturesConditionalOnDeviceType_Handle, value); }
		}

		public virtual NSArray SupportedProductFamilyIDS {
			[Export ("supportedProductFamilyIDs")]
			get { return Runtime.GetNSObject<NSArray> (GetObject (selSupportedProductFamilyIDsHandle)); }
			[Export ("setSupportedProductFamilyIDs:")]
			set { SetObject (selSetSupportedProductFamilyIDs_Handle, value); }
		}

		/// <summary>
		/// Static, so the message goes straight to class_ptr with objc_msgSend, with no
		/// IsDirectBinding check. CFArray.ArrayFromHandle builds a SimRuntime wrapper for each
		/// element of the returned array.
		/// </summary>
		public static SimRuntime[] SupportedRuntimes {
			[Export ("supportedRuntimes")]
			get { return CFArray.ArrayFromHandle<SimRuntime> (Messaging.IntPtr_objc_msgSend (class_ptr, selSupportedRuntimesHandle)); }
		}

		public virtual uint Version {
			[Export ("version")]
			get { return GetUInt32 (selVersionHandle); }
			[Export ("setVersion:")]
			set { SetUInt32 (selSetVersion_Handle, value); }
		}

		/// <summary>
		/// OSVersion parses this value, so its format decides whether OSVersion succeeds or throws.
		/// </summary>
		public virtual string VersionString {
			[Export ("versionString")]
			get { return CFString.FromHandle (GetObject (selVersionStringHandle)); }
			[Export ("setVersionString:")]
			set { SetString (selSetVersionString_Handle, value); }
		}

		/// <summary>
		/// Resolved once per process when the class is first used; the string constants above are
		/// compile-time values, so they are available to these initializers.
		/// </summary>
		static readonly IntPtr selAliasesHandle = Selector.GetHandle (selAliases);
		static readonly IntPtr selAvailableHandle = Selector.GetHandle (selAvailable);
		static readonly IntPtr selBuildVersionStringHandle = Selector.GetHandle (selBuildVersionString);
		static readonly IntPtr selBundleHandle = Selector.GetHandle (selBundle);
		static readonly IntPtr selEnvironment_extraHandle = Selector.GetHandle (selEnvironment_extra);
		static readonly IntPtr selIdentifierHandle = Selector.GetHandle (selIdentifier);
		static readonly IntPtr selIsAvailableWithError_Handle = Selector.GetHandle (selIsAvailableWithError_);
		static readonly IntPtr selMaxHostVersionHandle = Selector.GetHandle (selMaxHostVersion);
		static readonly IntPtr selMinHostVersionHandle = Selector.GetHandle (selMinHostVersion);
		static readonly IntPtr selNameHandle = Selector.GetHandle (selName);
		static readonly IntPtr selPlatformPathHandle = Selector.GetHandle (selPlatformPath);
		static readonly IntPtr selRequiredHostServicesHandle = Selector.GetHandle (selRequiredHostServices);
		static readonly IntPtr selRootHandle = Selector.GetHandle (selRoot);
		static readonly IntPtr selSetAliases_Handle = Selector.GetHandle (selSetAliases_);
		static readonly IntPtr selSetBuildVersionString_Handle = Selector.GetHandle (selSetBuildVersionString_);
		static readonly IntPtr selSetBundle_Handle = Selector.GetHandle (selSetBundle_);
		static readonly IntPtr selSetEnvironment_extra_Handle = Selector.GetHandle (selSetEnvironment_extra_);
		static readonly IntPtr selSetIdentifier_Handle = Selector.GetHandle (selSetIdentifier_);
		static readonly IntPtr selSetMaxHostVersion_Handle = Selector.GetHandle (selSetMaxHostVersion_);
		static readonly IntPtr selSetMinHostVersion_Handle = Selector.GetHandle (selSetMinHostVersion_);
		static readonly IntPtr selSetName_Handle = Selector.GetHandle (selSetName_);
		static readonly IntPtr selSetPlatformPath_Handle = Selector.GetHandle (selSetPlatformPath_);
		static readonly IntPtr selSetRequiredHostServices_Handle = Selector.GetHandle (selSetRequiredHostServices_);
		static readonly IntPtr selSetRoot_Handle = Selector.GetHandle (selSetRoot_);
		static readonly IntPtr selSetSupportedFeatures_Handle = Selector.GetHandle (selSetSupportedFeatures_);
		static readonly IntPtr selSetSupportedFeaturesConditionalOnDeviceType_Handle = Selector.GetHandle (selSetSupportedFeaturesConditionalOnDeviceType_);
		static readonly IntPtr selSetSupportedProductFamilyIDs_Handle = Selector.GetHandle (selSetSupportedProductFamilyIDs_);
		static readonly IntPtr selSetVersion_Handle = Selector.GetHandle (selSetVersion_);
		static readonly IntPtr selSetVersionString_Handle = Selector.GetHandle (selSetVersionString_);
		static readonly IntPtr selSupportedFeaturesHandle = Selector.GetHandle (selSupportedFeatures);
		static readonly IntPtr selSupportedFeaturesConditionalOnDeviceTypeHandle = Selector.GetHandle (selSupportedFeaturesConditionalOnDeviceType);
		static readonly IntPtr selSupportedProductFamilyIDsHandle = Selector.GetHandle (selSupportedProductFamilyIDs);
		static readonly IntPtr selSupportedRuntimesHandle = Selector.GetHandle (selSupportedRuntimes);
		static readonly IntPtr selVerifyRuntimeHandle = Selector.GetHandle (selVerifyRuntime);
		static readonly IntPtr selVersionHandle = Selector.GetHandle (selVersion);
		static readonly IntPtr selVersionStringHandle = Selector.GetHandle (selVersionString);
		/// <summary>
		/// Looks up the native class by name. ClassHandle and SupportedRuntimes both depend on this
		/// handle.
		/// </summary>
		static readonly IntPtr class_ptr = Class.GetHandle ("SimRuntime");
	}
}

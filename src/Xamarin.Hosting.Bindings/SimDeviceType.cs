/*
 * Binds the native SimDeviceType class to managed code so callers can read and write a device
 * type's properties and the class-level catalogs of supported device types. Each instance property
 * sends a cached selector to the native object. It uses objc_msgSend on the object or
 * objc_msgSendSuper on its superclass, depending on IsDirectBinding, which every constructor sets.
 * Static properties send their selectors to the class handle instead. A few managed members are
 * built on top of the raw accessors: architecture names derived from numeric codes, a 64-bit flag
 * derived from those names, a string-keyed view of the by-name catalog, and a console Dump of the
 * properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CoreFoundation;
using CoreGraphics;
using CoreSimulator;
using Foundation;
using ObjCRuntime;
using Xamarin.MacDev;

namespace Xamarin.Hosting.Bindings {
	/// <summary>
	/// The true flag registers this type as a wrapper over an existing native class of the same
	/// name, not as a new class exported to Objective-C. IDumpable is met by the Dump method below.
	/// </summary>
	[Register ("SimDeviceType", true)]
	public class SimDeviceType : NSObject, IDumpable {
		/// <summary>
		/// Reads the internal native dictionary from _SupportedDeviceTypesByName and converts it
		/// with ToStringDictionary into a managed Dictionary keyed by string. A new dictionary is
		/// built on every access, so a caller that looks up several names should keep the result in
		/// a local.
		/// </summary>
		public static Dictionary<string, SimDeviceType> SupportedDeviceTypesByName {
			get {
				return _SupportedDeviceTypesByName.ToStringDictionary<SimDeviceType> ();
			}
		}

		/// <summary>
		/// Maps each numeric code from SupportedArch to an architecture name, keeping the same
		/// order and count. The native array is fetched once into a local, so the loop sees one
		/// snapshot rather than sending the selector again for each element.
		/// </summary>
		public string [] SupportedArchitectures {
			get {
				var arch = SupportedArch;
				var rv = new string [arch.Count ()];
				for (int i = 0; i < rv.Length; i++) {
					var value = arch [i];
					// Only two codes are recognised. The code maps 7 to i386 and 0x1000007 to
					// x86_64; Int32Value reads each NSNumber as a 32-bit integer.
					switch (value.Int32Value) {
					case 7:
						rv [i] = "i386";
						break;
					case 0x1000007:
						rv [i] = "x86_64";
						break;
					default:
						// Any other code still fills its slot, so the result always has as many
						// entries as the native array. For example, a code of 12 gives the entry
						// "unknown: 12".
						rv [i] = "unknown: " + value.Int32Value;
						break;
					}
				}
				return rv;
			}
		}

		/// <summary>
		/// True only when the x86_64 name appears among SupportedArchitectures. An array containing
		/// just "i386" gives false. Each read rebuilds that array through a native call.
		/// </summary>
		public bool Supports64Bits {
			get {
				return Array.IndexOf (SupportedArchitectures, "x86_64") >= 0;
			}
		}

		/// <summary>
		/// Writes the device type's properties to standard output, one label per line, each
		/// prefixed with indent. Nested arrays and dictionaries go through their own Dump
		/// extensions with the same prefix. The two labels ending in an asterisk are the values
		/// computed in managed code here rather than read from a single native selector.
		/// </summary>
		public void Dump (string indent)
		{
			Console.WriteLine (indent + "DeviceType.SupportedFeaturesConditionalOnRuntime:");
			SupportedFeaturesConditionalOnRuntime.Dump (indent);
			Console.WriteLine (indent + "DeviceType.Aliases:");
			Aliases.Dump (indent);
			Console.WriteLine (indent + "DeviceType.EnvironmentExtra:");
			EnvironmentExtra.Dump (indent);
			Console.WriteLine (indent + "DeviceType.ProductClass: {0}", ProductClass);
			Console.WriteLine (indent + "DeviceType.SpringBoardConfigName: {0}", SpringBoardConfigName);
			Console.WriteLine (indent + "DeviceType.MaxRuntimeVersion: {0}", MaxRuntimeVersion);
			Console.WriteLine (indent + "DeviceType.MinRuntimeVersion: {0}", MinRuntimeVersion);
			Console.WriteLine (indent + "DeviceType.Bundle: {0}", Bundle);
			// Prints DeviceClass.Name, so a device type whose deviceClass comes back without a
			// wrapper object fails here rather than printing an empty value.
			Console.WriteLine (indent + "DeviceType.DeviceClass: {0}", DeviceClass.Name);
			// Environment here is this class's NSDictionary property, not System.Environment,
			// because the member name takes precedence in lookup. Its Dump overload takes a label
			// and a numeric width, not a prefix string, so it is given the prefix length plus
			// four.
			Environment.Dump ("Environment", indent.Length + 4);
			Console.WriteLine (indent + "DeviceType.Capabilities:");
			Capabilities.Dump (indent);
			Console.WriteLine (indent + "DeviceType.SupportedProductFamilyIDS:");
			SupportedProductFamilyIDS.Dump (indent);
			// Calls SupportedArchitectures, and the next line calls Supports64Bits, which calls it
			// again. Each call sends supportedArchs to the native object.
			Console.WriteLine (indent + "DeviceType.SupportedArchitectures*: {0}", string.Join (", ", SupportedArchitectures));
			Console.WriteLine (indent + "DeviceType.Supports64bits*: {0}", Supports64Bits);
			Console.WriteLine (indent + "DeviceType.ModelIdentifier: {0}", ModelIdentifier);
			Console.WriteLine (indent + "DeviceType.Identifier: {0}", Identifier);
			Console.WriteLine (indent + "DeviceType.Name: {0}", Name);
			Console.WriteLine (indent + "DeviceType.ProductFamily: {0}", ProductFamily);
			Console.WriteLine (indent + "DeviceType.ProductFamilyId: {0}", ProductFamilyId);
			Console.WriteLine (indent + "DeviceType.MainScreenDPI: {0}", MainScreenDPI); // CGSize value
			Console.WriteLine (indent + "DeviceType.MainScreenSize: {0}", MainScreenSize);
			Console.WriteLine (indent + "DeviceType.MainScreenScale: {0}", MainScreenScale); // float value
		}

		// Selector Definitions
		static readonly IntPtr selAliasesHandle = Selector.GetHandle ("aliases");
		/// <summary>
		/// Each selector handle is resolved once when the type is initialised and then reused by
		/// the matching getter or setter, so no call pays for a name lookup. Getter selectors have
		/// no colon, and setters end with one colon for their single argument.
		/// </summary>
		static readonly IntPtr selBundleHandle = Selector.GetHandle ("bundle");
		static readonly IntPtr selCapabilitiesHandle = Selector.GetHandle ("capabilities");
		static readonly IntPtr selDeviceClassHandle = Selector.GetHandle ("deviceClass");
		static readonly IntPtr selEnvironmentHandle = Selector.GetHandle ("environment");
		static readonly IntPtr selEnvironment_extraHandle = Selector.GetHandle ("environment_extra");
		static readonly IntPtr selIdentifierHandle = Selector.GetHandle ("identifier");
		static readonly IntPtr selMainScreenDPIHandle = Selector.GetHandle ("mainScreenDPI");
		static readonly IntPtr selMainScreenScaleHandle = Selector.GetHandle ("mainScreenScale");
		static readonly IntPtr selMainScreenSizeHandle = Selector.GetHandle ("mainScreenSize");
		static readonly IntPtr selMaxRuntimeVersionHandle = Selector.GetHandle ("maxRuntimeVersion");
		static readonly IntPtr selMinRuntimeVersionHandle = Selector.GetHandle ("minRuntimeVersion");
		static readonly IntPtr selModelIdentifierHandle = Selector.GetHandle ("modelIdentifier");
		static readonly IntPtr selNameHandle = Selector.GetHandle ("name");
		static readonly IntPtr selProductClassHandle = Selector.GetHandle ("productClass");
		static readonly IntPtr selProductFamilyHandle = Selector.GetHandle ("productFamily");
		static readonly IntPtr selProductFamilyIDHandle = Selector.GetHandle ("productFamilyID");
		static readonly IntPtr selSetAliases_Handle = Selector.GetHandle ("setAliases:");
		static readonly IntPtr selSetBundle_Handle = Selector.GetHandle ("setBundle:");
		static readonly IntPtr selSetCapabilities_Handle = Selector.GetHandle ("setCapabilities:");
		static readonly IntPtr selSetDeviceClass_Handle = Selector.GetHandle ("setDeviceClass:");
		static readonly IntPtr selSetEnvironment_Handle = Selector.GetHandle ("setEnvironment:");
		static readonly IntPtr selSetEnvironment_extra_Handle = Selector.GetHandle ("setEnvironment_extra:");
		static readonly IntPtr selSetIdentifier_Handle = Selector.GetHandle ("setIdentifier:");
		static readonly IntPtr selSetMainScreenDPI_Handle = Selector.GetHandle ("setMainScreenDPI:");
		static readonly IntPtr selSetMainScreenScale_Handle = Selector.GetHandle ("setMainScreenScale:");
		static readonly IntPtr selSetMainScreenSize_Handle = Selector.GetHandle ("setMainScreenSize:");
		static readonly IntPtr selSetMaxRuntimeVersion_Handle = Selector.GetHandle ("setMaxRuntimeVersion:");
		static readonly IntPtr selSetMinRuntimeVersion_Handle = Selector.GetHandle ("setMinRuntimeVersion:");
		static readonly IntPtr selSetModelIdentifier_Handle = Selector.GetHandle ("setModelIdentifier:");
		static readonly IntPtr selSetName_Handle = Selector.GetHandle ("setName:");
		static readonly IntPtr selSetProductClass_Handle = Selector.GetHandle ("setProductClass:");
		static readonly IntPtr selSetSpringBoardConfigName_Handle = Selector.GetHandle ("setSpringBoardConfigName:");
		static readonly IntPtr selSetSupportedArchs_Handle = Selector.GetHandle ("setSupportedArchs:");
		static readonly IntPtr selSetSupportedDeviceTypes_Handle = Selector.GetHandle ("setSupportedDeviceTypes:");
		static readonly IntPtr selSetSupportedDeviceTypesByAlias_Handle = Selector.GetHandle ("setSupportedDeviceTypesByAlias:");
		static readonly IntPtr selSetSupportedDeviceTypesByIdentifier_Handle = Selector.GetHandle ("setSupportedDeviceTypesByIdentifier:");
		static readonly IntPtr selSetSupportedDeviceTypesByName_Handle = Selector.GetHandle ("setSupportedDeviceTypesByName:");
		static readonly IntPtr selSetSupportedDevices_Handle = Selector.GetHandle ("setSupportedDevices:");
		static readonly IntPtr selSetSupportedFeatures_Handle = Selector.GetHandle ("setSupportedFeatures:");
		static readonly IntPtr selSetSupportedFeaturesConditionalOnRuntime_Handle = Selector.GetHandle ("setSupportedFeaturesConditionalOnRuntime:");
		static readonly IntPtr selSetSupportedProductFamilyIDs_Handle = Selector.GetHandle ("setSupportedProductFamilyIDs:");
		static readonly IntPtr selSpringBoardConfigNameHandle = Selector.GetHandle ("springBoardConfigName");
		static readonly IntPtr selSupportedArchsHandle = Selector.GetHandle ("supportedArchs");
		static readonly IntPtr selSupportedDeviceTypesHandle = Selector.GetHandle ("supportedDeviceTypes");
		static readonly IntPtr selSupportedDeviceTypesByAliasHandle = Selector.GetHandle ("supportedDeviceTypesByAlias");
		static readonly IntPtr selSupportedDeviceTypesByIdentifierHandle = Selector.GetHandle ("supportedDeviceTypesByIdentifier");
		static readonly IntPtr selSupportedDeviceTypesByNameHandle = Selector.GetHandle ("supportedDeviceTypesByName");
		static readonly IntPtr selSupportedDevicesHandle = Selector.GetHandle ("supportedDevices");
		static readonly IntPtr selSupportedFeaturesHandle = Selector.GetHandle ("supportedFeatures");
		static readonly IntPtr selSupportedFeaturesConditionalOnRuntimeHandle = Selector.GetHandle ("supportedFeaturesConditionalOnRuntime");
		static readonly IntPtr selSupportedProductFamilyIDsHandle = Selector.GetHandle ("supportedProductFamilyIDs");

		/// <summary>
		/// The native class handle is looked up by name once. It is the receiver for every static
		/// property below, and it is also what ClassHandle reports.
		/// </summary>
		static readonly IntPtr class_ptr = Class.GetHandle ("SimDeviceType");

		/// <summary>
		/// Tells the binding runtime which native class instances of this type belong to.
		/// </summary>
		public override IntPtr ClassHandle { get { return class_ptr; } }

		/// <summary>
		/// Default constructor. It skips the base allocation path via NSObjectFlag.Empty and then
		/// sends init itself, so the handle stored by InitializeHandle is whatever init returns.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		[Export ("init")]
		public SimDeviceType () : base (NSObjectFlag.Empty)
		{
			// IsDirectBinding is true only when the runtime type is this binding class itself,
			// from the same assembly as Messaging. A managed subclass declared in another assembly
			// gets false, so its calls go to the superclass implementation. This keeps them from
			// reaching the subclass's own overrides of the exported selectors.
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
			if (IsDirectBinding) {
				// The init selector is looked up here on each construction rather than taken from
				// a cached field like the property selectors.
				InitializeHandle (Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		/// <summary>
		/// Used by derived constructors that create the native object themselves. It only records
		/// the binding mode and sends no message.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		protected SimDeviceType (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		/// <summary>
		/// Wraps a native object that already exists at handle, such as one returned from a native
		/// call, without sending init. It still computes IsDirectBinding, because every accessor
		/// branches on it.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		protected internal SimDeviceType (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == Messaging.this_assembly;
		}

		/// <summary>
		/// The getter wraps the returned native array. The setter requires a non-null array and
		/// passes its handle straight through, so the native side receives the caller's own object
		/// rather than a copy made here.
		/// </summary>
		public virtual NSArray Aliases {
			[Export ("aliases")]
			get {
				NSArray retval;
				if (IsDirectBinding) {
					// Runtime.GetNSObject returns the managed wrapper for the handle and gives
					// null when the native getter returns nil.
					retval = Runtime.GetNSObject<NSArray> (Messaging.IntPtr_objc_msgSend (this.Handle, selAliasesHandle));
				} else {
					retval = Runtime.GetNSObject<NSArray> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selAliasesHandle));
				}
				return retval;
			}
			[Export ("setAliases:")]
			set {
				// GetNonNullHandle throws for a null value, naming the parameter "value", before
				// any message is sent. Nil can therefore never be stored through this property.
				var valueHandle = value.GetNonNullHandle (nameof (value));
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetAliases_Handle, valueHandle);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetAliases_Handle, valueHandle);
				}
			}
		}

		/// <summary>
		/// Same get and set pattern as Aliases, but typed as NSBundle. Dump prints the bundle
		/// through its string form.
		/// </summary>
		public virtual NSBundle Bundle {
			[Export ("bundle")]
			get {
				NSBundle retval;
				if (IsDirectBinding) {
					retval = Runtime.GetNSObject<NSBundle> (Messaging.IntPtr_objc_msgSend (this.Handle, selBundleHandle));
				} else {
					retval = Runtime.GetNSObject<NSBundle> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selBundleHandle));
				}
				return retval;
			}
			[Export ("setBundle:")]
			set {
				var valueHandle = value.GetNonNullHandle (nameof (value));
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetBundle_Handle, valueHandle);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetBundle_Handle, valueHandle);
				}
			}
		}

		/// <summary>
		/// Native dictionary of capabilities. Dump prints it with its own Dump extension.
		/// </summary>
		public virtual NSDictionary Capabilities {
			[Export ("capabilities")]
			get {
				NSDictionary retval;
				if (IsDirectBinding) {
					retval = Runtime.GetNSObject<NSDictionary> (Messaging.IntPtr_objc_msgSend (this.Handle, selCapabilitiesHandle));
				} else {
					retval = Runtime.GetNSObject<NSDictionary> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selCapabilitiesHandle));
				}
				return retval;
			}
			[Export ("setCapabilities:")]
			set {
				var valueHandle = value.GetNonNullHandle (nameof (value));
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetCapabilities_Handle, valueHandle);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetCapabilities_Handle, valueHandle);
				}
			}
		}

		/// <summary>
		/// Exposes the native Class object. The getter wraps the returned pointer as a Class
		/// without taking ownership, which the false argument requests, so the wrapper does not
		/// release it.
		/// </summary>
		public virtual Class DeviceClass {
			[Export ("deviceClass")]
			get {
				if (IsDirectBinding) {
					// Unlike the NSObject-typed getters, this one goes through GetINativeObject
					// because Class is a native-object wrapper rather than an NSObject.
					return Runtime.GetINativeObject<Class> (Messaging.IntPtr_objc_msgSend (this.Handle, selDeviceClassHandle), false);
				} else {
					return Runtime.GetINativeObject<Class> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selDeviceClassHandle), false);
				}
			}
			[Export ("setDeviceClass:")]
			set {
				var valueHandle = value.GetNonNullHandle (nameof (value));
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetDeviceClass_Handle, valueHandle);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetDeviceClass_Handle, valueHandle);
				}
			}
		}

		/// <summary>
		/// Native environment dictionary. Inside this class the simple name Environment refers to
		/// this property, so any use of System.Environment here must be fully qualified.
		/// </summary>
		public virtual NSDictionary Environment {
			[Export ("environment")]
			get {
				NSDictionary retval;
				if (IsDirectBinding) {
					retval = Runtime.GetNSObject<NSDictionary> (Messaging.IntPtr_objc_msgSend (this.Handle, selEnvironmentHandle));
				} else {
					retval = Runtime.GetNSObject<NSDictionary> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selEnvironmentHandle));
				}
				return retval;
			}
			[Export ("setEnvironment:")]
			set {
				var valueHandle = value.GetNonNullHandle (nameof (value));
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetEnvironment_Handle, valueHandle);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetEnvironment_Handle, valueHandle);
				}
			}
		}

		/// <summary>
		/// Backed by the environment_extra selector, with an underscore, which differs from the
		/// property's managed name.
		/// </summary>
		public virtual NSDictionary EnvironmentExtra {
			[Export ("environment_extra")]
			get {
				NSDictionary retval;
				if (IsDirectBinding) {
					retval = Runtime.GetNSObject<NSDictionary> (Messaging.IntPtr_objc_msgSend (this.Handle, selEnvironment_extraHandle));
				} else {
					retval = Runtime.GetNSObject<NSDictionary> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selEnvironment_extraHandle));
				}
				return retval;
			}
			[Export ("setEnvironment_extra:")]
			set {
				var valueHandle = value.GetNonNullHandle (nameof (value));
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetEnvironment_extra_Handle, valueHandle);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetEnvironment_extra_Handle, valueHandle);
				}
			}
		}

		/// <summary>
		/// The getter converts the returned native string with CFString.FromHandle into a managed
		/// string.
		/// </summary>
		public virtual string Identifier {
			[Export ("identifier")]
			get {
				if (IsDirectBinding) {
					// CFString.FromHandle copies the native string's contents into a new managed
					// string. Later changes on the native side are not seen until the getter is
					// called again.
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selIdentifierHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selIdentifierHandle));
				}
			}
			[Export ("setIdentifier:")]
			set {
				// Strings are checked for null explicitly here, because the conversion below works
				// on the managed value rather than on an existing native handle.
				if (value == null)
					throw new ArgumentNullException (nameof (value));
				// Creates a temporary native string from the managed value for the duration of the
				// message.
				var nsvalue = CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetIdentifier_Handle, nsvalue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetIdentifier_Handle, nsvalue);
				}
				// The temporary string is released right after the message is sent. The native
				// receiver must keep its own reference if it stores the value, and the handle must
				// not be used after this line.
				CFString.ReleaseNative (nsvalue);
			}
		}

		/// <summary>
		/// Returned and passed by value as a CGSize struct through dedicated CGSize message
		/// variants, not as an object handle, so there is no null check or release.
		/// </summary>
		public virtual CGSize MainScreenDPI {
			[Export ("mainScreenDPI")]
			get {
				if (IsDirectBinding) {
					return Messaging.CGSize_objc_msgSend (this.Handle, selMainScreenDPIHandle);
				} else {
					return Messaging.CGSize_objc_msgSendSuper (this.SuperHandle, selMainScreenDPIHandle);
				}
			}
			[Export ("setMainScreenDPI:")]
			set {
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_CGSize (this.Handle, selSetMainScreenDPI_Handle, value);
				} else {
					Messaging.void_objc_msgSendSuper_CGSize (this.SuperHandle, selSetMainScreenDPI_Handle, value);
				}
			}
		}

		/// <summary>
		/// Single-precision scale value, sent with the float variants of the messaging calls.
		/// </summary>
		public virtual float MainScreenScale {
			[Export ("mainScreenScale")]
			get {
				if (IsDirectBinding) {
					return Messaging.float_objc_msgSend (this.Handle, selMainScreenScaleHandle);
				} else {
					return Messaging.float_objc_msgSendSuper (this.SuperHandle, selMainScreenScaleHandle);
				}
			}
			[Export ("setMainScreenScale:")]
			set {
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_float (this.Handle, selSetMainScreenScale_Handle, value);
				} else {
					Messaging.void_objc_msgSendSuper_float (this.SuperHandle, selSetMainScreenScale_Handle, value);
				}
			}
		}

		/// <summary>
		/// Screen size as a CGSize. It uses the same struct variants as MainScreenDPI.
		/// </summary>
		public virtual CGSize MainScreenSize {
			[Export ("mainScreenSize")]
			get {
				if (IsDirectBinding) {
					return Messaging.CGSize_objc_msgSend (this.Handle, selMainScreenSizeHandle);
				} else {
					return Messaging.CGSize_objc_msgSendSuper (this.SuperHandle, selMainScreenSizeHandle);
				}
			}
			[Export ("setMainScreenSize:")]
			set {
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_CGSize (this.Handle, selSetMainScreenSize_Handle, value);
				} else {
					Messaging.void_objc_msgSendSuper_CGSize (this.SuperHandle, selSetMainScreenSize_Handle, value);
				}
			}
		}

		/// <summary>
		/// Read and written as an unsigned 32-bit integer through the UInt32 messaging variants.
		/// Its encoding is whatever the native class uses, and Dump prints it as the raw number.
		/// </summary>
		public virtual uint MaxRuntimeVersion {
			[Export ("maxRuntimeVersion")]
			get {
				if (IsDirectBinding) {
					return Messaging.UInt32_objc_msgSend (this.Handle, selMaxRuntimeVersionHandle);
				} else {
					return Messaging.UInt32_objc_msgSendSuper (this.SuperHandle, selMaxRuntimeVersionHandle);
				}
			}
			[Export ("setMaxRuntimeVersion:")]
			set {
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_UInt32 (this.Handle, selSetMaxRuntimeVersion_Handle, value);
				} else {
					Messaging.void_objc_msgSendSuper_UInt32 (this.SuperHandle, selSetMaxRuntimeVersion_Handle, value);
				}
			}
		}

		/// <summary>
		/// Same shape as MaxRuntimeVersion, sent with its own selector pair.
		/// </summary>
		public virtual uint MinRuntimeVersion {
			[Export ("minRuntimeVersion")]
			get {
				if (IsDirectBinding) {
					return Messaging.UInt32_objc_msgSend (this.Handle, selMinRuntimeVersionHandle);
				} else {
					return Messaging.UInt32_objc_msgSendSuper (this.SuperHandle, selMinRuntimeVersionHandle);
				}
			}
			[Export ("setMinRuntimeVersion:")]
			set {
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_UInt32 (this.Handle, selSetMinRuntimeVersion_Handle, value);
				} else {
					Messaging.void_objc_msgSendSuper_UInt32 (this.SuperHandle, selSetMinRuntimeVersion_Handle, value);
				}
			}
		}

		/// <summary>
		/// Another string property that follows the Identifier pattern: the getter copies the
		/// native string, and the setter rejects null and releases its temporary native string
		/// after sending.
		/// </summary>
		public virtual string ModelIdentifier {
			[Export ("modelIdentifier")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selModelIdentifierHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selModelIdentifierHandle));
				}
			}
			[Export ("setModelIdentifier:")]
			set {
				if (value == null)
					throw new ArgumentNullException (nameof (value));
				var nsvalue = CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetModelIdentifier_Handle, nsvalue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetModelIdentifier_Handle, nsvalue);
				}
				CFString.ReleaseNative (nsvalue);
			}
		}

		/// <summary>
		/// Device type name, with the same string handling as Identifier. These are the names used
		/// as keys in the by-name catalog exposed through SupportedDeviceTypesByName.
		/// </summary>
		public virtual string Name {
			[Export ("name")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selNameHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selNameHandle));
				}
			}
			[Export ("setName:")]
			set {
				if (value == null)
					throw new ArgumentNullException (nameof (value));
				var nsvalue = CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetName_Handle, nsvalue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetName_Handle, nsvalue);
				}
				CFString.ReleaseNative (nsvalue);
			}
		}

		/// <summary>
		/// String property with the same create, send and release sequence in its setter as the
		/// other string setters.
		/// </summary>
		public virtual string ProductClass {
			[Export ("productClass")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selProductClassHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selProductClassHandle));
				}
			}
			[Export ("setProductClass:")]
			set {
				if (value == null)
					throw new ArgumentNullException (nameof (value));
				var nsvalue = CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetProductClass_Handle, nsvalue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetProductClass_Handle, nsvalue);
				}
				CFString.ReleaseNative (nsvalue);
			}
		}

		/// <summary>
		/// Read-only: it has no setter and no set selector is cached for it.
		/// </summary>
		public virtual string ProductFamily {
			[Export ("productFamily")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selProductFamilyHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selProductFamilyHandle));
				}
			}
		}

		/// <summary>
		/// Read-only. The native integer is cast directly to AppleDeviceFamily, so a value with no
		/// matching enum member still comes through as that number.
		/// </summary>
		public virtual AppleDeviceFamily ProductFamilyId {
			[Export ("productFamilyID")]
			get {
				if (IsDirectBinding) {
					// Uses the int variant of the messaging call, which matches a signed integer
					// return before the enum cast.
					return (AppleDeviceFamily) Messaging.int_objc_msgSend (this.Handle, selProductFamilyIDHandle);
				} else {
					return (AppleDeviceFamily) Messaging.int_objc_msgSendSuper (this.SuperHandle, selProductFamilyIDHandle);
				}
			}
		}

		/// <summary>
		/// String property with the same null check and temporary native string in its setter as
		/// Identifier.
		/// </summary>
		public virtual string SpringBoardConfigName {
			[Export ("springBoardConfigName")]
			get {
				if (IsDirectBinding) {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSend (this.Handle, selSpringBoardConfigNameHandle));
				} else {
					return CFString.FromHandle (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSpringBoardConfigNameHandle));
				}
			}
			[Export ("setSpringBoardConfigName:")]
			set {
				if (value == null)
					throw new ArgumentNullException (nameof (value));
				var nsvalue = CFString.CreateNative (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSpringBoardConfigName_Handle, nsvalue);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSpringBoardConfigName_Handle, nsvalue);
				}
				CFString.ReleaseNative (nsvalue);
			}
		}

		/// <summary>
		/// Typed array of NSNumber codes that SupportedArchitectures turns into names.
		/// CFArray.ArrayFromHandle builds a managed array with one wrapper per native element.
		/// </summary>
		public virtual NSNumber [] SupportedArch {
			[Export ("supportedArchs")]
			get {
				NSNumber [] retval;
				if (IsDirectBinding) {
					// Each call builds a fresh managed array, so changing its elements does not
					// change the native object. Writing the property back is the only way to do
					// that.
					retval = CFArray.ArrayFromHandle<NSNumber> (Messaging.IntPtr_objc_msgSend (this.Handle, selSupportedArchsHandle));
				} else {
					retval = CFArray.ArrayFromHandle<NSNumber> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSupportedArchsHandle));
				}
				return retval;
			}
			[Export ("setSupportedArchs:")]
			set {
				if (value == null)
					throw new ArgumentNullException (nameof (value));
				// The managed array is packed into a temporary NSArray whose handle is sent to the
				// native setter.
				var nsvalue = NSArray.FromNSObjects (value);
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSupportedArchs_Handle, nsvalue.Handle);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSupportedArchs_Handle, nsvalue.Handle);
				}
				// The managed wrapper of the temporary array is disposed once the message has been
				// sent, so its handle must not be kept past this point.
				nsvalue.Dispose ();
			}
		}

		/// <summary>
		/// Class-level list of device types, sent to class_ptr rather than to an instance. There is
		/// no IsDirectBinding branch because no instance is involved.
		/// </summary>
		public static SimDeviceType [] SupportedDeviceTypes {
			[Export ("supportedDeviceTypes")]
			get {
				// Each native element is wrapped as a SimDeviceType, so the elements can use every
				// instance property above.
				return CFArray.ArrayFromHandle<SimDeviceType> (Messaging.IntPtr_objc_msgSend (class_ptr, selSupportedDeviceTypesHandle));
			}
			[Export ("setSupportedDeviceTypes:")]
			set {
				if (value == null)
					throw new ArgumentNullException (nameof (value));
				var nsvalue = NSArray.FromNSObjects (value);
				// The new list is sent as a temporary NSArray, which is disposed right after, as
				// in the SupportedArch setter.
				Messaging.void_objc_msgSend_IntPtr (class_ptr, selSetSupportedDeviceTypes_Handle, nsvalue.Handle);
				nsvalue.Dispose ();
			}
		}

		/// <summary>
		/// Class-level dictionary returned as a raw NSDictionary, with no string-keyed conversion
		/// like the one done for the by-name catalog. The setter rejects null.
		/// </summary>
		public static NSDictionary SupportedDeviceTypesByAlias {
			[Export ("supportedDeviceTypesByAlias")]
			get {
				return Runtime.GetNSObject<NSDictionary> (Messaging.IntPtr_objc_msgSend (class_ptr, selSupportedDeviceTypesByAliasHandle));
			}
			[Export ("setSupportedDeviceTypesByAlias:")]
			set {
				var valueHandle = value.GetNonNullHandle (nameof (value));
				Messaging.void_objc_msgSend_IntPtr (class_ptr, selSetSupportedDeviceTypesByAlias_Handle, valueHandle);
			}
		}

		/// <summary>
		/// Class-level dictionary keyed by identifier, with the same get and set shape as
		/// SupportedDeviceTypesByAlias.
		/// </summary>
		public static NSDictionary SupportedDeviceTypesByIdentifier {
			[Export ("supportedDeviceTypesByIdentifier")]
			get {
				return Runtime.GetNSObject<NSDictionary> (Messaging.IntPtr_objc_msgSend (class_ptr, selSupportedDeviceTypesByIdentifierHandle));
			}
			[Export ("setSupportedDeviceTypesByIdentifier:")]
			set {
				var valueHandle = value.GetNonNullHandle (nameof (value));
				Messaging.void_objc_msgSend_IntPtr (class_ptr, selSetSupportedDeviceTypesByIdentifier_Handle, valueHandle);
			}
		}

		/// <summary>
		/// Class-level array exposed as an untyped NSArray, unlike SupportedDeviceTypes, which
		/// returns typed wrappers.
		/// </summary>
		public static NSArray SupportedDevices {
			[Export ("supportedDevices")]
			get {
				return Runtime.GetNSObject<NSArray> (Messaging.IntPtr_objc_msgSend (class_ptr, selSupportedDevicesHandle));
			}
			[Export ("setSupportedDevices:")]
			set {
				var valueHandle = value.GetNonNullHandle (nameof (value));
				Messaging.void_objc_msgSend_IntPtr (class_ptr, selSetSupportedDevices_Handle, valueHandle);
			}
		}

		/// <summary>
		/// Instance dictionary of features, with the same pattern as Capabilities. Dump does not
		/// print it.
		/// </summary>
		public virtual NSDictionary SupportedFeatures {
			[Export ("supportedFeatures")]
			get {
				NSDictionary retval;
				if (IsDirectBinding) {
					retval = Runtime.GetNSObject<NSDictionary> (Messaging.IntPtr_objc_msgSend (this.Handle, selSupportedFeaturesHandle));
				} else {
					retval = Runtime.GetNSObject<NSDictionary> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSupportedFeaturesHandle));
				}
				return retval;
			}
			[Export ("setSupportedFeatures:")]
			set {
				var valueHandle = value.GetNonNullHandle (nameof (value));
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSupportedFeatures_Handle, valueHandle);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSupportedFeatures_Handle, valueHandle);
				}
			}
		}

		/// <summary>
		/// Features dictionary whose selector name ties it to the runtime. Dump prints it first,
		/// using its own Dump extension.
		/// </summary>
		public virtual NSDictionary SupportedFeaturesConditionalOnRuntime {
			[Export ("supportedFeaturesConditionalOnRuntime")]
			get {
				NSDictionary retval;
				if (IsDirectBinding) {
					retval = Runtime.GetNSObject<NSDictionary> (Messaging.IntPtr_objc_msgSend (this.Handle, selSupportedFeaturesConditionalOnRuntimeHandle));
				} else {
					retval = Runtime.GetNSObject<NSDictionary> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSupportedFeaturesConditionalOnRuntimeHandle));
				}
				return retval;
			}
			[Export ("setSupportedFeaturesConditionalOnRuntime:")]
			set {
				var valueHandle = value.GetNonNullHandle (nameof (value));
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSupportedFeaturesConditionalOnRuntime_Handle, valueHandle);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSupportedFeaturesConditionalOnRuntime_Handle, valueHandle);
				}
			}
		}

		/// <summary>
		/// Backed by the supportedProductFamilyIDs selector. The managed name spells the suffix in
		/// capitals, and both the selector field and the export attribute must keep the native
		/// spelling.
		/// </summary>
		public virtual NSArray SupportedProductFamilyIDS {
			[Export ("supportedProductFamilyIDs")]
			get {
				NSArray retval;
				if (IsDirectBinding) {
					retval = Runtime.GetNSObject<NSArray> (Messaging.IntPtr_objc_msgSend (this.Handle, selSupportedProductFamilyIDsHandle));
				} else {
					retval = Runtime.GetNSObject<NSArray> (Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, selSupportedProductFamilyIDsHandle));
				}
				return retval;
			}
			[Export ("setSupportedProductFamilyIDs:")]
			set {
				var valueHandle = value.GetNonNullHandle (nameof (value));
				if (IsDirectBinding) {
					Messaging.void_objc_msgSend_IntPtr (this.Handle, selSetSupportedProductFamilyIDs_Handle, valueHandle);
				} else {
					Messaging.void_objc_msgSendSuper_IntPtr (this.SuperHandle, selSetSupportedProductFamilyIDs_Handle, valueHandle);
				}
			}
		}

		/// <summary>
		/// Internal raw form of the by-name catalog. Public callers go through
		/// SupportedDeviceTypesByName, which converts it to a string-keyed managed dictionary.
		/// </summary>
		internal static NSDictionary _SupportedDeviceTypesByName {
			[Export ("supportedDeviceTypesByName")]
			get {
				// Sent to the class handle, so this returns whatever dictionary the native class
				// currently holds, including any value stored earlier through the setter.
				return Runtime.GetNSObject<NSDictionary> (Messaging.IntPtr_objc_msgSend (class_ptr, selSupportedDeviceTypesByNameHandle));
			}
			[Export ("setSupportedDeviceTypesByName:")]
			set {
				// Replaces the class-level dictionary for every later reader of
				// SupportedDeviceTypesByName in the process. A null value is rejected before the
				// message is sent.
				var valueHandle = value.GetNonNullHandle (nameof (value));
				Messaging.void_objc_msgSend_IntPtr (class_ptr, selSetSupportedDeviceTypesByName_Handle, valueHandle);
			}
		}
	}
}

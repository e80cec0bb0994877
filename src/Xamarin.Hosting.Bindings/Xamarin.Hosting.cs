/*
 * Binding definitions that map Objective-C classes to C# members, one Export selector per member.
 * Static marks class methods, and BaseType sets each class's native superclass. DTXMessage gives
 * several MessageWithSelector overloads over two variadic selectors, each overload fixing one
 * argument shape. DTDKApplication inherits every property of DTDKApplicationItemBase.
 */
using System;
using Foundation;
using ObjCRuntime;
using CoreFoundation;
using CoreGraphics;
using CoreSimulator;

namespace Xamarin.Hosting.Bindings {
	// @interface DTXMessage : NSObject
	[BaseType (typeof (NSObject))]
	interface DTXMessage {
		/// <summary>
		/// These overloads share one selector and differ only in argument types, so the C# argument
		/// types choose the overload; the trailing zero parameter is where callers pass IntPtr.Zero
		/// to end the variadic list.
		/// </summary>
		[Export ("messageWithSelector:objectArguments:", ArgumentSemantic.Retain, IsVariadic = true)]
		[Static]
		DTXMessage MessageWithSelector (Selector selector, IntPtr zero);

		[Export ("messageWithSelector:objectArguments:", ArgumentSemantic.Retain, IsVariadic = true)]
		[Static]
		DTXMessage MessageWithSelector (Selector selector, string arg1, IntPtr zero);

		[Export ("messageWithSelector:objectArguments:", ArgumentSemantic.Retain, IsVariadic = true)]
		[Static]
		DTXMessage MessageWithSelector (Selector selector, string identifier, NSDictionary options, IntPtr zero);

		/// <summary>
		/// The values go into the variadic list in parameter order: device path, bundle identifier,
		/// environment, argument array and options.
		/// </summary>
		[Export ("messageWithSelector:objectArguments:", ArgumentSemantic.Retain, IsVariadic = true)]
		[Static]
		DTXMessage MessageWithSelector (Selector selector, string devicePath, string bundleIdentifier, NSDictionary environment, string [] arguments, NSDictionary options, IntPtr zero);

		[Export ("messageWithSelector:objectArguments:", ArgumentSemantic.Retain, IsVariadic = true)]
		[Static]
		DTXMessage MessageWithSelector (Selector selector, NSNumber pid, IntPtr zero);

		[Export ("messageWithSelector:objectArguments:", ArgumentSemantic.Retain, IsVariadic = true)]
		[Static]
		DTXMessage MessageWithSelector (Selector selector, IntPtr arg1, IntPtr arg2, IntPtr zero);

		/// <summary>
		/// Each value follows its own int, running from t1/p1 to t5/p5 and ending with t0/p0;
		/// NullAllowed permits nil for any object slot.
		/// </summary>
		[Export ("messageWithSelector:typesAndArguments:", ArgumentSemantic.Retain, IsVariadic = true)]
		[Static]
		DTXMessage MessageWithSelector (Selector selector, int t1, [NullAllowed] NSObject p1, int t2, [NullAllowed] NSObject p2, int t3, [NullAllowed] NSObject p3, int t4, [NullAllowed] NSObject p4, int t5, [NullAllowed] NSObject p5, int t0, [NullAllowed] NSObject p0);

		/// <summary>
		/// Matches the previous overload except that the second value, p2, is passed as an int
		/// instead of an object.
		/// </summary>
		[Export ("messageWithSelector:typesAndArguments:", ArgumentSemantic.Retain, IsVariadic = true)]
		[Static]
		DTXMessage MessageWithSelector (Selector selector, int t1, [NullAllowed] NSObject p1, int t2, int p2, int t3, [NullAllowed] NSObject p3, int t4, [NullAllowed] NSObject p4, int t5, [NullAllowed] NSObject p5, int t0, [NullAllowed] NSObject p0);

		[Export ("error")]
		NSError Error { get; }

		[Export ("errorStatus")]
		int ErrorStatus { get; }

		[Export ("messageType")]
		int MessageType { get; }

		/// <summary>
		/// The property is typed NSObject, so callers must cast it to the concrete class they
		/// expect.
		/// </summary>
		[Export ("object")]
		NSObject Object { get; }

		/// <summary>
		/// Typed as NSObject like Object, so callers must cast it themselves.
		/// </summary>
		[Export ("orderedValues")]
		NSObject OrderedValues { get; }
	}

	// @interface DTAssetProviderService : DTXService
	[BaseType (typeof (DTXService))]
	interface DTAssetProviderService {
		/// <summary>
		/// This is a class method, so no service instance is needed; the Action is handed to native
		/// code as the completion callback.
		/// </summary>
		[Static]
		[Export ("beginProvidingAssetsForLocalApplication:connection:completion:")]
		void BeginProvidingAssetsForLocalApplication (NSString path, DTXConnection connection, Action completion);

	}

	// @interface DTDKApplicationItemBase : NSObject
	[BaseType (typeof (NSObject))]
	interface DTDKApplicationItemBase {
		[Export ("containerPath")]
		string ContainerPath { get; }

		[Export ("deviceIdentifier")]
		string DeviceIdentifier { get; }

		[Export ("identifier")]
		string Identifier { get; }

		[Export ("name")]
		string Name { get; }

		[Export ("subPath")]
		string SubPath { get; }
	}

	// @interface DTDKApplication : DTDKApplicationItemBase
	[BaseType (typeof (DTDKApplicationItemBase))]
	interface DTDKApplication {
		/// <summary>
		/// These properties add to the ones inherited from DTDKApplicationItemBase, such as
		/// Identifier and ContainerPath.
		/// </summary>
		[Export ("bundleIdentifier")]
		string BundleIdentifier { get; }

		[Export ("executableName")]
		string ExecutableName { get; }

		[Export ("isFairPlayEncrypted")]
		bool IsFairPlayEncrypted { get; }

		[Export ("plist")]
		NSDictionary PList { get; }
	}

	// @interface DTDKRemoteDeviceConnection : NSObject
	[BaseType (typeof (NSObject))]
	interface DTDKRemoteDeviceConnection {
		/// <summary>
		/// The device handle crosses as a pointer-sized nint, and a connection object comes back.
		/// </summary>
		[Export ("connectionForDeviceRef:")]
		[Static]
		DTDKRemoteDeviceConnection ConnectionForDeviceRef (nint am_device_handle);

		/// <summary>
		/// This is a class method with no arguments and no result.
		/// </summary>
		[Export ("startServiceBrowsers")]
		[Static]
		void StartServiceBrowsers ();

		[Export ("companionIdentifier")]
		string CompanionIdentifier { get; }

		[Export ("identifier")]
		string Identifier { get; }
	}
}

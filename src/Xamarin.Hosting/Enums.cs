using System;
using Foundation;
using ObjCRuntime;
using CoreFoundation;
namespace Xamarin {
	/// <summary>
	/// Each architecture and each modifier owns one bit, so values combine with |. Thumb (64) and
	/// LLVM (128) lie outside ArchMask, so abi &amp; ArchMask drops them: ARMv7 | Thumb = 68 gives
	/// 4. SimulatorArchMask is 33 and DeviceArchMask is 1822, which add up to ArchMask 1855.
	/// Arch64Mask (560) and Arch32Mask (1295) also add up to 1855 with no shared bit, so every
	/// architecture is exactly one of 32-bit or 64-bit, and ARM64_32 counts as 32-bit. A new member
	/// needs an unused power of two (2048 is the next). An architecture also needs a place in one
	/// mask of each pair.
	/// </summary>
	[Flags]
	public enum Abi : int {
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='None']/*" />
		None = 0,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='i386']/*" />
		i386 = 1,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='ARMv6']/*" />
		ARMv6 = 2,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='ARMv7']/*" />
		ARMv7 = 4,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='ARMv7s']/*" />
		ARMv7s = 8,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='ARM64']/*" />
		ARM64 = 16,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='x86_64']/*" />
		x86_64 = 32,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='Thumb']/*" />
		Thumb = 64,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='LLVM']/*" />
		LLVM = 128,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='ARMv7k']/*" />
		ARMv7k = 256,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='ARM64e']/*" />
		ARM64e = 512,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='ARM64_32']/*" />
		ARM64_32 = 1024,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='SimulatorArchMask']/*" />
		SimulatorArchMask = i386 | x86_64,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='DeviceArchMask']/*" />
		DeviceArchMask = ARMv6 | ARMv7 | ARMv7s | ARM64 | ARMv7k | ARM64e | ARM64_32,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='ArchMask']/*" />
		ArchMask = SimulatorArchMask | DeviceArchMask,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='Arch64Mask']/*" />
		Arch64Mask = x86_64 | ARM64 | ARM64e,
		/// <include file="Documentation/Xamarin.Hosting/Abi.xml" path="Documentation/Member[@MemberName='Arch32Mask']/*" />
		Arch32Mask = i386 | ARMv6 | ARMv7 | ARMv7s | ARMv7k | ARM64_32,
	}
}
namespace Xamarin.Hosting {
	/// <include file="Documentation/Xamarin.Hosting/AMDeviceNotificationMessage.xml" path="Documentation/Type[@FullName='Xamarin.Hosting.AMDeviceNotificationMessage']/*" />
	public enum AMDeviceNotificationMessage : uint {
		/// <include file="Documentation/Xamarin.Hosting/AMDeviceNotificationMessage.xml" path="Documentation/Field[@Name=&quot;Connected&quot;]/*" />
		Connected = 1,
		/// <include file="Documentation/Xamarin.Hosting/AMDeviceNotificationMessage.xml" path="Documentation/Field[@Name=&quot;Disconnected&quot;]/*" />
		Disconnected = 2,
		/// <include file="Documentation/Xamarin.Hosting/AMDeviceNotificationMessage.xml" path="Documentation/Field[@Name=&quot;Unsubscribed&quot;]/*" />
		Unsubscribed = 3,
		/// <include file="Documentation/Xamarin.Hosting/AMDeviceNotificationMessage.xml" path="Documentation/Field[@Name=&quot;GizmoPaired&quot;]/*" />
		GizmoPaired = 5,
		/// <include file="Documentation/Xamarin.Hosting/AMDeviceNotificationMessage.xml" path="Documentation/Field[@Name=&quot;GizmoUnpaired&quot;]/*" />
		GizmoUnpaired = 6,
	}
}

/*
 * Wraps a numeric error code in an exception whose message comes from a fixed table of
 * descriptions, optionally prefixed with the name of the function that failed. The raw code stays
 * available through Code.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Hosting {
	public class MobileDeviceException : Exception {
		internal const uint kAMDMissingValueError = 0xE8000015;

		static readonly Dictionary<uint, string> errors = new Dictionary<uint, string> {
			{ 0xE8000001, "An unknown error occurred" },
			{ kAMDMissingValueError, "The value is missing" },
			{ 0xE8000025, "The device has not been paired with this computer" },
			{ 0xE800002D, "Could not send a message to the device" },
			{ 0xE8008015, "No valid provisioning profile for the app was found on the device" },
			{ 0xE8008016, "The app was signed with invalid entitlements" },
			{ 0xE8008017, "The code signature of the app is not valid" },
		};

		public MobileDeviceException (uint code)
			: base (ErrorToString (code))
		{
			Code = code;
		}

		public MobileDeviceException (uint code, string function)
			: base (function + " failed: " + ErrorToString (code))
		{
			Code = code;
		}

		public uint Code { get; }

		public static string ErrorToString (uint code)
		{
			// A known code gives, for example, "The value is missing (0xE8000015)". Any other
			// code, such as 0x1F, gives only "0x0000001F", because X8 pads to eight upper-case hex
			// digits.
			if (errors.TryGetValue (code, out var description))
				return $"{description} (0x{code:X8})";
			return $"0x{code:X8}";
		}
	}
}

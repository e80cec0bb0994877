/*
 * Exceptions that carry a numeric code. LauncherException also records whether it is an error and
 * formats its message only when arguments are given, so a message with braces and no arguments is
 * kept as written. FailedInstallException puts its code in hex in the message.
 */
using System;

namespace Xamarin.Launcher {
	public class LauncherException : Exception {
		public LauncherException (int code, bool error, Exception innerException, string format, params object [] args)
			: base (args is null || args.Length == 0 ? format : string.Format (format, args), innerException)
		{
			Code = code;
			IsError = error;
		}

		public int Code { get; }
		public bool IsError { get; }
	}

	public enum MlaunchError {
		DIRECTORY_DOESNT_EXIST = 1001,
	}
}

namespace Xamarin.Debugging {
	public class FailedInstallException : Exception {
		/// <summary>
		/// For example, code 255 and function "Install" give "Installation failed with error 0xFF
		/// (Install).".
		/// </summary>
		public FailedInstallException (uint code, string function)
			: base (string.Format ("Installation failed with error 0x{0:X} ({1}).", code, function))
		{
		}
	}
}

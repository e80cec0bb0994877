/*
 * Builds and reports mlaunch errors and warnings. The Create methods return LauncherException
 * objects flagged as an error or a warning. Show flattens aggregate exceptions and prints one line
 * per exception to standard error with an ML or HE code. If any of them is an error, Show calls
 * ExitCallback with 1. IsExpectedException and ExitCallback are static hooks; with neither set,
 * foreign exceptions are labelled unexpected and Show does not exit.
 */
using System;
using System.Collections.Generic;

using Xamarin.Launcher;
using Xamarin.Localization.Mlaunch;

namespace Xamarin.Hosting {
	public class HostingException : Exception {
		/// <summary>
		/// The format is applied only when arguments are given, so text containing braces passes
		/// through unchanged without arguments. For example, ("not found: {0}", "x") gives "not
		/// found: x".
		/// </summary>
		public HostingException (int code, string format, params object [] args)
			: base (args is null || args.Length == 0 ? format : string.Format (format, args))
		{
			Code = code;
		}

		public int Code { get; }
	}

	public static class ErrorHelper {
		public static Func<Exception, bool> IsExpectedException { get; set; }
		public static Action<int> ExitCallback { get; set; }

		public static Exception CreateError (int code, string format, params object [] args)
		{
			return new LauncherException (code, true, null, format, args);
		}

		public static Exception CreateError (int code, Exception innerException, string format, params object [] args)
		{
			return new LauncherException (code, true, innerException, format, args);
		}

		public static Exception CreateError (MlaunchError error, params object [] args)
		{
			var code = (int) error;
			// The message is looked up by the code padded to four digits, so error 7 reads the
			// resource "ML0007".
			return CreateError (code, MLResources.ResourceManager.GetString ("ML" + code.ToString ("0000")), args);
		}

		public static Exception CreateWarning (int code, string format, params object [] args)
		{
			return new LauncherException (code, false, null, format, args);
		}

		public static Exception CreateWarning (int code, Exception innerException, string format, params object [] args)
		{
			return new LauncherException (code, false, innerException, format, args);
		}

		public static void Error (int code, Exception innerException, string format, params object [] args)
		{
			throw CreateError (code, innerException, format, args);
		}

		public static void Warning (int code, string format, params object [] args)
		{
			Show (CreateWarning (code, format, args));
		}

		public static void Warning (int code, Exception innerException, string format, params object [] args)
		{
			Show (CreateWarning (code, innerException, format, args));
		}

		public static void Show (Exception exception)
		{
			var exceptions = new List<Exception> ();
			Collect (exception, exceptions);
			var error = false;
			foreach (var e in exceptions)
				error |= ShowOne (e);
			if (error)
				ExitCallback?.Invoke (1);
		}

		/// <summary>
		/// Recurses into nested AggregateExceptions so that each leaf exception is printed on its
		/// own line.
		/// </summary>
		static void Collect (Exception exception, List<Exception> exceptions)
		{
			if (exception is AggregateException ae) {
				foreach (var e in ae.InnerExceptions)
					Collect (e, exceptions);
			} else {
				exceptions.Add (exception);
			}
		}

		static bool ShowOne (Exception e)
		{
			// Only a LauncherException whose IsError is false counts as a warning; every other
			// exception, including HostingException, is an error.
			var error = !(e is LauncherException le && !le.IsError);
			var id = e switch {
				LauncherException l => "ML" + l.Code.ToString ("0000"),
				HostingException h => "HE" + h.Code.ToString ("0000"),
				_ => "ML0000",
			};
			// Expected exceptions print their full stack trace only above verbosity 2, while
			// unexpected ones print it at any verbosity above 0.
			var expected = e is LauncherException || e is HostingException || (IsExpectedException?.Invoke (e) ?? false);
			Console.Error.WriteLine ("{0} {1}: {2}{3}", error ? "error" : "warning", id, expected ? string.Empty : "Unexpected error - ", e.Message);
			if (Driver.Verbosity > (expected ? 2 : 0))
				Console.Error.WriteLine (e);
			return error;
		}
	}
}

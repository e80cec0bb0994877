/*
 * Runs "xcrun devicectl" with the given arguments plus a temporary --json-output file. It gathers
 * the exit code, the combined stdout and stderr, and the JSON file's text into a DeviceCtlResult.
 * On failure, the error message comes from the JSON when the JSON holds one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

using Xamarin.Utils;

namespace Xamarin.Hosting {
	public class DeviceCtlResult {
		public int ExitCode { get; internal set; }
		public string Output { get; internal set; }
		public string JsonOutput { get; internal set; }

		public JsonDocument CreateJsonDocument ()
		{
			// A null JsonOutput is parsed as an empty string, which throws JsonException.
			return JsonDocument.Parse (JsonOutput ?? string.Empty);
		}

		internal string GetErrorMessage ()
		{
			try {
				using var doc = CreateJsonDocument ();
				// The message is read from error.userInfo.NSLocalizedDescription.string. When that
				// path is absent or the JSON doesn't parse, the trimmed combined output is used
				// instead.
				var message = doc.RootElement.GetStringProperty ("error", "userInfo", "NSLocalizedDescription", "string");
				if (message is not null)
					return message;
			} catch (JsonException) {
			}
			return Output.Trim ();
		}
	}

	public static class DeviceCtl {
		// 'suspended': the command stays attached to a launched app (devicectl's --console), so its output is relayed to the console while it runs.
		public static async Task<DeviceCtlResult> RunAsync (IEnumerable<string> args, Dictionary<string, string> environment = null, bool? suspended = null, bool throwOnFailure = true)
		{
			var jsonPath = Path.GetTempFileName ();
			var arguments = new List<string> { "devicectl" };
			arguments.AddRange (args);
			// The logged and reported command line leaves out the --json-output pair added next.
			var commandLine = string.Join (" ", arguments);
			arguments.Add ("--json-output");
			arguments.Add (jsonPath);

			// Only a suspended value of true relays the lines. Null and false keep them off the
			// console, though they are still collected in the result.
			var relay = suspended == true;
			var rv = await SimController.RunAsync ("xcrun", arguments, environment, (line) => {
				if (relay)
					Console.WriteLine (line);
				return false;
			}, (line) => {
				if (relay)
					Console.Error.WriteLine (line);
				return false;
			});
			var result = new DeviceCtlResult {
				ExitCode = rv.ExitCode,
				Output = rv.Output + rv.Error,
				JsonOutput = File.ReadAllText (jsonPath),
			};
			File.Delete (jsonPath);
			Services.Log (2, "xcrun {0} exited with code {1}:\n{2}", commandLine, result.ExitCode, result.Output);
			// With throwOnFailure false, the caller gets the nonzero ExitCode in the result
			// instead of an exception.
			if (result.ExitCode != 0 && throwOnFailure)
				throw ErrorHelper.CreateError (1909, "The command 'xcrun {0}' failed with exit code {1}: {2}", commandLine, result.ExitCode, result.GetErrorMessage ());
			return result;
		}
	}
}

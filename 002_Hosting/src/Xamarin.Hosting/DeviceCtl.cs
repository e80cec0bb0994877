using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Hosting {
	public class DeviceCtlResult {
		public int ExitCode { get; internal set; }
		public string Output { get; internal set; }
		public string JsonOutput { get; internal set; }

		public JsonDocument CreateJsonDocument ()
		{
			return JsonDocument.Parse (JsonOutput ?? string.Empty);
		}

		internal string GetErrorMessage ()
		{
			try {
				using var doc = CreateJsonDocument ();
				if (doc.RootElement.TryGetProperty ("error", out var error) && error.TryGetProperty ("userInfo", out var info) &&
					info.TryGetProperty ("NSLocalizedDescription", out var description) && description.TryGetProperty ("string", out var message))
					return message.GetString ();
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
			var psi = new ProcessStartInfo ("xcrun") {
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			psi.ArgumentList.Add ("devicectl");
			foreach (var arg in args)
				psi.ArgumentList.Add (arg ?? string.Empty);
			var commandLine = string.Join (" ", psi.ArgumentList);
			psi.ArgumentList.Add ("--json-output");
			psi.ArgumentList.Add (jsonPath);
			if (environment is not null) {
				foreach (var kvp in environment)
					psi.Environment [kvp.Key] = kvp.Value;
			}
			Services.Log (1, "Executing: xcrun {0} --json-output {1}", commandLine, jsonPath);

			var relay = suspended == true;
			var output = new StringBuilder ();
			using var process = new Process { StartInfo = psi };
			process.OutputDataReceived += (sender, e) => Received (output, e.Data, relay ? Console.Out : null);
			process.ErrorDataReceived += (sender, e) => Received (output, e.Data, relay ? Console.Error : null);
			process.Start ();
			process.StandardInput.Close ();
			process.BeginOutputReadLine ();
			process.BeginErrorReadLine ();
			await process.WaitForExitAsync ();
			process.WaitForExit ();

			var result = new DeviceCtlResult {
				ExitCode = process.ExitCode,
				Output = output.ToString (),
				JsonOutput = File.ReadAllText (jsonPath),
			};
			File.Delete (jsonPath);
			Services.Log (2, "xcrun {0} exited with code {1}:\n{2}", commandLine, result.ExitCode, result.Output);
			if (result.ExitCode != 0 && throwOnFailure)
				throw ErrorHelper.CreateError (1909, "The command 'xcrun {0}' failed with exit code {1}: {2}", commandLine, result.ExitCode, result.GetErrorMessage ());
			return result;
		}

		static void Received (StringBuilder output, string line, TextWriter relay)
		{
			if (line is null)
				return;
			lock (output)
				output.AppendLine (line);
			if (relay is not null) {
				relay.WriteLine (line);
				relay.Flush ();
			}
		}
	}
}

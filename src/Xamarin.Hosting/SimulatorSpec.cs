/*
 * Parses the --device value once, in the constructor, into UDID, Runtime and DeviceType, which
 * SimController.ChooseDevice resolves; Spec keeps the raw text for error messages.
 */
using System;

using Xamarin.Localization.Mlaunch;

namespace Xamarin.Hosting {
	// The simulator asked for with --device: ":v2:runtime=<runtime id>,devicetype=<device type id>", ":v2:udid=<udid>",
	// or a device type (identifier or name); null lets SimController choose.
	public class SimulatorSpec {
		public SimulatorSpec (string deviceType)
		{
			Spec = deviceType;
			if (string.IsNullOrEmpty (deviceType))
				return;
			if (!deviceType.StartsWith (":v2:", StringComparison.Ordinal)) {
				DeviceType = deviceType;
				return;
			}
			// ":v2:runtime=R, devicetype=D" yields the trimmed pairs "runtime=R" and
			// "devicetype=D". A key without "=" gets a null value, a repeated key keeps its last
			// value, and an unknown key throws 1216.
			foreach (var pair in deviceType.Substring (4).Split (',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
				var eq = pair.IndexOf ('=');
				var value = eq < 0 ? null : pair.Substring (eq + 1);
				switch (eq < 0 ? pair : pair.Substring (0, eq)) {
				case "runtime":
					Runtime = value;
					break;
				case "devicetype":
					DeviceType = value;
					break;
				case "udid":
					UDID = value;
					break;
				default:
					throw ErrorHelper.CreateError (1216, MLResources.ML1216, deviceType);
				}
			}
		}

		public string Spec { get; }
		public string UDID { get; }
		public string Runtime { get; }
		public string DeviceType { get; }
		public string SDKVersion { get; set; }
	}
}

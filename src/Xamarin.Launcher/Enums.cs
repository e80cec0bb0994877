/*
 * Output format choices, and install targets as combinable bit flags where None is zero.
 */
using System;

namespace Xamarin.Launcher {
	public enum OutputFormat {
		Default,
		Xml,
	}

	[Flags]
	enum InstallTarget {
		None = 0,
		iOSDevice = 1,
	}
}

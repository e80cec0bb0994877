/*
 * Internal errno enumeration with a single code, EINTR, valued 4.
 */
namespace Mono.Unix.Native {
	internal enum Errno : int {
		EINTR = 4,
	}
}

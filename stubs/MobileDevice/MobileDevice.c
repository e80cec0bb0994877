// Stands in for Apple's MobileDevice.framework, for libobjc's objc_msgSend and objc_getProtocol and for
// libsystem_kernel's gethostuuid on Linux: each function the project imports forwards to the managed stand-in
// (MobileDevice.dll), which registers its methods by name at start. Every argument and result is passed as a
// register-sized integer, which the x86-64 and arm64 conventions allow; that does not hold for the objc_msgSend
// signatures that return a float or a struct (CGSize), which only the CoreSimulator route sends.
#include <stdint.h>
#include <string.h>

typedef intptr_t (*fn_t) (intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t);

#define FUNCTIONS(X) \
	X (AMDeviceNotificationSubscribe) X (AMDeviceNotificationUnsubscribe) X (AMDeviceConnect) X (AMDeviceDisconnect) \
	X (AMDeviceGetConnectionID) X (AMDeviceCreateCopy) X (AMDeviceCopyDeviceIdentifier) X (AMDeviceIsPaired) \
	X (AMDeviceIsValid) X (AMDeviceCopyPairedCompanion) X (AMDeviceGetInterfaceType) X (AMDeviceCopyValue) \
	X (AMDeviceGetWirelessBuddyFlags) X (AMDeviceLookupApplications) X (AMDeviceValidatePairing) \
	X (AMDeviceStartSession) X (AMDeviceStopSession) X (AMDeviceSecureStartService) \
	X (AMDeviceInstallProvisioningProfile) X (AMDeviceCopyProvisioningProfiles) X (AMDeviceSecureTransferPath) \
	X (AMDeviceSecureInstallApplicationBundle) X (AMDeviceSecureInstallApplication) \
	X (AMDeviceSecureUpgradeApplication) X (AMDeviceSecureUninstallApplication) X (AMDServiceConnectionGetSocket) \
	X (AMDServiceConnectionSend) X (AMDServiceConnectionReceive) X (AMDServiceConnectionSendMessage) \
	X (AMDServiceConnectionReceiveMessage) X (USBMuxConnectByPort) X (MISProfileCreateWithFile) \
	X (MISProvisioningProfileGetUUID) X (MISProvisioningProfileGetProvisionedDevices) X (AFCConnectionOpen) \
	X (AFCConnectionClose) X (AFCDirectoryOpen) X (AFCDirectoryRead) X (AFCDirectoryClose) X (AFCDirectoryCreate) \
	X (AFCRemovePath) X (AFCFileInfoOpen) X (AFCKeyValueRead) X (AFCKeyValueClose) X (AFCFileRefOpen) \
	X (AFCFileRefRead) X (AFCFileRefWrite) X (AFCFileRefClose) X (objc_msgSend) X (objc_msgSendSuper) \
	X (objc_getProtocol) X (DTDKRemoteDeviceTokenCreateWithDeviceIdentifier) X (gethostuuid)

#define POINTER(name) static fn_t p_##name;
#define FORWARD(name) intptr_t name (intptr_t a, intptr_t b, intptr_t c, intptr_t d, intptr_t e, intptr_t f) { return p_##name (a, b, c, d, e, f); }
#define REGISTER(name) if (!strcmp (name_, #name)) { p_##name = fn; return 1; }

FUNCTIONS (POINTER)
FUNCTIONS (FORWARD)

const double MobileDeviceVersionNumber = 1643.1;

// CoreFoundation's true, which RealDevice looks up in the process: a handle of the managed stand-in, set at start.
const void *kCFBooleanTrue;

int MobileDeviceStandIn_Register (const char *name_, fn_t fn)
{
	FUNCTIONS (REGISTER)
	return 0;
}

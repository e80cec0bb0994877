// Stands in for Apple's MobileDevice.framework, for libobjc (objc_msgSend, classes and protocols) and for
// libsystem_kernel's gethostuuid on Linux: each function the project imports forwards to the managed stand-in
// (MobileDevice.dll), which registers its methods by name at start; before that, each answers zero. Every argument and
// result is passed as a register-sized integer, which the x86-64 and arm64 conventions allow; that does not hold for the
// objc_msgSend signatures that return a float or a struct (CGSize), which only the CoreSimulator route sends.
// objc_msgSend passes as many arguments as the longest signature the bindings send through it (the receiver, the
// selector and 13 more, for messageWithSelector:typesAndArguments:).
#include <stdint.h>
#include <string.h>

typedef intptr_t (*fn_t) (intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t);
typedef intptr_t (*msg_t) (intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t,
	intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t);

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
	X (AFCFileRefRead) X (AFCFileRefWrite) X (AFCFileRefClose) X (objc_getClass) X (objc_allocateClassPair) \
	X (objc_registerClassPair) X (objc_getProtocol) X (objc_allocateProtocol) X (protocol_addProtocol) \
	X (protocol_addMethodDescription) X (objc_registerProtocol) X (class_addProtocol) \
	X (DTDKRemoteDeviceTokenCreateWithDeviceIdentifier) X (gethostuuid)
#define MESSAGES(X) X (objc_msgSend) X (objc_msgSendSuper)

#define POINTER(name) static fn_t p_##name;
#define FORWARD(name) intptr_t name (intptr_t a, intptr_t b, intptr_t c, intptr_t d, intptr_t e, intptr_t f) { return p_##name ? p_##name (a, b, c, d, e, f) : 0; }
#define MESSAGE_POINTER(name) static msg_t p_##name;
#define MESSAGE_FORWARD(name) intptr_t name (intptr_t a, intptr_t b, intptr_t c, intptr_t d, intptr_t e, intptr_t f, intptr_t g, \
	intptr_t h, intptr_t i, intptr_t j, intptr_t k, intptr_t l, intptr_t m, intptr_t n, intptr_t o) \
	{ return p_##name ? p_##name (a, b, c, d, e, f, g, h, i, j, k, l, m, n, o) : 0; }
#define REGISTER(name) if (!strcmp (name_, #name)) { p_##name = (void *) fn; return 1; }

FUNCTIONS (POINTER)
FUNCTIONS (FORWARD)
MESSAGES (MESSAGE_POINTER)
MESSAGES (MESSAGE_FORWARD)

const double MobileDeviceVersionNumber = 1643.1;

// CoreFoundation's true, which RealDevice looks up in the process: a handle of the managed stand-in, set at start.
const void *kCFBooleanTrue;

int MobileDeviceStandIn_Register (const char *name_, fn_t fn)
{
	FUNCTIONS (REGISTER)
	MESSAGES (REGISTER)
	return 0;
}

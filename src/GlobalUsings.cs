// Names that callers use for a type that stands under another name. An alias here reaches every
// file; a type declared in the caller's own namespace still comes first.
global using QuicException = Certificates.CngException;
global using CommandReceivedHandler = Certificates.CommandReceivedHandler;
global using SYSTEMTIME = Native.ShortBlock;
global using SecBufferDesc = Native.DeviceHandle;
global using MYFILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
global using CertLib = CertificateUtilities.CertificateHelper;
global using CertMgrLib = Authentication.CertificateOperations;

// The Sftp folders name the runtime namespace Collections also Runtime2, and the Certificates
// folders name FileSystem also Asn1Io.
global using Runtime2 = Collections;
global using Asn1Io = FileSystem;

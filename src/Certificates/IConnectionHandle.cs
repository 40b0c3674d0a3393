/*
 * Disposable handle for a connection. It opens a connection or a session from a host, port,
 * timeout, retry count, certificates, attributes, chunk list, user, mode and path, and registers a
 * CertSink listener. It also answers lookups by name for host attributes, tokens, routes, labels,
 * paths, key stores and signatures. OpenConnection takes every OpenSession parameter plus a
 * trailing options string. The interface extends IDisposable, so whoever holds an instance should
 * dispose it, for example with a using statement, once Disconnect and the other calls are
 * finished.
 */
using System;
using Microsoft.Win32;
using System.Collections;

namespace Certificates
{
    internal interface IConnectionHandle : IDisposable
    {
        void OpenConnection(string host, int port, int timeout, int retries, CertificateManager certificates, CertificateAttributes attributes, Asn1Io.ChunkList chunks, string user, int mode, string path, string options);
        void RegisterListener(CertSink sink);
        void CloseChannel(string name);
        CertificateAttributes GetHost(string name);
        CertificateAttributes GetHostWithKey(string name, byte[] key);
        CertificateAttributes GetHostWithOwner(string name, string owner);
        byte[] GetToken(string name);
        CertificateManager[] GetRoutes(string name);
        /// <summary>
        /// GetHandle and SetHandle exchange an nint, which is 32 bits wide in a 32-bit process and
        /// 64 bits wide in a 64-bit one.
        /// </summary>
        nint GetHandle();
        int GetCount();
        string GetLabel(string name);
        bool HasEntry(string name);
        string GetPath(string name);
        IPrivateKey GetEntryStore(string name);
        string GetSignature(string name, byte[] data);
        IPublicKey GetBufferSource(string name, byte[] data);
        void SendBuffer(byte[] buffer, string name, string path, int mode);
        void OpenSession(string host, int port, int timeout, int retries, CertificateManager certificates, CertificateAttributes attributes, Asn1Io.ChunkList chunks, string user, int mode, string path);
        void SendRequest(int code, byte[] payload, string name);
        void Disconnect();
        void SetHandle(nint handle);
        string ComputeSignature(byte[] data, int offset, int count, int mode, string algorithm);
        Hashtable GetProperties();
    }
}

/*
 * Adds outgoing messages to IStreamReader. Status, entries, headers and notices each carry a
 * numeric code with text, payloads go out as byte arrays with a boolean final flag, and Commit
 * takes no arguments.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Certificates
{
    public interface ICommandSender : IStreamReader
    {
        void SendStatus(int code, string message);
        void SendEntry(string name, int code, string value);
        void SendPayload(byte[] payload, bool final);
        void SendHeader(int code, string value);
        void SendNotice(int code, string message);
        void Commit();
    }
}

using System;
using System.Net;
using System.Text;

namespace Sftp
{
    /// <summary>
    /// A local client of a dynamic tunnel whose target is not known yet: it speaks SOCKS 4, 4a or
    /// 5 (CONNECT, no authentication). AppendData collects its bytes, answers the SOCKS greeting
    /// and, once the request names a host and port, grants it; from then on GetState is 0 and the
    /// client's data is forwarded through the SSH channel opened to that target.
    /// </summary>
    internal class PendingForward
    {
        private SecureTcpClient connection;
        private SshChannel channel;
        private ByteBuffer received = new ByteBuffer();
        private int state = 1;
        private bool greeted;
        private string host = "";
        private int port;

        public PendingForward(SecureTcpClient connection, SshChannel channel)
        {
            this.connection = connection;
            this.channel = channel;
        }

        /// <summary>
        /// 0 once the target is known.
        /// </summary>
        public int GetState()
        {
            return state;
        }

        public string GetHost()
        {
            return host;
        }

        public int GetPort()
        {
            return port;
        }

        public string GetOriginHost()
        {
            return connection.GetRemoteHost();
        }

        public int GetOriginPort()
        {
            return connection.GetRemotePort();
        }

        public SshChannel GetChannel()
        {
            return channel;
        }

        public SecureTcpClient GetConnection()
        {
            return connection;
        }

        public void AppendData(byte[] data)
        {
            received.Append(data);
            byte[] buffered = received.ToArray();
            if (buffered.Length == 0 || state != 1)
            {
                return;
            }
            if (buffered[0] == 4)
            {
                ParseSocks4(buffered);
            }
            else if (buffered[0] == 5)
            {
                ParseSocks5(buffered);
            }
            else
            {
                Refuse(new byte[0]);
            }
        }

        /// <summary>
        /// VN 4, CD 1, port, IPv4 address, user id and a NUL; SOCKS 4a gives 0.0.0.x as the address
        /// and follows the user id with the host name and a NUL.
        /// </summary>
        private void ParseSocks4(byte[] request)
        {
            int end = Array.IndexOf(request, (byte)0, 8);
            if (request.Length < 9 || end < 0)
            {
                return;
            }
            int targetPort = (request[2] << 8) | request[3];
            string target;
            if (request[4] == 0 && request[5] == 0 && request[6] == 0 && request[7] != 0)
            {
                int nameEnd = Array.IndexOf(request, (byte)0, end + 1);
                if (nameEnd < 0)
                {
                    return;
                }
                target = Encoding.ASCII.GetString(request, end + 1, nameEnd - end - 1);
            }
            else
            {
                target = request[4] + "." + request[5] + "." + request[6] + "." + request[7];
            }
            if (request[1] != 1)
            {
                Refuse(new byte[] { 0, 91, request[2], request[3], request[4], request[5], request[6], request[7] });
                return;
            }
            connection.SendBytes(new byte[] { 0, 90, request[2], request[3], request[4], request[5], request[6], request[7] });
            Resolve(target, targetPort);
        }

        /// <summary>
        /// The greeting (version, method count, methods) is answered with "no authentication";
        /// the request is version, command 1, a reserved byte, the address (type 1 IPv4, 3 name,
        /// 4 IPv6) and the port.
        /// </summary>
        private void ParseSocks5(byte[] message)
        {
            if (!greeted)
            {
                if (message.Length < 2 || message.Length < 2 + message[1])
                {
                    return;
                }
                if (Array.IndexOf(message, (byte)0, 2, message[1]) < 0)
                {
                    Refuse(new byte[] { 5, 0xFF });
                    return;
                }
                connection.SendBytes(new byte[] { 5, 0 });
                greeted = true;
                received = new ByteBuffer();
                byte[] rest = new byte[message.Length - 2 - message[1]];
                Array.Copy(message, 2 + message[1], rest, 0, rest.Length);
                received.Append(rest);
                if (rest.Length > 0)
                {
                    ParseSocks5(rest);
                }
                return;
            }
            if (message.Length < 5)
            {
                return;
            }
            int addressLength = message[3] == 1 ? 4 : message[3] == 4 ? 16 : message[3] == 3 ? 1 + message[4] : -1;
            if (addressLength < 0)
            {
                Refuse(new byte[] { 5, 8, 0, 1, 0, 0, 0, 0, 0, 0 });
                return;
            }
            if (message.Length < 4 + addressLength + 2)
            {
                return;
            }
            string target;
            if (message[3] == 3)
            {
                target = Encoding.ASCII.GetString(message, 5, message[4]);
            }
            else
            {
                byte[] address = new byte[addressLength];
                Array.Copy(message, 4, address, 0, addressLength);
                target = new IPAddress(address).ToString();
            }
            int targetPort = (message[4 + addressLength] << 8) | message[5 + addressLength];
            if (message[1] != 1)
            {
                Refuse(new byte[] { 5, 7, 0, 1, 0, 0, 0, 0, 0, 0 });
                return;
            }
            connection.SendBytes(new byte[] { 5, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
            Resolve(target, targetPort);
        }

        /// <summary>
        /// Answers a request that cannot be served and drops the client; the state stays
        /// unresolved, so nothing is forwarded.
        /// </summary>
        private void Refuse(byte[] reply)
        {
            state = 2;
            if (reply.Length > 0)
            {
                connection.SendBytes(reply);
            }
            connection.ConnectInternal(false, false);
        }

        private void Resolve(string target, int targetPort)
        {
            host = target;
            port = targetPort;
            state = 0;
        }
    }

    /// <summary>
    /// The host-key question of ConfiguredSshTunnel.HostKeyRequested: the server's fingerprint,
    /// and whether the handler accepts it.
    /// </summary>
    internal class HostKeyEventArgs : EventArgs
    {
        public string Fingerprint;
        public bool Accept;
    }
}

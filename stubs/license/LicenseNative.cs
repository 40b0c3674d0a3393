// Stand-in for the native licence library (LicenseNative, the node-id helpers and the serial-number
// provider that the about page and the licence checks call). The real library reads a licence
// installed on the machine; this one has none, so it always refuses, as the library does when no
// licence is there: GetLicense reports "not licensed" and throws, and no licence string is ever
// valid. The node id is worked out from this machine's id.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Sftp
{
    internal static class LicenseNative
    {
        /// <summary>Code returned in <c>code</c> when no licence is installed.</summary>
        public const int NotLicensed = 1;

        public static string GetLicense(int kind, string product, ref int code, ref string license, bool flag)
        {
            code = NotLicensed;
            license = null;
            throw new Exception("No license is installed on this machine.");
        }

        public static bool IsBaseLicenseValid(string license)
        {
            return false;
        }

        public static bool IsMidLicenseValid(string license)
        {
            return false;
        }

        public static bool IsTopLicenseValid(string license)
        {
            return false;
        }

        public static void Initialize(string path)
        {
        }
    }

    internal static class NodeIdentity
    {
        /// <summary>
        /// The machine's node id: a hash of the machine id (or, where there is none, the host
        /// name), as four groups of four hex digits.
        /// </summary>
        public static string GetNodeId()
        {
            string id = Environment.MachineName;
            try
            {
                if (File.Exists("/etc/machine-id"))
                    id = File.ReadAllText("/etc/machine-id").Trim();
            }
            catch (Exception)
            {
            }
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(id));
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < 8; i++)
            {
                if (i > 0 && i % 2 == 0)
                    text.Append('-');
                text.Append(hash[i].ToString("X2"));
            }
            return text.ToString();
        }
    }

    internal static class NodeIdProvider
    {
        public static string GetNodeId()
        {
            return NodeIdentity.GetNodeId();
        }
    }
}

namespace Certificates
{
    internal static class LicenseProvider
    {
        public static string _8zC(int kind, string product, ref int code, ref string serialNumber, bool flag)
        {
            return Sftp.LicenseNative.GetLicense(kind, product, ref code, ref serialNumber, flag);
        }
    }

    internal static class NodeIdentity
    {
        public static string _kxb()
        {
            return Sftp.NodeIdentity.GetNodeId();
        }
    }
}

/*
 * Holds one drive connection's settings as typed properties over the keyed value store inherited
 * from ConfigStore. Each property reads with GetString, GetInt, GetBool or GetLong and writes with
 * SetKeyValue under a fixed key string. The constructor seeds defaults for the SFTP, CALLBACK, S3
 * or AES protocol. Clone rebuilds a profile by running that constructor for the same protocol and
 * then copying the source's values over it. IsSameAs compares two profiles field by field, first
 * on shared settings and then on the fields of their common protocol. GetHost, GetHostName and
 * GetProtocolLabel map the stored protocol to an address or a label.
 */
using ProtocolType = Certificates.ProtocolType2;
namespace Sftp
{
    using System;

    /// <summary>
    /// Each typed property is a view over a string key in the inherited store, so two properties
    /// using the same key string are aliases of one stored value. This holds for every S3Cache
    /// property and its SFTP cache counterpart, and for ProviderName and ProviderType.
    /// </summary>
    [Serializable]
    public class ConnectionProfile : ConfigStore
    {
        /// <summary>
        /// A plain field, not a keyed value, so none of the store getters read it and IsSameAs
        /// never compares it.
        /// </summary>
        public int Status;

        /// <summary>
        /// Writes four protocol-independent defaults first, then the block for the given protocol;
        /// the SFTP, CALLBACK and S3 blocks return early. For any other protocol value, such as
        /// CLOUD, only the four common defaults are written and no Protocol key is stored. All
        /// defaults go through the same setters a caller would use, so each becomes a stored key
        /// that Clone and IsSameAs later see.
        /// </summary>
        public ConnectionProfile(ProtocolType protocol)
        {
            // CertStoreType 99 and CertSubject "*" are also what their getters return when the key
            // is missing, so a fresh profile and a store lacking those keys read the same.
            CacheInfoValidityTime = 30;
            CertStoreType = 99;
            CertSubject = "*";
            // Goes through the MountPoint setter, so this value lands in DriveLetter, and reaches
            // MountPoint only if that key already holds text.
            MountPoint = "Last available";
            if (protocol == ProtocolType.SFTP)
            {
                // Port 22 is stored explicitly even though the Port getter would return 22 for a
                // missing key, so the value exists as a real key that IsSameAs and copying see.
                Port= 22;
                // RemoteRootType 1, set just below, makes IsSameAs skip the RemoteRoot comparison,
                // so this "/" never decides whether two SFTP profiles of that root type match.
                RemoteRoot="/";
                OpenRemoteFolder=true;
                OpenSpecifiedFolder = ".";
                Enabled= true;
                Shared = true;
                QueryAvailableSpace= true;
                Protocol = ProtocolType.SFTP;
                RemoteRootType = 1;
                // The keep-alive values are stored as -1 for SFTP only; for other protocols these
                // keys are absent and read as whatever GetInt yields for a missing key.
                SshKeepAliveInterval = -1;
                SshKeepAliveCountMax = -1;
                // KeyRenegotiationThreshold is a long property backed by GetLong, hence the -1L
                // literal.
                KeyRenegotiationThreshold= -1L;
                CacheEnable= true;
                // Computed from the machine-wide application data folder, so every new SFTP
                // profile starts with the same cache root unless a caller overrides it.
                CacheDirectory= GetDefaultCacheRoot();
                CacheEnabledForRead= true;
                // These cache keys are the same keys the S3Cache properties use. At construction,
                // only one protocol block runs, so nothing clashes. On one profile, however, an
                // SFTP cache property and its S3Cache counterpart can never hold different values.
                CacheFileUploadDelay= 5;
                // 1048576 is also the default for CachePreDownloadSmallFileSizeLimit below; they
                // are separate keys and change independently.
                CacheFileUploadDelayThreshold = 1048576;
                CacheConcurrentUploadFilesMax= 4;
                CacheConcurrentUploadThreadsPerFile= 4;
                CacheConcurrentDownloadFilesMax= 4;
                CacheConcurrentDownloadThreadsPerFile= 4;
                CacheFileDeleteDelay= 5;
                CachePreDownloadSmallFileCount = 4;
                CachePreDownloadSmallFileSizeLimit= 1048576;
                CacheMaxUploadRetries= 3;
                // The conflict-detection flags are set for SFTP here, but IsSameAs compares them
                // only in its S3 branch.
                EnableReadConflictDetection= true;
                EnableWriteConflictDetection= true;
                return;
            }
            if (protocol == ProtocolType.CALLBACK)
            {
                // CALLBACK gets no Port, RemoteRootType or cache defaults; its target address
                // lives in HdfsUrl, which is left unset here.
                RemoteRoot="/";
                OpenRemoteFolder = true;
                OpenSpecifiedFolder = ".";
                Enabled= true;
                Shared= true;
                QueryAvailableSpace= true;
                Protocol= ProtocolType.CALLBACK;
                return;
            }
            if (protocol == ProtocolType.S3)
            {
                // S3 stores an empty RemoteRoot and opens "/" instead. RemoteRootType is not
                // written here, so IsSameAs compares the normalized RemoteRoot unless
                // RemoteRootType reads as 1.
                RemoteRoot="";
                OpenSpecifiedFolder = "/";
                OpenRemoteFolder= true;
                Enabled= true;
                Shared= true;
                QueryAvailableSpace= true;
                UseSsl= true;
                UseVirtualHosting= true;
                Region = "";
                // Writes the "Provider" key, which ProviderType also uses as an integer, so a
                // later ProviderType assignment replaces this name.
                ProviderName= "Amazon S3";
                SignatureVersion = "";
                // The S3Cache setters write the same keys as the SFTP cache properties. After this
                // block, reading CacheConcurrentUploadFilesMax on an S3 profile therefore returns
                // 8, not the SFTP default of 4.
                S3CacheEnabledForRead= true;
                S3CacheFileUploadDelay= 5;
                S3CacheFileUploadDelayThreshold= 1048576;
                S3CacheConcurrentUploadFilesMax = 8;
                S3CacheConcurrentUploadThreadsPerFile= 8;
                S3CacheConcurrentDownloadFilesMax= 8;
                S3CacheConcurrentDownloadThreadsPerFile= 8;
                S3CacheFileDeleteDelay= 5;
                S3CachePreDownloadSmallFileCount= 4;
                S3CachePreDownloadSmallFileSizeLimit= 1048576;
                // S3CacheLargeFileSizeMinimum is the one cache key with no SFTP-named counterpart.
                S3CacheLargeFileSizeMinimum= 5;
                S3CacheMaxUploadRetries = 3;
                EnableReadConflictDetection= true;
                EnableWriteConflictDetection= true;
                // 5242880 is five times the 1048576 thresholds set above.
                FragmentSize= 5242880;
                UseTransferAcceleration= false;
                AdfsAuthScheme = 5;
                ImdsSessionDuration = 21600;
                ImdsVersion = 2;
                UseLegacyListObjectsApi= false;
                Protocol = ProtocolType.S3;
                return;
            }
            // AES is the last branch, so it needs no return. Its RemoteRootType of 2 keeps
            // RemoteRoot in the IsSameAs comparison. It is the only block that turns Shared and
            // OpenRemoteFolder off.
            if (protocol == ProtocolType.AES)
            {
                RemoteRootType = 2;
                RemoteRoot="";
                OpenSpecifiedFolder = "/";
                OpenRemoteFolder = false;
                Enabled = true; 
                Shared = false;
                QueryAvailableSpace = true;
                // AesObscureFilename is an int property, so 0 is stored as a number, not as a
                // bool.
                AesObscureFilename = 0;
                Protocol = ProtocolType.AES;
            }
        }

        /// <summary>
        /// Decides equality in two stages. A chain of shared checks stops at the first differing
        /// field; then a switch on the protocol compares protocol-specific fields. Passing null
        /// throws NullReferenceException at the first access to other.Protocol. Fields not listed
        /// do not affect the result. These include Index, Status and UseFipsCompliantApi, and, for
        /// SFTP, the conflict-detection flags.
        /// </summary>
        public bool IsSameAs(ConnectionProfile other)
        {
            bool result;
            // Protocol is checked first; every later branch, including the switch on
            // other.Protocol, relies on both profiles having the same protocol.
            if (Protocol!=other.Protocol) result = false;
            else if (Name != other.Name) result = false;
            else if (MountPoint != other.MountPoint) result=false;
            else if (AuthType != other.AuthType) result=false;
            else if (Username != other.Username) result=false;
            else if (Password != other.Password) result=false;
            else if (RemoteRootType != other.RemoteRootType) result=false;
            else if (CertStoreType != other.CertStoreType) result = false;
            else if (CertStore != other.CertStore) result=false;
            else if (CertStorePassword != other.CertStorePassword)result=false;
            else if (CertSubject != other.CertSubject) result = false;
            else if (OpenSpecifiedFolder != other.OpenSpecifiedFolder) result=false;
            else if (OpenRemoteFolder != other.OpenRemoteFolder) result=false;
            else if (ReadOnly != other.ReadOnly) result=false;
            else if (Enabled != other.Enabled) result=false;
            else if (Shared != other.Shared) result=false;
            else if (DriveType != other.DriveType)result=false;
            else if (UseIPv6 != other.UseIPv6) result=false;
            else if (QueryAvailableSpace != other.QueryAvailableSpace)result=false;
            else if (CaseSensitiveNames != other.CaseSensitiveNames) result =false;
            else if (CacheInfoValidityTime != other.CacheInfoValidityTime) result=false;
            else if (Charset != other.Charset) result=false;
            else if (ProxyType != other.ProxyType) result=false;
            else if (ProxyHost != other.ProxyHost) result=false;
            else if (ProxyPort != other.ProxyPort) result=false;
            else if (ProxyUsername != other.ProxyUsername) result=false;
            else if (ProxyPassword != other.ProxyPassword) result = false;
            else if (PromptForProxyPassword != other.PromptForProxyPassword) result=false;
            else if (AutoFixCase != other.AutoFixCase) result=false;
            else if (RemoteRootType != 1 && string.Compare(RemoteRoot.EndsWith("/") ? RemoteRoot : RemoteRoot + "/", other.RemoteRoot.EndsWith("/") ? other.RemoteRoot : other.RemoteRoot + "/", true) != 0) result=false;
            else
            {
                // Reached only when every shared field matched. That includes RemoteRoot: unless
                // RemoteRootType is 1, both roots get a trailing slash added when missing and are
                // compared ignoring case. So "/Data" and "/data/" match, while "/data" and
                // "/data2" do not.
                result = true;
                // Switching on other.Protocol equals switching on this profile's protocol, because
                // they matched at the first check. A protocol with no case here leaves result
                // true.
                switch (other.Protocol)
                {
                    case ProtocolType.SFTP:
                        // SFTP mismatches set result to false and break, so the answer comes from
                        // the final return. Example: two profiles that match on every shared field
                        // but have Port 22 and 2222 end here with false.
                        if (Host != other.Host) result=false;
                        else if (Port != other.Port)result=false;
                        else if (SecurityKeyPkcs11LibPath != other.SecurityKeyPkcs11LibPath) result=false;
                        else if (SecurityKeyName != other.SecurityKeyName) result=false;
                        else if (SecurityKeyPin != other.SecurityKeyPin) result=false;
                        else if (SecurityKeySavePin != other.SecurityKeySavePin) result=false;
                        else if (SignedSshCert != other.SignedSshCert) result=false;
                        else if (SecurityKeyAccount != other.SecurityKeyAccount) result=false;
                        else if (ConfirmPermissions != other.ConfirmPermissions)result=false;
                        else if (ForceRename != other.ForceRename) result=false;
                        else if (UseSingleChannel != other.UseSingleChannel) result=false;
                        else if (ServerProfile != other.ServerProfile)result=false;
                        else if (SshEncryptionAlgorithms != other.SshEncryptionAlgorithms)result=false;
                        else if (SshMacAlgorithms != other.SshMacAlgorithms) result=false;
                        else if (SshKeyExchangeAlgorithms != other.SshKeyExchangeAlgorithms)result=false;
                        else if (SshKeepAliveInterval != other.SshKeepAliveInterval) result=false;
                        else if (SshKeepAliveCountMax != other.SshKeepAliveCountMax) result=false;
                        else if (SshPubKeyAuthSigAlgorithms != other.SshPubKeyAuthSigAlgorithms) result=false;
                        else if (KeyRenegotiationThreshold != other.KeyRenegotiationThreshold)result=false;
                        else if (DefaultFilePermissions != other.DefaultFilePermissions)result=false;
                        else if (DefaultFolderPermissions != other.DefaultFolderPermissions) result=false;
                        else if (SftpServerExec != other.SftpServerExec) result=false;
                        else if (CacheEnable != other.CacheEnable) result=false;
                        else if (CacheDirectory != other.CacheDirectory) result=false;
                        else if (CacheEnabledForRead != other.CacheEnabledForRead) result=false;
                        else if (CacheFileUploadDelay != other.CacheFileUploadDelay) result=false;
                        else if (CacheMaxUploadRetries != other.CacheMaxUploadRetries) result=false;
                        else if (CacheConcurrentUploadFilesMax != other.CacheConcurrentUploadFilesMax) result=false;
                        else if (CacheConcurrentDownloadFilesMax != other.CacheConcurrentDownloadFilesMax) result=false;
                        else if (CacheFileUploadDelayThreshold != other.CacheFileUploadDelayThreshold) result=false;
                        else if (CacheConcurrentUploadThreadsPerFile != other.CacheConcurrentUploadThreadsPerFile) result=false;
                        else if (CacheConcurrentDownloadThreadsPerFile != other.CacheConcurrentDownloadThreadsPerFile) result=false;
                        else if (CacheFileDeleteDelay != other.CacheFileDeleteDelay) result=false;
                        else if (CachePreDownloadSmallFileCount != other.CachePreDownloadSmallFileCount) result=false;
                        else if (CachePreDownloadSmallFileSizeLimit != other.CachePreDownloadSmallFileSizeLimit) result=false;
                        else if (CacheOnlyFiles != other.CacheOnlyFiles) result = false;
                        else if (UseStrictKeyExchange != other.UseStrictKeyExchange) result=false;
                        break;
 
                    case ProtocolType.CALLBACK:
                        // CALLBACK profiles compare only their two HDFS keys beyond the shared
                        // fields.
                        if (HdfsUrl != other.HdfsUrl) result=false;
                        else if (HdfsAuthorization != other.HdfsAuthorization) result = false;
                        break;

                    case ProtocolType.S3:
                        // Unlike the SFTP and CALLBACK cases, S3 returns false at the first
                        // mismatch. The outcome is the same because result is still true if every
                        // check passes.
                        if (UseSsl != other.UseSsl) return false;
                        if (UseVirtualHosting != other.UseVirtualHosting) return false;
                        if (Url != other.Url) return false;
                        if (AccessKey != other.AccessKey) return false;
                        if (SecretKey != other.SecretKey) return false;
                        if (Region != other.Region) return false;
                        if (ProviderName != other.ProviderName) return false;
                        if (UseAwsProfile != other.UseAwsProfile) return false;
                        if (AwsProfile != other.AwsProfile) return false;
                        if (AwsProfileDir != other.AwsProfileDir) return false;
                        if (UseEc2RoleCredentials != other.UseEc2RoleCredentials) return false;
                        if (UseEcsInternalEndpoint != other.UseEcsInternalEndpoint) return false;
                        if (UseAnonymousAuthentication != other.UseAnonymousAuthentication) return false;
                        if (ImdsVersion != other.ImdsVersion) return false;
                        if (ImdsSessionDuration != other.ImdsSessionDuration) return false;
                        if (UseServerSideEncryption != other.UseServerSideEncryption) return false;
                        if (StorageNamespace != other.StorageNamespace) return false;
                        if (AccountId != other.AccountId) return false;
                        if (ObjectLockEnabled != other.ObjectLockEnabled) return false;
                        if (SignatureVersion != other.SignatureVersion) return false;
                        // CacheFolder uses the "CacheDir" key, distinct from the "CacheDirectory"
                        // key that the SFTP branch compares.
                        if (CacheFolder != other.CacheFolder) return false;
                        // These S3Cache properties alias the SFTP cache keys, so this block
                        // compares the same stored values the SFTP branch would compare under
                        // their other names.
                        if (S3CacheFileUploadDelay != other.S3CacheFileUploadDelay) return false;
                        if (S3CacheMaxUploadRetries != other.S3CacheMaxUploadRetries) return false;
                        if (S3CacheEnabledForRead != other.S3CacheEnabledForRead) return false;
                        // The conflict-detection flags are compared only in this S3 branch, even
                        // though the constructor also seeds them for SFTP.
                        if (EnableWriteConflictDetection != other.EnableWriteConflictDetection) return false;
                        if (EnableReadConflictDetection != other.EnableReadConflictDetection) return false;
                        if (S3CacheFileUploadDelayThreshold != other.S3CacheFileUploadDelayThreshold) return false;
                        if (S3CacheConcurrentUploadFilesMax != other.S3CacheConcurrentUploadFilesMax) return false;
                        if (S3CacheConcurrentDownloadFilesMax != other.S3CacheConcurrentDownloadFilesMax) return false;
                        if (S3CacheConcurrentUploadThreadsPerFile != other.S3CacheConcurrentUploadThreadsPerFile) return false;
                        if (S3CacheConcurrentDownloadThreadsPerFile != other.S3CacheConcurrentDownloadThreadsPerFile) return false;
                        if (S3CacheFileDeleteDelay != other.S3CacheFileDeleteDelay) return false;
                        if (S3CachePreDownloadSmallFileCount != other.S3CachePreDownloadSmallFileCount) return false;
                        if (S3CachePreDownloadSmallFileSizeLimit != other.S3CachePreDownloadSmallFileSizeLimit) return false;
                        if (S3CacheLargeFileSizeMinimum != other.S3CacheLargeFileSizeMinimum) return false;
                        if (S3CacheOnlyFiles != other.S3CacheOnlyFiles) return false;
                        if (FragmentSize != other.FragmentSize) return false;
                        if (UseLegacyListObjectsApi != other.UseLegacyListObjectsApi) return false;
                        if (UseTransferAcceleration != other.UseTransferAcceleration) return false;
                        if (AdfsStsEndpoint != other.AdfsStsEndpoint) return false;
                        if (AdfsRelyingParty != other.AdfsRelyingParty) return false;
                        if (AdfsAuthScheme != other.AdfsAuthScheme) return false;
                        if (AdfsUser != other.AdfsUser) return false;
                        if (AdfsPassword != other.AdfsPassword) return false;
                        if (AssumeRoleArn != other.AssumeRoleArn) return false;
                        if (AssumeRolePrincipalArn != other.AssumeRolePrincipalArn) return false;
                        if (AssumeRoleDuration != other.AssumeRoleDuration) return false;
                        break;

                    case ProtocolType.AES:
                        // AES compares its location, its filename mode and the stored verifier,
                        // salt and master key strings as exact string matches.
                        if (AesLocation != other.AesLocation) return false;
                        if (AesObscureFilename != other.AesObscureFilename) return false;
                        if (AesPasswordVerifier != other.AesPasswordVerifier) return false;
                        if (AesSalt != other.AesSalt) return false;
                        if (AesMasterKey != other.AesMasterKey) return false;
                        break;

                    case ProtocolType.CLOUD:
                        // CLOUD compares only ProviderType, the integer view of the "Provider"
                        // key.
                        if (ProviderType != other.ProviderType) return false;
                        break;
                }
            }
            // result is false only when a shared check or an SFTP or CALLBACK check failed; S3,
            // AES and CLOUD mismatches have already returned.
            return result;
        }

        /// <summary>
        /// Runs the constructor for this profile's Protocol first, so the copy starts with that
        /// protocol's defaults. CopyFrom then overlays this profile's values, and any key it leaves
        /// untouched keeps the default. The return type is object, so callers cast the result back
        /// to ConnectionProfile.
        /// </summary>
        public override object Clone()
        {
            ConnectionProfile copy = new ConnectionProfile(Protocol);
            copy.CopyFrom(this);
            return copy;
        }

        public ProtocolType Protocol
        {
            get
            {
                // The enum is stored as its integer value; the cast back accepts any stored int,
                // including one with no named ProtocolType member.
                return (ProtocolType)GetInt("Protocol");
            }

            set
            {
                SetKeyValue("Protocol", (int)value);
            }
        }

        /// <summary>
        /// Name is one of the shared IsSameAs checks, so two otherwise identical profiles with
        /// different names are not the same.
        /// </summary>
        public string Name
        {
            get
            {
                return GetString("Name");
            }

            set
            {
                SetKeyValue("Name", value);
            }
        }


        /// <summary>
        /// Reads MountPoint first and falls back to DriveLetter when MountPoint is empty. Writes go
        /// to DriveLetter, and also to MountPoint when that key holds text, so the property returns
        /// the value last set.
        /// </summary>
        public string MountPoint { 
            get {
                string mountPoint = GetString("MountPoint");
                if (mountPoint.Length > 0) return mountPoint;
                else return GetString("DriveLetter");
            }
            set {
                SetKeyValue("DriveLetter", value);
                if (GetString("MountPoint").Length > 0) SetKeyValue("MountPoint", value);
            }
        }

        /// <summary>
        /// The SFTP address. GetHost and GetHostName return it unchanged for SFTP, and IsSameAs
        /// compares it only in the SFTP branch.
        /// </summary>
        public string Host
        {
            get
            {
                return GetString("Host");
            }

            set
            {
                SetKeyValue("Host", value);
            }
        }

        public int Port
        {
            get {
                // A missing key reads as 22. Once any Port value is stored, that value is
                // returned, even 0.
                if (!HasKey("Port")) return 22;
                else return GetInt("Port");
            }
            set
            {
               SetKeyValue("Port", value);
            }
        }

        public int AuthType
        {
            get
            {
                return GetInt("AuthType");
            }

            set
            {
               SetKeyValue("AuthType", value);
            }
        }

        public string Username
        {
            get
            {
                return GetString("Username");
            }

            set
            {
                SetKeyValue("Username", value);
            }
        }

        public string Password
        {
            get
            {
                return GetString("Password");
            }

            set
            {
                SetKeyValue("Password", value);
            }
        }

        public string SecurityKeyAccount
        {
            get
            {
                return GetString("SecurityKeyAccount");
            }

            set
            {
                SetKeyValue("SecurityKeyAccount", value);
            }
        }

        /// <summary>
        /// Only the value 1 has an effect in this class: it makes IsSameAs skip the RemoteRoot
        /// comparison. The constructor stores 1 for SFTP and 2 for AES.
        /// </summary>
        public int RemoteRootType
        {
            get
            {
                return GetInt("RemoteRootType");
            }

            set
            {
               SetKeyValue("RemoteRootType", value);
            }
        }

        /// <summary>
        /// Compared ignoring case and the trailing slash by IsSameAs, unless RemoteRootType is 1.
        /// </summary>
        public string RemoteRoot
        {
            get
            {
                return GetString("RemoteRoot");
            }

            set
            {
                SetKeyValue("RemoteRoot", value);
            }
        }

        public int CertStoreType
        {
            get
            {
                // The fallback depends on whether the key exists, not on its value; a stored 0 is
                // returned as 0, not 99.
                if (!HasKey("CertStoreType")) return 99;
                return GetInt("CertStoreType");
            }

            set
            {
               SetKeyValue("CertStoreType", value);
            }
        }

        public string CertStore
        {
            get
            {
                return GetString("CertStore");
            }

            set
            {
                SetKeyValue("CertStore", value);
            }
        }

        public string CertStorePassword
        {
            get
            {
                return GetString("CertStorePassword");
            }

            set
            {
                SetKeyValue("CertStorePassword", value);
            }
        }

        public string CertSubject
        {
            get
            {
                // A stored empty string is returned as empty, not "*", because only the presence
                // of the key is tested.
                if (!HasKey("CertSubject")) return "*";
                else return GetString("CertSubject");
            }

            set
            {
                SetKeyValue("CertSubject", value);
            }
        }

        public string SecurityKeyPkcs11LibPath
        {
            get
            {
                // The key is spelled "SecurityKeyPKCS11LibPath", unlike the property name. The key
                // string, not the property name, addresses the stored value, so changing it would
                // hide values already stored under the old key.
                return GetString("SecurityKeyPKCS11LibPath");
            }

            set
            {
                SetKeyValue("SecurityKeyPKCS11LibPath", value);
            }
        }

        public string SecurityKeyName
        {
            get
            {
                return GetString("SecurityKeyName");
            }

            set
            {
                SetKeyValue("SecurityKeyName", value);
            }
        }

        public string SecurityKeyPin
        {
            get
            {
                // Key casing differs from the property name ("SecurityKeyPIN"); the same applies
                // to SecurityKeySavePin's "SecurityKeySavePIN".
                return GetString("SecurityKeyPIN");
            }

            set
            {
                SetKeyValue("SecurityKeyPIN", value);
            }
        }

        public bool SecurityKeySavePin
        {
            get
            {
                return GetBool("SecurityKeySavePIN");
            }

            set
            {
                SetKeyValue("SecurityKeySavePIN", value);
            }
        }

        public string OpenSpecifiedFolder
        {
            get
            {
                return GetString("OpenSpecifiedFolder");
            }

            set
            {
                SetKeyValue("OpenSpecifiedFolder", value);
            }
        }

        public bool OpenRemoteFolder
        {
            get
            {
                return GetBool("OpenRemoteFolder");
            }

            set
            {
                SetKeyValue("OpenRemoteFolder", value);
            }
        }

        public bool ReadOnly
        {
            get
            {
                return GetBool("ReadOnly");
            }

            set
            {
                SetKeyValue("ReadOnly", value);
            }
        }

        public bool Enabled {
            get {
                // Tests Values.ContainsKey directly rather than HasKey. A store without "Enabled"
                // reads as true, while a stored false is returned as false.
                if (!Values.ContainsKey("Enabled")) return true;
                else return GetBool("Enabled");
            }
            set {
                SetKeyValue("Enabled", value);
            }
        }

        public bool Shared
        {
            get
            {
                return GetBool("Shared");
            }

            set
            {
                SetKeyValue("Shared", value);
            }
        }

        public int DriveType
        {
            get
            {
                return GetInt("DriveType");
            }

            set
            {
               SetKeyValue("DriveType", value);
            }
        }

        /// <summary>
        /// An int rather than a bool, so any stored number is kept and compared as its own value.
        /// </summary>
        public int UseIPv6
        {
            get
            {
                return GetInt("UseIPv6");
            }

            set
            {
               SetKeyValue("UseIPv6", value);
            }
        }

        /// <summary>
        /// Not seeded by the constructor and not compared by IsSameAs, so two profiles differing
        /// only in Index count as the same.
        /// </summary>
        public int Index
        {
            get
            {
                return GetInt("Index");
            }

            set
            {
               SetKeyValue("Index", value);
            }
        }

        public bool QueryAvailableSpace
        {
            get
            {
                return GetBool("QueryAvailableSpace");
            }

            set
            {
                SetKeyValue("QueryAvailableSpace", value);
            }
        }

        public string SignedSshCert
        {
            get
            {
                // Key spelled "SignedSSHCert"; compared only for SFTP profiles.
                return GetString("SignedSSHCert");
            }

            set
            {
                SetKeyValue("SignedSSHCert", value);
            }
        }

        public bool ConfirmPermissions
        {
            get
            {
                return GetBool("ConfirmPermissions");
            }

            set
            {
                SetKeyValue("ConfirmPermissions", value);
            }
        }

        public bool CaseSensitiveNames
        {
            get
            {
                return GetBool("CaseSensitiveNames");
            }

            set
            {
                SetKeyValue("CaseSensitiveNames", value);
            }
        }

        public bool ForceRename
        {
            get
            {
                return GetBool("ForceRename");
            }

            set
            {
                SetKeyValue("ForceRename", value);
            }
        }

        /// <summary>
        /// The only numeric default the constructor writes for every protocol (30), and one of the
        /// shared IsSameAs checks.
        /// </summary>
        public int CacheInfoValidityTime
        {
            get
            {
                return GetInt("CacheInfoValidityTime");
            }

            set
            {
               SetKeyValue("CacheInfoValidityTime", value);
            }
        }

        public bool UseSingleChannel
        {
            get
            {
                return GetBool("UseSingleChannel");
            }

            set
            {
                SetKeyValue("UseSingleChannel", value);
            }
        }

        public string ServerProfile
        {
            get
            {
                // Read by IsMoveItServer as well as compared for SFTP in IsSameAs.
                return GetString("ServerProfile");
            }

            set
            {
                SetKeyValue("ServerProfile", value);
            }
        }

        public string Charset
        {
            get
            {
                return GetString("Charset");
            }

            set
            {
                SetKeyValue("Charset", value);
            }
        }

        public bool IsMoveItServer()
        {
            // Uses ordinal, case-sensitive string.Equals against a fixed literal, so a stored
            // value that differs only in case yields false.
            return ServerProfile.Equals("moveit");
        }

        public string ProxyUsername
        {
            get
            {
                return GetString("ProxyUsername");
            }

            set
            {
                SetKeyValue("ProxyUsername", value);
            }
        }

        public string ProxyHost
        {
            get
            {
                return GetString("ProxyHost");
            }

            set
            {
                SetKeyValue("ProxyHost", value);
            }
        }

        public string ProxyPassword
        {
            get
            {
                return GetString("ProxyPassword");
            }

            set
            {
                SetKeyValue("ProxyPassword", value);
            }
        }

        public int ProxyPort
        {
            get
            {
                return GetInt("ProxyPort");
            }

            set
            {
               SetKeyValue("ProxyPort", value);
            }
        }

        public int ProxyType
        {
            get
            {
                // ProxyType, ProxyHost, ProxyPort, ProxyUsername, ProxyPassword and
                // PromptForProxyPassword are all shared IsSameAs checks, so they apply to every
                // protocol.
                return GetInt("ProxyType");
            }

            set
            {
               SetKeyValue("ProxyType", value);
            }
        }

        public bool PromptForProxyPassword
        {
            get
            {
                return GetBool("PromptForProxyPassword");
            }

            set
            {
                SetKeyValue("PromptForProxyPassword", value);
            }
        }

        public bool AutoFixCase
        {
            get
            {
                return GetBool("AutoFixCase");
            }

            set
            {
                SetKeyValue("AutoFixCase", value);
            }
        }

        public string SshEncryptionAlgorithms
        {
            get
            {
                // The SSH algorithm keys use an "SSH" prefix rather than the property's "Ssh"
                // casing; each is compared as a whole string for SFTP profiles.
                return GetString("SSHEncryptionAlgorithms");
            }

            set
            {
                SetKeyValue("SSHEncryptionAlgorithms", value);
            }
        }

        public string SshMacAlgorithms
        {
            get
            {
                return GetString("SSHMacAlgorithms");
            }

            set
            {
                SetKeyValue("SSHMacAlgorithms", value);
            }
        }

        public string SshKeyExchangeAlgorithms
        {
            get
            {
                return GetString("SSHKeyExchangeAlgorithms");
            }

            set
            {
                SetKeyValue("SSHKeyExchangeAlgorithms", value);
            }
        }

        public string SshPubKeyAuthSigAlgorithms
        {
            get
            {
                return GetString("SSHPubKeyAuthSigAlgorithms");
            }

            set
            {
                SetKeyValue("SSHPubKeyAuthSigAlgorithms", value);
            }
        }

        public int SshKeepAliveInterval
        {
            get
            {
                // The constructor stores -1 only for SFTP; for other protocols this key is absent
                // until set.
                return GetInt("SSHKeepAliveInterval");
            }

            set
            {
               SetKeyValue("SSHKeepAliveInterval", value);
            }
        }

        public int SshKeepAliveCountMax
        {
            get
            {
                return GetInt("SSHKeepAliveCountMax");
            }

            set
            {
               SetKeyValue("SSHKeepAliveCountMax", value);
            }
        }

        public long KeyRenegotiationThreshold
        {
            get
            {
                // Read with GetLong, so values beyond the int range survive a round trip; the SFTP
                // constructor default is -1L.
                return GetLong("KeyRenegotiationThreshold");
            }

            set
            {
                SetKeyValue("KeyRenegotiationThreshold", value);
            }
        }

        public string DefaultFilePermissions
        {
            get
            {
                return GetString("DefaultFilePermissions");
            }

            set
            {
                SetKeyValue("DefaultFilePermissions", value);
            }
        }

        public string DefaultFolderPermissions
        {
            get
            {
                return GetString("DefaultFolderPermissions");
            }

            set
            {
                SetKeyValue("DefaultFolderPermissions", value);
            }
        }

        public string SftpServerExec
        {
            get
            {
                return GetString("SftpServerExec");
            }

            set
            {
                SetKeyValue("SftpServerExec", value);
            }
        }

        public bool UseFipsCompliantApi
        {
            get
            {
                // Not seeded by the constructor and not compared by IsSameAs.
                return GetBool("UseFIPSCompliantAPI");
            }

            set
            {
                SetKeyValue("UseFIPSCompliantAPI", value);
            }
        }

        public bool CacheEnable
        {
            get
            {
                // Compared only in the SFTP branch of IsSameAs; S3 profiles have no corresponding
                // check.
                return GetBool("CacheEnable");
            }

            set
            {
                SetKeyValue("CacheEnable", value);
            }
        }


        public string CacheDirectory
        {
            get
            {
                // Separate from CacheFolder, which uses the "CacheDir" key. The SFTP constructor
                // fills this one from GetDefaultCacheRoot.
                return GetString("CacheDirectory");
            }

            set
            {
                SetKeyValue("CacheDirectory", value);
            }
        }

        public int CacheConcurrentUploadFilesMax
        {
            get
            {
                // Shares its key with S3CacheConcurrentUploadFilesMax. The SFTP default is 4 and
                // the S3 default is 8, and whichever was written last is what both properties
                // return.
                return GetInt("CacheConcurrentUploadFilesMax");
            }

            set
            {
               SetKeyValue("CacheConcurrentUploadFilesMax", value);
            }
        }

        public int CacheConcurrentDownloadFilesMax
        {
            get
            {
                return GetInt("CacheConcurrentDownloadFilesMax");
            }

            set
            {
               SetKeyValue("CacheConcurrentDownloadFilesMax", value);
            }
        }

        public bool CacheEnabledForRead
        {
            get
            {
                // Uses the key "CacheEnbledForRead" exactly as spelled, and S3CacheEnabledForRead
                // uses the same string. Changing the string in only one property would split them
                // onto different keys and hide values stored under the old one.
                return GetBool("CacheEnbledForRead");
            }

            set
            {
                SetKeyValue("CacheEnbledForRead", value);
            }
        }

        public int CacheFileUploadDelay
        {
            get
            {
                // Shared with S3CacheFileUploadDelay; both protocols seed 5.
                return GetInt("CacheFileUploadDelay");
            }

            set
            {
               SetKeyValue("CacheFileUploadDelay", value);
            }
        }

        public int CacheMaxUploadRetries
        {
            get
            {
                return GetInt("CacheMaxUploadRetries");
            }

            set
            {
               SetKeyValue("CacheMaxUploadRetries", value);
            }
        }

        public int CacheFileUploadDelayThreshold
        {
            get
            {
                // Shared with S3CacheFileUploadDelayThreshold; both protocols seed 1048576.
                return GetInt("CacheFileUploadDelayThreshold");
            }

            set
            {
               SetKeyValue("CacheFileUploadDelayThreshold", value);
            }
        }

        public int CacheConcurrentUploadThreadsPerFile
        {
            get
            {
                return GetInt("CacheConcurrentUploadThreadsPerFile");
            }

            set
            {
               SetKeyValue("CacheConcurrentUploadThreadsPerFile", value);
            }
        }

        public int CacheConcurrentDownloadThreadsPerFile
        {
            get
            {
                return GetInt("CacheConcurrentDownloadThreadsPerFile");
            }

            set
            {
               SetKeyValue("CacheConcurrentDownloadThreadsPerFile", value);
            }
        }


        public int CacheFileDeleteDelay
        {
            get
            {
                // Shared with S3CacheFileDeleteDelay; both protocols seed 5.
                return GetInt("CacheFileDeleteDelay");
            }

            set
            {
               SetKeyValue("CacheFileDeleteDelay", value);
            }
        }

        public int CachePreDownloadSmallFileCount
        {
            get
            {
                return GetInt("CachePreDownloadSmallFileCount");
            }

            set
            {
               SetKeyValue("CachePreDownloadSmallFileCount", value);
            }
        }

        public int CachePreDownloadSmallFileSizeLimit
        {
            get
            {
                return GetInt("CachePreDownloadSmallFileSizeLimit");
            }

            set
            {
               SetKeyValue("CachePreDownloadSmallFileSizeLimit", value);
            }
        }

        public string CacheOnlyFiles
        {
            get
            {
                // Shares the "CacheOnlyFiles" key with S3CacheOnlyFiles; neither is seeded by the
                // constructor.
                return GetString("CacheOnlyFiles");
            }

            set
            {
                SetKeyValue("CacheOnlyFiles", value);
            }
        }

        public int UseStrictKeyExchange
        {
            get
            {
                // An int rather than a bool; compared only for SFTP profiles.
                return GetInt("UseStrictKeyExchange");
            }

            set
            {
               SetKeyValue("UseStrictKeyExchange", value);
            }
        }

        public string HdfsUrl
        {
            get
            {
                // The CALLBACK protocol's target: GetHost returns it raw, and GetHostName parses
                // it as a URI.
                return GetString("HDFS_URL");
            }

            set
            {
                SetKeyValue("HDFS_URL", value);
            }
        }

        public string HdfsAuthorization
        {
            get
            {
                return GetString("HDFS_Authorization");
            }

            set
            {
                SetKeyValue("HDFS_Authorization", value);
            }
        }

        public bool UseSsl
        {
            get
            {
                // Key spelled "UseSSL"; the S3 constructor stores true, and IsSameAs compares it
                // only for S3.
                return GetBool("UseSSL");
            }

            set
            {
                SetKeyValue("UseSSL", value);
            }
        }

        public bool UseVirtualHosting
        {
            get
            {
                return GetBool("UseVirtualHosting");
            }

            set
            {
                SetKeyValue("UseVirtualHosting", value);
            }
        }

       public string Url
        {
            get
            {
                // The S3 endpoint. GetHost returns it as stored, while GetHostName parses it, so
                // it must be an absolute URI for that call.
                return GetString("URL");
            }

            set
            {
                SetKeyValue("URL", value);
            }
        }

        public string AccessKey
        {
            get
            {
                return GetString("AccessKey");
            }

            set
            {
                SetKeyValue("AccessKey", value);
            }
        }

        public string SecretKey
        {
            get
            {
                return GetString("SecretKey");
            }

            set
            {
                SetKeyValue("SecretKey", value);
            }
        }

        public string Region
        {
            get
            {
                return GetString("Region");
            }

            set
            {
                SetKeyValue("Region", value);
            }
        }

        public string ProviderName
        {
            get
            {
                // Shares the "Provider" key with ProviderType, which reads it as an int. The S3
                // constructor stores a name here.
                return GetString("Provider");
            }

            set
            {
                SetKeyValue("Provider", value);
            }
        }


        public string StorageNamespace
        {
            get
            {
                // Key "Namespace"; compared only for S3.
                return GetString("Namespace");
            }

            set
            {
                SetKeyValue("Namespace", value);
            }
        }

        public string AccountId
        {
            get
            {
                return GetString("AccountID");
            }

            set
            {
                SetKeyValue("AccountID", value);
            }
        }

        public bool ObjectLockEnabled
        {
            get
            {
                return GetBool("ObjectLockEnabled");
            }

            set
            {
                SetKeyValue("ObjectLockEnabled", value);
            }
        }

        public string SignatureVersion
        {
            get
            {
                return GetString("SignatureVersion");
            }

            set
            {
                SetKeyValue("SignatureVersion", value);
            }
        }

        public bool UseAwsProfile
        {
            get
            {
                return GetBool("UseAWSProfile");
            }

            set
            {
                SetKeyValue("UseAWSProfile", value);
            }
        }

        public string AwsProfile
        {
            get
            {
                return GetString("AWSProfile");
            }

            set
            {
                SetKeyValue("AWSProfile", value);
            }
        }

        public string AwsProfileDir
        {
            get
            {
                return GetString("AWSProfileDir");
            }

            set
            {
                SetKeyValue("AWSProfileDir", value);
            }
        }

        public bool UseEc2RoleCredentials
        {
            get
            {
                return GetBool("UseEC2RoleCredentials");
            }

            set
            {
                SetKeyValue("UseEC2RoleCredentials", value);
            }
        }

        public bool UseEcsInternalEndpoint
        {
            get
            {
                return GetBool("UseECSInternalEndpoint");
            }

            set
            {
                SetKeyValue("UseECSInternalEndpoint", value);
            }
        }

        public bool UseAnonymousAuthentication
        {
            get
            {
                return GetBool("UseAnonymousAuthentication");
            }

            set
            {
                SetKeyValue("UseAnonymousAuthentication", value);
            }
        }

        public int ImdsVersion
        {
            get
            {
                // S3 profiles start with 2; other protocols leave the key unset.
                return GetInt("IMDSVersion");
            }

            set
            {
               SetKeyValue("IMDSVersion", value);
            }
        }


        public int ImdsSessionDuration
        {
            get
            {
                // S3 profiles start with 21600; it is compared only for S3.
                return GetInt("IMDSSessionDuration");
            }

            set
            {
               SetKeyValue("IMDSSessionDuration", value);
            }
        }

        public bool UseServerSideEncryption
        {
            get
            {
                return GetBool("UseServerSideEncryption");
            }

            set
            {
                SetKeyValue("UseServerSideEncryption", value);
            }
        }

        public bool EnableWriteConflictDetection
        {
            get
            {
                return GetBool("EnableWriteConflictDetection");
            }

            set
            {
                SetKeyValue("EnableWriteConflictDetection", value);
            }
        }

        public bool EnableReadConflictDetection
        {
            get
            {
                return GetBool("EnableReadConflictDetection");
            }

            set
            {
                SetKeyValue("EnableReadConflictDetection", value);
            }
        }


        public bool UseTransferAcceleration
        {
            get
            {
                return GetBool("UseTransferAcceleration");
            }

            set
            {
                SetKeyValue("UseTransferAcceleration", value);
            }
        }

        public string AdfsStsEndpoint
        {
            get
            {
                return GetString("ADFSSTSEndpoint");
            }

            set
            {
                SetKeyValue("ADFSSTSEndpoint", value);
            }
        }

        public string AdfsRelyingParty
        {
            get
            {
                return GetString("ADFSRelyingParty");
            }

            set
            {
                SetKeyValue("ADFSRelyingParty", value);
            }
        }

        public int AdfsAuthScheme
        {
            get
            {
                // S3 profiles start with 5; all ADFS keys are compared only for S3.
                return GetInt("ADFSAuthScheme");
            }

            set
            {
               SetKeyValue("ADFSAuthScheme", value);
            }
        }

        public string AdfsUser
        {
            get
            {
                return GetString("ADFSUser");
            }

            set
            {
                SetKeyValue("ADFSUser", value);
            }
        }

        public string AdfsPassword
        {
            get
            {
                return GetString("ADFSPassword");
            }

            set
            {
                SetKeyValue("ADFSPassword", value);
            }
        }

        public string AssumeRoleArn
        {
            get
            {
                return GetString("AssumeRoleARN");
            }

            set
            {
                SetKeyValue("AssumeRoleARN", value);
            }
        }

        public string AssumeRolePrincipalArn
        {
            get
            {
                return GetString("AssumeRolePrincipalARN");
            }

            set
            {
                SetKeyValue("AssumeRolePrincipalARN", value);
            }
        }

        public int AssumeRoleDuration
        {
            get
            {
                // Not seeded by the constructor; compared only for S3.
                return GetInt("AssumeRoleDuration");
            }

            set
            {
               SetKeyValue("AssumeRoleDuration", value);
            }
        }

        public string CacheFolder
        {
            get
            {
                // Backed by the key "CacheDir", not "CacheDirectory", so it is independent of the
                // SFTP CacheDirectory.
                return GetString("CacheDir");
            }

            set
            {
                SetKeyValue("CacheDir", value);
            }
        }

        public int S3CacheFileUploadDelay
        {
            get
            {
                // Reads the same "CacheFileUploadDelay" key as CacheFileUploadDelay.
                return GetInt("CacheFileUploadDelay");
            }

            set
            {
               SetKeyValue("CacheFileUploadDelay", value);
            }
        }


        public int S3CacheFileUploadDelayThreshold
        {
            get
            {
                return GetInt("CacheFileUploadDelayThreshold");
            }

            set
            {
               SetKeyValue("CacheFileUploadDelayThreshold", value);
            }
        }

        public int S3CacheConcurrentUploadFilesMax
        {
            get
            {
                return GetInt("CacheConcurrentUploadFilesMax");
            }

            set
            {
               SetKeyValue("CacheConcurrentUploadFilesMax", value);
            }
        }

        public int S3CacheConcurrentUploadThreadsPerFile
        {
            get
            {
                return GetInt("CacheConcurrentUploadThreadsPerFile");
            }

            set
            {
               SetKeyValue("CacheConcurrentUploadThreadsPerFile", value);
            }
        }

        public int S3CacheConcurrentDownloadFilesMax
        {
            get
            {
                return GetInt("CacheConcurrentDownloadFilesMax");
            }

            set
            {
               SetKeyValue("CacheConcurrentDownloadFilesMax", value);
            }
        }

        public int S3CacheConcurrentDownloadThreadsPerFile
        {
            get
            {
                return GetInt("CacheConcurrentDownloadThreadsPerFile");
            }

            set
            {
               SetKeyValue("CacheConcurrentDownloadThreadsPerFile", value);
            }
        }


        public int S3CacheMaxUploadRetries
        {
            get
            {
                // Same key as CacheMaxUploadRetries; both protocols seed 3.
                return GetInt("CacheMaxUploadRetries");
            }

            set
            {
               SetKeyValue("CacheMaxUploadRetries", value);
            }
        }

        public bool S3CacheEnabledForRead
        {
            get
            {
                // Same "CacheEnbledForRead" key as CacheEnabledForRead.
                return GetBool("CacheEnbledForRead");
            }

            set
            {
                SetKeyValue("CacheEnbledForRead", value);
            }
        }

        public int S3CacheFileDeleteDelay
        {
            get
            {
                return GetInt("CacheFileDeleteDelay");
            }

            set
            {
               SetKeyValue("CacheFileDeleteDelay", value);
            }
        }

        public int S3CachePreDownloadSmallFileCount
        {
            get
            {
                return GetInt("CachePreDownloadSmallFileCount");
            }

            set
            {
               SetKeyValue("CachePreDownloadSmallFileCount", value);
            }
        }

        public int S3CachePreDownloadSmallFileSizeLimit
        {
            get
            {
                return GetInt("CachePreDownloadSmallFileSizeLimit");
            }

            set
            {
               SetKeyValue("CachePreDownloadSmallFileSizeLimit", value);
            }
        }

        public int S3CacheLargeFileSizeMinimum
        {
            get
            {
                // The one S3 cache key with no SFTP-named alias; S3 profiles start with 5.
                return GetInt("CacheLargeFileSizeMinimum");
            }

            set
            {
               SetKeyValue("CacheLargeFileSizeMinimum", value);
            }
        }

        public string S3CacheOnlyFiles
        {
            get
            {
                return GetString("CacheOnlyFiles");
            }

            set
            {
                SetKeyValue("CacheOnlyFiles", value);
            }
        }

        public int FragmentSize
        {
            get
            {
                // Seeded only for S3 (5242880) and compared only for S3.
                return GetInt("FragmentSize");
            }

            set
            {
               SetKeyValue("FragmentSize", value);
            }
        }

        public bool UseLegacyListObjectsApi
        {
            get
            {
                // Key ends in "API"; S3 profiles start with false.
                return GetBool("UseLegacyListObjectsAPI");
            }

            set
            {
                SetKeyValue("UseLegacyListObjectsAPI", value);
            }
        }

        public string AesLocation
        {
            get
            {
                // All AES properties use an "AES_" key prefix and are compared only in the AES
                // branch of IsSameAs.
                return GetString("AES_Location");
            }

            set
            {
                SetKeyValue("AES_Location", value);
            }
        }

        public int AesObscureFilename
        {
            get
            {
                return GetInt("AES_ObscureFilename");
            }
            set
            {
               SetKeyValue("AES_ObscureFilename", value);
            }
        }

        public string AesPasswordVerifier
        {
            get
            {
                return GetString("AES_PasswordVerifier");
            }

            set
            {
                SetKeyValue("AES_PasswordVerifier", value);
            }
        }

        public string AesSalt
        {
            get
            {
                return GetString("AES_Salt");
            }

            set
            {
                SetKeyValue("AES_Salt", value);
            }
        }

        public string AesMasterKey
        {
            get
            {
                return GetString("AES_MasterKey");
            }

            set
            {
                SetKeyValue("AES_MasterKey", value);
            }
        }

        public int ProviderType
        {
            get
            {
                // Reads the same "Provider" key that ProviderName writes as text; setting one
                // replaces the other.
                return GetInt("Provider");
            }

            set
            {
               SetKeyValue("Provider", value);
            }
        }

        public string GetHost()
        {
            // Returns the stored address without parsing: Host for SFTP, Url for S3, HdfsUrl for
            // CALLBACK, and an empty string for AES, CLOUD or any other protocol.
            if (Protocol == ProtocolType.SFTP) return Host;
            else if (Protocol == ProtocolType.S3) return Url;
            else if (Protocol == ProtocolType.CALLBACK) return HdfsUrl;
            else return "";
        }
 
        public string GetHostName()
        {
            if (Protocol == ProtocolType.SFTP) return Host;
            else if (Protocol == ProtocolType.S3) return new Uri(Url).Host;
            else if (Protocol == ProtocolType.CALLBACK) return new Uri(HdfsUrl).Host;
            else return "";
        }

        public string GetProtocolLabel()
        {
            // SFTP is labeled "SSH". AES, CLOUD and any other protocol get an empty label.
            if (Protocol == ProtocolType.SFTP) return "SSH";
            else if(Protocol == ProtocolType.S3) return "S3";
            else if(Protocol == ProtocolType.CALLBACK) return "Callback";
            else return "";
        }

        public static string GetDefaultCacheRoot()
        {
            // Combines the common application data folder with a fixed subfolder name. This is the
            // same root for every user and for every profile created by the SFTP constructor.
            return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),"SFTPDrive");
        }
    }
}    

using ProtocolType = Certificates.ProtocolType2;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Sftp
{
    class ConfigStore2
    {        
        static Dictionary<string, string> userSettings = new Dictionary<string, string>();
        static Dictionary<string, string> defaultSettings = new Dictionary<string, string>();

        public string this[string key]
        {
            get
            {
                try
                {
                    return userSettings[key];
                }
                catch (Exception)
                {
                    return defaultSettings[key];
                }
            }
            set { userSettings[key] = value; }
        }

        public void LoadSettings(string defaults, string user)
        {
            ParseSettingsInto(defaults, defaultSettings);
            ParseSettingsInto(user, userSettings);
        }

        public static void ParseSettingsInto(string text, Dictionary<string, string> target)
        {
            target.Clear();
            string[] lines = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim(new char[] { ' ', '\t' });
                    if(!line.StartsWith("#") && !line.StartsWith("//") && !line.StartsWith(";"))
                    {
                        int colon = line.IndexOf(':');
                        if(colon > 0)
                            {
                                string key = line.Substring(0, colon).Trim();
                                string value = line.Substring(colon + 1).Trim();
                                if (value.Contains("%"))
                                {
                                    value = value.Replace("%VERSION%", "24.0.8825");
                                    value = value.Replace("%DRIVETYPE%", AppConstants.DriveTypeName);
                                    value = value.Replace("%DRIVE_CN_NAME%", AppConstants.DriveDisplayName);                                    
                                }
                                if (value.Contains("\\n")) { value = value.Replace("\\n", "\r\n"); }
                                target[key] = value;
                            }
                    }
                }
        }
    }


    class AppConstants
    {
        public static readonly int RestoreWindowMessageId = nsoftware.core.Win32.RegisterFormattedWindowMessage("SFTPDRIVE24_RESTOREWINDOW|{0}", new Object[] { "248d12c6f-8916-4afd-92ef-684ca5ecd004" });
        public static readonly int CloseWindowMessageId = nsoftware.core.Win32.RegisterFormattedWindowMessage("SFTPDRIVE24_CLOSEWINDOW|{0}", new Object[] { "248d12c6f-8916-4afd-92ef-684ca5ecd005" });

        public static string SingleInstanceName = @"Global\SFTPDRIVE24-AA06C825-ADF0-8394-46d1-2F7CE4D13526";
        public static string ShutdownEventName = @"Global\SFTPDRIVE24-9FD6C49F-8F23-481A-9AE4-498AC822663A";

        public static string ProductIdentifier = "24713CC6CE-B3E2-4fd9-838D-E28F558F6866";

        public static string DriveTypeName = "SFTP";
        public static string DriveDisplayName = "SFTP";
        public static ProtocolType Transport = ProtocolType.SFTP;

        public static int DefaultPort = 8266;
        public static string[] SshPortCandidates = { "22", "3", "2" };
    }

}

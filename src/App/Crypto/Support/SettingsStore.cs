/*
 * Parses two texts of key: value lines into static dictionaries shared by all instances; the
 * indexer reads the second text's entries first, falling back to the first, and writes go to the
 * second.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using nsoftware;
using nsoftware.core;
using System.ServiceProcess;
using System.Security.Principal;
using System.Management;
using System.Configuration.Install;


namespace App.Crypto.Support
{
	internal class SettingsStore
	{

		public void LoadConfiguration(string a, string b) {
			ParseSettingsInto(a, _msB);
			ParseSettingsInto(b, _gzA);
		}


		public static void ParseSettingsInto(string a, Dictionary<string, string> b)
		{
			b.Clear();

			string[] d = a.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < d.Length; i++) {
				string value = d[i].Trim(new char[] { ' ', '\t' });

				if (value.StartsWith("#") || value.StartsWith("//") || value.StartsWith(";"))
					continue;

				int c = value.IndexOf(':');
				// Needs a colon after at least one character; splitting at the first colon lets
				// values hold colons, and a repeated key keeps its last value.
				if (c > 0) {

					string text = value.Substring(0, c).Trim();
					string text2 = value.Substring(c + 1).Trim();

					if (text2.Contains("%")) {
						text2 = text2.Replace("%VERSION%", "22.0.8880");
						text2 = text2.Replace("%DRIVETYPE%", DriveConstants.DriveTypeName);
						text2 = text2.Replace("%DRIVE_CN_NAME%", DriveConstants.DriveDisplayName);
					}

					if (text2.Contains(@"\n")) {
						text2 = text2.Replace(@"\n", "\r\n");

					}
					b[text] = text2;
				}
			}
		}


		private static Dictionary<string, string> _gzA = new Dictionary<string, string>();
		
		private static Dictionary<string, string> _msB = new Dictionary<string, string>();

		[System.Runtime.CompilerServices.IndexerName("Value")]
		public string this[string a]
		{
			get {
				// A missing key throws and falls back to the other dictionary; if both lack it,
				// the second lookup's exception reaches the caller.
				try {
					return _gzA[a];
				} catch (Exception) {
					return _msB[a];
				}
			}
			set { _gzA[a] = value; }
		}
	}

}

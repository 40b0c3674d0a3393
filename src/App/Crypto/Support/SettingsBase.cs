/*
 * Base for settings objects that store every value in one key-to-object dictionary. m_Keys records
 * names in first-insertion order. Typed getters return a default for missing keys and throw on a
 * type mismatch. CopyFrom and Clone deep-copy nested dictionaries and ICloneable values. The
 * static EncryptValue/DecryptValue pair runs strings through DataProtector and wraps failures in
 * CacheFormatException.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;


namespace App.Crypto.Support
{
	[Serializable]
	public class SettingsBase : ICloneable
	{
		/// <summary>
		/// The setter replaces only the dictionary; m_Keys is left as it was.
		/// </summary>
		public Dictionary<string, Object> KeyValues
		{
			get { return m_KeyVals; }
			set { m_KeyVals = value; }
		}

		protected void SetValue(String key, Object val)
		{
			// An existing key is removed and re-added; only a first insertion adds to m_Keys,
			// which therefore holds each name once, in first-insertion order.
			if (m_KeyVals.ContainsKey(key))
			{
				m_KeyVals.Remove(key);
			}
			else
			{
				m_Keys.Add(key);
			}

			m_KeyVals.Add(key, val);
		}

		protected Object GetValue(String key)
		{
			// Unlike the typed getters, this throws KeyNotFoundException for a missing key.
			return m_KeyVals[key];
		}

		protected bool HasKey(String key)
		{
			return m_KeyVals.ContainsKey(key);
		}

		protected void ClearValues()
		{
			m_KeyVals.Clear();
			m_Keys.Clear();
		}

		protected String GetString(String key)
		{
			// Missing keys give "", false, 0 or 0L; a stored value of another type makes the cast
			// throw, e.g. a boxed int read with GetLong.
			return m_KeyVals.ContainsKey(key) ? (string) m_KeyVals[key] : "";
		}

		protected bool GetBool(String key)
		{
			return m_KeyVals.ContainsKey(key) ? (bool) m_KeyVals[key] : false;
		}

		protected bool GetFirstBool(String[] keys)
		{
			// The first key present wins even when its value is false: with A=false and B=true,
			// {"A","B"} gives false.
			for (int i = 0; i < keys.Length; i++)
			{
				string key = keys[i];
				if (m_KeyVals.ContainsKey(key))
				{
					return (bool) m_KeyVals[key];
				}
			}

			return false;
		}

		protected int GetInt(String key)
		{
			return m_KeyVals.ContainsKey(key) ? (int) m_KeyVals[key] : 0;
		}

		protected long GetLong(String key)
		{
			return m_KeyVals.ContainsKey(key) ? (long) m_KeyVals[key] : 0;
		}

		public void CopyFrom(SettingsBase b)
		{
			// Clears its own state before reading b, so copying from itself leaves it empty.
			m_KeyVals.Clear();

			m_Keys.Clear();

			foreach (var keyVal in b.m_KeyVals)
			{
				m_KeyVals.Add(keyVal.Key, CloneValue(keyVal.Value));
			}

			m_Keys.AddRange(b.m_Keys);
		}

		public virtual Object Clone()
		{
			// Produces a plain SettingsBase; subclasses override this virtual method to keep their
			// own type.
			SettingsBase p = new SettingsBase();

			p.CopyFrom(this);

			return p;
		}

		public static string EncryptValue(string ctx, string data, bool local_machine)
		{
			// Empty input is returned unchanged. The text goes to bytes through _cpA, is
			// protected, and the output goes back to text through _rf. local_machine adds the
			// ProtectionFlags setting through _HSA, and any failure is rethrown with ctx in the
			// message.
			if (data.Length == 0)
			{
				return data;
			}

			DataProtector dp = new DataProtector(null, new object());

			try
			{
				dp.SetInputBytes(TextUtilities._cpA(data));

				if (local_machine)
				{
					dp._HSA("ProtectionFlags=0x4");
				}

				dp.Encrypt();
			}
			catch (Exception ex)
			{
				throw new CacheFormatException("Error encrypting \"" + ctx + "\": " + ex.Message);
			}

			return TextUtilities._rf(dp.GetOutputBytes());
		}

		public static string DecryptValue(string ctx, string data, bool local_machine)
		{
			// Mirrors EncryptValue: empty input is returned as is, the text goes to bytes through
			// _Y7, and the decrypted bytes go back to text through _erC.
			if (data.Length == 0)
			{
				return data;
			}

			DataProtector x = new DataProtector(null, new object());

			try
			{
				x.SetInputBytes(TextUtilities._Y7(data));

				if (local_machine)
				{
					x._HSA("ProtectionFlags=0x4");
				}

				x.Decrypt();
			}
			catch (Exception ex)
			{
				throw new CacheFormatException("Error decrypting \"" + ctx + "\": " + ex.Message);
			}

			return TextUtilities._erC(x.GetOutputBytes());
		}

		Object CloneValue(Object v)
		{
			// ICloneable values use their own Clone. Dictionary<string, string> is copied entry by
			// entry, and Dictionary<string, Object> is copied recursively. Anything else, such as
			// boxed numbers or a List, is returned as the same reference.
			if (v is ICloneable)
			{
				return ((ICloneable) v).Clone();
			}

			if (v is Dictionary<string, string> )
			{
				Dictionary<string, string> map1 = new Dictionary<string, string>();

				Dictionary<string, string> map2 = v as Dictionary<string, string> ;

				foreach (KeyValuePair<string, string> p in map2)
				{
					map1.Add(p.Key, p.Value);
				}

				return map1;
			}

			if (v is Dictionary<string, Object>)
			{
				Dictionary<string, Object> map1 = new Dictionary<string, Object>();

				Dictionary<string, Object> map2 = v as Dictionary<string, Object>;

				foreach (KeyValuePair<string, Object> p in map2)
				{
					map1.Add(p.Key, CloneValue(p.Value));
				}

				return map1;
			}

			return v;
		}

		private Dictionary<string, Object> m_KeyVals = new Dictionary<string, object>();

		private List<string> m_Keys = new List<string>();
	}
}

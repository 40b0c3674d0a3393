using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Sftp
{
	/// <summary>
	/// Bytes that are built up and read back either as bytes or as UTF-8 text: log and message
	/// text, key file headers, distinguished names, option values, MAC key material.
	/// Certificates.CipherParameter / DnTokenizer and App.Crypto.Support.ByteBuffer3 are the same
	/// class under their folders' names.
	/// </summary>
	internal class LogBuilder
	{
		private static readonly Encoding TextEncoding = new UTF8Encoding(false);

		private MemoryStream content = new MemoryStream();

		public int GetLength() { return (int)content.Length; }

		public byte[] GetBytes() { return content.ToArray(); }

		public string GetText() { return TextEncoding.GetString(content.GetBuffer(), 0, (int)content.Length); }

		public override string ToString() { return GetText(); }

		public void Clear() { content = new MemoryStream(); }

		public void AppendBytes(byte[] data) { AppendBytes(data, data.Length); }

		public void AppendBytes(byte[] data, int count) { content.Write(data, 0, count); }

		public void Append(string text) { AppendBytes(TextEncoding.GetBytes(text ?? "")); }

		public void SetText(string text) { Clear(); Append(text); }

		public void SetBytes(byte[] data) { Clear(); AppendBytes(data); }

		/// <summary>Text made from a printf-style format: each %s or %d takes the next argument.</summary>
		public static string Format(string format, params object[] args)
		{
			var text = new StringBuilder();
			int next = 0;
			for (int i = 0; i < format.Length; i++)
			{
				if (format[i] == '%' && i + 1 < format.Length)
				{
					i++;
					if (format[i] == '%') text.Append('%');
					else text.Append(Convert.ToString(args[next++], CultureInfo.InvariantCulture));
				}
				else
				{
					text.Append(format[i]);
				}
			}
			return text.ToString();
		}

		public void AppendFormat(string format, params object[] args) { Append(Format(format, args)); }

		public void AppendFormatLine(string format, params object[] args)
		{
			AppendFormat(format, args);
			Append("\r\n");
		}

		/// <summary>Appends a hex dump: 16 bytes a line, each line ended by CR LF.</summary>
		public void AppendHex(byte[] data)
		{
			var text = new StringBuilder();
			for (int i = 0; i < data.Length; i++)
			{
				text.Append(data[i].ToString("X2"));
				text.Append((i % 16 == 15 || i == data.Length - 1) ? "\r\n" : " ");
			}
			Append(text.ToString());
		}

		/// <summary>Keeps the bytes from start up to end.</summary>
		public void SetRange(int start, int end)
		{
			byte[] all = GetBytes();
			byte[] kept = new byte[end - start];
			Array.Copy(all, start, kept, 0, kept.Length);
			SetBytes(kept);
		}

		/// <summary>Drops the first count bytes.</summary>
		public void Skip(int count) { SetRange(count, GetLength()); }

		/// <summary>Drops leading white space.</summary>
		public void SkipWhitespace() { SetText(GetText().TrimStart()); }

		public void CopyFrom(LogBuilder other) { SetBytes(other.GetBytes()); }

		public bool EndsWith(string text) { return GetText().EndsWith(text, StringComparison.Ordinal); }

		public bool StartsWith(string text) { return GetText().StartsWith(text, StringComparison.Ordinal); }

		public bool Matches(string text) { return string.Equals(GetText(), text, StringComparison.OrdinalIgnoreCase); }

		public int ToInt32() { return int.Parse(GetText(), CultureInfo.InvariantCulture); }

		public long ToInt64() { return long.Parse(GetText(), CultureInfo.InvariantCulture); }

		public void _5Pb(string text) { Append(text); }

		public void _ygB(string text) { SetText(text); }

		public void _8f() { Clear(); }

		public string _BjB() { return GetText(); }

		public int _qWA() { return GetLength(); }

		public bool _R0c(string text) { return EndsWith(text); }

		public void _boC(byte[] data) { AppendBytes(data); }

		public void _hXC(byte[] data) { AppendHex(data); }

		/// <summary>Replaces the content by the hex digits of its bytes.</summary>
		public void ConvertToHex() { SetText(ByteUtil.ToHex(GetBytes())); }
	}
}

namespace Certificates
{
	internal class CipherParameter : Sftp.LogBuilder
	{
		public string ToText() { return GetText(); }

		public string GetLabel() { return GetText(); }

		public void SetValue(string text) { SetText(text); }

		public void Parse(string text) { SetText(text); }

		public void _kt(string text) { SetText(text); }

		public string _hbB() { return GetText(); }

		public bool _bPC(string text) { return Matches(text); }

		public int _j3b() { return ToInt32(); }

		public long _avC() { return ToInt64(); }
	}

	/// <summary>The same builder where the distinguished-name and XML code name it.</summary>
	internal class DnTokenizer : CipherParameter
	{
		public void Set(string text) { SetText(text); }

		public static string _xaB(string format, params object[] args) { return Format(format, args); }
	}
}

namespace App.Crypto.Support
{
	/// <summary>The text-and-bytes builder (not the wire buffer Certificates.ByteBuffer3).</summary>
	internal class ByteBuffer3 : Sftp.LogBuilder
	{
		public int Length() { return GetLength(); }

		public byte[] ToArray() { return GetBytes(); }

		public void _SiB(string text) { SetText(text); }

		public void _prc(string text) { Append(text); }
	}
}

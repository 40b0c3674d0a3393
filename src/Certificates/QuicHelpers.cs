/*
 * Static QUIC helpers: random connection IDs, and an ASN-encoded token carrying a flag, an
 * address, two connection IDs and a timestamp. It also formats byte arrays for debugging as
 * decimal lists or hex.
 */
using System;
using System.Text;

namespace Certificates;

internal class QuicHelpers
{
	private const int MinConnectionIdLength = 8;

	private const int MaxConnectionIdLength = 18;

	private static readonly char[] HexDigits = new char[16]
	{
		'0',
		'1',
		'2',
		'3',
		'4',
		'5',
		'6',
		'7',
		'8',
		'9',
		'A',
		'B',
		'C',
		'D',
		'E',
		'F'
	};

	private static Random _random = new Random();

	public static byte[] GenerateConnectionId()
	{
		// The length is one random byte modulo 10 plus 8, so 8 to 17 bytes; for example, a byte of
		// 203 gives 3 + 8 = 11.
		return CryptoCompat.GenerateRandomBytes(CryptoCompat.GenerateRandomBytes(1)[0] % 10 + 8);
	}

	public static byte[] EncodeToken(bool flag, string address, byte[] originalConnectionId, byte[] retryConnectionId)
	{
		// Fields are written as flag (1 or 0), address bytes, original ID, retry ID, then the
		// current time in milliseconds. DecodeToken reads them in the same order.
		AsnBuffer buffer = new AsnBuffer();
		buffer.WriteInteger(flag ? 1 : 0);
		buffer.WriteOctetString(StringUtil.GetBytes(address));
		buffer.WriteOctetString(originalConnectionId);
		buffer.WriteOctetString(retryConnectionId);
		buffer.WriteLong(FileSystem.StreamUtil.CurrentMillis());
		return buffer.GetEncodedBytes();
	}

	public static void DecodeToken(byte[] token, FileSystem.ObjectList values)
	{
		AsnBuffer buffer = new AsnBuffer(token);
		bool flag = buffer.ReadInteger() > 0;
		string address = StringUtil.GetString(buffer.ReadBytes());
		byte[] originalConnectionId = buffer.ReadBytes();
		byte[] retryConnectionId = buffer.ReadBytes();
		long timestamp = buffer.ReadLongAt(4);
		// Values are appended in encoding order, so callers read them by index 0 to 4.
		values.Add(flag);
		values.Add(address);
		values.Add(originalConnectionId);
		values.Add(retryConnectionId);
		values.Add(timestamp);
	}

	public static int RandomInt(int maxValue)
	{
		return _random.Next(0, maxValue);
	}

	public static void Print(string message)
	{
		Console.WriteLine(message);
	}

	public static string ToByteListString(byte[] data)
	{
		string text = "";
		int i = 0;
		while (i < data.Length)
		{
			if (text.Length > 0)
			{
				text += ", ";
			}
			// Each byte is written as its unsigned decimal value; for example, {1, 255} gives "[1,
			// 255]".
			text += (255 & data[i]);
			i++;
		}
		return "[" + text + "]";
	}

	public static string ToHex(byte[] data)
	{
		StringBuilder stringBuilder = new StringBuilder();
		int i = 0;
		while (i < data.Length)
		{
			// High nibble first, uppercase, no separators: 0xAB gives "AB".
			stringBuilder.Append(HexDigits[(255 & data[i]) >> 4]);
			stringBuilder.Append(HexDigits[15 & data[i]]);
			i++;
		}
		return stringBuilder.ToString();
	}
}

/*
 * Reads single fields out of binary messages and appends typed fields to them. ReadField walks a
 * message front to back through a DataBuffer: the type byte, then for type 98 the channel id,
 * request type and want-reply flag, then a comma list of type letters, returning only the last
 * value read. Named fields are resolved through the static messageParameter table. WriteField
 * copies an optional existing message and appends one encoded value, so a message is built by
 * feeding each result back in. CreateFromByte starts such a buffer.
 */
using System;
using System.Collections;
using System.Globalization;

namespace Sftp
{
	internal class RequestFieldCodec : NetConstants
	{
		/// <summary>
		/// Error code carried by every CryptoException this class throws.
		/// </summary>
		public const int ErrorCode = 1500;

		/// <summary>
		/// Maps lowercase "requesttype:fieldname" to a type list in which the last letter is the
		/// wanted field and the earlier letters are fields to skip past.
		/// </summary>
		private static Hashtable messageParameter;

		static RequestFieldCodec ()
		{
			messageParameter = new Hashtable ();
			DictionaryHelper.SetHashtableValue (messageParameter, "pty-req:terminaltype", "%s");
			DictionaryHelper.SetHashtableValue (messageParameter, "pty-req:terminalwidthcharacters", "%s,i");
			DictionaryHelper.SetHashtableValue (messageParameter, "pty-req:terminalheightrows", "%s,i,i");
			DictionaryHelper.SetHashtableValue (messageParameter, "pty-req:terminalwidthpixels", "%s,i,i,i");
			DictionaryHelper.SetHashtableValue (messageParameter, "pty-req:terminalheightpixels", "%s,i,i,i,i");
			DictionaryHelper.SetHashtableValue (messageParameter, "pty-req:terminalmodes", "%s,i,i,i,i,s");
			DictionaryHelper.SetHashtableValue (messageParameter, "x11-req:singleconnection", "%f");
			DictionaryHelper.SetHashtableValue (messageParameter, "x11-req:x11authprotocol", "%f,s");
			DictionaryHelper.SetHashtableValue (messageParameter, "x11-req:x11authcookie", "%f,s,s");
			DictionaryHelper.SetHashtableValue (messageParameter, "x11-req:x11screennumber", "%f,s,s,i");
			DictionaryHelper.SetHashtableValue (messageParameter, "env:variablename", "%s");
			DictionaryHelper.SetHashtableValue (messageParameter, "env:variablevalue", "%s,s");
			DictionaryHelper.SetHashtableValue (messageParameter, "exec:command", "%s");
			DictionaryHelper.SetHashtableValue (messageParameter, "exit-status:status", "%i");
			DictionaryHelper.SetHashtableValue (messageParameter, "exit-signal:signalname", "%s");
			DictionaryHelper.SetHashtableValue (messageParameter, "exit-signal:coredumped", "%s,f");
			DictionaryHelper.SetHashtableValue (messageParameter, "exit-signal:errormessage", "%s,f,s");
			DictionaryHelper.SetHashtableValue (messageParameter, "exit-signal:language", "%s,f,s,s");
			DictionaryHelper.SetHashtableValue (messageParameter, "subsystem:subsystem", "%s");
			DictionaryHelper.SetHashtableValue (messageParameter, "xon-xoff:clientcando", "%f");
			DictionaryHelper.SetHashtableValue (messageParameter, "signal:signalname", "%s");
		}
		
		public static byte[] ReadField (byte[] data, string format)
		{

			DataBuffer	message = new DataBuffer (data); 
			String		paramNames = format;

			// The type byte is consumed first, so every later read starts after it.
			byte		messageType = message.ReadByte ();

			if (ByteUtil.Equals (format, "sshCommand"))
			{
				return (new byte[]{messageType});
			}

			// channel request
			if (messageType == 98)
			{
				// Header fields are read in wire order because DataBuffer only reads forward;
				// asking for an earlier header field returns before later ones are touched.
				int channelId = message.ReadInt32 ();
				if (ByteUtil.Equals (format, "channelId"))
				{
					return (ByteUtil.ToBytes (channelId.ToString ()));
				}
			
				string requestType = message.ReadUtf8 ();
				if (ByteUtil.Equals (format, "requestType"))
				{
					return (ByteUtil.ToBytes (requestType));
				}
				
				bool wantsReply = message.ReadBool ();
				if (ByteUtil.Equals (format, "wantsReply"))
				{
					return (ByteUtil.ToBytes (wantsReply.ToString ()));
				}

				// A format starting with % is a raw type list; otherwise it is a field name looked
				// up case-insensitively, e.g. request "env" with "VariableValue" gives key
				// "env:variablevalue" and list "%s,s".
				if (!format.StartsWith ("%", StringComparison.Ordinal)) {
					string key =  (requestType + ":" + format).ToLower(CultureInfo.InvariantCulture);
					if(!messageParameter.ContainsKey(key)) {
						throw new CryptoException (
							ErrorCode,
							"Cannot read parameter: field name unknown."
							);
					}
					paramNames = (string)DictionaryHelper.GetHashtableValue(messageParameter, key);
				}
			}

			// ByteUtil.Trim with 1 is applied here to cut the leading % from the type list before
			// it is split on commas.
			paramNames = ByteUtil.Trim (paramNames, 1);
			string[] paramArray = ByteUtil.Split (paramNames, ",", true);
			byte[] retData = NetConstants.EmptyBytes;
			
			// Each entry is read in turn and overwrites retData, so earlier entries only advance
			// the position; for "pty-req:terminalheightrows" ("%s,i,i") the terminal type and
			// width are skipped and the height is returned as decimal text.
			for (int i = 0; i < paramArray.Length; i++)
			{
				string		param = paramArray [i];

				if (ByteUtil.Equals (param, "s") || ByteUtil.Equals (param, "m"))
				{
					retData = message.ReadBlob();
				}
				else if (ByteUtil.Equals (param, "i"))
				{
					retData = ByteUtil.ToBytes (message.ReadInt32 ().ToString ());
				}
				else if (ByteUtil.Equals (param, "l"))
				{
					retData = ByteUtil.ToBytes (message.ReadInt64 ().ToString ());
				}
				else if (ByteUtil.Equals (param, "b"))
				{
					retData = ByteUtil.ToBytes (message.ReadByte ().ToString ());
				}
				else if (ByteUtil.Equals (param, "f"))
				{
					// Booleans come back as the text "True" or "False".
					retData = ByteUtil.ToBytes (message.ReadBool ().ToString ());
				}
				else
				{
					throw new CryptoException (
						ErrorCode,
						"Cannot read parameter: field type unknown."
						);
				}
			}

			return retData;
		}

		public static string ReadFieldAsString (byte[] data, string format) {
			// Converts the raw field bytes from ReadField to text with ByteUtil.DecodeText.
			return ByteUtil.DecodeText(ReadField(data, format));
		}

		/// <summary>
		/// value must not be null, since StartsWith is called on it before any format check; a null
		/// baseMessage starts an empty buffer.
		/// </summary>
		public static byte[] WriteField (byte[] baseMessage, string format, string value) {
			DataBuffer message = new DataBuffer();
			if (baseMessage!=null) {
				message.Write(baseMessage);
			}

			int param = 0;
			int length = 10;
			// A "0x" prefix switches numeric parsing to base 16 and marks two characters to cut,
			// e.g. "0x1F" with format "i" writes 31.
			if (value.StartsWith ("0x", StringComparison.Ordinal)) {
				param = 2;
				length = 16;
			}

			if (ByteUtil.Equals (format, "s")) {
				message.Write (value);
			}else if (ByteUtil.Equals (format, "sb")) {
				message.WriteBlob (ByteUtil.Pad(8, ByteUtil.ToBytes(value)));
			}
			else if (ByteUtil.Equals (format, "m")) {
				// The digits are parsed in the chosen base into a BigNumber and written as a blob
				// of its bytes.
				message.WriteBlob (new BigNumber(ByteUtil.Trim(value, param), length).GetBytes());
			}
			else if (ByteUtil.Equals (format, "l")) {
				message.Write (ByteUtil.ParseInt64 (ByteUtil.Trim(value, param), length));
			}
			else if (ByteUtil.Equals (format, "i")) {
				// The value is parsed as a 64-bit number and then cast down to int.
				message.Write ((int)ByteUtil.ParseInt64 (ByteUtil.Trim(value, param), length));
			}
			else if (ByteUtil.Equals (format, "b")) {
				message.Write ((byte)ByteUtil.ParseInt64 (ByteUtil.Trim(value, param), length));
			}
			else if (ByteUtil.Equals (format, "f")) {
				// Boolean.Parse accepts "true" or "false" in any case and throws FormatException
				// for other text.
				message.Write (Boolean.Parse(value));
			}
            else {
				throw new CryptoException (
					ErrorCode,
					"Cannot write parameter: field type unknown."
					);
			}

			// Returns the whole message, base bytes included, not just the new field.
			return message.GetBytes ();
		}

		public static string DecodeString (byte[] data) {
			// Applies ByteUtil.SubArray with 8 before decoding, matching the 8 passed to
			// ByteUtil.Pad in EncodeString.
			return ByteUtil.GetString(ByteUtil.SubArray(8, data));
		}

		public static byte[] EncodeString(string data) {
			// Text bytes are passed through ByteUtil.Pad with 8, as in the "sb" case of
			// WriteField.
			return ByteUtil.Pad(8, ByteUtil.FromText(data));
		}

		public static DataBuffer CreateFromByte(byte messageCode) {
			DataBuffer message = new DataBuffer ();
			// An int 0 and a uint 0 are written ahead of the code byte; callers append the
			// message's fields after it.
			message.Write (0);
			message.WriteUInt32 (0);
			message.Write (messageCode);
			return message;
		}

	}
}

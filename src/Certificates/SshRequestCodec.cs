/*
 * Reads and writes single fields of SSH packets. ReadField walks a packet with ByteBuffer3: first
 * the message type byte, then for channel requests the channel id, request type and want-reply
 * flag. It then resolves the named field to a format string from the static table and reads each
 * listed type in order. WriteField appends one typed value to existing bytes, and CreateBuffer
 * starts a new packet. The format table is filled once, in the static constructor, before any
 * lookup.
 */
using System;
using System.Collections;
using System.Globalization;

namespace Certificates
{
    internal class SshRequestCodec : LineEndings
    {
		public const int ProtocolErrorCode = 1500;

        /// <summary>
        /// Maps lowercase "requesttype:fieldname" keys to "%" plus comma-separated field types. The
        /// last type is the field itself and the earlier ones are the fields before it. Example:
        /// "pty-req:terminalheightrows" gives "%s,i,i", which reads the terminal type, then the
        /// width, then the height.
        /// </summary>
        private static Hashtable formats;

		/// <summary>
		/// Initializes the SSH message format table with the most
		/// commonly used messages.
		/// </summary>
		static SshRequestCodec()
        {
            formats = new Hashtable();
            // Each entry repeats the formats of all earlier fields in that request, so reading can
            // step past them to reach the named one.
            PlatformUtil.SyncedSet(formats, "pty-req:terminaltype", "%s");
            PlatformUtil.SyncedSet(formats, "pty-req:terminalwidthcharacters", "%s,i");
            PlatformUtil.SyncedSet(formats, "pty-req:terminalheightrows", "%s,i,i");
            PlatformUtil.SyncedSet(formats, "pty-req:terminalwidthpixels", "%s,i,i,i");
            PlatformUtil.SyncedSet(formats, "pty-req:terminalheightpixels", "%s,i,i,i,i");
            PlatformUtil.SyncedSet(formats, "pty-req:terminalmodes", "%s,i,i,i,i,s");
            PlatformUtil.SyncedSet(formats, "x11-req:singleconnection", "%f");
            PlatformUtil.SyncedSet(formats, "x11-req:x11authprotocol", "%f,s");
            PlatformUtil.SyncedSet(formats, "x11-req:x11authcookie", "%f,s,s");
            PlatformUtil.SyncedSet(formats, "x11-req:x11screennumber", "%f,s,s,i");
            PlatformUtil.SyncedSet(formats, "env:variablename", "%s");
            PlatformUtil.SyncedSet(formats, "env:variablevalue", "%s,s");
            PlatformUtil.SyncedSet(formats, "exec:command", "%s");
            PlatformUtil.SyncedSet(formats, "exit-status:status", "%i");
            PlatformUtil.SyncedSet(formats, "exit-signal:signalname", "%s");
            PlatformUtil.SyncedSet(formats, "exit-signal:coredumped", "%s,f");
            PlatformUtil.SyncedSet(formats, "exit-signal:errormessage", "%s,f,s");
            PlatformUtil.SyncedSet(formats, "exit-signal:language", "%s,f,s,s");
            PlatformUtil.SyncedSet(formats, "subsystem:subsystem", "%s");
            PlatformUtil.SyncedSet(formats, "xon-xoff:clientcando", "%f");
            PlatformUtil.SyncedSet(formats, "signal:signalname", "%s");
        }

        /// <summary>
        /// Header fields ("sshCommand", "channelId", "requestType", "wantsReply") are returned as
        /// soon as they are read. Numbers and booleans come back as their text form passed through
        /// GetBytes, and strings come back as blobs.
        /// </summary>
        public static byte[] ReadField(byte[] packet, String fieldName)
        {
            ByteBuffer3 buffer= new ByteBuffer3(packet);

			string format = fieldName;

			byte messageType = buffer.ReadByte();

			// Checked before the type test, so it works for any message type.
			if(ByteArrayHelper.AreEqual(fieldName, "sshCommand")) {
				return new byte[] { messageType };
			}

			// Only channel requests get their header parsed and the table lookup. For other
			// message types, fieldName itself is taken as the format.
			if (messageType == 98 /*CHANNEL_REQUEST*/) {
				int channelId = buffer.ReadUInt32();
				if(ByteArrayHelper.AreEqual(fieldName, "channelId")) {
				    return ByteArrayHelper.GetBytes(channelId.ToString() ?? "");
				}
	
	            String requestType = buffer.ReadStringDefault();
				
				// Returns the request type string.
				if(ByteArrayHelper.AreEqual(fieldName, "requestType")) {
				    return ByteArrayHelper.GetBytes(requestType ?? "");
				}
	
	            bool wantsReply = buffer.ReadBool();
	
				if(ByteArrayHelper.AreEqual(fieldName, "wantsReply")) {
				    return ByteArrayHelper.GetBytes(wantsReply.ToString() ?? "");
				}
	
	            // A name starting with "%" is an explicit format and is used as is. Any other name
	            // must be in the table, or reading throws.
	            if (!fieldName.StartsWith("%", StringComparison.Ordinal))
	            {
	                // Lowercased with the invariant culture, so case in the request type or field
	                // name does not affect the lookup.
	                String key = (requestType + ":" + fieldName).ToLower(CultureInfo.InvariantCulture);
	                if(!formats.ContainsKey(key)) {
	                    throw new CngException(SshRequestCodec.ProtocolErrorCode,"Cannot read parameter: field name unknown.");
	                }
	                
	                format = (string)PlatformUtil.SyncedGet(formats,key);
	            }
	        }
            
            // Drops the leading "%" before the type list is split.
            format = ByteArrayHelper.Substring(format, 1);
            
            String[] fieldTypes = ByteArrayHelper.Split(format, ",", true);            
            byte[] result = LineEndings.EmptyByteArray;
            // Each field type advances the buffer in order. Only the final value read survives.
            for(int i = 0; i < fieldTypes.Length; i++){
                String fieldType = fieldTypes[i];
                // An "m" value is read the same way as a string, so its raw bytes are returned.
                if (ByteArrayHelper.AreEqual(fieldType, "s") || ByteArrayHelper.AreEqual(fieldType, "m")){
                    result = buffer.ReadBlob();
                }else if(ByteArrayHelper.AreEqual(fieldType, "i")){
                    result = ByteArrayHelper.GetBytes(buffer.ReadUInt32().ToString() ?? "");
                }else if(ByteArrayHelper.AreEqual(fieldType,"l")){
                    result = ByteArrayHelper.GetBytes(buffer.ReadUInt64().ToString() ?? "");
                }else if(ByteArrayHelper.AreEqual(fieldType,"b")){
                    result = ByteArrayHelper.GetBytes(buffer.ReadByte().ToString() ?? "");
                } else{
                    // Any type that is not one of the handled letters throws with
                    // ProtocolErrorCode.
                    if (!ByteArrayHelper.AreEqual(fieldType, "f")) throw new CngException(SshRequestCodec.ProtocolErrorCode,"Cannot read parameter: field type unknown.");
                    result = ByteArrayHelper.GetBytes(buffer.ReadBool().ToString() ?? "");
                }
            }

            return result;
        }

        /// <summary>
        /// For numeric fields this yields decimal text, e.g. "80" for a width of 80.
        /// </summary>
        public static String ReadFieldAsString(byte[] packet, String fieldName)
        {
            return ByteArrayHelper.GetString(SshRequestCodec.ReadField(packet, fieldName));
        }
        
        /// <summary>
        /// Copies data, when it is non-null, into a new buffer, then appends value encoded as
        /// fieldType and returns the whole array.
        /// </summary>
        public static byte[] WriteField(byte[] data, String fieldType, String value)
        {
            ByteBuffer3 buffer= new ByteBuffer3();
            if (data != null) {
                buffer.AppendBytes(data);
            }

			int offset = 0;
			int radix = 10; // 16 for hex!
			
			// A "0x" prefix switches m, l, i and b parsing to base 16 and skips the prefix, e.g.
			// "0xFF" written as "b" gives 255. An "s" value is written with its prefix included.
			if (value.StartsWith("0x", StringComparison.Ordinal)) {
				offset=2;
				radix=16;
            }

            if (ByteArrayHelper.AreEqual(fieldType, "s")) {
                buffer.WriteString(value);
            } else if (ByteArrayHelper.AreEqual(fieldType,"sb")) {
                buffer.WriteBlob(ByteArrayHelper.Encode(8, ByteArrayHelper.GetBytes(value)));
            } else if(ByteArrayHelper.AreEqual(fieldType, "m")) {
                buffer.WriteBlob(new BigNumber(ByteArrayHelper.Substring(value, offset), radix).ToByteArray());
            } else if(ByteArrayHelper.AreEqual(fieldType, "l")) {
                buffer.WriteUInt64(ByteArrayHelper.ParseLong(ByteArrayHelper.Substring(value, offset),radix));
            } else if(ByteArrayHelper.AreEqual(fieldType, "i")) {
                // The long is cast to int, which keeps only its low 32 bits; "0xFFFFFFFF" reaches
                // WriteUInt32 as -1.
                buffer.WriteUInt32((int)ByteArrayHelper.ParseLong(ByteArrayHelper.Substring(value, offset),radix));
            } else if(ByteArrayHelper.AreEqual(fieldType, "b")) {
                buffer.WriteByte((byte)ByteArrayHelper.ParseLong(ByteArrayHelper.Substring(value, offset),radix));
            } else if(ByteArrayHelper.AreEqual(fieldType, "f")) {
                // Boolean.Parse accepts "true" or "false" in any case and throws on anything else;
                // hex detection plays no part here.
                buffer.WriteBool(Boolean.Parse(value));
            } else {
				throw new CngException(SshRequestCodec.ProtocolErrorCode,"Cannot write parameter: field type unknown.");
			}

            return buffer.ToArray();
        }

        /// <summary>
        /// The counterpart of EncodeString: it reverses Encode with the same argument 8.
        /// </summary>
        public static String DecodeBytes(byte[] data)
        {
            return ByteArrayHelper.BytesToString(ByteArrayHelper.Decode(8, data));
        }

        public static byte[] EncodeString(String value)
        {
            return ByteArrayHelper.Encode(8,ByteArrayHelper.StringToBytes(value));
        }

        /// <summary>
        /// A zero UInt32 and a zero byte are written before the message type, so callers get a
        /// buffer that already ends with the type.
        /// </summary>
        public static ByteBuffer3 CreateBuffer(byte messageType)
        {
            ByteBuffer3 buffer = new ByteBuffer3();
            buffer.WriteUInt32(0);
            buffer.WriteByteValue(0);
            buffer.WriteByte(messageType);
            return buffer;
        }
    }
}

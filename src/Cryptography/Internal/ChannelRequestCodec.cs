using System;
using System.Globalization;

namespace Cryptography.Internal
{
    /// <summary>
    /// Defines a number of helper methods to enhance the use of SSH channel data and channel data management objects.
    /// </summary>
    internal class ChannelRequestCodec : SshPacketBase
    {
        // Error codes
        public const int ParseErrorCode = 1500;

        // SSH_MSG_CHANNEL_REQUEST
        private const byte ChannelRequestMessage = 98;

        private static readonly System.Collections.Hashtable FieldFormats;

        /// <summary>
        /// Runs once before first use, so every lookup in ReadField sees the complete table.
        /// </summary>
        static ChannelRequestCodec()
        {
            FieldFormats = new System.Collections.Hashtable();

            //// from RFC 4254
            // channel requests
            ByteCopier._Old(FieldFormats, "pty-req:terminaltype", "%s");
            // Each format lists every field that comes before the named one and ends with that
            // field. ReadField reads them all in order and returns only the last. For example,
            // "%s,i" reads the terminal type string and then returns the width integer.
            ByteCopier._Old(FieldFormats, "pty-req:terminalwidthcharacters", "%s,i");
            ByteCopier._Old(FieldFormats, "pty-req:terminalheightrows", "%s,i,i");
            ByteCopier._Old(FieldFormats, "pty-req:terminalwidthpixels", "%s,i,i,i");
            ByteCopier._Old(FieldFormats, "pty-req:terminalheightpixels", "%s,i,i,i,i");
            ByteCopier._Old(FieldFormats, "pty-req:terminalmodes", "%s,i,i,i,i,s");
            // X11 forwarding
            ByteCopier._Old(FieldFormats, "x11-req:singleconnection", "%f");
            // The leading "f" is the single-connection flag, which must be consumed before the
            // protocol string can be reached.
            ByteCopier._Old(FieldFormats, "x11-req:x11authprotocol", "%f,s");
            ByteCopier._Old(FieldFormats, "x11-req:x11authcookie", "%f,s,s");
            ByteCopier._Old(FieldFormats, "x11-req:x11screennumber", "%f,s,s,i");
            // environment variables
            ByteCopier._Old(FieldFormats, "env:variablename", "%s");
            ByteCopier._Old(FieldFormats, "env:variablevalue", "%s,s");
            // general purpose commands
            ByteCopier._Old(FieldFormats, "exec:command", "%s");
            // Exit-status carries only the status integer after the common header, so its format
            // is a single field.
            ByteCopier._Old(FieldFormats, "exit-status:status", "%i");
            ByteCopier._Old(FieldFormats, "exit-signal:signalname", "%s");
            // The core-dumped flag sits between the signal name and the error message, so later
            // fields must also step over it.
            ByteCopier._Old(FieldFormats, "exit-signal:coredumped", "%s,f");
            ByteCopier._Old(FieldFormats, "exit-signal:errormessage", "%s,f,s");
            ByteCopier._Old(FieldFormats, "exit-signal:language", "%s,f,s,s");
            ByteCopier._Old(FieldFormats, "subsystem:subsystem", "%s");

            // flow control and signals
            ByteCopier._Old(FieldFormats, "xon-xoff:clientcando", "%f");
            ByteCopier._Old(FieldFormats, "signal:signalname", "%s");
        }

        /// <summary>
        /// Reads the channel's payload using a specific format string and returns it as a <c>byte</c>[].
        /// </summary>
        /// <param name="payload">The channel's data payload.</param>
        /// <param name="format">The format to use (parameter name or a format definition starting with %).</param>
        /// <returns>The specified payload item as a <c>byte</c>[].</returns>
        /// <remarks>Predetermined format names but can be used for generic payload reading as well. It may be necessary to use a loop to extract all parameters.</remarks>
        public static byte[] ReadField(byte[] payload, string format)
        {
            // The reader is positional. Every header field below must be consumed in wire order
            // before the request-specific fields can be read.
            SshBuffer reader = new SshBuffer(payload);

            string fieldFormat = format;
            // The message type byte is always read first, whatever format was requested.
            byte messageType = reader._QRc();

            // check for a request for the command itself
            // and return its message type
            if (ByteConverter._omc(format, "sshCommand"))
            {
                return new byte[] { messageType };
            }

            // check if we get a simple string parameter or signaled format
            if (messageType == ChannelRequestMessage)
            {
                // Channel id, request type and want-reply are read in this fixed order. Moving any
                // of these reads would shift every later field.
                int channelId = reader._j();
                // direct parameters that are integers or simple strings
                if (ByteConverter._omc(format, "channelId"))
                {
                    return ByteConverter._GUb("" + channelId);
                }

                // channel request types are looked up to obtain its format definition
                string requestType = (string)reader._CZ();
                // direct parameters that are integers or simple strings
                if (ByteConverter._omc(format, "requestType"))
                {
                    return ByteConverter._GUb(requestType);
                }

                // The want-reply flag must be consumed even when a named field is requested,
                // because the request fields start after it.
                bool wantsReply = reader._dSA();
                // direct parameters that are integers or simple strings
                if (ByteConverter._omc(format, "wantsReply"))
                {
                    return ByteConverter._GUb("" + wantsReply);
                }

                // all additional parameters are taken from the internal definitions hashtable.
                // skip all format definitions that are manually entered (start with %)
                if (!format.StartsWith("%", StringComparison.Ordinal))
                {
                    // The key joins the request type and field name and is lower-cased with the
                    // invariant culture, so the same key is produced on any machine locale. For
                    // example, "ENV" and "VariableName" become "env:variablename".
                    string key = (requestType + ":" + format).ToLower(CultureInfo.InvariantCulture);
                    // An unknown request type or field name stops here with ParseErrorCode rather
                    // than reading an arbitrary field.
                    if (!FieldFormats.ContainsKey(key))
                    {
                        throw new CipherException(ChannelRequestCodec.ParseErrorCode, "Cannot read parameter: field name unknown.");
                    }

                    // retrieve the format string
                    fieldFormat = (String)ByteCopier._tKb(FieldFormats, key);
                }
            }

            // manually entered format definitions are entered directly
            // (with a leading %)
            // remove leading % for processing
            fieldFormat = ByteConverter._wUB(fieldFormat, 1);

            // read the different fields
            String[] fields = ByteConverter._DvA(fieldFormat, ",", true);

            // initialize an empty array to return 
            byte[] result = SshPacketBase._AJd;

            // and start the extraction...
            for (int i = 0; i < fields.Length; i++)
            {
                String fieldType = fields[i];
                // read string
                if (ByteConverter._omc(fieldType, "s") || ByteConverter._omc(fieldType, "m"))
                {
                    result = reader._VCC();
                }
                // read int
                else if (ByteConverter._omc(fieldType, "i"))
                {
                    // Numeric and flag fields are returned as the bytes of their decimal or
                    // boolean text, not their wire encoding.
                    result = ByteConverter._GUb("" + reader._j());
                }
                // read long
                else if (ByteConverter._omc(fieldType, "l"))
                {
                    result = ByteConverter._GUb("" + reader._4MB());
                }
                // read byte
                else if (ByteConverter._omc(fieldType, "b"))
                {
                    result = ByteConverter._GUb("" + reader._QRc());
                }
                // read boolean
                else if (ByteConverter._omc(fieldType, "f"))
                {
                    result = ByteConverter._GUb("" + reader._dSA());
                }
                else
                {
                    throw new CipherException(ChannelRequestCodec.ParseErrorCode, "Cannot read parameter: field type unknown.");
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the channel's payload using a specific format string and returns it as a <c>string</c>.
        /// </summary>
        /// <param name="payload">The channel's data payload.</param>
        /// <param name="format">The format to use (parameter name or a format definition starting with %).</param>
        /// <returns>The specified payload item as a <c>string</c>.</returns>
        /// <remarks>Predetermined format names but can be used for generic payload reading as well. It may be necessary to use a loop to extract all parameters.</remarks>
        public static String ReadFieldAsString(byte[] payload, string format)
        {
            // This returns the same value as ReadField, converted to text.
            return ByteConverter._VpC(ChannelRequestCodec.ReadField(payload, format));
        }

        /// <summary>
        /// Writes a typed field to a payload <c>byte</c>[].
        /// </summary>
        /// <param name="payload">The payload into which to write the field.</param>
        /// <param name="type">The type which to write.</param>
        /// <param name="value">The content of the field.</param>
        /// <returns>The filled payload.</returns>
        public static byte[] WriteField(byte[] payload, string type, String value)
        {
            SshBuffer writer = new SshBuffer();
            // A null payload starts an empty buffer. Otherwise the existing bytes are kept and the
            // new field is appended after them, so calls can be chained to build a message.
            if (payload != null)
            {
                writer._nwC(payload);
            }

            int prefixLength = 0;
            int radix = 10;
            // A "0x" prefix switches numeric parsing to base 16 and is stripped before parsing.
            // For example, "0x1F" is written as 31 and "31" is also 31. String and flag fields
            // ignore this setting.
            if (value.StartsWith("0x", StringComparison.Ordinal))
            {
                prefixLength = 2;
                radix = 16;
            }

            // write string field
            if (ByteConverter._omc(type, "s"))
            {
                writer._Ih(value);
            }
            // write string field passed as byte[]
            else if (ByteConverter._omc(type, "sb"))
            {
                byte[] bytes = ByteConverter._GUb(value);
                // Unlike the "s" branch, the text is converted to bytes first and written as a
                // byte field.
                writer._ib(ByteConverter._3x(8, bytes));
            }
            // write mpint
            else if (ByteConverter._omc(type, "m"))
            {
                BigNumberEncoder number = new BigNumberEncoder(ByteConverter._wUB(value, prefixLength), radix);
                writer._ib(number._erB());
            }
            // write long
            else if (ByteConverter._omc(type, "l"))
            {
                writer._Hdb(ByteConverter._pLA(ByteConverter._wUB(value, prefixLength), radix));
            }
            // write int
            else if (ByteConverter._omc(type, "i"))
            {
                // The parsed value is cast down to the field width. Values outside the int or byte
                // range keep only their low-order bits.
                writer._aBA((int)ByteConverter._pLA(ByteConverter._wUB(value, prefixLength), radix));
            }
            // write byte
            else if (ByteConverter._omc(type, "b"))
            {
                writer._6nb((byte)ByteConverter._pLA(ByteConverter._wUB(value, prefixLength), radix));
            }
            // write boolean
            else if (ByteConverter._omc(type, "f"))
            {
                // Boolean.Parse accepts only "true" or "false", ignoring case and surrounding
                // whitespace. Any other text throws FormatException.
                writer._TqC(Boolean.Parse(value));
            }
            // unknown format
            else
            {
                throw new CipherException(ChannelRequestCodec.ParseErrorCode, "Cannot write parameter: field type unknown.");
            }
            // return the filled payload
            return writer._WFC();
        }

        /// <summary>
        /// Converts a <c>byte</c>[] into a <c>string</c>.
        /// </summary>
        /// <param name="data">The bytes to convert.</param>
        /// <returns>The converted text.</returns>
        public static String BytesToText(byte[] data)
        {
            return ByteConverter._8rA(ByteConverter._AeA(8, data));
        }

        /// <summary>
        /// Converts a <c>string</c> into a <c>byte</c>[].
        /// </summary>
        /// <param name="text">The string to convert.</param>
        public static byte[] TextToBytes(string text)
        {
            return ByteConverter._3x(8, ByteConverter._aVA(text));
        }

        public static SshBuffer CreateHeader(byte messageType)
        {
            SshBuffer buffer = new SshBuffer();
            // The leading fields are written as zero before the message type byte, so the type
            // always sits at the same offset.
            buffer._aBA(0);
            buffer._diA(0);
            buffer._6nb(messageType);

            return (buffer);
        }
    }
}

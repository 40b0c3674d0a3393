/*
 * Abstract base for a channel that runs a remote terminal or command: it holds the channel, the
 * standard input, output and error streams, terminal settings and the exit results, and routes
 * incoming channel events to them. Incoming data for the current Channel is copied to StdOut or
 * StdErr, optionally passed through the escape filter, and then handed to the abstract OnStdOut or
 * OnStdErr; exit-status and exit-signal requests record their results. Input goes out through
 * Channel when one exists, and otherwise QueueInput keeps it as StdIn, which PumpStdIn reads.
 * Settings are read and written by name through HandleChannelRequest, and construction or Reset
 * closes the streams and restores defaults.
 */
using System;
using FileSystem;

namespace Certificates
{
    internal abstract class TerminalChannelBase : ChannelBase
    {
        /// <summary>
        /// Events are handled only when their channel is this same instance, compared by reference;
        /// while it is null, QueueInput keeps input in StdIn instead of sending it.
        /// </summary>
        protected internal SshChannel Channel;
        protected internal int ExitStatus;
        /// <summary>
        /// Set when this Channel closes and cleared by ClearOutput.
        /// </summary>
        protected internal bool ChannelClosed;
        protected internal FileSystem.ByteStream StdIn;
        protected internal FileSystem.ByteStream StdOut;
        protected internal FileSystem.ByteStream StdErr;
        protected internal bool TerminalUsePixel;
        protected internal EscapeSequenceFilter OutputFilter;
        protected internal bool UseTerminal = true;
        protected internal string TerminalType = "vt100";
        protected internal string CommandEol = "\n";
        protected internal string StdOutText = "";
        /// <summary>
        /// Holds a file name that SendStdInFile could not send because no open channel was
        /// available; cleared after any attempt to send.
        /// </summary>
        protected internal string PendingStdInFile = "";
        /// <summary>
        /// Holds pairs of an opcode byte and a 32-bit value, ending in a zero byte; the default
        /// single zero byte is an empty list.
        /// </summary>
        protected internal byte[] EncodedTerminalModes = new byte[1];
        protected internal string ExitSignal = "";
        protected internal int TerminalWidth = 80;
        protected internal int TerminalHeight = 24;
        protected internal bool DisconnectOnChannelClose = true;

        public TerminalChannelBase(object owner, object settings) : base(owner, settings)
        {
            ResetFields();
        }

        /// <summary>
        /// Restores defaults, then closes each stream that is set, ignoring IOException from Close,
        /// and drops it. UseTerminal, TerminalType and PendingStdInFile keep their values.
        /// </summary>
        private void ResetFields()
        {
            CommandEol = "\n";
            StdOutText = "";
            Channel = null;
            EncodedTerminalModes = new byte[1];
            ExitStatus = 0;
            ExitSignal = "";
            ChannelClosed = false;
            TerminalWidth = 80;
            TerminalHeight = 24;
            TerminalUsePixel = false;
            DisconnectOnChannelClose = true;
            OutputFilter = null;
            if (StdIn != null)
            {
                try
                {
                    StdIn.Close();
                }
                catch (System.IO.IOException)
                {
                }
                StdIn = null;
            }
            if (StdOut != null)
            {
                try
                {
                    StdOut.Close();
                }
                catch (System.IO.IOException)
                {
                }
                StdOut = null;
            }
            if (StdErr != null)
            {
                try
                {
                    StdErr.Close();
                }
                catch (System.IO.IOException)
                {
                }
                StdErr = null;
            }
        }

        public string GetStdOutText()
        {
            return StdOutText;
        }

        public void SendText(string text)
        {
            WriteText(text);
        }

        public abstract void WriteText(string text);

        public abstract void OnStdErr(byte[] data);

        public abstract void OnStdOut(byte[] data);

        public bool HasOutputFilter()
        {
            return (OutputFilter != null);
        }

        public void EnableOutputFilter(bool enabled)
        {
            if (enabled)
            {
                OutputFilter = new EscapeSequenceFilter();
            }
            else
            {
                OutputFilter = null;
            }
        }

        public string GetCommandEol()
        {
            return CommandEol;
        }

        public void SetCommandEol(string eol)
        {
            CommandEol = (eol != null ? eol : "");
        }

        public string GetTerminalType()
        {
            return TerminalType;
        }

        public void SetTerminalType(string type)
        {
            TerminalType = type;
        }

        /// <summary>
        /// Decodes EncodedTerminalModes into op=value entries joined by commas, stopping at the
        /// first zero opcode. A byte 5, the four bytes of the value 1 and a closing zero give 5=1;
        /// the default single zero byte gives an empty string.
        /// </summary>
        public string GetTerminalModes()
        {
            ByteBuffer3 buffer = new ByteBuffer3(EncodedTerminalModes);
            byte opcode = 0;
            FileSystem.CharAccumulator builder = new FileSystem.CharAccumulator();
            while ((opcode = buffer.ReadByte()) != 0)
            {
                if (builder.Length > 0)
                {
                    builder.Append(",");
                }
                builder.Append((opcode.ToString() + "=" + buffer.ReadUInt32().ToString()));
            }
            return builder.GetText();
        }

        /// <summary>
        /// Encodes op=value entries separated by commas back into bytes and always ends with a zero
        /// byte. An entry with opcode 0 stops the loop, so any later entries are dropped.
        /// byte.Parse and int.Parse throw on text that is not a number or is out of range, so an
        /// opcode above 255 fails.
        /// </summary>
        public void SetTerminalModes(string modes)
        {
            string[] entries = ByteArrayHelper.Split(modes, ",", true);
            ByteBuffer3 buffer = new ByteBuffer3();
            for (int i = 0; i < entries.Length; i++)
            {
                string[] pair = ByteArrayHelper.Split(entries[i], "=", true);
                byte opcode = byte.Parse(pair[0]);
                if (opcode == 0)
                {
                    break;
                }
                buffer.WriteByte(opcode);
                buffer.WriteUInt32(int.Parse(pair[1]));
            }
            buffer.WriteByteValue(0);
            EncodedTerminalModes = buffer.ToArray();
        }

        public int GetExitStatus()
        {
            return ExitStatus;
        }

        public string GetExitSignal()
        {
            return ExitSignal;
        }

        public void SendRaw(byte[] data)
        {
            QueueInput(data);
        }

        public void SendString(string text)
        {
            QueueInput(ByteArrayHelper.GetBytes(text, GetCharset()));
        }

        /// <summary>
        /// With a channel the bytes are sent at once; without one they become StdIn, replacing any
        /// stream already set there.
        /// </summary>
        public void QueueInput(byte[] data)
        {
            if (Channel != null)
            {
                Channel.SendBytesRange(data, 0, data.Length);
                return;
            }
            StdIn = new FileSystem.ByteArrayStream(data);
        }

        /// <summary>
        /// Unlike QueueInput, this needs Channel to be set.
        /// </summary>
        public void SendChunk(byte[] data, int offset, int length)
        {
            Channel.SendBytesRange(data, offset, length);
        }

        public void SetStdIn(FileSystem.ByteStream stream)
        {
            StdIn = stream;
        }

        public void SetStdOut(FileSystem.ByteStream stream)
        {
            StdOut = stream;
        }

        public void SetStdErr(FileSystem.ByteStream stream)
        {
            StdErr = stream;
        }

        /// <summary>
        /// Sends StdIn through Channel in BufferLength chunks until Read returns 0, so Channel must
        /// be set whenever StdIn is. An IOException becomes a CngException with IoErrorCode that
        /// keeps the original exception.
        /// </summary>
        protected internal void PumpStdIn()
        {
            if (StdIn != null)
            {
                try
                {
                    int read = 0;
                    byte[] buffer = new byte[BufferLength];
                    while ((read = StdIn.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        Channel.SendBytesRange(buffer, 0, read);
                    }
                }
                catch (System.IO.IOException ex)
                {
                    string message = "Could not send std in to executing command: " + CngException.GetMessage(ex);
                    throw new CngException(ex, IoErrorCode, message);
                }
            }
        }

        /// <summary>
        /// Sends a whole file as input. Without a channel, or once close has been sent, the name is
        /// only stored in PendingStdInFile. Otherwise each chunk is sent and logged with the
        /// running total; when AbortError is set, the loop stops after the chunk just sent and the
        /// finish message is not logged.
        /// </summary>
        protected internal void SendStdInFile(string fileName)
        {
            if ((Channel == null) || (Channel.IsCloseSent()))
            {
                PendingStdInFile = fileName;
                return;
            }
            FileSystem.FileReader reader = null;
            bool aborted = false;
            try
            {
                reader = new FileSystem.FileReader(fileName);
                int read = 0;
                long total = 0;
                byte[] buffer = new byte[BufferLength];
                LogInfo(("[StdInFile] Start sending \"" + fileName + "\"."));
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Channel.SendBytesRange(buffer, 0, read);
                    total += read;
                    LogInfo(("[StdInFile] " + total.ToString() + " bytes sent for \"" + fileName + "\"."));
                    if (AbortError != null)
                    {
                        LogInfo("[StdInFile] " + AbortError.GetDescription());
                        aborted = true;
                        break;
                    }
                }
                if (!aborted)
                {
                    LogInfo(("[StdInFile] Finish sending \"" + fileName + "\"."));
                }
            }
            catch (System.IO.IOException ex)
            {
                throw new CngException(IoErrorCode, ("An I/O exception has occurred: " +
                                      CngException.GetMessage(ex)));
            }
            finally
            {
                // The reader is closed whatever happened, with any close failure ignored, and
                // PendingStdInFile is cleared even when sending failed.
                if (reader != null)
                {
                    try
                    {
                        reader.Close();
                    }
                    catch (System.Exception)
                    {
                    }
                    reader = null;
                }
                PendingStdInFile = "";
            }
        }

        /// <summary>
        /// Local fields are reset and streams closed before the base reset runs.
        /// </summary>
        public override void Reset()
        {
            ResetFields();
            base.Reset();
        }

        public void Send(string text)
        {
            SendText(text);
        }

        /// <summary>
        /// Data that arrives while there is no channel is dropped, unlike QueueInput, which keeps
        /// it.
        /// </summary>
        public override void OnData(byte[] data)
        {
            WriteToChannel(data, 0, data.Length);
        }

        public virtual void WriteToChannel(byte[] data, int offset, int length)
        {
            if (Channel != null)
            {
                Channel.SendBytesRange(data, offset, length);
            }
        }

        public override void Close()
        {
            CloseChannel();
        }

        /// <summary>
        /// Handles a setting by name: a bare name reads the value and returns it as text, and a
        /// name with a value sets it and returns an empty string. Booleans read back as
        /// bool.ToString gives them, True or False. StdInFile acts only when it has a value; a bare
        /// StdInFile, like any unknown name, goes to the base class.
        /// </summary>
        protected internal override string HandleChannelRequest(ConfigItem item)
        {
            if (item.NameEquals("CommandEOL"))
            {
                if (item.IsBareName())
                {
                    return GetCommandEol();
                }
                else
                {
                    SetCommandEol(item.GetValue());
                }
            }
            else if (item.NameEquals("TerminalModes"))
            {
                if (item.IsBareName())
                {
                    return GetTerminalModes();
                }
                else
                {
                    SetTerminalModes(item.GetValue());
                }
            }
            else if (item.NameEquals("EncodedTerminalModes"))
            {
                if (item.IsBareName())
                {
                    return ByteArrayHelper.BytesToString(EncodedTerminalModes);
                }
                else
                {
                    EncodedTerminalModes = ByteArrayHelper.StringToBytes(item.GetValue());
                }
            }
            else if (item.NameEquals("TerminalWidth"))
            {
                if (item.IsBareName())
                {
                    return TerminalWidth.ToString() ?? "";
                }
                else
                {
                    TerminalWidth = item.GetIntValue();
                }
            }
            else if (item.NameEquals("TerminalHeight"))
            {
                if (item.IsBareName())
                {
                    return TerminalHeight.ToString() ?? "";
                }
                else
                {
                    TerminalHeight = item.GetIntValue();
                }
            }
            else if (item.NameEquals("TerminalUsePixel"))
            {
                if (item.IsBareName())
                {
                    return TerminalUsePixel.ToString() ?? "";
                }
                else
                {
                    TerminalUsePixel = item.GetBoolValue();
                }
            }
            else if ((item.NameEquals("StdInFile")) && (item.IsBareName() == false))
            {
                SendStdInFile(item.GetValue());
            }
            else if (item.NameEquals("DisconnectOnChannelClose"))
            {
                if (item.IsBareName())
                {
                    return DisconnectOnChannelClose.ToString() ?? "";
                }
                else
                {
                    DisconnectOnChannelClose = item.GetBoolValue();
                }
            }
            else if (item.NameEquals("UseTerminal"))
            {
                if (item.IsBareName())
                {
                    return UseTerminal.ToString() ?? "";
                }
                else
                {
                    UseTerminal = item.GetBoolValue();
                }
            }
            else if (item.NameEquals("TerminalType"))
            {
                if (item.IsBareName())
                {
                    return GetTerminalType();
                }
                else
                {
                    // TerminalType alone takes the raw value; the other settings use GetValue.
                    SetTerminalType(item.GetRawValue());
                }
            }
            else
            {
                return base.HandleChannelRequest(item);
            }
            return "";
        }

        /// <summary>
        /// Resets the per-run output state and base buffers; streams and settings are kept.
        /// </summary>
        internal void ClearOutput()
        {
            StdOutText = "";
            ChannelClosed = false;
            ClearBuffers();
        }

        /// <summary>
        /// Closure of any other channel is ignored. ChannelClosed is set before the pulse on
        /// SyncRoot, so a thread woken there sees it set; the connection is then dropped if
        /// DisconnectOnChannelClose is true.
        /// </summary>
        protected internal override void OnChannelClose(SshChannel channel)
        {
            if (Object.ReferenceEquals(channel, Channel))
            {
                ChannelClosed = true;
                PlatformUtil.PulseAll(SyncRoot);
                if (DisconnectOnChannelClose)
                {
                    Disconnect();
                }
            }
        }

        /// <summary>
        /// StdOut receives the raw bytes, while OnStdOut gets them after the escape filter when one
        /// is enabled. A failed write logs a warning and drops StdOut, so later data skips StdOut
        /// but still reaches OnStdOut.
        /// </summary>
        protected internal override void OnChannelData(SshChannel channel, ByteBuffer3 packet)
        {
            if (Object.ReferenceEquals(channel, Channel))
            {
                byte[] data = packet.ReadBlob();
                if (StdOut != null)
                {
                    try
                    {
                        StdOut.WriteBytes(data, 0, data.Length);
                    }
                    catch (System.IO.IOException ex)
                    {
                        Log(WarningLevel, ("Could not write to StdOutStream: " +
                                   CngException.GetMessage(ex)));
                        StdOut = null;
                    }
                }
                if (OutputFilter != null)
                {
                    data = OutputFilter.Filter(data);
                }
                OnStdOut(data);
            }
        }

        /// <summary>
        /// Only extended data type 1 is passed on, by the same path as OnChannelData but to StdErr
        /// and OnStdErr; any other type is logged as a warning and dropped.
        /// </summary>
        protected internal override void OnExtendedData(SshChannel channel, ByteBuffer3 packet)
        {
            if (Object.ReferenceEquals(channel, Channel))
            {
                int dataType = packet.ReadUInt32();
                if (dataType == 1)
                {
                    byte[] data = packet.ReadBlob();
                    if (StdErr != null)
                    {
                        try
                        {
                            StdErr.WriteBytes(data, 0, data.Length);
                        }
                        catch (System.IO.IOException ex)
                        {
                            Log(WarningLevel, ("Could not write to StdErrStream: " +
                                       CngException.GetMessage(ex)));
                            StdErr = null;
                        }
                    }
                    if (OutputFilter != null)
                    {
                        data = OutputFilter.Filter(data);
                    }
                    OnStdErr(data);
                    return;
                }
                Log(WarningLevel, ("Unexpected channel extended data type: " +
                           dataType.ToString() + "."));
            }
        }

        /// <summary>
        /// For this channel, exit-status stores its 32-bit value, and exit-signal reads a string, a
        /// bool, a UTF-8 string and another string, keeping only the UTF-8 string in ExitSignal. A
        /// keepalive request gets false when HandlesKeepAlive is true; every other request,
        /// including those for other channels, gets true.
        /// </summary>
        protected internal override void OnChannelRequest(SshChannel channel, string requestType, ByteBuffer3 packet, bool[] reply)
        {
            if (Object.ReferenceEquals(channel, Channel))
            {
                if (requestType.Equals("exit-status"))
                {
                    ExitStatus = packet.ReadUInt32();
                }
                else if (requestType.Equals("exit-signal"))
                {
                    packet.ReadStringDefault();
                    packet.ReadBool();
                    ExitSignal = packet.ReadStringWithEncoding("UTF-8");
                    packet.ReadStringDefault();
                }
                else if ((HandlesKeepAlive()) && (requestType.Equals("keepalive@openssh.com")))
                {
                    reply[0] = false;
                    return;
                }
            }
            reply[0] = true;
        }

        /// <summary>
        /// NulChar is declared first, so static initialization sets it before NulBytes is computed
        /// from it; swapping the two would pass null to StringToBytes.
        /// </summary>
        protected internal static string NulChar = "\0";
        protected internal static byte[] NulBytes = ByteArrayHelper.StringToBytes(NulChar);
    }
}

/*
 * Encodes and decodes the transport parameters exchanged during the handshake, and tracks
 * connection ids. TransportParameters writes the local values through a FrameBuffer as identifier
 * and value entries, skipping some that match defaults. Deserialize reads a peer's list back,
 * resetting several fields first and skipping identifiers it does not handle. ConnectionIdSet
 * holds a local and a remote ConnectionIdEntry, each created with 8 random bytes, plus a list of
 * remote ids ordered by sequence number that can be retired below a given number.
 */
namespace Sftp
{
    internal class TransportParameters
    {
        /// <summary>
        /// Identifiers of the known parameters; Serialize and Deserialize use the literal numbers,
        /// which match these values.
        /// </summary>
        public const int ParamOriginalDestinationConnectionId = 0;
        public const int ParamMaxIdleTimeout = 1;
        public const int ParamStatelessResetToken = 2;
        public const int ParamMaxUdpPayloadSize = 3;
        public const int ParamInitialMaxData = 4;
        public const int ParamInitialMaxStreamDataBidiLocal = 5;
        public const int ParamInitialMaxStreamDataBidiRemote = 6;
        public const int ParamInitialMaxStreamDataUni = 7;
        public const int ParamInitialMaxStreamsBidi = 8;
        public const int ParamInitialMaxStreamsUni = 9;
        public const int ParamAckDelayExponent = 10;
        public const int ParamMaxAckDelay = 11;
        public const int ParamDisableActiveMigration = 12;
        public const int ParamPreferredAddress = 13;
        public const int ParamActiveConnectionIdLimit = 14;
        public const int ParamInitialSourceConnectionId = 15;

        public const int ParamRetrySourceConnectionId = 16;
        /// <summary>
        /// DefaultAckDelayExponent and DefaultMaxAckDelay decide whether Serialize writes those two
        /// parameters.
        /// </summary>
        public const int DefaultAckDelayExponent = 3;
        public const int DefaultMaxAckDelay = 25;
        public bool DisableActiveMigration;
        /// <summary>
        /// Starts with a reserved parameter whose identifier has the form 27 + 31·N and whose
        /// contents are random, which Deserialize would skip as unknown. The rest follows in a
        /// fixed order. max_ack_delay, ack_delay_exponent, disable_active_migration, the reset
        /// token and both connection ids are written only when they differ from a default or are
        /// present.
        /// </summary>
        public byte[] Serialize()
        {
            FrameBuffer buffer = new FrameBuffer();
            var reservedId = 27 + 31 * HexFormatter.RandomInt(100);
           
            var reservedLength = HexFormatter.RandomInt(ParamRetrySourceConnectionId);
            buffer.WriteVarInt(reservedId);
            buffer.WriteVarInt(reservedLength);
            buffer.WriteBytes(BigNumberHelper.RandomBytes(reservedLength));
            buffer.WriteVarIntPair(5, InitialMaxStreamDataBidiLocal);
            buffer.WriteVarIntPair(6, InitialMaxStreamDataBidiRemote);
            buffer.WriteVarIntPair(7, InitialMaxStreamDataUni);
            buffer.WriteVarIntPair(4, InitialMaxData);
            buffer.WriteVarIntPair(8, InitialMaxStreamsBidi);
            buffer.WriteVarIntPair(9, InitialMaxStreamsUni);

            buffer.WriteVarIntPair(1, MaxIdleTimeout);
            buffer.WriteVarIntPair(3, MaxUdpPayloadSize);

            if (MaxAckDelay != DefaultMaxAckDelay)
            {
                buffer.WriteVarIntPair(11, MaxAckDelay);
            }

            if (AckDelayExponent != 3)
            {
                buffer.WriteVarIntPair(10, (long)AckDelayExponent);
            }

            // disable_active_migration carries no value, so only its identifier and a zero length
            // are written.
            if (DisableActiveMigration)
            {
                buffer.WriteVarInt(12);
                buffer.WriteVarInt(0);
            }

            // The reset token is written only when it is exactly 16 bytes long; an empty token is
            // omitted.
            if (StatelessResetToken.Length == ParamRetrySourceConnectionId)
            {
                buffer.WriteVarInt(2);
                buffer.WriteVarInt(16);
                buffer.WriteBytes(StatelessResetToken);
            }

            if (OriginalDestinationConnectionId.Length > 0)
            {
                buffer.WriteVarInt(0);
                buffer.WriteLengthPrefixedBytes(OriginalDestinationConnectionId);
            }

            buffer.WriteVarIntPair(14, ActiveConnectionIdLimit);


            if (InitialSourceConnectionId.Length > 0)
            {
                buffer.WriteVarInt(15);
                buffer.WriteLengthPrefixedBytes(InitialSourceConnectionId);
            }

            return buffer.ToArray();
        }

        /// <summary>
        /// Resets the numeric limits to 0, except MaxUdpPayloadSize, which becomes 65527, so an
        /// absent parameter reads as that value. AckDelayExponent, MaxAckDelay,
        /// DisableActiveMigration and the byte-array fields are not reset and keep their previous
        /// values when absent. Each entry starts with a varint identifier, and the loop runs until
        /// the buffer is used up.
        /// </summary>
        public void Deserialize(byte[] data)
        {
            FrameBuffer reader = new FrameBuffer(data);
            MaxIdleTimeout = 0;
            MaxUdpPayloadSize = 65527;
            InitialMaxData = 0;
            InitialMaxStreamDataBidiLocal = 0;
            InitialMaxStreamDataBidiRemote = 0;
            InitialMaxStreamDataUni = 0;
            InitialMaxStreamsBidi = 0;
            InitialMaxStreamsUni = 0;
            ActiveConnectionIdLimit = 0;

            while (reader.Remaining() > 0)
            {
                var id = (int)reader.ReadVarInt();
                switch (id)
                {
                    case 0:
                        OriginalDestinationConnectionId = reader.ReadBytes(ReadParameterLength(reader));
                        break;
                    case 1:
                        MaxIdleTimeout = (int)reader.ReadLengthPrefixedVarInt();
                        break;
                    case 2:
                        StatelessResetToken = reader.ReadBytes(ReadParameterLength(reader));
                        break;
                    case 3:
                        MaxUdpPayloadSize = (int)reader.ReadLengthPrefixedVarInt();
                        break;
                    case 4:
                        InitialMaxData = (int)reader.ReadLengthPrefixedVarInt();
                        break;
                    case 5:
                        InitialMaxStreamDataBidiLocal = (int)reader.ReadLengthPrefixedVarInt();
                        break;
                    case 6:
                        InitialMaxStreamDataBidiRemote = (int)reader.ReadLengthPrefixedVarInt();
                        break;
                    case 7:
                        InitialMaxStreamDataUni = (int)reader.ReadLengthPrefixedVarInt();
                        break;
                    case 8:
                        InitialMaxStreamsBidi = (int)reader.ReadLengthPrefixedVarInt();
                        break;
                    case 9:
                        InitialMaxStreamsUni = (int)reader.ReadLengthPrefixedVarInt();
                        break;
                    case 10:
                        AckDelayExponent = (int)reader.ReadLengthPrefixedVarInt();
                        break;
                    case 11:
                        MaxAckDelay = (int)reader.ReadLengthPrefixedVarInt();
                        break;
                    case 12:
                        // The length of disable_active_migration must be zero; anything else
                        // throws a CryptoException.
                        if (reader.ReadVarInt() != 0)
                        {
                            throw new CryptoException(-1, "wrong length for disable_active_migration");
                        }
                        DisableActiveMigration = true;
                        break;
                    // preferred_address is read and discarded.
                    case 13:
                        reader.ReadBytes(ReadParameterLength(reader));
                        break;
                    case 14:
                        ActiveConnectionIdLimit = (int)reader.ReadLengthPrefixedVarInt();
                        break;
                    case 15:
                        InitialSourceConnectionId = reader.ReadBytes(ReadParameterLength(reader));
                        break;
                    case 16:
                        RetrySourceConnectionId = reader.ReadBytes(ReadParameterLength(reader));
                        break;
                    // Unknown identifiers, including reserved ones, are skipped by their length.
                    default:
                        {
                            var length = ReadParameterLength(reader);
                            var skipped = reader.ReadBytes(length);

                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Reads a varint length and throws a CryptoException if it is negative or longer than the
        /// bytes left, so ReadBytes is never asked for more than the buffer holds.
        /// </summary>
        private static int ReadParameterLength(FrameBuffer reader)
        {
            var length = reader.ReadVarInt();
            if (length < 0 || length > reader.Remaining())
            {
                throw new CryptoException(-1, "transport parameter length exceeds remaining data");
            }
            return (int)length;
        }

        /// <summary>
        /// Applies the same values as the field initializers below to an existing instance.
        /// </summary>
        public void SetDefaults()
        {
            OriginalDestinationConnectionId = ConnectionDefaults.EmptyBytes;
            MaxIdleTimeout = 30000;
            StatelessResetToken = ConnectionDefaults.EmptyBytes;
            MaxUdpPayloadSize = 1252;
            InitialMaxData = 786432;
            InitialMaxStreamDataBidiLocal = 524288;
            InitialMaxStreamDataBidiRemote = 524288;
            InitialMaxStreamDataUni = 524288;
            InitialMaxStreamsBidi = 100;
            InitialMaxStreamsUni = 100;
            AckDelayExponent = 3;
            MaxAckDelay = 26;
            DisableActiveMigration = false;
            ReservedFlag = 0;
            ActiveConnectionIdLimit = 4;
            InitialSourceConnectionId = ConnectionDefaults.EmptyBytes;
        }


        public override string ToString()
        {
            return ("original_destination_connection_id(" + HexFormatter.ToHex(OriginalDestinationConnectionId) + ") max_idle_timeout(" + MaxIdleTimeout + ") stateless_reset_token(" + HexFormatter.ToHex(StatelessResetToken) + ") max_udp_payload_size(" + MaxUdpPayloadSize + ") initial_max_data(" + InitialMaxData + ") initial_max_stream_data_bidi_local(" + InitialMaxStreamDataBidiLocal + ") initial_max_stream_data_bidi_remote(" + InitialMaxStreamDataBidiRemote + ") initial_max_stream_data_uni(" + InitialMaxStreamDataUni + ") initial_max_streams_bidi(" + InitialMaxStreamsBidi + ") initial_max_streams_uni(" + InitialMaxStreamsUni + ") ack_delay_exponent(" + AckDelayExponent + ") max_ack_delay(" + MaxAckDelay + ") disable_active_migration(" + DisableActiveMigration + ") preferred_address(...) active_connection_id_limit(" + ActiveConnectionIdLimit + ") initial_source_connection_id(" + HexFormatter.ToHex(InitialSourceConnectionId) + ") retry_source_connection_id(" + HexFormatter.ToHex(RetrySourceConnectionId) + ")");
        }

        public byte[] OriginalDestinationConnectionId = ConnectionDefaults.EmptyBytes;

        public int MaxIdleTimeout = 30000;

        public byte[] StatelessResetToken = ConnectionDefaults.EmptyBytes;

        public int MaxUdpPayloadSize = 1252;

        public int InitialMaxData = 786432;

        public int InitialMaxStreamDataBidiLocal = 524288;

        public int InitialMaxStreamDataBidiRemote = 524288;

        public int InitialMaxStreamDataUni = 524288;

        public int InitialMaxStreamsBidi = 100;

        public int InitialMaxStreamsUni = 100;

        public int AckDelayExponent = 3;

        /// <summary>
        /// 26 differs from DefaultMaxAckDelay (25), so Serialize writes max_ack_delay unless this
        /// value is changed to 25.
        /// </summary>
        public int MaxAckDelay = 26;

        public int ActiveConnectionIdLimit = 4;

        public byte[] InitialSourceConnectionId = ConnectionDefaults.EmptyBytes;

        public byte[] RetrySourceConnectionId = ConnectionDefaults.EmptyBytes;

        public int ReservedFlag;
    }

    /// <summary>
    /// Holds the current local and remote connection ids; remoteIds keeps remote entries sorted by
    /// SequenceNumber, starting with the initial remote id at sequence 0.
    /// </summary>
    internal class ConnectionIdSet
    {
        private Runtime2.ObjectList localIds = new Runtime2.ObjectList();
        private Runtime2.ObjectList remoteIds = new Runtime2.ObjectList();
        private ConnectionIdEntry localId;
        private ConnectionIdEntry remoteId;
        private long retirePriorTo = 0;
        private byte[] previousDestinationId = ConnectionDefaults.EmptyBytes;

        public ConnectionIdSet()
        {
            localId = CreateConnectionId();
            remoteId = CreateConnectionId();
            localIds.Add(localId);
            remoteIds.Add(remoteId);
        }

        /// <summary>
        /// GetSourceConnectionId and GetLocalConnectionId both return the local id's bytes.
        /// </summary>
        public byte[] GetSourceConnectionId()
        {
            return localId.Bytes;
        }
        public byte[] GetDestinationConnectionId()
        {
            return remoteId.Bytes;
        }

        public byte[] GetLocalConnectionId()
        {
            return localId.Bytes;
        }

        public byte[] GetPreviousDestinationConnectionId()
        {
            return previousDestinationId;
        }

        /// <summary>
        /// Replaces the remote id's bytes in place and keeps the old bytes as the previous
        /// destination. Passing the current bytes changes nothing. Because remoteId is also the
        /// first entry added to remoteIds, that list sees the new bytes too.
        /// </summary>
        public void UpdateDestinationConnectionId(byte[] connectionId)
        {
            if (ByteBuffer.AreEqual(connectionId, remoteId.Bytes))
            {
                return;
            }
            previousDestinationId = remoteId.Bytes;
            remoteId.Bytes = connectionId;
        }

        /// <summary>
        /// Inserts before the first entry with a higher sequence number, keeping the list
        /// ascending; an equal sequence number goes after existing ones, so duplicates are kept.
        /// Example: sequences 0, 2, 5 and a new 3 give 0, 2, 3, 5.
        /// </summary>
        public void AddRemoteConnectionId(byte[] connectionId, long sequenceNumber)
        {
            for (var index = 0; index < remoteIds.Count; index++)
            {
                ConnectionIdEntry entry = (ConnectionIdEntry)remoteIds[index];
                if (entry.SequenceNumber > sequenceNumber)
                {
                    remoteIds.Insert(new ConnectionIdEntry(connectionId, sequenceNumber), index);
                    return;
                }
            }

            remoteIds.Add(new ConnectionIdEntry(connectionId, sequenceNumber));
        }

        /// <summary>
        /// Requests below the current retirePriorTo are ignored, so the limit only moves up.
        /// Example: with entries 0, 1, 2 and a limit of 2, entries 0 and 1 are marked retired and 2
        /// is left as is.
        /// </summary>
        public void RetireConnectionIds(long sequenceNumber)
        {
            if (sequenceNumber < retirePriorTo)
            {
                return;
            }
            retirePriorTo = sequenceNumber;
            for (var index = 0; index < remoteIds.Count; index++)
            {
                ConnectionIdEntry entry = (ConnectionIdEntry)remoteIds[index];
                // The list is sorted, so the loop can stop at the first entry at or above the limit.
                // Every entry below it becomes StateRetired (3).
                if (entry.SequenceNumber >= sequenceNumber)
                {
                    break;
                }
                entry.State = 3;
            }
        }
        /// <summary>
        /// Linear search returning the first index whose bytes match, or -1.
        /// </summary>
        private int IndexOfBytes(Runtime2.ObjectList list, byte[] connectionId)
        {
            for (var index = 0; index < list.Count; index++)
            {
                if (((ConnectionIdEntry)list[index]).Matches(connectionId))
                {
                    return index;
                }
            }

            return -1;
        }
        /// <summary>
        /// Linear search returning the first index with the given sequence number, or -1.
        /// </summary>
        private int IndexOfSequenceNumber(Runtime2.ObjectList list, long sequenceNumber)
        {
            for (var index = 0; index < list.Count; index++)
            {
                if (((ConnectionIdEntry)list[index]).SequenceNumber == sequenceNumber)
                {
                    return index;
                }
            }

            return -1;
        }
        /// <summary>
        /// Each new id is 8 random bytes with sequence number 0.
        /// </summary>
        private ConnectionIdEntry CreateConnectionId()
        {
            return new ConnectionIdEntry(BigNumberHelper.RandomBytes(8));
        }
    }

    /// <summary>
    /// One connection id with its sequence number. State starts at 0 (StateNew), and
    /// RetireConnectionIds sets it to StateRetired.
    /// </summary>
    internal class ConnectionIdEntry
    {
        public byte[] Bytes;
        public long SequenceNumber;
        public int State;

        public const int StateNew = 0;
        public const int StateActive = 1;
        public const int StatePending = 2;
        public const int StateRetired = 3;

        public ConnectionIdEntry(byte[] connectionId)
        {
            Bytes = connectionId;
        }

        public ConnectionIdEntry(byte[] connectionId, long sequenceNumber)
        {
            Bytes = connectionId;
            SequenceNumber = sequenceNumber;
        }

        /// <summary>
        /// Compares byte by byte; returns false when either array is null or the lengths differ.
        /// </summary>
        public bool Matches(byte[] other)
        {
            if (Bytes == null || other == null || Bytes.Length != other.Length)
            {
                return false;
            }

            for (var index = 0; index < other.Length; index++)
            {
                if (Bytes[index] != other[index])
                {
                    return false;
                }
            }
            return true;
        }

    }

}

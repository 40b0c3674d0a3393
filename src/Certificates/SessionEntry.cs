/*
 * Records one cached session, made of its id, secret, optional ticket and creation time, and
 * decides whether it is still valid. SessionCache keys entries by EncodeId of the id and uses
 * IsValid and IsOlderThan to expire and prune them.
 */
using System;

namespace Certificates
{
    internal class SessionEntry
    {
        /// <summary>
        /// Measured in milliseconds, so this is ten hours; it limits entries that have no ticket.
        /// </summary>
        public const long MaxLifetime = 36000000L;
        private byte[] _id;
        private byte[] _secret;
        private long _created;
        private string _host;
        private long _lifetimeSeconds;
        private long _ageOffset;
        private byte[] _extraData = ConfigurableProvider.EmptyBytes;
        private byte[] _ticket = ConfigurableProvider.EmptyBytes;
        private int _protocol;
        /// <summary>
        /// Leaves the ticket empty, so IsValid applies MaxLifetime to entries built this way.
        /// </summary>
        public SessionEntry(byte[] id, byte[] secret)
        {
            _id = id;
            _secret = secret;
            _created = FileSystem.StreamUtil.CurrentMillis();
        }
        public void Initialize(byte[] id, byte[] secret, byte[] ticket, long lifetimeSeconds, string host)
        {
            Initialize(id, secret, ticket, lifetimeSeconds, 0L, ConfigurableProvider.EmptyBytes, host, 0);
        }
        /// <summary>
        /// Replaces every field and restarts the creation time, so validity and age count from this
        /// call.
        /// </summary>
        public void Initialize(byte[] id, byte[] secret, byte[] ticket, long lifetimeSeconds, long ageOffset, byte[] extraData, string host, int protocol)
        {
            _id = id;
            _secret = secret;
            _created = FileSystem.StreamUtil.CurrentMillis();
            _host = host;
            _lifetimeSeconds = lifetimeSeconds;
            _ageOffset = ageOffset;
            _extraData = extraData;
            _ticket = ticket;
            _protocol = protocol;
        }
        public byte[] GetId()
        {
            return _id;
        }
        public byte[] GetSecret()
        {
            return _secret;
        }
        /// <summary>
        /// True when an age offset or extra data was supplied; the five-argument Initialize sets
        /// neither, so entries made through it return false.
        /// </summary>
        public bool IsResumable()
        {
            return _ageOffset > 0L || _extraData.Length > 0;
        }
        public byte[] GetTicket()
        {
            return _ticket;
        }
        public byte[] GetExtraData()
        {
            return _extraData;
        }
        /// <summary>
        /// Milliseconds since creation plus the age offset: 5000 ms elapsed with an offset of 2000
        /// gives 7000.
        /// </summary>
        public long GetAge()
        {
            return FileSystem.StreamUtil.CurrentMillis() - _created + _ageOffset;
        }

        public int GetProtocol()
        {
            return _protocol;
        }
        public void SetHost(string host)
        {
            _host = host;
        }
        public bool MatchesHost(string host)
        {
            return host != null && host.Equals(_host);
        }
        public string GetIdText()
        {
            return EncodeId(_id);
        }
        /// <summary>
        /// With a ticket the limit is the ticket's own lifetime, so 7200 seconds means valid until
        /// 7,200,000 ms after creation. Without a ticket, a null or empty id is never valid, and
        /// other entries last MaxLifetime.
        /// </summary>
        public bool IsValid()
        {
            if (_ticket.Length > 0)
            {
                return FileSystem.StreamUtil.CurrentMillis() < _created + _lifetimeSeconds * 1000L;
            }
            if (_id == null || _id.Length == 0)
            {
                return false;
            }
            return FileSystem.StreamUtil.CurrentMillis() < _created + MaxLifetime;
        }
        /// <summary>
        /// A null other counts as newer, so the first entry Prune checks becomes its starting
        /// oldest.
        /// </summary>
        public bool IsOlderThan(SessionEntry other)
        {
            if (other == null)
            {
                return true;
            }
            return _created < other._created;
        }
        public static string EncodeId(byte[] id)
        {
            return StringUtil.AsciiToString(Base64.Encode(id, true));
        }
        /// <summary>
        /// Compares lengths first, then the bytes one by one, stopping at the first difference.
        /// </summary>
        public bool MatchesId(byte[] id)
        {
            if (id.Length != _id.Length)
            {
                return false;
            }
            for (int i = 0; i < id.Length; i++)
            {
                if (id[i] != _id[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}

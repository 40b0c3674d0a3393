/*
 * Splits a payload into raw IPv4 or IPv6 packets with at most 1024 data bytes each. The
 * constructor copies the payload into a buffer and fills one header template, chosen by the length
 * of the source address. Each GetNextPacket call removes the next chunk from the front of the
 * buffer, updates the template and the running offset, and serializes header plus data through the
 * Build methods. Callers keep calling until it returns null, which happens once the buffer is
 * empty. The instance is therefore single-use, and the order of calls fixes each fragment's
 * offset.
 */
using System;
namespace App.Crypto.Support
{
	internal class PacketFragmenter
	{
		private struct Ipv6Header
		{
			public byte TrafficClass;
			public int PayloadLength;
			public byte NextHeader;
			public byte HopLimit;
			public byte[] SourceAddress;
			public byte[] DestinationAddress;
		}
		private struct Ipv4Header
		{
			public byte TypeOfService;
			public int TotalLength;
			public int Identification;
			public byte FragmentFlags;
			public int FragmentOffset;
			public byte TimeToLive;
			public byte Protocol;
			public byte[] SourceAddress;
			public byte[] DestinationAddress;
		}
		private struct FragmentHeader
		{
			public byte NextHeader;
			public int FragmentOffset;
			public bool MoreFragments;
			public int Identification;
		}
		/// <summary>
		/// Data bytes per fragment. Being a multiple of 8 keeps offsets, which are counted in
		/// 8-byte units, exact, so each full fragment advances the offset by 128.
		/// </summary>
		private const int MaxFragmentSize = 1024;
		private readonly ByteBuffer _buffer = new ByteBuffer();
		private PacketFragmenter.Ipv4Header _ipv4Header;
		private PacketFragmenter.Ipv6Header _ipv6Header;
		/// <summary>
		/// Offset of the next fragment in 8-byte units, shared by both branches of GetNextPacket
		/// and only ever increased.
		/// </summary>
		private int _fragmentOffset;
		private readonly bool _dontFragment;
		private readonly int _identification;
		private readonly bool _isIpv6;
		private readonly int _protocol;
		public PacketFragmenter(byte[] payload, int typeOfService, bool dontFragment, int timeToLive, int protocol, byte[] sourceAddress, byte[] destinationAddress)
		{
			this._dontFragment = dontFragment;
			this._buffer.Write(payload);
			this._protocol = protocol;
			// Lower 32 bits of the current millisecond clock; IPv6 fragment headers carry all 32
			// bits, while the IPv4 header keeps only the low 16.
			this._identification = (int)(TextUtilities.CurrentUnixMillis() & 4294967295L);
			// A 16-byte source selects IPv6; any other length is treated as IPv4, and only the
			// first four bytes of each address are read.
			this._isIpv6 = (sourceAddress.Length == 16);
			if (this._isIpv6)
			{
				this._ipv6Header.TrafficClass = (byte)(typeOfService & 255);
				this._ipv6Header.PayloadLength = payload.Length;
				this._ipv6Header.NextHeader = (byte)(protocol & 255);
				this._ipv6Header.HopLimit = (byte)(timeToLive & 255);
				this._ipv6Header.SourceAddress = TextUtilities.Clone(sourceAddress);
				this._ipv6Header.DestinationAddress = TextUtilities.Clone(destinationAddress);
				return;
			}
			this._ipv4Header.TypeOfService = (byte)(typeOfService & 255);
			this._ipv4Header.TotalLength = 20 + payload.Length;
			this._ipv4Header.Identification = this._identification;
			this._ipv4Header.FragmentFlags = 0;
			this._ipv4Header.FragmentOffset = 0;
			this._ipv4Header.TimeToLive = (byte)(timeToLive & 255);
			this._ipv4Header.Protocol = (byte)(protocol & 255);
			this._ipv4Header.SourceAddress = TextUtilities.Clone(sourceAddress);
			this._ipv4Header.DestinationAddress = TextUtilities.Clone(destinationAddress);
		}
		public byte[] GetNextPacket()
		{
			// An empty buffer ends the sequence, so an empty payload yields null on the first
			// call.
			if (this._buffer.GetLength() == 0)
			{
				return null;
			}
			if (this._isIpv6)
			{
				// With dont-fragment set, or on a first chunk under 1024 bytes, the data goes out
				// whole without a fragment header; exactly 1024 bytes falls through and becomes a
				// single fragment with MoreFragments false.
				if (this._dontFragment || (this._fragmentOffset == 0 && this._buffer.GetLength() < MaxFragmentSize))
				{
					this._ipv6Header.PayloadLength = this._buffer.GetLength();
					byte[] data = this._buffer.ToArray();
					this._buffer.Clear();
					return this.BuildIpv6Packet(this._ipv6Header, data);
				}
				int fragmentLength = (this._buffer.GetLength() > MaxFragmentSize) ? MaxFragmentSize : this._buffer.GetLength();
				PacketFragmenter.FragmentHeader fragmentHeader = default(PacketFragmenter.FragmentHeader);
				fragmentHeader.NextHeader = (byte)this._protocol;
				fragmentHeader.FragmentOffset = this._fragmentOffset;
				fragmentHeader.Identification = this._identification;
				// Example: 2500 bytes give fragments of 1024 (offset 0, more), 1024 (offset 128,
				// more) and 452 (offset 256, last).
				fragmentHeader.MoreFragments = (this._buffer.GetLength() > MaxFragmentSize);
				this._fragmentOffset += fragmentLength / 8;
				byte[] fragmentData = this._buffer.Slice(0, fragmentLength);
				this._buffer.DeleteRange(0, fragmentLength);
				return this.BuildIpv6FragmentPacket(this._ipv6Header, fragmentHeader, fragmentData);
			}
			else
			{
				int dataLength = 0;
				// With dont-fragment set, the whole remaining buffer is sent in one packet with
				// flag value 2, which BuildIpv4Packet shifts into the DF bit.
				if (this._dontFragment)
				{
					dataLength = this._buffer.GetLength();
					this._ipv4Header.FragmentFlags = 2;
					this._ipv4Header.FragmentOffset = 0;
				}
				else
				{
					dataLength = ((this._buffer.GetLength() > MaxFragmentSize) ? MaxFragmentSize : this._buffer.GetLength());
					// Flag value 1 becomes the more-fragments bit after the shift by 5 in
					// BuildIpv4Packet.
					this._ipv4Header.FragmentFlags = ((this._buffer.GetLength() > MaxFragmentSize) ? (byte)1 : (byte)0);
					this._ipv4Header.FragmentOffset = this._fragmentOffset;
					this._fragmentOffset += dataLength / 8;
				}
				this._ipv4Header.TotalLength = 20 + dataLength;
				byte[] data = this._buffer.Slice(0, dataLength);
				this._buffer.DeleteRange(0, data.Length);
				return this.BuildIpv4Packet(this._ipv4Header, data);
			}
		}
		private byte[] BuildIpv4Packet(PacketFragmenter.Ipv4Header header, byte[] data)
		{
			byte[] headerBytes = new byte[20];
			// 0x45 means version 4 with a header length of five 32-bit words, matching the fixed
			// 20-byte header.
			headerBytes[0] = 69;
			headerBytes[1] = header.TypeOfService;
			headerBytes[2] = (byte)((header.TotalLength & 65280) >> 8);
			headerBytes[3] = (byte)(header.TotalLength & 255);
			headerBytes[4] = (byte)((header.Identification & 65280) >> 8);
			headerBytes[5] = (byte)(header.Identification & 255);
			// The flags fill the top three bits of byte 6, and the high bits of the 13-bit offset
			// fill the rest.
			headerBytes[6] = (byte)(header.FragmentFlags << 5 | ((header.FragmentOffset & 65280) >> 8));
			headerBytes[7] = (byte)(header.FragmentOffset & 255);
			headerBytes[8] = header.TimeToLive;
			headerBytes[9] = header.Protocol;
			headerBytes[10] = 0;
			headerBytes[11] = 0;
			headerBytes[12] = header.SourceAddress[0];
			headerBytes[13] = header.SourceAddress[1];
			headerBytes[14] = header.SourceAddress[2];
			headerBytes[15] = header.SourceAddress[3];
			headerBytes[16] = header.DestinationAddress[0];
			headerBytes[17] = header.DestinationAddress[1];
			headerBytes[18] = header.DestinationAddress[2];
			headerBytes[19] = header.DestinationAddress[3];
			byte[] packet = new byte[headerBytes.Length + data.Length];
			Array.Copy(headerBytes, 0, packet, 0, headerBytes.Length);
			Array.Copy(data, 0, packet, headerBytes.Length, data.Length);
			return packet;
		}
		private byte[] BuildIpv6Packet(PacketFragmenter.Ipv6Header header, byte[] data)
		{
			byte[] headerBytes = this.BuildIpv6Header(header);
			byte[] packet = new byte[headerBytes.Length + data.Length];
			Array.Copy(headerBytes, 0, packet, 0, headerBytes.Length);
			Array.Copy(data, 0, packet, headerBytes.Length, data.Length);
			return packet;
		}
		private byte[] BuildIpv6FragmentPacket(PacketFragmenter.Ipv6Header header, PacketFragmenter.FragmentHeader fragmentHeader, byte[] data)
		{
			// The header is a struct copy, so setting next header 44 (the fragment extension) and
			// the fragment payload length leaves the stored template unchanged for later calls.
			header.NextHeader = 44;
			byte[] fragmentHeaderBytes = this.BuildFragmentHeader(fragmentHeader);
			header.PayloadLength = fragmentHeaderBytes.Length + data.Length;
			byte[] headerBytes = this.BuildIpv6Header(header);
			byte[] packet = new byte[headerBytes.Length + fragmentHeaderBytes.Length + data.Length];
			Array.Copy(headerBytes, 0, packet, 0, headerBytes.Length);
			Array.Copy(fragmentHeaderBytes, 0, packet, headerBytes.Length, fragmentHeaderBytes.Length);
			Array.Copy(data, 0, packet, headerBytes.Length + fragmentHeaderBytes.Length, data.Length);
			return packet;
		}
		private byte[] BuildIpv6Header(PacketFragmenter.Ipv6Header header)
		{
			byte[] headerBytes = new byte[40];
			// 0x60 sets version 6. The traffic class is split across the low nibble of byte 0 and
			// the high nibble of byte 1, and the flow label bytes stay zero.
			headerBytes[0] = 96;
			headerBytes[0] |= (byte)((header.TrafficClass & 240) >> 4);
			headerBytes[1] = (byte)((header.TrafficClass & 15) << 4);
			headerBytes[4] = (byte)((header.PayloadLength & 65280) >> 8);
			headerBytes[5] = (byte)(header.PayloadLength & 255);
			headerBytes[6] = header.NextHeader;
			headerBytes[7] = header.HopLimit;
			for (int i = 0; i < 16; i++)
			{
				headerBytes[8 + i] = header.SourceAddress[i];
			}
			for (int j = 0; j < 16; j++)
			{
				headerBytes[24 + j] = header.DestinationAddress[j];
			}
			return headerBytes;
		}
		private byte[] BuildFragmentHeader(PacketFragmenter.FragmentHeader header)
		{
			byte[] headerBytes = new byte[8];
			headerBytes[0] = header.NextHeader;
			headerBytes[1] = 0;
			// Shifting by 3 places the offset above the three low flag bits, the lowest of which
			// is the more-fragments flag.
			int shiftedOffset = header.FragmentOffset << 3;
			headerBytes[2] = (byte)((shiftedOffset & 65280) >> 8);
			headerBytes[3] = (byte)(shiftedOffset & 255);
			if (header.MoreFragments)
			{
				headerBytes[3] |= 1;
			}
			headerBytes[4] = (byte)((header.Identification & 4278190080L) >> 24);
			headerBytes[5] = (byte)((header.Identification & 16711680) >> 16);
			headerBytes[6] = (byte)((header.Identification & 65280) >> 8);
			headerBytes[7] = (byte)(header.Identification & 255);
			return headerBytes;
		}
	}
}

using System;
namespace App.Crypto.Support
{
	/// <summary>
	/// Hands out one packet per GetNextPacket call until the payload is used up. Fragment offsets
	/// count in 8-byte units, so MaxFragmentSize must stay a multiple of 8. With 1024, each full
	/// fragment moves the offset by 128.
	/// </summary>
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
		private const int MaxFragmentSize = 1024;
		private readonly ByteBuffer _buffer = new ByteBuffer();
		private PacketFragmenter.Ipv4Header _ipv4Header;
		private PacketFragmenter.Ipv6Header _ipv6Header;
		private int _fragmentOffset;
		private readonly bool _dontFragment;
		private readonly int _identification;
		private readonly bool _isIpv6;
		private readonly int _protocol;
		public PacketFragmenter(byte[] payload, int typeOfService, bool dontFragment, int timeToLive, int protocol, byte[] sourceAddress, byte[] destinationAddress)
		{
			this._dontFragment = dontFragment;
			this._buffer._EjA(payload);
			this._protocol = protocol;
			// Only the low 16 bits go into the IPv4 header. The IPv6 fragment header carries all
			// 32.
			this._identification = (int)(TextUtilities.CurrentUnixMillis() & 4294967295L);
			// A 16-byte source address selects IPv6. Any other length is treated as IPv4, and only
			// its first four bytes are read.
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
			// A null return means the payload has been fully sent, and every later call returns
			// null too.
			if (this._buffer.GetLength() == 0)
			{
				return null;
			}
			if (this._isIpv6)
			{
				// An IPv6 payload is sent whole when fragmentation is off, or when it is the first
				// packet and under 1024 bytes. Exactly 1024 bytes takes the fragment path as a
				// single fragment with MoreFragments false.
				if (this._dontFragment || (this._fragmentOffset == 0 && this._buffer.GetLength() < MaxFragmentSize))
				{
					this._ipv6Header.PayloadLength = this._buffer.GetLength();
					byte[] data = this._buffer.ToArray();
					this._buffer.Clear();
					return this.BuildIpv6Packet(this._ipv6Header, data);
				}
				int num = (this._buffer.GetLength() > MaxFragmentSize) ? MaxFragmentSize : this._buffer.GetLength();
				PacketFragmenter.FragmentHeader fragmentHeader = default(PacketFragmenter.FragmentHeader);
				fragmentHeader.NextHeader = (byte)this._protocol;
				fragmentHeader.FragmentOffset = this._fragmentOffset;
				fragmentHeader.Identification = this._identification;
				// This must be read before the sent bytes are removed from the buffer.
				fragmentHeader.MoreFragments = (this._buffer.GetLength() > MaxFragmentSize);
				this._fragmentOffset += num / 8;
				byte[] fragmentData = this._buffer.Slice(0, num);
				this._buffer._4jC(0, num);
				return this.BuildIpv6FragmentPacket(this._ipv6Header, fragmentHeader, fragmentData);
			}
			else
			{
				int num2 = 0;
				if (this._dontFragment)
				{
					num2 = this._buffer.GetLength();
					// Flag value 2 is Don't Fragment. The whole remaining payload goes out in one
					// packet, however large it is.
					this._ipv4Header.FragmentFlags = 2;
					this._ipv4Header.FragmentOffset = 0;
				}
				else
				{
					num2 = ((this._buffer.GetLength() > MaxFragmentSize) ? MaxFragmentSize : this._buffer.GetLength());
					// Flag value 1 is More Fragments. It is set only while more than 1024 bytes
					// remain.
					this._ipv4Header.FragmentFlags = ((this._buffer.GetLength() > MaxFragmentSize) ? (byte)1 : (byte)0);
					this._ipv4Header.FragmentOffset = this._fragmentOffset;
					this._fragmentOffset += num2 / 8;
				}
				this._ipv4Header.TotalLength = 20 + num2;
				byte[] array = this._buffer.Slice(0, num2);
				this._buffer._4jC(0, array.Length);
				return this.BuildIpv4Packet(this._ipv4Header, array);
			}
		}
		private byte[] BuildIpv4Packet(PacketFragmenter.Ipv4Header header, byte[] data)
		{
			byte[] array = new byte[20];
			// 69 is 0x45: version 4 and a header length of five 32-bit words, which is 20 bytes.
			array[0] = 69;
			array[1] = header.TypeOfService;
			array[2] = (byte)((header.TotalLength & 65280) >> 8);
			array[3] = (byte)(header.TotalLength & 255);
			array[4] = (byte)((header.Identification & 65280) >> 8);
			array[5] = (byte)(header.Identification & 255);
			// The 3 flag bits sit above the top 5 bits of the 13-bit offset.
			array[6] = (byte)(header.FragmentFlags << 5 | ((header.FragmentOffset & 65280) >> 8));
			array[7] = (byte)(header.FragmentOffset & 255);
			array[8] = header.TimeToLive;
			array[9] = header.Protocol;
			// The header checksum stays zero.
			array[10] = 0;
			array[11] = 0;
			array[12] = header.SourceAddress[0];
			array[13] = header.SourceAddress[1];
			array[14] = header.SourceAddress[2];
			array[15] = header.SourceAddress[3];
			array[16] = header.DestinationAddress[0];
			array[17] = header.DestinationAddress[1];
			array[18] = header.DestinationAddress[2];
			array[19] = header.DestinationAddress[3];
			byte[] array2 = new byte[array.Length + data.Length];
			Array.Copy(array, 0, array2, 0, array.Length);
			Array.Copy(data, 0, array2, array.Length, data.Length);
			return array2;
		}
		private byte[] BuildIpv6Packet(PacketFragmenter.Ipv6Header header, byte[] data)
		{
			byte[] array = this.BuildIpv6Header(header);
			byte[] array2 = new byte[array.Length + data.Length];
			Array.Copy(array, 0, array2, 0, array.Length);
			Array.Copy(data, 0, array2, array.Length, data.Length);
			return array2;
		}
		private byte[] BuildIpv6FragmentPacket(PacketFragmenter.Ipv6Header header, PacketFragmenter.FragmentHeader fragmentHeader, byte[] data)
		{
			// 44 is the IPv6 Fragment header. The real protocol moves into that header's
			// NextHeader byte.
			header.NextHeader = 44;
			byte[] array = this.BuildFragmentHeader(fragmentHeader);
			// The IPv6 payload length counts the 8-byte fragment header plus the data.
			header.PayloadLength = array.Length + data.Length;
			byte[] array2 = this.BuildIpv6Header(header);
			byte[] array3 = new byte[array2.Length + array.Length + data.Length];
			Array.Copy(array2, 0, array3, 0, array2.Length);
			Array.Copy(array, 0, array3, array2.Length, array.Length);
			Array.Copy(data, 0, array3, array2.Length + array.Length, data.Length);
			return array3;
		}
		private byte[] BuildIpv6Header(PacketFragmenter.Ipv6Header header)
		{
			byte[] array = new byte[40];
			// 96 is 0x60, version 6. The traffic class is split across the low nibble of byte 0
			// and the high nibble of byte 1.
			array[0] = 96;
			array[0] |= (byte)((header.TrafficClass & 240) >> 4);
			array[1] = (byte)((header.TrafficClass & 15) << 4);
			array[4] = (byte)((header.PayloadLength & 65280) >> 8);
			array[5] = (byte)(header.PayloadLength & 255);
			array[6] = header.NextHeader;
			array[7] = header.HopLimit;
			for (int i = 0; i < 16; i++)
			{
				array[8 + i] = header.SourceAddress[i];
			}
			for (int j = 0; j < 16; j++)
			{
				array[24 + j] = header.DestinationAddress[j];
			}
			return array;
		}
		private byte[] BuildFragmentHeader(PacketFragmenter.FragmentHeader header)
		{
			byte[] array = new byte[8];
			array[0] = header.NextHeader;
			array[1] = 0;
			// Shifting left by 3 leaves the low 3 bits free for the flags. For offset 128: 1024
			// gives bytes 0x04 0x00, and the M bit ORs into bit 0.
			int num = header.FragmentOffset << 3;
			array[2] = (byte)((num & 65280) >> 8);
			array[3] = (byte)(num & 255);
			if (header.MoreFragments)
			{
				array[3] |= 1;
			}
			array[4] = (byte)((header.Identification & 4278190080L) >> 24);
			array[5] = (byte)((header.Identification & 16711680) >> 16);
			array[6] = (byte)((header.Identification & 65280) >> 8);
			array[7] = (byte)(header.Identification & 255);
			return array;
		}
	}
}

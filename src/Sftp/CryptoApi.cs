/*
 * Holds numeric flags, bit fields and dotted-decimal OID strings, plus helpers that split RSA
 * private keys into byte arrays and open a system certificate store. ReadKeyBlob copies a raw key
 * blob into unmanaged memory and maps its two headers onto structs. It then checks the key's magic
 * value and slices the key parts in fixed order, each sized from the header's bit length.
 * ParseRsaKeyFromDer gets the same parts from DER input by element index. Both can reverse each
 * part's byte order, and both report bad input as CryptoException code 280.
 */
using System;
using System.Runtime.InteropServices;
using nsoftware.Sys.Internal.Public;

namespace Sftp {
	internal class CryptoApi {
		internal const string UnifiedSecurityProviderName = "Microsoft Unified Security Protocol Provider";

		/// <summary>
		/// Single-bit masks from 0x80 down to 0x01. Bit02Secondary and Bit01Secondary carry the
		/// same values as Bit02 and Bit01, so a match by value cannot tell them apart.
		/// </summary>
		internal const int Bit80 = 0x00000080;
		internal const int Bit40 = 0x00000040;
		internal const int Bit20 = 0x00000020;
		internal const int Bit10 = 0x00000010;
		internal const int Bit08 = 0x00000008;
		internal const int Bit04 = 0x00000004;
		internal const int Bit02 = 0x00000002;
		internal const int Bit02Secondary = 0x00000002;
		internal const int Bit01 = 0x00000001;
		internal const int Bit01Secondary = 0x00000001;
		internal const int Value2 = 0x00000002;
		internal const int Value16 = 0x00000010;

        /// <summary>
        /// These are 1 &lt;&lt; 16 and 1 &lt;&lt; 17, both above the low 16 bits.
        /// </summary>
        internal const int Value65536 = 0x00010000;
        internal const int Value131072 = 0x00020000;

        internal const int One = 0x00000001;
        internal const int Two = 0x00000002;
        internal const int Four = 0x00000004;
        internal const int Eight = 0x00000008;
        internal const int Value32768 = 0x00008000;

        internal const int OneSecondary = 0x00000001;

        internal const int Six = 0x00000006;

        internal const int Seven = 7;

		internal const int EightSecondary = 8;
		internal const int Nine = 9;
		internal const int Ten = 10;
		internal const int Eleven = 11;

		// predefined OIDs
		internal const string OidPkcs = "1.2.840.113549";
		/// <summary>
		/// Each OID child extends its parent's text. For example, OidPkcs1Rsa is OidPkcs1 plus
		/// ".1", and OidRsaEncryption adds one more ".1" to that.
		/// </summary>
		internal const string OidPkcs1 = "1.2.840.113549.1";
		internal const string OidDigestAlgorithms = "1.2.840.113549.2";
		internal const string OidEncryptionAlgorithms = "1.2.840.113549.3";
		internal const string OidPkcs1Rsa = "1.2.840.113549.1.1";
		internal const string OidPkcs1Hash = "1.2.840.113549.1.2";
		internal const string OidPkcs1Signature = "1.2.840.113549.1.3";
		internal const string OidPkcs1Four = "1.2.840.113549.1.4";
		internal const string OidPkcs1Five = "1.2.840.113549.1.5";
		internal const string OidPkcs1Six = "1.2.840.113549.1.6";
		internal const string OidPkcs7 = "1.2.840.113549.1.7";
		internal const string OidPkcs1Eight = "1.2.840.113549.1.8";
		internal const string OidPkcs9 = "1.2.840.113549.1.9";
		internal const string OidPkcs10 = "1.2.840.113549.1.10";
		internal const string OidPkcs12 = "1.2.840.113549.1.12";
		
		/// <summary>
		/// Arcs .1 through .14 under OidPkcs1Rsa, listed in numeric order of the last arc.
		/// </summary>
		internal const string OidRsaEncryption = "1.2.840.113549.1.1.1";
		internal const string OidMd2WithRsa = "1.2.840.113549.1.1.2";
		internal const string OidMd4WithRsa = "1.2.840.113549.1.1.3";
		internal const string OidMd5WithRsa = "1.2.840.113549.1.1.4";
		internal const string OidSha1WithRsa = "1.2.840.113549.1.1.5";
		internal const string OidRsaOaepEncryptionSet = "1.2.840.113549.1.1.6";
		internal const string OidRsaesOaep = "1.2.840.113549.1.1.7";
		internal const string OidMgf1 = "1.2.840.113549.1.1.8";
		internal const string OidPSpecified = "1.2.840.113549.1.1.9";
		internal const string OidRsaPss = "1.2.840.113549.1.1.10";
		internal const string OidSha256WithRsa = "1.2.840.113549.1.1.11";
		internal const string OidSha384WithRsa = "1.2.840.113549.1.1.12";
		internal const string OidSha512WithRsa = "1.2.840.113549.1.1.13";
		internal const string OidSha224WithRsa = "1.2.840.113549.1.1.14";
		internal const string OidPkcs1Three1 = "1.2.840.113549.1.3.1";

		internal const string OidPkcs7Data = "1.2.840.113549.1.7.1";
		internal const string OidPkcs7SignedData = "1.2.840.113549.1.7.2";
		internal const string OidPkcs7EnvelopedData = "1.2.840.113549.1.7.3";
		internal const string OidPkcs7SignedAndEnveloped = "1.2.840.113549.1.7.4";
		internal const string OidPkcs7Digested = "1.2.840.113549.1.7.5";
		internal const string OidPkcs7Encrypted = "1.2.840.113549.1.7.6";
		/// <summary>
		/// OidPkcs7Six holds the same string as OidPkcs7Encrypted, so a lookup by value matches
		/// both names.
		/// </summary>
		internal const string OidPkcs7Six = "1.2.840.113549.1.7.6";

		internal const string OidPkcs9Email = "1.2.840.113549.1.9.1";
		internal const string OidPkcs9Name = "1.2.840.113549.1.9.2";
		internal const string OidPkcs9ContentType = "1.2.840.113549.1.9.3";
		internal const string OidPkcs9MessageDigest = "1.2.840.113549.1.9.4";
		internal const string OidPkcs9SigningTime = "1.2.840.113549.1.9.5";
		internal const string OidPkcs9Six = "1.2.840.113549.1.9.6";
		internal const string OidPkcs9Seven = "1.2.840.113549.1.9.7";
		internal const string OidPkcs9Eight = "1.2.840.113549.1.9.8";
		internal const string OidPkcs9Nine = "1.2.840.113549.1.9.9";
		internal const string OidPkcs9Fourteen = "1.2.840.113549.1.9.14";
		internal const string OidPkcs9Fifteen = "1.2.840.113549.1.9.15";
		internal const string OidPkcs9FifteenOne = "1.2.840.113549.1.9.15.1";
		internal const string OidPkcs9SixteenThree = "1.2.840.113549.1.9.16.3";
		internal const string OidPkcs9SixteenThreeFive = "1.2.840.113549.1.9.16.3.5";
		internal const string OidPkcs9SixteenThreeSix = "1.2.840.113549.1.9.16.3.6";
		internal const string OidPkcs9SixteenThreeSeven = "1.2.840.113549.1.9.16.3.7";

		internal const string OidDigestTwoTwo = "1.2.840.113549.2.2";
		internal const string OidDigestTwoFour = "1.2.840.113549.2.4";
		internal const string OidDigestTwoFive = "1.2.840.113549.2.5";

		internal const string OidEncryptionThreeTwo = "1.2.840.113549.3.2";
		internal const string OidEncryptionThreeFour = "1.2.840.113549.3.4";
		internal const string OidEncryptionThreeSeven = "1.2.840.113549.3.7";
		internal const string OidEncryptionThreeNine = "1.2.840.113549.3.9";

		/// <summary>
		/// These roots sit outside the OidPkcs tree, so a prefix test against OidPkcs will not
		/// match the DSA OIDs below.
		/// </summary>
		internal const string OidX957 = "1.2.840.10046";
		internal const string OidX957DsaKey = "1.2.840.10046.2.1";
		internal const string OidX957Algorithms = "1.2.840.10040";
		internal const string OidDsaSignature = "1.2.840.10040.4.1";
		internal const string OidDsaSignatureSha1 = "1.2.840.10040.4.3";


		/// <summary>
		/// Plain small integers. Each Secondary name repeats the value of its unsuffixed partner,
		/// and Value162 holds 16, the same as Value16Secondary.
		/// </summary>
		internal const int Value5 = 5;
		internal const int Value6 = 6;
		internal const int Value7 = 7;
		internal const int Value8 = 8;
		internal const int Value8Secondary = 8;
		internal const int Value9 = 9;
		internal const int Value10 = 10;
		internal const int Value10Secondary = 10;
		internal const int Value11 = 11;
		internal const int Value12 = 12;
		internal const int Value13 = 13;
		internal const int Value13Secondary = 13;
		internal const int Value14 = 14;
		internal const int Value14Secondary = 14;
		internal const int Value15 = 15;
		internal const int Value15Secondary = 15;
		internal const int Value162 = 16;
		internal const int Value16Secondary = 16;

		internal const int Value3Secondary = 3;
		internal const int Value4Secondary = 4;

		internal const uint UnsignedOne = 0x00000001;
		internal const uint UnsignedTwo = 0x00000002;
		internal const uint UnsignedFour = 0x00000004;
		/// <summary>
		/// UnsignedHighMask keeps only the upper 16 bits, the half where GenerateKeyWithFlags
		/// places the key size. For example, 0x08000001 &amp; 0xFFFF0000 gives 0x08000000, and
		/// shifting that right by 16 gives 2048.
		/// </summary>
		internal const uint UnsignedHighMask = 0xFFFF0000;

		internal const int KeyOne = 1;
		internal const int KeyTwo = 2;
		internal const int KeyOneSecondary = 1;
		internal const int KeyTwoSecondary = 2;
		internal const int KeyThree = 3;
		internal const int KeyFour = 4;
		internal const int KeyFourSecondary = 4;

		internal const int KeyZero = 0;
		/// <summary>
		/// Flag67108864 is 1 &lt;&lt; 26. The rest are single bits from 1 &lt;&lt; 0 to 1 &lt;&lt;
		/// 15, and several appear twice under Flag and FlagSecondary names.
		/// </summary>
		internal const int Flag67108864 = 0x04000000;
		internal const int Flag1 = 0x00000001;
		internal const int Flag2 = 0x00000002;
		internal const int Flag4 = 0x00000004;
		internal const int Flag16 = 0x00000010;
		internal const int Flag64 = 0x00000040;
		internal const int Flag128 = 0x00000080;
		internal const int Flag256 = 0x00000100;
		internal const int Flag512 = 0x00000200;
		internal const int Flag1024 = 0x00000400;
		internal const int Flag2048 = 0x00000800;
		internal const int Flag32768 = 0x00008000;
		internal const int Flag16384 = 0x00004000;
		internal const int Flag8192 = 0x00002000;
		internal const int Flag4096 = 0x00001000;
		internal const int FlagSecondary256 = 0x00000100;
		internal const int FlagSecondary512 = 0x00000200;
		internal const int FlagSecondary1024 = 0x00000400;
		internal const int FlagSecondary2048 = 0x00000800;
		internal const int FlagSecondary4096 = 0x00001000;
		internal const uint UnsignedFlagOne = 0x0001;
		internal const uint UnsignedFlagTwo = 0x0002;
		internal const uint UnsignedOneSecondary = 0x00000001;

		// Algorithm classes
		internal const uint UnsignedTwoSecondary = 0x02;
		/// <summary>
		/// Values run from 0x02 to 0x3000, and several are ORs of others: 0x0c00 = 0x800 | 0x400,
		/// 0x3000 = 0x2000 | 0x1000 and 0xc0 = 0x80 | 0x40.
		/// </summary>
		internal const uint UnsignedThree = 0x03;
		internal const uint UnsignedFour2 = 0x04;
		internal const uint UnsignedEight = 0x08;
		internal const uint UnsignedTwelve = 0x0c;
		internal const uint UnsignedSixteen = 0x10;
		internal const uint UnsignedThirtyTwo = 0x20;
		internal const uint UnsignedFortyEight = 0x30;
		internal const uint UnsignedSixtyFour = 0x40;
		internal const uint UnsignedOneTwentyEight = 0x80;
		internal const uint UnsignedOneNinetyTwo = 0xc0;
		internal const uint UnsignedTwoFiftySix  = 0x100;
		internal const uint UnsignedFiveHundredTwelve = 0x200;
		internal const uint UnsignedSevenHundredSixtyEight = 0x300;
		internal const uint UnsignedThousandTwentyFour = 0x400;
		internal const uint UnsignedTwoThousandFortyEight = 0x800;
		internal const uint UnsignedThreeThousandSeventyTwo = 0x0c00;
		internal const uint UnsignedFourThousandNinetySix = 0x1000;
		internal const uint UnsignedEightThousandNinetyTwo = 0x2000;
		internal const uint UnsignedTwelveThousandTwoEightyEight = 0x3000;
		internal const uint UnsignedOneSixty = 0xA0;
		internal const uint UnsignedEighty = 0x50;
		internal const uint UnsignedTwoForty = 0xf0;

		// Algorithm types
		internal const uint UnsignedOneGigabyte = 0x40000000;
		/// <summary>
		/// The three values are 1, 2 and 3 shifted left by 30, so they occupy only the top two bits
		/// of a uint. 0xc0000000 is the OR of the other two.
		/// </summary>
		internal const uint UnsignedTwoGigabytes = 0x80000000;
		internal const uint UnsignedThreeGigabytes = 0xc0000000;

		/// <summary>
		/// These ushort values pack three fields: bits 13 and up come from the (n &lt;&lt; 13)
		/// group, bits 9 to 12 from the (n &lt;&lt; 9) group, and the rest are low bits. For
		/// example, 3 &lt;&lt; 13 is 24576 and 2 &lt;&lt; 9 is 1024.
		/// </summary>
		internal const ushort ShortEightThousandNinetyTwo = 1 << 13;
		internal const ushort ShortTwentyFourThousand = 3 << 13;
		internal const ushort ShortThirtyTwoThousand = 4 << 13;
		internal const ushort ShortFortyThousand = 5 << 13;
		internal const ushort ShortZero = 0;
		internal const ushort ShortOneThousand = (0 << 13)| (2 << 9);
		internal const ushort ShortOneThousandFiveHundred = (0 << 13)| (3 << 9);
		internal const ushort ShortTwoThousand = (0 << 13)| (4 << 9);
		internal const ushort ShortTwoThousandFiveHundred = (0 << 13)| (5 << 9);

		/// <summary>
		/// Masking with 7 keeps the low three bits, and every literal here is below 8, so each
		/// value equals its literal (2 &amp; 7 is 2).
		/// </summary>
		internal const ushort ShortZeroSecondary = (0 & 7);
		internal const ushort ShortTwo = (2 & 7);
		internal const ushort ShortTwoSecondary = (2 & 7);
		internal const ushort ShortOne = (1 & 7);
		internal const ushort ShortOneSecondary = (1 & 7);
		internal const ushort ShortThree = (3 & 7);

		internal const ushort ShortTwelve = 12;
		internal const ushort ShortTen = 10;
		internal const ushort ShortThreeSecondary = 3;
		internal const ushort ShortFour = 4;
		internal const ushort ShortFourSecondary = 4;

		internal const ushort ShortFourteen = 14;
		internal const ushort ShortFifteen = 15;
		internal const ushort ShortSixteen = 16;
		internal const ushort ShortSeventeen = 17;
		internal const ushort ShortTwelveSecondary = 12;
		internal const ushort ShortThirteen = 13;
		internal const ushort ShortFourteenSecondary = 14;
		/// <summary>
		/// Several values below decompose into the shifted constants above. 0xA400 is
		/// ShortFortyThousand | ShortOneThousand (40960 + 1024), 0x2400 is
		/// ShortEightThousandNinetyTwo | ShortOneThousand, and 0xAA04 is 40960 + 2560 + 4.
		/// </summary>
		internal const ushort ShortFortyThreeThousand = 0xAA04;
		internal const ushort ShortFortyOneThousand = 0xA400;
		internal const ushort ShortNineThousand = 0x2400;
		internal const ushort ShortFortyThreeThousandTwentyTwo = 0xAA02;
		internal const ushort ShortFortyFourThousand = 0xAE06;
		internal const ushort ShortThirtyTwoThousandSeventyOne = 0x8003;
		internal const ushort ShortThirtyTwoThousandSeventyTwo = 0x8004;

		/// <summary>
		/// These use the same packing. 0x6601 is (3 &lt;&lt; 13) | (3 &lt;&lt; 9) | 1, that is
		/// 24576 + 1536 + 1 = 26113, and 0x6801 is 24576 + 2048 + 1 = 26625. The 0x66xx entries
		/// differ only in their low bits.
		/// </summary>
		internal const ushort ShortTwentySixThousand = 0x6601;
		internal const ushort ShortTwentySixThousandOneFifteen = 0x6603;
		internal const ushort ShortTwentySixThousandOneFourteen = 0x6602;
		internal const ushort ShortTwentySixThousandSixHundredTwentyFive = 0x6801;
		internal const ushort ShortTwentySixThousandOneTwentyFour = 0x660C;
		internal const ushort ShortTwentySixThousandOneTwentyTwo = 0x660A;
		internal const ushort ShortTwentySixThousandOneTwentySix = 0x660E;
		internal const ushort ShortTwentySixThousandOneTwentySeven = 0x660F;
		internal const ushort ShortTwentySixThousandOneTwentyEight = 0x6610;
		internal const ushort ShortTwentySixThousandOneTwentyNine = 0x6611;
		/// <summary>
		/// These are ShortThirtyTwoThousand (4 &lt;&lt; 13 = 32768) plus 12, 13 and 14, in the same
		/// form as 0x8003 and 0x8004 above, whose low parts are 3 and 4.
		/// </summary>
		internal const ushort ShortThirtyTwoThousandSeventyEighty = 0x800C;
		internal const ushort ShortThirtyTwoThousandSeventyEightyOne = 0x800D;
		internal const ushort ShortThirtyTwoThousandSeventyEightyTwo = 0x800E;

		internal const uint AlgorithmOne = 0x01;
		internal const uint AlgorithmTwo = 0x02;
		internal const uint AlgorithmThree = 0x03;
		internal const uint AlgorithmFour = 0x04;

		internal const uint KeyTypeOne = 0x01;
		internal const uint KeyTypeTwo = 0x02;
		internal const uint KeyTypeThree = 0x03;
		internal const uint KeyTypeFour = 0x04;
		internal const uint KeyTypeFive = 0x05;
		internal const uint KeyTypeSix = 0x06;
		internal const uint KeyTypeSeven = 0x07;
		internal const uint KeyTypeEight = 0x08;
		internal const uint KeyTypeNine = 0x09;
		internal const uint KeyTypeTen = 0x0a;
		internal const uint KeyTypeEleven = 0x0b;
		internal const uint KeyTypeTwelve = 0x0c;
		internal const uint KeyTypeThirteen = 0x0d;
		internal const uint KeyTypeFourteen = 0x0e;
		internal const uint KeyTypeFifteen = 0x0f;

		internal const uint UsageOne = 0x01;
		internal const uint UsageTwo = 0x02;

		// Parses an RSA private key blob into a KEYBLOB
		internal static KEYBLOB ParseKeyBlob(byte[] source, int blobLength) {
			// Shorthand for ReadKeyBlob with reverse false, which leaves each part in the blob's
			// own byte order.
			return ReadKeyBlob(source, blobLength, false);
		}

		/// <summary>
		/// Copies blobLength bytes of source into native memory, so source must hold at least that
		/// many. ip then walks forward through the copy: both headers first, then the parts. For a
		/// 2048-bit key, modulus and private exponent take 256 bytes each and the five half-size
		/// parts take 128 each. That makes 1152 bytes after the headers, which blobLength must
		/// cover.
		/// </summary>
		internal static KEYBLOB ReadKeyBlob(byte[] source, int blobLength, bool reverse) {
			IntPtr p = Marshal.AllocHGlobal(blobLength);
			Marshal.Copy(source, 0, p, blobLength);
			long ip = p.ToInt64();

			// marshal all the parts to KEYBLOB struct
			KEYBLOB blob = new KEYBLOB();
			blob.blobheader = (BLOBHEADER)Marshal.PtrToStructure(new IntPtr(ip), typeof(BLOBHEADER));
			ip = ip + Marshal.SizeOf(blob.blobheader);
			blob.rsapubkey = (RSAPUBKEY)Marshal.PtrToStructure(new IntPtr(ip), typeof(RSAPUBKEY));
			ip = ip + Marshal.SizeOf(blob.rsapubkey);

			// A wrong magic value stops parsing before any part is sliced and surfaces as
			// CryptoException 280.
			if (blob.rsapubkey.magic != 843141970) {
				string msg = "The certificate could not be decoded: corrupt RSA key blob.";
				throw new CryptoException(280, msg);
			}
			// Order and sizes must match the blob layout: the full-length modulus, five
			// half-length values, then the full-length private exponent. Each call advances ip
			// past the bytes it copied.
			CopyBlobPart(ref ip, ref blob.modulus, blob.rsapubkey.bitlen/8, reverse);
			CopyBlobPart(ref ip, ref blob.prime1, blob.rsapubkey.bitlen/16, reverse);
			CopyBlobPart(ref ip, ref blob.prime2, blob.rsapubkey.bitlen / 16, reverse);
			CopyBlobPart(ref ip, ref blob.exponent1, blob.rsapubkey.bitlen / 16, reverse);
			CopyBlobPart(ref ip, ref blob.exponent2, blob.rsapubkey.bitlen / 16, reverse);
			CopyBlobPart(ref ip, ref blob.coefficient, blob.rsapubkey.bitlen / 16, reverse);
			CopyBlobPart(ref ip, ref blob.privateExponent, blob.rsapubkey.bitlen/8, reverse);

			Marshal.FreeHGlobal(p);
			return blob;
		}

		/// <summary>
		/// Replaces dest with a fresh array of bytelen bytes copied from address ip, then advances
		/// ip by the same amount so successive calls read adjacent regions. With reverse set, the
		/// part's bytes flip order, so 01 02 03 becomes 03 02 01.
		/// </summary>
		private static void CopyBlobPart(ref long ip, ref byte[] dest, int bytelen, bool reverse) {
			dest = new byte[bytelen];
			Marshal.Copy(new IntPtr(ip), dest, 0, bytelen);
			ip = ip + bytelen;
			if (reverse) {
				Array.Reverse(dest, 0, bytelen);
			}
		}

		// Parses a DER-encoded RSA private key into an RsaKey
		internal static CapiRsaKey ParseRsaKeyFromDer(byte[] source, bool reverse) {
			// Elements are read by position in the PKCS #1 RSAPrivateKey sequence: 0 is the
			// version (read and dropped), 1 the modulus, 2 the public exponent, 3 the private
			// exponent, 4 and 5 the primes, 6 and 7 the CRT exponents, and 8 the coefficient.
			string msg;
			// manually parse the asn1 data
			try {
				DerStream decoder = new DerStream(source);

				decoder.TrimToValue();
				decoder.ReadBytesAt(0);
				CapiRsaKey key = new CapiRsaKey();
				key.modulus = decoder.ReadBytesAt(1);
				// The public exponent is kept as a 32-bit number rather than a byte array, so it
				// is left out of the reversal below.
				key.publicExponent = (uint)(decoder.ReadUnsignedIntAt(2));
				key.privateExponent = decoder.ReadBytesAt(3);
				key.prime1 = decoder.ReadBytesAt(4);
				key.prime2 = decoder.ReadBytesAt(5);
				key.exponent1 = decoder.ReadBytesAt(6);
				key.exponent2 = decoder.ReadBytesAt(7);
				key.coefficient = decoder.ReadBytesAt(8);

				if (reverse) {
					Array.Reverse(key.modulus);
					Array.Reverse(key.privateExponent);
					Array.Reverse(key.prime1);
					Array.Reverse(key.prime2);
					Array.Reverse(key.exponent1);
					Array.Reverse(key.exponent2);
					Array.Reverse(key.coefficient);
				}
				return key;
			} catch (CryptoException e) {
				msg = string.Format("The certificate could not be decoded: {0}.", e.GetMessageText());
				throw new CryptoException(280, msg);
			}
		}

		/// <summary>
		/// Opens a store by name through CertOpenStore with the given flags. A zero handle becomes
		/// CryptoException 271 carrying the last system error text. Closing the returned handle is
		/// left to the caller.
		/// </summary>
		internal static IntPtr OpenCertStore(int storeflags, string storename) {
			IntPtr certstore = WinSSL.CertOpenStore(10, 0, IntPtr.Zero, storeflags, storename );
			if (certstore == IntPtr.Zero) {
				string msg = "Cannot open certificate store: " + NSSystem.FormatLastError();
				throw new CryptoException(271, msg);
			}
			return certstore;
		}
	

	}
}

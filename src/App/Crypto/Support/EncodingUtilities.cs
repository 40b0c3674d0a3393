/*
 * Static helpers for the crypto code. They define error, hash-id and format constants, write and
 * read fixed-width and two-byte length-prefixed values on ByteBuffer3, run one incremental hash
 * step, check characters for hex, base64 and base64url text, and encode or decode by setting up a
 * fresh Base64Encoder for each call. Failures from the platform crypto and I/O classes are
 * rethrown as CacheFormatException with the codes below. No state is kept between calls. Only
 * FinishHash expects a sequence of calls on the same hash object.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace App.Crypto.Support {
    internal class EncodingUtilities {

        /// <summary>
        /// Error codes passed to CacheFormatException. 101 to 130 run without gaps, then the
        /// numbering jumps to 500 for the last three.
        /// </summary>
        public const int ErrorInvalidKey = 101;
        public const int ErrorInvalidFormat = 102;
        public const int ErrorUnsupportedKey = 103;
        public const int ErrorIoFailure = 104;
        public const int ErrorInvalidLength = 105;
        public const int ErrorInvalidPadding = 106;
        public const int ErrorInvalidEncoding = 107;
        public const int ErrorInvalidBase64 = 108;
        public const int ErrorInvalidHex = 109;
        public const int ErrorInvalidOid = 110;
        public const int ErrorInvalidPem = 111;
        public const int ErrorInvalidDer = 112;
        public const int ErrorInvalidInteger = 113;
        public const int ErrorInvalidSequence = 114;
        public const int ErrorInvalidTag = 115;
        public const int ErrorInvalidVersion = 116;
        public const int ErrorInvalidCurve = 117;
        public const int ErrorInvalidHashName = 118;
        public const int ErrorInvalidSalt = 119;
        public const int ErrorInvalidIterations = 120;
        public const int ErrorInvalidNonce = 121;
        public const int ErrorInvalidCipher = 122;
        public const int ErrorInvalidMode = 123;
        public const int ErrorInvalidState = 124;
        public const int ErrorInvalidOffset = 125;
        public const int ErrorInvalidCounter = 126;
        public const int ErrorInvalidSize = 127;
        public const int ErrorInvalidSeed = 128;
        public const int ErrorInvalidTimestamp = 129;
        public const int ErrorInvalidLabel = 130;
        public const int ErrorUnsupportedFormat = 500;
        public const int ErrorFipsViolation = 501;
        public const int ErrorInvalidBase64Url = 502;

        /// <summary>
        /// Hash identifiers that GetHashAlgorithmName maps to names. The values run from 0 to 8, so
        /// a new id must also get a case there.
        /// </summary>
        public const int HashIdSha1 = 0;
        public const int HashIdSha224 = 1;
        public const int HashIdSha256 = 2;
        public const int HashIdSha384 = 3;
        public const int HashIdSha512 = 4;
        public const int HashIdRipemd160 = 5;
        public const int HashIdMd2 = 6;
        public const int HashIdMd5 = 7;
        public const int HashIdMd5Sha1 = 8;

        public const int FormatRaw = 0;
        public const int FormatDer = 1;
        public const int FormatPem = 2;

        /// <summary>
        /// The block size.
        /// </summary>
        public const int BufferSize = 262144;

        public const int FinalizeOperation = 2;
        public const int NoValue = -1;
        public const int ParseStateStart = 0;
        public const int ParseStateLength = 1;
        public const int ParseStateValue = 2;
        public const int ParseStateEnd = 3;

        public static long GetCurrentTimestamp() {
            return ArrayHelpers.TimeConverter._6qA(Asn1TimeCodec._8r()._by().Ticks);
        }

        /// <summary>
        /// Only count bytes are allocated, so the caller picks the width. WriteLengthPrefixed
        /// passes 2, which gives a length prefix of the same width that ReadLengthPrefixed reads
        /// back.
        /// </summary>
        public static void WriteInt64(ByteBuffer3 buffer, long val, int count) {
            Byte[] b = new Byte[count];

            TextUtilities._EwC(val, b, 0, count);
            buffer._PYB(b);
        }

        public static int ReadUInt16(Byte[] b, int offset, int length) {
            return TextUtilities._IWc(b, offset, length);
        }

        public static void WriteInt32(ByteBuffer3 buffer, int val) {
            Byte[] b;

            b = IntegerConverter._6BC(val);
            buffer._PYB(b);
        }


        /// <summary>
        /// The size check comes before the byte check, so _ZBC(0) is never reached once _F8 reports
        /// zero or less. A buffer made only of zero bytes therefore ends the loop on the size test.
        /// </summary>
        public static void TrimLeadingZeros(ByteBuffer3 buffer) {
            for (; ; ) {
                if (buffer._F8() <= 0) {
                    break;
                }

                if (buffer._ZBC(0) != 0) {
                    break;
                }
                buffer._hLc(1);
            }
        }

        /// <summary>
        /// Throws ErrorFipsViolation when EmptyData._xGC is true and returns quietly otherwise. The
        /// caller's algorithm name becomes the start of the message.
        /// </summary>
        public static void RequireNonFips(String s) {
            if (true == EmptyData._xGC) {
                throw new CacheFormatException(ErrorFipsViolation, s + " is not supported in FIPS mode.");                
            }
        }

        /// <summary>
        /// Call this with bLast false for every chunk except the last, then once with bLast true.
        /// Only that final call produces output, because the hash value is available only after
        /// TransformFinalBlock. Non-final blocks pass b as both input and output, which
        /// TransformBlock permits. A CryptographicException is wrapped whole rather than mapped to
        /// one of the codes above.
        /// </summary>
        public static void FinishHash(HashAlgorithm hash, Byte[] b, int length, bool bLast, ByteBuffer3 buffer) {
            try {
                if (bLast) {
                    hash.TransformFinalBlock(b, 0, length);

                    buffer._23A(CryptoHelper.GetHashValue(hash), CryptoHelper.GetHashSize(hash));                        
                } else {
                    hash.TransformBlock(b, 0, length, b, 0);
                }
            } catch (CryptographicException e) {
                throw new CacheFormatException(e);
            }
        }

        public static bool IsKnownAlgorithm(String s) {
            ArrayHelpers.FileMetadata file;

            file = new ArrayHelpers.FileMetadata(s);

            return file._kVc();
        }

        /// <summary>
        /// Any id outside 0 to 8 returns an empty string instead of throwing, so callers must check
        /// the result.
        /// </summary>
        public static String GetHashAlgorithmName(int type) {
            switch (type) {
                case HashIdSha1: return "SHA1";
                case HashIdSha224: return "SHA224";
                case HashIdSha256: return "SHA256";
                case HashIdSha384: return "SHA384";
                case HashIdSha512: return "SHA512";
                case HashIdRipemd160: return "RIPEMD160";
                case HashIdMd2: return "MD2";
                case HashIdMd5: return "MD5";
                case HashIdMd5Sha1: return "MD5SHA1";
                default: return "";
            }
        }

        /// <summary>
        /// Output is a two-byte length built in a scratch buffer, followed by the data. For 5 data
        /// bytes the prefix holds 5 and seven bytes are passed to sendBuffer. Two bytes can only
        /// express lengths up to 65535.
        /// </summary>
        public static void WriteLengthPrefixed(ByteBuffer3 sendBuffer, ByteBuffer3 data) {
            ByteBuffer3 buffer;

            buffer = new ByteBuffer3();
            WriteInt64(buffer, data._F8(), sizeof(UInt16));
            sendBuffer._s4(buffer._VXb(), buffer._F8());
            sendBuffer._s4(data._VXb(), data._F8());
        }


        /// <summary>
        /// Reads the two-byte length at offset 0, hands decodedData the bytes from offset 2 with
        /// that length, then calls _hLc with length + 2 so the count covers prefix and payload.
        /// Example: a prefix of 5 yields 5 data bytes and a count of 7.
        /// </summary>
        public static void ReadLengthPrefixed(ByteBuffer3 recvBuffer, ByteBuffer3 decodedData) {
            int MPILength;

            MPILength = ReadUInt16(recvBuffer._VXb(), 0, 2);
            decodedData._23A(recvBuffer._T3A(2), MPILength);
            recvBuffer._hLc(MPILength + 2);
        }

        public static void ReadBigInteger(Byte[] b, int i, ByteBuffer3 buffer) {
            buffer._SiB(TextUtilities._erC(TextUtilities._a9(8, b, 0, i, true)));
        }

        public static void WriteStringBytes(Byte[] b, int i, String s, ByteBuffer3 buffer) {
            buffer._PYB(TextUtilities._ZVB(b, s));
        }

        public static void WriteEncodedString(String name, String value, ByteBuffer3 buffer) {
            buffer._PYB(TextUtilities._46A(TextUtilities._cpA(name), value));
        }

        public static bool IsAlphanumeric(char c) {
            if (c >= 'a' && c <= 'z' ||
                c >= 'A' && c <= 'Z' ||
                c >= '0' && c <= '9') {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Odd-length input returns without touching buffer and without an error. Callers that need
        /// validation should call IsHexString first.
        /// </summary>
        public static void ParseHex(String s, ByteBuffer3 buffer) {
            if (s.Length % 2 != 0) {
                return;
            }

            buffer._PYB(TextUtilities._oqc(8, TextUtilities._cpA(s)));
        }

        /// <summary>
        /// Requires even length and only 0-9, a-f and A-F. An empty string passes both checks and
        /// returns true.
        /// </summary>
        public static bool IsHexString(String s) {
            if (s.Length % 2 != 0) {
                return false;
            }

            foreach (char c in s) {
                if ((c >= 'a' && c <= 'f') ||
                    (c >= 'A' && c <= 'F') ||
                    (c >= '0' && c <= '9')) {
                    // No problem.
                } else {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The result is inverted: false means the prepared text starts with the PEM marker
        /// "-----BEGIN", and true means it does not.
        /// </summary>
        public static bool IsNotPemEncoded(String s) {
            ByteBuffer3 buffer = new ByteBuffer3();

            buffer._SiB(s);
            buffer._pqC();
            buffer._QJc();

            if (buffer._I0A("-----BEGIN")) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only the message of the CryptographicException is carried into the new exception, under
        /// ErrorInvalidKey.
        /// </summary>
        public static AsymmetricAlgorithm LoadAsymmetricKey(String name) {
            try {
                return CryptoHelper.CreateAsymmetricAlgorithm(name);
            } catch (CryptographicException e) {
                throw new CacheFormatException(ErrorInvalidKey, e.Message);
            }
        }

        public static void ComputeHash(Byte[] data, int offset, int length, ByteBuffer3 buffer) {
            buffer._PYB(TextUtilities._bbA(8, data, offset, length));
        }

        public static void DecodeBase64StringAlt(String data, ByteBuffer3 buffer) {
            Byte[] dataByte;

            dataByte = TextUtilities._cpA(data);
            DecodeBase64BytesAlt(dataByte, 0, dataByte.Length, buffer);
        }


        /// <summary>
        /// Uses the _yu/_QBd(2)/_ymc sequence with mode 14. Any CacheFormatException from _QBd is
        /// swallowed, and whatever _ymc then returns is still passed to destBuffer.
        /// </summary>
        public static void DecodeBase64BytesAlt(Byte[] data, int offset, int length, ByteBuffer3 destBuffer) {
            Base64Encoder encoding = new Base64Encoder(null, new object());
            encoding._baC(false);
            encoding._1J(false);
            encoding._yu(data, offset, length);
            encoding._k1B(14);

            try {
                encoding._QBd(2);
            } catch (CacheFormatException) {
                //do nothing
            }

            destBuffer._PYB(encoding._ymc());
        }

        /// <summary>
        /// Passes mode 14 directly, the same value GetEncoderMode returns for encoding 3.
        /// </summary>
        public static void DecodeBase64UrlString(String data, ByteBuffer3 destBuffer) {
            Byte[] dataByte;
            dataByte = TextUtilities._cpA(data);
            DecodeBase64Core(dataByte, 0, dataByte.Length, 14, destBuffer);
        }

        public static void DecodeBase64UrlBytes(Byte[] data, int offset, int length, ByteBuffer3 destBuffer) {
            DecodeBase64Core(data, offset, length, 14, destBuffer);
        }


        /// <summary>
        /// The character check rejects '=', so base64url text that carries padding fails here with
        /// ErrorInvalidBase64Url before any decoding.
        /// </summary>
        public static void DecodeBase64UrlChecked(String data, ByteBuffer3 destBuffer) {
            if (IsBase64UrlText(data) == false) {
                throw new CacheFormatException(ErrorInvalidBase64Url, "Invalid character in base64url string.");
            }

            DecodeBase64UrlString(data, destBuffer);
        }

        /// <summary>
        /// Same path as the base64url decoders, but with mode 1, the value GetEncoderMode returns
        /// for encoding 1.
        /// </summary>
        public static void DecodeBase64String(String data, ByteBuffer3 destBuffer) {
            Byte[] dataByte;
            dataByte = TextUtilities._cpA(data);
            DecodeBase64Core(dataByte, 0, dataByte.Length, 1, destBuffer);
        }

        /// <summary>
        /// encoding here is already an encoder mode, not an encoding number for GetEncoderMode. As
        /// in DecodeBase64BytesAlt, a CacheFormatException from _QBd(1) is caught, and _AU() is
        /// passed to destBuffer regardless.
        /// </summary>
        public static void DecodeBase64Core(Byte[] data, int offset, int length, int encoding, ByteBuffer3 destBuffer) {
            Base64Encoder base64Encoding = new Base64Encoder(null, new object());

            base64Encoding._5VB(data, offset, length);

            base64Encoding._k1B(encoding);

            try {
                base64Encoding._QBd(1);
            } catch (CacheFormatException) {
            }

            destBuffer._PYB(base64Encoding._AU());
        }

        // This function does not check the length of padding characters.
        public static bool IsBase64Text(String s) {
            int i, length;
            bool bValid;
            char c = '\0';

            // A null or empty string skips the loop and counts as valid base64 text.
            if (s == null) {
                length = 0;
            } else {
                length = s.Length;
            }

            // c is updated only while no '=' has been seen, so after the first '=' every later
            // character must be '='. "ab==" returns true and "ab=c" returns false.
            for (i = 0; i < length; i++) {
                if (c == '=') {
                    if (s[i] != '=') {
                        return false;
                    }
                } else {
                    c = s[i];
                    bValid = c >= 'a' && c <= 'z' ||
                             c >= 'A' && c <= 'Z' ||
                             c >= '0' && c <= '9' ||
                             c == '+' ||
                             c == '/' ||
                             c == '=';
                    if (!bValid) {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Allows only letters, digits, '-' and '_'. Null and empty input return true, and '=' is
        /// rejected.
        /// </summary>
        public static bool IsBase64UrlText(String s) {
            int i, length;

            if (s == null) {
                length = 0;
            } else {
                length = s.Length;
            }

            for (i = 0; i < length; i++) {
                char c = s[i];

                bool bValid = c >= 'a' && c <= 'z' ||
                              c >= 'A' && c <= 'Z' ||
                              c >= '0' && c <= '9' ||
                              c == '-' ||
                              c == '_';
                if (bValid == false) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps encoding numbers 1, 2 and 3 to encoder modes 1, 8 and 14. Any other value gives -1,
        /// which the callers turn into ErrorUnsupportedFormat. Encoding 0 is handled by the callers
        /// before this is reached.
        /// </summary>
        private static int GetEncoderMode(int encoding) {
            if (encoding == 1) {
                return 1;
            } else if (encoding == 2) {
                return 8;
            } else if (encoding == 3) {
                return 14;
            } else {
                return -1;
            }
        }

        /// <summary>
        /// Encodes the whole of outbuf, from offset 0 for _CoA() bytes, and passes the result to
        /// quotedPrintableDataLog._2QB.
        /// </summary>
        public static void EncodeToStream(ByteTransform outbuf, int encoding, ByteTransform quotedPrintableDataLog) {
            quotedPrintableDataLog._2QB(EncodeBytes(encoding, outbuf._sLA(), 0, outbuf._CoA()));
        }

        /// <summary>
        /// Encoding 0 bypasses the encoder and goes to TextUtilities._ltb. Unlike the decoders,
        /// this method lets a CacheFormatException from _QBd(1) propagate.
        /// </summary>
        public static Byte[] EncodeBytes(int encoding, Byte[] inbuf, int offset, int count) {
            int e;

            if (encoding == 0) {
                return TextUtilities._ltb(inbuf, offset, count);
            }

            e = GetEncoderMode(encoding);
            if(e == -1) {
                throw new CacheFormatException(ErrorUnsupportedFormat, "Unsupported encoding format.");
            }

            Base64Encoder enc = new Base64Encoder(null, new object());
            enc._5VB(inbuf, offset, count);
            enc._k1B(e);
            enc._QBd(1);
            return enc._AU();
        }
                
        /// <summary>
        /// Differs from EncodeBytes in its encoder call sequence: _1J(true), then _yu, _QBd(2) and
        /// _ymc. The encoding-number handling and its errors are the same.
        /// </summary>
        public static Byte[] EncodeBytesPadded(int encoding, Byte[] inbuf, int offset, int count) {
            int e;

            if(encoding == 0) {
                return TextUtilities._ltb(inbuf, offset, count);
            }

            e = GetEncoderMode(encoding);
            if (e == -1) {
                throw new CacheFormatException(ErrorUnsupportedFormat, "Unsupported encoding format.");
            }

            Base64Encoder enc = new Base64Encoder(null, new object());
            enc._1J(true);
            enc._yu(inbuf, offset, count);
            enc._k1B(e);
            enc._QBd(2);
            return enc._ymc();
        }

        /// <summary>
        /// Returns the _XKb field of a FileMetadata built from path. No parsing happens in this
        /// method itself.
        /// </summary>
        public static long ParseLongValue(String path) {
            ArrayHelpers.FileMetadata file;

            file = new ArrayHelpers.FileMetadata(path);

            return file._XKb;
        }

        /// <summary>
        /// Reads chunks until _fb returns zero or less, passing each chunk's filled length to _s4.
        /// Only the filled part of the reused array is passed on. An IOException becomes
        /// ErrorIoFailure, and any other exception type propagates unchanged.
        /// </summary>
        public static void CopyStreamTo(ArrayHelpers.DataStream reader, ByteBuffer3 readBuffer) {
            int length = 0;
            Byte[] data = new Byte[EncodingUtilities.BufferSize];

            try {
                while ((length = reader._fb(data)) > 0) {
                    readBuffer._s4(data, length);
                }
            } catch (IOException e) {
                throw new CacheFormatException(ErrorIoFailure, "An I/O exception has occurred: " + CacheFormatException._IiA(e));
            }
        }
    }
}

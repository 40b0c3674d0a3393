/*
 * Holds an error record and a wrapper for one indexed file-system entry, then builds a family of
 * block-cipher transforms on ICryptoTransform. BlockTransform.TransformBlock checks bounds and
 * trims the count to whole blocks for block modes. TransformBlocks then dispatches on the cipher
 * mode to per-mode routines, which the encrypt and decrypt subclasses override. Every routine
 * stages data through the shared ra buffer, calls the single-block step j() or T(), and keeps
 * chaining state across calls in rb, plus rj and q for ciphertext stealing and rm for counter
 * mode. TransformFinalBlock adds or strips padding on the last call, and BlockEncryptor and
 * BlockDecryptor supply the key schedule for a fixed 16-byte block. The AuthenticatedCipher pair
 * bypass the mode routines by setting ri, handing each span to a Zg object and doing the work
 * through NR.E in TransformFinalBlock.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
namespace CbfsConnect
{
    /// <summary>
    /// Carries a code, a kind, a target string and a numeric value; the value lives in the F field
    /// of a nested details object rather than in a field of its own.
    /// </summary>
    internal class ErrorRecord
    {
        internal int Code;

        [StructLayout(LayoutKind.Auto)]
        internal struct Entry
        {
            internal oQV Value;
        }
        #region data1
        /// <summary>
        /// GetValue and SetValue read and write details.F, so each record keeps its value in its
        /// own details object.
        /// </summary>
        public virtual long GetValue() { return details.F; } public virtual void SetValue(long a) { long b = a; details.F = b; }
        public virtual int GetKind() { return kind; } public virtual void SetKind(int a) { kind = a; }
        public virtual string GetTarget() { return target; } public virtual void SetTarget(string a) { target = a; }
        #endregion
        #region data2
        /// <summary>
        /// Builds the copy through the setters, so value, kind and target are copied but Code is
        /// not and stays 0 in the clone.
        /// </summary>
        public virtual object Clone() { object b = new ErrorRecord(); (b as ErrorRecord).SetValue(GetValue()); (b as ErrorRecord).SetKind(GetKind()); (b as ErrorRecord).SetTarget(GetTarget()); return b as ErrorRecord; }
        /// <summary>
        /// Returns null for every record here, so callers must expect a null text.
        /// </summary>
        public virtual string GetText() { return null; }
        #endregion data2
        #region private data
        /// <summary>
        /// target starts as an empty string rather than null, and details is created with the
        /// record and never reassigned, so GetValue never meets a null details object.
        /// </summary>
        string target = ""; callback.CBFSConnect.CbfsErrorEventArgs.b details = new callback.CBFSConnect.CbfsErrorEventArgs.b();
        int kind;
        #endregion private data
    }

    /// <summary>
    /// Each override forwards to an indexed getter or setter on the CbfsFileSystem, passing the
    /// index kept in state.O; nothing is cached, so every call reaches the file system.
    /// </summary>
    internal class FileSystemItem : oos
    {
        [StructLayout(LayoutKind.Auto)]
        internal struct Link
        { internal Mt First; internal x Second; }
        private ps.q state;
        internal sealed class Chunk
        { internal byte[] Data; }
        public FileSystemItem(CbfsFileSystem a, int b)
        {
            state = new ps.q();
            // O is set to -1 and then replaced by b two statements later, so the stored index is
            // always the constructor's b.
            int none = -1; state.O = none;
            IDisposable c = a; state.v = (CbfsFileSystem)c;
            int d = b; state.O = d;
        }
        public override bool fQ() { return state.v.Pinned(state.O); }
        public override void fT(bool a) { state.v.Pinned(state.O, a); }
        public override string fd() { return state.v.Alias(state.O); }
        public override void fW(string a) { state.v.Alias(state.O, a); }
        public override int fS() { return state.v.Step(state.O); }
        public override void fI(int a) { state.v.Step(state.O, a); }
        public override string fO() { return state.v.Route(state.O); }
        public override void fu(string a) { state.v.Route(state.O, a); }
    }
}

namespace CbfsConnect
{
    internal abstract partial class BlockTransform : ICryptoTransform, IDisposable
    {
        /// <summary>
        /// CipherMode defines no member with this value, so counter mode is carried as a cast
        /// integer and compared by value throughout.
        /// </summary>
        internal const CipherMode CounterMode = (CipherMode)6;

        /// <summary>
        /// The IV is cloned so later chaining updates to rb leave the caller's array alone. ra is
        /// the one-block work buffer, rj holds up to two blocks held back for ciphertext stealing
        /// with q counting its bytes, and rm counts the bytes already used from the current counter
        /// keystream block.
        /// </summary>
        protected BlockTransform(byte[] iv, int blockSize, int outputBlockSize, CipherMode mode, PaddingMode padding, int feedbackSize)
        {
            qj = blockSize;
            qo = outputBlockSize;
            A = feedbackSize;
            re = mode;
            rg = padding;
            rb = iv != null ? (byte[])iv.Clone() : null;
            ra = new byte[qj];
            rj = new byte[qj * 2];
            q = 0;
            rm = 0;
        }
        public virtual bool CanTransformMultiple() { return qi; }
        public virtual bool CanReuse() { return d; }
        public virtual bool CanTransformMultipleBlocks { get { return CanTransformMultiple(); } }
        public virtual bool CanReuseTransform { get { return CanReuse(); } }
        public virtual int GetInputBlockSize() { return qj; }
        public virtual int GetOutputBlockSize() { return qo; }
        public virtual int InputBlockSize { get { return GetInputBlockSize(); } }
        public virtual int OutputBlockSize { get { return GetOutputBlockSize(); } }
        /// <summary>
        /// Only marks the object disposed through g; a second call returns at once, and no buffers
        /// are cleared here.
        /// </summary>
        protected virtual void Dispose(bool c) { if (g) return; else g = true; }
        ~BlockTransform() { Dispose(false); }
        public void Dispose() { Dispose(true); }
        /// <summary>
        /// Bounds are checked against the caller's count before it is trimmed, so a partial tail
        /// passes the check and is then left unprocessed.
        /// </summary>
        public int TransformBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            if (inputOffset + count > input.Length) throw new Exception("Input offset and length combination goes beyond bounds of array.");
            if (outputOffset + count > output.Length) throw new Exception("Output offset and length combination goes beyond bounds of array.");
            // With ri set, the whole span goes to G with no mode handling; NV implementers report
            // 0 bytes written because their G writes nothing to output.
            if (ri)
            {
                G(input, inputOffset, count, output, outputOffset);
                return this is NV ? 0 : count;
            }
            // Block modes round count down to whole blocks: count 40 with qj 16 becomes 32, and 32
            // is returned. CFB, OFB and counter mode without padding keep any length.
            if (re != CipherMode.CFB && re != CipherMode.OFB)
            {
                if (re != CounterMode || rg != PaddingMode.None)
                    count = (count / qj) * qj;
            }
            return TransformBlocks(input, inputOffset, count, output, outputOffset);
        }
        public int TransformBlocks(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            if (re == CipherMode.ECB) j(input, inputOffset, count, output, outputOffset);
            else if (re == CipherMode.CBC) T(input, inputOffset, count, output, outputOffset);
            else if (re == CipherMode.OFB)
            {
                if (A == 8) I(input, inputOffset, count, output, outputOffset);
                else W(input, inputOffset, count, output, outputOffset);
            }
            else if (re == CipherMode.CFB)
            {
                if (A == 8) f(input, inputOffset, count, output, outputOffset);
                else u(input, inputOffset, count, output, outputOffset);
            }
            else if (re == CipherMode.CTS) return BufferCts(input, inputOffset, count, output, outputOffset);
            else if (re == CounterMode) m(input, inputOffset, count, output, outputOffset);
            return count;
        }
        /// <summary>
        /// Processes all but the last stretch of data with the CBC routine T and holds that stretch
        /// back in rj for the final call. When anything is processed, the held part ends with
        /// between qj + 1 and 2 * qj bytes. Example with qj 16: q 0 and count 40 gives processed
        /// 16, writes one block and keeps 24 bytes; a later count of 5 with q 24 gives 0 and only
        /// appends, making q 29.
        /// </summary>
        protected int BufferCts(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            Array combined;
            int processed = 0;
            while ((q + count - processed) > 2 * qj)
                processed += qj;
            if (processed > 0)
            {
                combined = new byte[q + count];
                Array.Copy(rj, 0, combined, 0, q);
                Array.Copy(input, inputOffset, (combined as byte[]), q, count);
                T(combined as byte[], 0, processed, output, outputOffset);
                q = ((combined as byte[]).Length - processed);
                Array.Copy((combined as byte[]), processed, rj, 0, q);
            }
            else { Array.Copy(input, inputOffset, rj, q, count); q += count; }
            return processed;
        }
        /// <summary>
        /// Adds one to c as a big-endian number: a byte that wraps from 0xFF to 0 carries into the
        /// byte on its left, and the loop stops at the first byte that does not wrap. For example,
        /// 00 FF becomes 01 00, and all 0xFF bytes become all zeros.
        /// </summary>
        protected void IncrementCounter(byte[] c)
        {
            for (int w = c.Length - 1; w >= 0; w--)
            {
                c[w] = (byte)((c[w] + 1) & 0xff);
                if (c[w] != 0) break;
            }
        }
    }
}

namespace CbfsConnect
{
    internal abstract partial class BlockEncryptTransform : BlockTransform
    {
        protected BlockEncryptTransform(byte[] iv, int blockSize, int outputBlockSize, CipherMode mode, PaddingMode padding, int feedbackSize)
            : base(iv, blockSize, outputBlockSize, mode, padding, feedbackSize)
        { }
        #region basics
        /// <summary>
        /// Each block is copied into ra, run through j() and copied out; cp is expected to be a
        /// whole number of blocks, as TransformBlock and TransformFinalBlock arrange.
        /// </summary>
        protected override void j(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            while (cp > 0)
            {
                Array.Copy(co, ci, ra, 0, qj);
                ci += qj;
                j();
                Array.Copy(ra, 0, ro, ri, qj);
                ri += qj;
                cp -= qj;
            }
        }
        /// <summary>
        /// ra starts as the chaining value rb, and each plaintext block is XORed into it before
        /// j(). The last output block is saved back to rb so the next call continues the chain.
        /// </summary>
        protected override void T(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            Array.Copy(rb, 0, ra, 0, qj);
            while (cp > 0)
            {
                for (int k = 0; k < qj; k++)
                    ra[k] ^= co[ci++];
                j();
                Array.Copy(ra, 0, ro, ri, qj);
                ri += qj;
                cp -= qj;
            }
            Array.Copy(ra, 0, rb, 0, qj);
        }
        /// <summary>
        /// ra is run through j() again for every block whatever the input, and only min(cp, qj)
        /// keystream bytes are XORed, so a short tail is allowed. rb receives the whole last
        /// keystream block, so bytes left unused in a partial block are skipped by the next call.
        /// </summary>
        protected override void W(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            Array.Copy(rb, 0, ra, 0, qj);
            while (cp > 0)
            {
                j();
                int min = Math.Min(cp, qj);
                for (int k = 0; k < min; k++, cp--)
                    ro[ri++] = (byte)(ra[k] ^ co[ci++]);
            }
            Array.Copy(ra, 0, rb, 0, qj);
        }
        /// <summary>
        /// temp keeps the register as it was before j(). After each output byte the register shifts
        /// left one byte, and its last byte becomes the keystream byte ra[0]. The last byte is set
        /// before the shift copy overwrites ra[0], so the two steps can't be swapped.
        /// </summary>
        protected override void I(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            Array.Copy(rb, 0, ra, 0, qj);
            Array temp = new byte[qj];
            while (cp > 0)
            {
                Array.Copy(ra, 0, temp as byte[], 0, qj);
                j();
                ro[ri++] = (byte)(ra[0] ^ co[ci++]);
                cp--;
                ra[qj - 1] = ra[0];
                Array.Copy((temp as byte[]), 1, ra, 0, qj - 1);
            }
            Array.Copy(ra, 0, rb, 0, qj);
        }
        /// <summary>
        /// Uses the same shifting register as the 8-bit OFB routine, but the byte fed back into the
        /// register is the output byte t rather than the keystream byte.
        /// </summary>
        protected override void f(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            Array.Copy(rb, 0, ra, 0, qj);
            Array temp = new byte[qj];
            while (cp > 0)
            {
                Array.Copy(ra, 0, temp as byte[], 0, qj);
                j();
                byte t = (byte)(ra[0] ^ co[ci++]);
                ra[qj - 1] = t;
                ro[ri++] = t;
                cp--;
                Array.Copy((temp as byte[]), 1, ra, 0, qj - 1);
            }
            Array.Copy(ra, 0, rb, 0, qj);
        }
        /// <summary>
        /// Each output byte replaces the keystream byte in ra, so after a full block ra holds that
        /// block's output, and the next j() turns it into the next keystream block.
        /// </summary>
        protected override void u(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            Array.Copy(rb, 0, ra, 0, qj);
            while (cp > 0)
            {
                j();
                int min = Math.Min(cp, qj);
                for (int k = 0; k < min; k++, cp--)
                {
                    byte t = (byte)(ra[k] ^ co[ci++]);
                    ra[k] = t;
                    ro[ri++] = t;
                }
            }
            Array.Copy(ra, 0, rb, 0, qj);
        }
        /// <summary>
        /// Resizes ra to exactly cp bytes and runs one j() over the whole span; the resized ra
        /// keeps its new length for any routine that runs later.
        /// </summary>
        protected override void G(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            if (ra == null || ra.Length != cp) ra = new byte[cp];
            Array.Copy(co, ci, ra, 0, cp); j();
            Array.Copy(ra, 0, ro, ri, cp);
        }

        /// <summary>
        /// Finishes ciphertext stealing. The first held block in rj goes through T into last2,
        /// which also leaves last2 as the chaining value in rb. The tail is zero-filled to a full
        /// block and goes through T into temp. Output is the blocks from BufferCts, then temp, then
        /// the first q - qj bytes of last2. Example with qj 16 and q 20: the 4-byte tail is padded
        /// to 16 bytes, and 16 + 4 bytes follow the earlier output.
        /// </summary>
        protected override byte[] W(byte[] p, int i, int n)
        {
            Array c = new byte[n + q];
            int len = BufferCts(p, i, n, c as byte[], 0);
            // Stealing needs more than one block in total, so q must exceed qj after buffering.
            if (q <= qj) throw new Exception("CTS require the plaintext to be longer than one block.");
            Array last2 = new byte[qj];
            T(rj, 0, qj, (last2 as byte[]), 0);
            for (int j = q; j < rj.Length; j++) rj[j] = 0;
            Array temp = new byte[qj];
            T(rj, qj, qj, temp as byte[], 0);
            Array ret = new byte[len + q];
            Array.Copy((c as byte[]), 0, (ret as byte[]), 0, len);
            Array.Copy((temp as byte[]), 0, (byte[])ret, len, (temp as byte[]).Length);
            Array.Copy((last2 as byte[]), 0, (byte[])ret, len + (temp as byte[]).Length, q - qj);
            return ret as byte[];
        }
        /// <summary>
        /// A fresh keystream block is made from the counter rb only when rm is 0. The counter
        /// advances only once a block is used up, so calls of odd length continue the same
        /// keystream. Example with qj 16: a 10-byte call uses bytes 0 to 9 and leaves rm at 10. A
        /// following 10-byte call uses bytes 10 to 15, increments rb, then makes a new block for
        /// its last 4 bytes, leaving rm at 4.
        /// </summary>
        protected override void m(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            while (cp > 0)
            {
                if (rm == 0)
                {
                    Array.Copy(rb, 0, ra, 0, qj);
                    j();
                }
                int start = rm;
                int end = qj - start;
                if (end > cp)
                {
                    end = cp;
                    rm += end;
                }
                else
                {
                    IncrementCounter(rb); rm = 0;
                }
                for (int limit = start + end, k = start; k < limit; k++)
                {
                    ro[ri++] = (byte)(ra[k] ^ co[ci++]);
                }
                cp -= end;
            }
        }

        #endregion basics
        /// <summary>
        /// Does nothing in this class.
        /// </summary>
        public virtual void Configure(byte[] key, byte[] op, int n) { }

        /// <summary>
        /// With ri set, the data goes straight to G. CTS finishes through W, and other modes pad
        /// the final data where needed before running it all through TransformBlocks in one pass.
        /// </summary>
        public override byte[] TransformFinalBlock(byte[] p, int i, int n)
        {
            if (i + n > p.Length) throw new Exception("Offset and length combination goes beyond bounds of array.");
            if (ri)
            {
                Array op = new byte[n];
                G(p, i, n, op as byte[], 0);
                return op as byte[];
            }
            if (re == CipherMode.CTS)
                return W(p, i, n);
            int rem = n % qj;
            Array cipher;
            // The else belongs to the inner if. OFB is never padded, and every other mode, CFB and
            // counter mode included, is padded whenever rg is not None. Only block modes without
            // padding reject a length that is not a multiple of qj.
            if (re != CipherMode.OFB)
                if ((rem > 0 && rg == PaddingMode.None) && (re != CipherMode.CFB) && (re != CounterMode))
                    throw new Exception("Length is not a multiple of InputBlockSize and Padding is set to None.");
                else
                    if (rg != PaddingMode.None)
                {
                    // When rem is 0, pad equals a full block, so every padding mode but Zeros adds
                    // a whole block. For example, with n = 20 and qj = 16, pad is 12. PKCS7 writes
                    // twelve 0x0C bytes, and ANSIX923 writes eleven zeros then 0x0C.
                    int pad = (rg == PaddingMode.Zeros && rem == 0) ? 0 : qj - rem;
                    // pad is 0 only for Zeros with rem 0; then the input is used as given.
                    if (pad > 0)
                    {
                        cipher = new byte[n + pad];
                        Array.Copy(p, i, cipher as byte[], 0, n);
                        byte fill = 0;
                        switch (rg)
                        {
                            case PaddingMode.PKCS7:
                                fill = (byte)pad; break;
                            case PaddingMode.Zeros:
                                fill = 0; break;
                            case PaddingMode.ANSIX923:
                                fill = (byte)pad; break;
                            case PaddingMode.ISO10126:
                                fill = (byte)pad; break;
                        }
                        Array rand = null;
                        if (rg == PaddingMode.ISO10126)
                        {
                            // ISO10126 works only when pB.asw is set; otherwise a CbfsException
                            // with code 702 is thrown. The filler bytes come from Ho.X(qj),
                            // indexed by j % qj.
                            if (!pB.asw) throw new CbfsException(702, "ISO10126 is deprecated.");
                            rand = Ho.X(qj);
                        }
                        for (int j = n; j < n + pad; j++)
                        {
                            byte b = fill;
                            // Only the last pad byte always keeps fill. Earlier ones become 0 for
                            // ANSIX923 or come from rand for ISO10126, and PKCS7 repeats fill in
                            // every pad byte.
                            if (j < n + pad - 1)
                            {
                                if (rg == PaddingMode.ANSIX923)
                                    b = 0;
                                if (rg == PaddingMode.ISO10126)
                                    b = (rand as byte[])[j % qj];
                            }
                            ((byte[])cipher)[j] = b;
                        }
                        // From here on, p is the padded copy, so the caller's array is never
                        // written.
                        p = cipher as byte[];
                        i = 0;
                        n = n + pad;
                    }
                }
            Array cp = new byte[n];
            TransformBlocks(p, i, n, (byte[])cp, 0);
            return (byte[])cp;
        }
    }
}

namespace CbfsConnect
{
    internal partial class BlockEncryptor : BlockEncryptTransform
    {
        /// <summary>
        /// Uses fixed 16-byte blocks. NJ.l fills the 64-word M, and its return value replaces the
        /// initial 10 in rx. Only ECB marks the transform reusable.
        /// </summary>
        internal BlockEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize)
            : base(iv, 16, 16, mode, padding, feedbackSize)
        {
            M = new uint[64];
            rx = 10; int sn = NJ.l(key, 0, key.Length, M, new uint[64]); rx = sn;
            qi = true; d = re == CipherMode.ECB;
        }
        protected override void j()
        {
            NJ.H(ra, (uint[])M, rx);
        }
    }
}

namespace CbfsConnect
{
    internal abstract partial class BlockDecryptTransform : BlockTransform
    {
        protected BlockDecryptTransform(byte[] iv, int blockSize, int outputBlockSize, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, blockSize, outputBlockSize, mode, padding, feedbackSize)
        { }
        #region basics
        /// <summary>
        /// Each block is copied into ra, run through T() and copied out, with cp taken as whole
        /// blocks.
        /// </summary>
        protected override void j(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            while (cp > 0)
            {
                Array.Copy(co, ci, ra, 0, qj);
                ci += qj;
                T();
                Array.Copy(ra, 0, ro, ri, qj);
                ri += qj;
                cp -= qj;
            }
        }
        /// <summary>
        /// Each input block is decrypted in ra and XORed with rb byte by byte, and rb[j] is
        /// replaced by that input byte only after its use. rb therefore ends as the last input
        /// block, and the next call continues the chain.
        /// </summary>
        protected override void T(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            while (cp > 0)
            {
                Array.Copy(co, ci, ra, 0, qj);
                T();
                for (int j = 0; j < qj; j++)
                {
                    ra[j] ^= rb[j];
                    rb[j] = co[ci++];
                }
                Array.Copy(ra, 0, ro, ri, qj);
                ri += qj;
                cp -= qj;
            }
        }
        /// <summary>
        /// Mirrors the encrypt OFB routine; BlockDecryptor's T() uses the same NJ.H step as the
        /// encryptor in this mode, so the keystream matches.
        /// </summary>
        protected override void W(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            Array.Copy(rb, 0, ra, 0, qj);
            while (cp > 0)
            {
                T();
                int min = Math.Min(cp, qj);
                for (int j = 0; j < min; j++, cp--)
                    ro[ri++] = (byte)(ra[j] ^ co[ci++]);
            }
            Array.Copy(ra, 0, rb, 0, qj);
        }
        protected override void I(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            Array.Copy(rb, 0, ra, 0, qj);
            Array temp = new byte[qj];
            while (cp > 0)
            {
                Array.Copy(ra, 0, temp as byte[], 0, qj);
                T();
                ro[ri++] = (byte)(ra[0] ^ co[ci++]);
                cp--;
                ra[qj - 1] = ra[0];
                Array.Copy((byte[])temp, 1, ra, 0, qj - 1);
            }
            Array.Copy(ra, 0, rb, 0, qj);
        }
        /// <summary>
        /// The byte fed back into the register is the input byte co[ci], read before ci advances,
        /// rather than the output byte t.
        /// </summary>
        protected override void f(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            Array.Copy(rb, 0, ra, 0, qj);
            Array temp = new byte[qj];
            while (cp > 0)
            {
                Array.Copy(ra, 0, temp as byte[], 0, qj);
                T();
                byte t = (byte)(ra[0] ^ co[ci]);
                ra[qj - 1] = co[ci++];
                ro[ri++] = t;
                cp--;
                Array.Copy((temp as byte[]), 1, ra, 0, qj - 1);
            }
            Array.Copy(ra, 0, rb, 0, qj);
        }
        /// <summary>
        /// Each input byte replaces the keystream byte in ra, so ra holds the last input block for
        /// the next T().
        /// </summary>
        protected override void u(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            Array.Copy(rb, 0, ra, 0, qj);
            while (cp > 0)
            {
                T();
                int min = Math.Min(cp, qj);
                for (int j = 0; j < min; j++, cp--)
                {
                    byte t = (byte)(ra[j] ^ co[ci]);
                    ra[j] = co[ci++];
                    ro[ri++] = t;
                }
            }
            Array.Copy(ra, 0, rb, 0, qj);
        }
        protected override void G(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            if (ra == null || ra.Length != cp)
                ra = new byte[cp];
            Array.Copy(co, ci, ra, 0, cp);
            T();
            Array.Copy(ra, 0, ro, ri, cp);
        }
        /// <summary>
        /// The current chain is saved in temp, and rb is set to the tail zero-padded. The first
        /// held block then goes through T into last2. After rb is restored, the tail is completed
        /// with the last 2 * qj - q bytes of last2 and goes through T into plain. Output is the
        /// earlier plaintext, then plain, then the first q - qj bytes of last2. Example with qj 16
        /// and q 20: padded takes 4 tail bytes and 12 bytes of last2 from offset 4.
        /// </summary>
        protected override byte[] W(byte[] rp2, int i, int n)
        {
            Array c = new byte[n + q];
            int len = BufferCts(rp2, i, n, (c as byte[]), 0);
            if (q <= qj) throw new Exception("CTS require the cipher text to be longer than one block.");
            Array temp = new byte[qj];
            Array.Copy(rb, 0, (temp as byte[]), 0, qj);
            Array.Copy(rj, qj, rb, 0, q - qj);
            for (int j = q - qj; j < qj; j++) rb[j] = 0;
            Array last2 = new byte[qj];
            T(rj, 0, qj, last2 as byte[], 0);
            Array.Copy((temp as byte[]), 0, rb, 0, qj);
            byte[] padded = new byte[qj];
            Array.Copy(rj, qj, padded, 0, q - qj);
            Array.Copy((last2 as byte[]), q - qj, padded, q - qj, 2 * qj - q);
            Array plain = new byte[qj];
            T(padded, 0, qj, plain as byte[], 0);
            Array ret = new byte[len + q];
            Array.Copy((c as byte[]), 0, ret, 0, len);
            Array.Copy((plain as byte[]), 0, ret, len, (plain as byte[]).Length);
            Array.Copy((last2 as byte[]), 0, ret, len + (plain as byte[]).Length, q - qj);
            return (byte[])ret;
        }
        /// <summary>
        /// rm carries the keystream offset across calls, and the counter advances only when a
        /// keystream block is fully used.
        /// </summary>
        protected override void m(byte[] co, int ci, int cp, byte[] ro, int ri)
        {
            while (cp > 0)
            {
                if (rm == 0)
                {
                    Array.Copy(rb, 0, ra, 0, qj);
                    T();
                }
                int start = rm;
                int usable = qj - start;
                if (usable > cp)
                {
                    usable = cp;
                    rm += usable;
                }
                else
                {
                    IncrementCounter(rb); rm = 0;
                }
                for (int j = 0; j < usable; j++)
                    ro[ri++] = (byte)(ra[start + j] ^ co[ci++]);
                cp -= usable;
            }
        }
        #endregion basics
        /// <summary>
        /// Does nothing in this class.
        /// </summary>
        public virtual void Configure(byte[] rk, byte[] op, byte[] c, int rn) { }

        public override byte[] TransformFinalBlock(byte[] rp, int i, int n)
        {
            if (i + n > rp.Length) throw new Exception("Offset and length combination goes beyond bounds of array.");
            if (ri)
            {
                Array yk = new byte[n];
                G(rp, i, n, yk as byte[], 0);
                return yk as byte[];
            }
            if (re == CipherMode.CTS)
                return W(rp, i, n);
            // OFB, and CFB or counter mode without padding, accept any length here. All other modes need whole
            // blocks.
            if (re != CipherMode.OFB)
                if (((re != CipherMode.CFB) && (re != CounterMode)) || (rg != PaddingMode.None))
                    if ((n % qj) != 0)
                        throw new Exception("Length must be a multiple of InputBlockSize.");
            Array pln = new byte[n];
            TransformBlocks(rp, i, n, pln as byte[], 0);
            // For PKCS7, ANSIX923 and ISO10126, the pad count is the last byte alone. For Zeros,
            // it is the number of trailing zero bytes, so zeros that ended the plaintext are
            // removed too. Example: a 32-byte result ending in 0x05 loses its last 5 bytes.
            if ((re != CipherMode.OFB) && (rg != PaddingMode.None))
            {
                int pad = 0;
                switch (rg)
                {
                    case PaddingMode.PKCS7:
                        pad = (pln as byte[])[(pln as byte[]).Length - 1];
                        break;
                    case PaddingMode.Zeros:
                        while ((pln as byte[]).Length > pad && (pln as byte[])[(pln as byte[]).Length - (1 + pad)] == 0)
                            pad++;
                        break;
                    case PaddingMode.ANSIX923:
                        pad = (pln as byte[])[(pln as byte[]).Length - 1];
                        break;
                    case PaddingMode.ISO10126:
                        pad = (pln as byte[])[(pln as byte[]).Length - 1];
                        break;
                }
                // pad comes from a byte or a count and can't be negative, so the exception fires
                // only when the count exceeds the data, such as a last byte of 0x20 on a 16-byte
                // result.
                if (pad < 0 || pad > (pln as byte[]).Length)
                    throw new CryptographicException("Invalid padding. This may be an indication that the key is incorrect.");
                if (pad > 0)
                {
                    Array op = new byte[(pln as byte[]).Length - pad];
                    Array.Copy((pln as byte[]), 0, (op as byte[]), 0, (op as byte[]).Length);
                    pln = (op as byte[]);
                }
            }
            return (byte[])(pln as byte[]);
        }
    }
}

namespace CbfsConnect
{
    internal partial class BlockDecryptor : BlockDecryptTransform
    {
        /// <summary>
        /// In CFB, OFB and counter mode, NJ.l fills c.s through its third argument, as the
        /// encryptor does. In other modes it fills c.s through its fourth argument, and T() then
        /// calls NJ.r instead of NJ.H.
        /// </summary>
        internal BlockDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize)
            : base(iv, 16, 16, mode, padding, feedbackSize)
        {
            c = new ck.ie();
            c.s = new uint[64];
            int vr = 10; c.H = vr;
            if ((re == CipherMode.CFB) || (re == CipherMode.OFB) || (re == CounterMode))
            {
                BlockDecryptor xs = this;
                int r = NJ.l(key, 0, key.Length, c.s, new uint[64]); xs.c.H = r;
            }
            else
            {
                BlockDecryptor ws = this;
                int r = NJ.l(key, 0, key.Length, new uint[64], c.s); ws.c.H = r;
            }
            qi = true; d = re == CipherMode.ECB;
        }
        protected override void T()
        {
            if ((re == CipherMode.CFB) || (re == CipherMode.OFB) || (re == CounterMode))
                NJ.H(ra, c.s, c.H);
            else
                NJ.r(ra, c.s, c.H);
        }
    }
}

namespace CbfsConnect
{
    internal partial class AuthenticatedCipher : NH
    {
        internal partial class Encryptor : BlockEncryptTransform, NV
        {
            /// <summary>
            /// The base gets CBC with no padding, but ri is set, so TransformBlock and
            /// TransformFinalBlock never reach the mode routines, and j() does nothing. tagBits is
            /// stored in bytes, so 128 gives 16.
            /// </summary>
            internal Encryptor(byte[] key, byte[] iv, byte[] data, int tagBits, int feedbackSize)
                : base(iv, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                vq = new uy.d();
                Zg buffer = new Zg();
                vq.x = buffer;
                U = new AuthenticatedCipher.am();
                qi = true; d = true; ri = true;
                U.t = iv;
                U.j = key;
                U.K = data;
                U.u = tagBits / 8;
            }
            protected override void j() { }
            public byte[] W() { return U.O; }
            public void I(byte[] ioVal) { U.O = ioVal; }
            /// <summary>
            /// Hands the input to vq.x and writes nothing to op, which matches TransformBlock
            /// returning 0 for NV.
            /// </summary>
            protected override void G(byte[] c, int i, int count, byte[] op, int p)
            {
                vq.x.D(c, i, count);
            }
            public override byte[] TransformFinalBlock(byte[] c, int i, int count)
            {
                vq.x.D(c, i, count);
                U.O = new byte[U.u];
                NR.E(U, vq.x.F(), 0, vq.x.X(), true);
                return vq.x.D();
            }
        }
        internal partial class Decryptor : BlockDecryptTransform, NV
        {
            internal Decryptor(byte[] key, byte[] iv, byte[] data, byte[] tag, int tagBits, int feedbackSize) : base(iv, 16, 16, CipherMode.CBC, PaddingMode.None, feedbackSize)
            {
                Zg buffer = new Zg();
                ry = buffer;
                v = new AuthenticatedCipher.am();
                qi = true; d = true; ri = true;
                v.t = iv;
                v.j = key;
                v.K = data;
                v.u = (tagBits / 8);
                v.O = tag;
            }
            protected override void T() { }
            public byte[] W() { return v.O; }
            public void I(byte[] ioVal) { v.O = ioVal; }
            protected override void G(byte[] c, int i, int i2, byte[] op, int p2)
            {
                ry.D(c, i, i2);
            }
            public override byte[] TransformFinalBlock(byte[] c, int i, int i2)
            {
                ry.D(c, i, i2);
                NR.E(v, ry.F(), 0, ry.X(), false);
                return ry.D();
            }
        }
    }
}

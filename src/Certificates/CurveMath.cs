/*
 * Multiprecision arithmetic on little-endian arrays of 32-bit words, reduction and byte conversion
 * driven by a ModulusParams description, scalar recoding into signed window digits, and loops that
 * feed selected table entries to point helpers under the bits of a scalar. The masked add, borrow
 * subtract and multiply-accumulate helpers are the building blocks of ReduceModulo, which
 * ModularMultiplyWords, NormalizeBelowModulus and ReadBytesReduced call after each step. The
 * Default variants share one static parameter set, CurveParameters._CQc, and call
 * CurveParameters._szb first while it is still null. Scalar paths either walk bits one at a time,
 * take 5-bit windows of a halved scalar, gather comb bits by rows and columns, or merge two
 * signed-digit lists. Failed checks throw CryptographicException, except the parameter check in
 * TryPrepareScalar, which returns false.
 */
using System;
using System.Security.Cryptography;

namespace Certificates {
    internal partial class CurveMath {
        /// <summary>
        /// Writes the fields of point through a fixed chain of helper calls with a and b as inputs
        /// and t0, t1 as scratch; each field is passed by ref several times, so its value midway
        /// through is an intermediate and only the final assignments form the result.
        /// </summary>
        public static int AdvancePoint(ref GroupPoint point, FieldElement a, FieldElement b) {
            FieldElement t0 = new FieldElement();
            FieldElement t1 = new FieldElement();

            _av(ref point._4Ob, b);
            _0db(ref point._USc, point._4Ob);
            _xCb(ref point._USc, 1u);
            _av(ref point._RJb, point._USc);
            _Kk(ref point._USc, point._RJb, 39082ul);
            _Avb(ref point._RJb, point._USc);
            _rYA(ref point._USc, point._4Ob, point._4Ob);
            _rYA(ref point._rKb, point._USc, point._USc);
            _rYA(ref point._USc, point._rKb, point._RJb);
            _av(ref point._RJb, point._4Ob);
            _dtb(ref point._RJb, 1u);
            _Avb(ref point._rKb, point._RJb);
            _Y8C(ref point._RJb, a, point._rKb);
            _Y8C(ref t0, point._RJb, point._USc);
            _Y8C(ref point._ApC, t0, point._USc);
            _Y8C(ref point._rKb, point._RJb, point._ApC);
            _Y8C(ref point._ApC, point._rKb, t0);
            _Y8C(ref point._USc, point._RJb, point._ApC);
            _eJA(ref t0, point._USc);
            _Y8C(ref point._USc, point._rKb, t0);
            _av(ref t1, t0);
            _Y8C(ref point._rKb, point._ApC, t1);
            _Y8C(ref point._ApC, point._RJb, point._rKb);
            _rYA(ref point._RJb, b, b);
            _Y8C(ref t0, point._rKb, point._RJb);
            _0db(ref point._RJb, point._4Ob);
            _dtb(ref point._RJb, 1u);
            _Avb(ref t1, point._RJb);
            _Y8C(ref point._RJb, t1, t0);
            _Y8C(ref t0, point._rKb, point._USc);
            _xCb(ref point._4Ob, 1u);
            _Y8C(ref point._USc, point._4Ob, t0);
            _dtb(ref point._ApC, 1u);
            // The flag is read from _ApC here because _ApC is overwritten from _RJb two calls
            // later; taken after that call it would test a different value.
            int valid = _0eb(point._ApC);
            _O2C(point._4Ob);
            _0db(ref point._ApC, point._RJb);
            _0db(ref point._rKb, point._USc);
            return valid;
        }

        /// <summary>
        /// Same as AdvancePoint with the static _9HB supplying the a argument, so only the second
        /// field input varies between calls.
        /// </summary>
        public static int AdvanceWithGenerator(ref GroupPoint point, FieldElement value) {
            return AdvancePoint(ref point, _9HB, value);
        }

        /// <summary>
        /// Both _0eb flags are always computed and combined with a bitwise AND rather than a
        /// short-circuit, so a mismatch in _Oj doesn't skip the _Ebb check; the result is true only
        /// when that AND is nonzero.
        /// </summary>
        public static bool PointsMatch(PointPair first, PointPair other) {
            FieldElement diff = new FieldElement();

            _EVc(ref diff, first._Oj, other._Oj);
            int xMatch = _0eb(diff);
            _EVc(ref diff, first._Ebb, other._Ebb);
            int yMatch = _0eb(diff);
            return (xMatch & yMatch) != 0;
        }

        /// <summary>
        /// Each field test combines one set's field with the other set's _a3A in crossed order,
        /// other._a3A with first's field and first._a3A with other's field, and passes the
        /// difference of the two results to _0eb; as in PointsMatch, both flags are always computed
        /// and ANDed.
        /// </summary>
        public static bool CoordinatesMatch(CoordinateSet first, CoordinateSet other) {
            FieldElement diff = new FieldElement();
            FieldElement left = new FieldElement();
            FieldElement right = new FieldElement();

            _Y8C(ref right, other._a3A, first._00c);
            _Y8C(ref left, first._a3A, other._00c);
            _EVc(ref diff, right, left);
            int xMatch = _0eb(diff);

            _Y8C(ref right, other._a3A, first._s0A);
            _Y8C(ref left, first._a3A, other._s0A);
            _EVc(ref diff, right, left);
            int yMatch = _0eb(diff);
            return (xMatch & yMatch) != 0;
        }

        /// <summary>
        /// Same crossed pattern as CoordinatesMatch, with _4Ob as the crossed field and _RJb and
        /// _USc as the compared fields.
        /// </summary>
        public static bool PointsCoincide(GroupPoint first, GroupPoint other) {
            FieldElement diff = new FieldElement();
            FieldElement left = new FieldElement();
            FieldElement right = new FieldElement();

            _Y8C(ref right, other._4Ob, first._RJb);
            _Y8C(ref left, first._4Ob, other._RJb);
            _EVc(ref diff, right, left);
            int xMatch = _0eb(diff);

            _Y8C(ref right, other._4Ob, first._USc);
            _Y8C(ref left, first._4Ob, other._USc);
            _EVc(ref diff, right, left);
            int yMatch = _0eb(diff);
            return (xMatch & yMatch) != 0;
        }

        /// <summary>
        /// Derives both fields of point from x alone through a fixed helper chain with t0 to t6 as
        /// scratch; _Oj is reused as scratch midway and gets its final value before the last _Ebb
        /// steps.
        /// </summary>
        public static void InitializePoint(ref PointPair point, FieldElement x) {
            int sign;
            FieldElement t0 = new FieldElement();
            FieldElement t1 = new FieldElement();
            FieldElement t2 = new FieldElement();
            FieldElement t3 = new FieldElement();
            FieldElement t4 = new FieldElement();
            FieldElement t5 = new FieldElement();
            FieldElement t6 = new FieldElement();

            _av(ref point._Oj, x);
            _av(ref t1, point._Oj);
            _0db(ref point._Ebb, t1);
            _dtb(ref point._Ebb, 1u);
            _Avb(ref t2, point._Ebb);
            _av(ref t0, t2);
            _Kk(ref t5, t0, 1527402724ul);
            _Kk(ref t6, t1, 6108985600ul);
            _rYA(ref point._Ebb, t6, t5);
            _GN(ref point._Ebb);
            _Kk(ref t6, t0, 6109454568ul);
            _EVc(ref t5, point._Ebb, t6);
            _Kk(ref t4, point._Ebb, 78160ul);
            _Y8C(ref t3, t5, t4);
            _Y8C(ref t6, t3, t2);
            _Y8C(ref t2, t3, t4);
            _Y8C(ref t3, t5, t6);
            _Y8C(ref t6, t3, t2);
            _Y8C(ref t2, t5, t6);
            _eJA(ref t4, t2);
            _Y8C(ref t2, t3, t4);
            _av(ref t3, t4);
            _Y8C(ref t4, t6, t3);
            _Y8C(ref t6, t5, t4);
            _Y8C(ref t5, t6, t4);
            _0db(ref t4, point._Oj);
            _dtb(ref t4, 1u);
            _xCb(ref point._Oj, 1u);
            _Y8C(ref t3, point._Oj, t6);
            _EVc(ref point._Oj, t4, t3);
            _Y8C(ref t3, t2, point._Oj);
            _Kk(ref t2, t3, 78160ul);
            _Avb(ref point._Oj, t2);
            _rYA(ref t2, t1, t1);
            _rYA(ref t1, t2, t0);
            _dtb(ref t1, 2u);
            _Y8C(ref t0, t1, t6);
            _Kk(ref t1, t0, 3054649120ul);
            _rYA(ref t0, t1, point._Ebb);
            _Y8C(ref point._Ebb, t5, t0);
            // The _0eb flag is negated and cast so that _xCb receives a word mask: a flag of 1
            // becomes -1 and then 0xFFFFFFFF, a flag of 0 stays 0.
            sign = -_0eb(t6);
            _xCb(ref point._Ebb, (uint)sign);
        }

        /// <summary>
        /// Works on scratch copies of both fields and returns the _0eb flag of the final
        /// difference; ResetToInitialPoint and ResetToReferencePoint treat a zero result as failure
        /// and throw.
        /// </summary>
        public static int ComputeValidityFlag(PointPair point) {
            FieldElement t0 = new FieldElement();
            FieldElement t1 = new FieldElement();
            FieldElement t2 = new FieldElement();
            FieldElement t3 = new FieldElement();

            _av(ref t0, point._Ebb);
            _av(ref t2, point._Oj);
            _rYA(ref t3, t2, t0);
            _dtb(ref t3, 1u);
            _Kk(ref t1, t2, 39081ul);
            _Avb(ref t2, t1);
            _Y8C(ref t1, t0, t2);
            _EVc(ref t0, t3, t1);
            return _0eb(t0);
        }

        /// <summary>
        /// Two separate flags over the five fields are computed in full and then ANDed, so the same
        /// steps run whatever the first flag turns out to be.
        /// </summary>
        public static int EvaluateFlagProduct(GroupPoint point) {
            FieldElement t0 = new FieldElement();
            FieldElement t1 = new FieldElement();
            FieldElement t2 = new FieldElement();
            FieldElement t3 = new FieldElement();

            _Y8C(ref t1, point._ApC, point._rKb);
            _Y8C(ref t2, point._4Ob, t1);
            _xCb(ref t2, 0u);
            _Y8C(ref t0, point._RJb, point._USc);
            _Avb(ref t1, t0);
            _rYA(ref t0, t1, t2);
            int first = _0eb(t0);

            _av(ref t2, point._USc);
            _Avb(ref t1, t2);
            _xCb(ref t1, 0u);
            _av(ref t0, point._RJb);
            _rYA(ref t2, t0, t1);
            _av(ref t3, point._rKb);
            _av(ref t0, point._ApC);
            _Y8C(ref t1, t0, t3);
            _Kk(ref t0, t1, 39081ul);
            _Avb(ref t3, t0);
            _rYA(ref t0, t3, t2);
            _Avb(ref t3, t1);
            _rYA(ref t2, t3, t0);
            _av(ref t1, point._4Ob);
            _rYA(ref t0, t1, t2);
            int second = _0eb(t0);
            return first & second;
        }

        /// <summary>
        /// Mirrors EvaluateFlagProduct on a CoordinateSet with its two flags computed in the
        /// opposite order; both are always evaluated before the AND.
        /// </summary>
        public static int EvaluateCoordinateFlag(CoordinateSet coords) {
            FieldElement t0 = new FieldElement();
            FieldElement t1 = new FieldElement();
            FieldElement t2 = new FieldElement();
            FieldElement t3 = new FieldElement();

            _av(ref t2, coords._s0A);
            _Avb(ref t1, t2);
            _xCb(ref t1, 0u);
            _av(ref t0, coords._a3A);
            _rYA(ref t2, t0, t1);
            _av(ref t3, coords._YeA);
            _av(ref t0, coords._IHC);
            _Y8C(ref t1, t0, t3);
            _Kk(ref t3, t1, 39081ul);
            _Avb(ref t0, t3);
            _rYA(ref t1, t0, t2);
            _av(ref t0, coords._00c);
            _Avb(ref t2, t0);
            _rYA(ref t0, t2, t1);
            int first = _0eb(t0);

            _Y8C(ref t1, coords._IHC, coords._YeA);
            _Y8C(ref t2, coords._a3A, t1);
            _xCb(ref t2, 0u);
            _Y8C(ref t0, coords._00c, coords._s0A);
            _Avb(ref t1, t0);
            _rYA(ref t0, t1, t2);
            int second = _0eb(t0);
            return first & second;
        }

        /// <summary>
        /// Loads the constants _RaB and _MI into the two fields, then throws CryptographicException
        /// with _mzb when ComputeValidityFlag returns zero for them.
        /// </summary>
        public static void ResetToInitialPoint(PointPair point) {
            _0db(ref point._Oj, _RaB);
            _0db(ref point._Ebb, _MI);
            if (ComputeValidityFlag(point) == 0) {
                throw new CryptographicException(_mzb);
            }
        }

        /// <summary>
        /// Like ResetToInitialPoint, but _Oj comes from _xhC and _Ebb is set by _cob with the
        /// argument 19; the same zero-flag check follows.
        /// </summary>
        public static void ResetToReferencePoint(PointPair point) {
            _0db(ref point._Oj, _xhC);
            _cob(point._Ebb, 19u);
            if (ComputeValidityFlag(point) == 0) {
                throw new CryptographicException(_mzb);
            }
        }

        /// <summary>
        /// Computes result = a + (b[offset..offset + maskedLength) AND mask) over length words and
        /// returns the final carry, 0 or 1; mask -1 adds b, mask 0 only copies a, and the loop runs
        /// the same either way. Each result[i] is written after a[i] is read, so result may be the
        /// same array as a, as ReduceModulo and HalveWords use it. Example: a = [0xFFFFFFFF, 0], b
        /// = [1], maskedLength 1, length 2, mask -1 gives [0, 1] and carry 0.
        /// </summary>
        public static int AddMaskedWords(ref uint[] result, uint[] a, int length, uint[] b, int offset, int maskedLength, int mask) {
            int i = 0;
            ulong carry = 0ul;

            for (; i < maskedLength; i++) {
                // The mask is applied to b's word as a signed int; two words plus a carry sum to
                // at most 2^33 - 1, well inside a ulong.
                carry = carry + (a[i] & 0xFFFFFFFFul) + ((uint)((int)b[i + offset] & mask) & 0xFFFFFFFFul);
                result[i] = (uint)carry;
                carry >>= 32;
            }
            // Past maskedLength only the carry moves through a's remaining words.
            for (; i < length; i++) {
                carry += a[i] & 0xFFFFFFFFul;
                result[i] = (uint)carry;
                carry >>= 32;
            }
            return (int)carry;
        }

        /// <summary>
        /// Adds addend into target over length words and returns the carry out, 0 or 1;
        /// ModularMultiplyWords uses it to add the previous result into its buffer.
        /// </summary>
        public static uint AddWordsInPlace(ref uint[] target, uint[] addend, int length) {
            ulong carry = 0ul;

            for (int i = 0; i < length; i++) {
                carry = carry + (target[i] & 0xFFFFFFFFul) + (addend[i] & 0xFFFFFFFFul);
                target[i] = (uint)carry;
                carry >>= 32;
            }
            return (uint)carry;
        }

        /// <summary>
        /// Computes result[offset + i] = a[i] - (b[i] AND mask) with borrow over length words;
        /// borrow is a signed long, so the arithmetic shift leaves 0 or -1 and the return is 0 or
        /// 0xFFFFFFFF. Example: a = [0], b = [1], length 1, mask -1 stores 0xFFFFFFFF and returns
        /// 0xFFFFFFFF. With offset 0, result may be the same array as a, since each index is read
        /// before it is written.
        /// </summary>
        public static uint SubtractMaskedWords(ref uint[] result, int offset, uint[] a, int length, uint[] b, int maskedLength, int mask) {
            int i = 0;
            long borrow = 0L;

            for (; i < maskedLength; i++) {
                borrow = borrow + (a[i] & 0xFFFFFFFFL) - ((uint)((int)b[i] & mask) & 0xFFFFFFFFL);
                result[offset + i] = (uint)borrow;
                borrow >>= 32;
            }
            for (; i < length; i++) {
                borrow += a[i] & 0xFFFFFFFFL;
                result[offset + i] = (uint)borrow;
                borrow >>= 32;
            }
            return (uint)borrow;
        }

        /// <summary>
        /// Adds factor times source[0..sourceLength) plus the incoming carry into
        /// target[offset..offset + length), carries through the words past sourceLength, and
        /// returns the word that falls off the top. Each step fits a ulong because (2^32 - 1)^2 +
        /// 2(2^32 - 1) = 2^64 - 1. Example: target [5, 0], source [3], factor 4, carry 1 gives [18,
        /// 0] and returns 0.
        /// </summary>
        public static uint MultiplyAddWord(ref uint[] target, int offset, int length, uint[] source, int sourceLength, uint factor, uint carry) {
            ulong product;
            int i = 0;

            // With sourceLength above length the first loop would write past the window this call
            // was given, so it is rejected.
            if (sourceLength > length) {
                throw new CryptographicException(_mzb);
            }

            for (; i < sourceLength; i++) {
                product = (factor & 0xFFFFFFFFul) * (source[i] & 0xFFFFFFFFul);
                product += target[i + offset] & 0xFFFFFFFFul;
                product += carry & 0xFFFFFFFFul;
                target[i + offset] = (uint)product;
                carry = (uint)(product >> 32);
            }
            for (; i < length; i++) {
                product = (carry & 0xFFFFFFFFul) + (target[i + offset] & 0xFFFFFFFFul);
                target[i + offset] = (uint)product;
                carry = (uint)(product >> 32);
            }
            return carry;
        }

        /// <summary>
        /// Folds words[0..length), with carry acting as the word above words[length - 1], into the
        /// lowest mod._JfC words. For each top from length down to _JfC, the bits of words[top - 1]
        /// above bit _kw are cleared, multiplied by the _6tc-word _yDB and added at words[top -
        /// _JfC]; that addition must not carry out of the window or the call throws. When _kw is
        /// nonzero, every word at or above _JfC ends cleared. One masked correction against _yDB
        /// follows the folding.
        /// </summary>
        public static void ReduceModulo(ref uint[] words, int length, uint carry, ModulusParams mod) {
            int top = length;

            // carry must be below 2^_kw; with _kw 0 the bound is 1 << 0 = 1, so only a zero carry
            // passes, matching that nothing is shifted in when _kw is 0.
            if (carry >= (uint)(1 << (int)mod._kw)) {
                throw new CryptographicException(_mzb);
            }
            if (length < mod._JfC) {
                throw new CryptographicException(_mzb);
            }
            if (mod._JfC <= 0) {
                throw new CryptographicException(_mzb);
            }

            int pass, overflow;
            while (top >= mod._JfC) {
                // The first fold can carry back into words[top - 1], so a second pass folds again.
                // The first pass also shifts in the word just above the window, or the incoming carry
                // on the first window, and clears it, so nothing is left above the window when top
                // moves down.
                for (pass = 0; pass <= 1; pass++) {
                    uint high = words[top - 1] >> (int)mod._kw;
                    words[top - 1] = words[top - 1] & ((1u << (int)mod._kw) - 1u);
                    // The shift by 32 - _kw is skipped for _kw 0 because C# masks a uint shift
                    // count to five bits, so a shift by 32 would leave the word unshifted.
                    if (mod._kw > 0u && pass == 0) {
                        if (top < length) {
                            high |= words[top] << (32 - (int)mod._kw);
                            words[top] = 0u;
                        } else {
                            high |= carry << (32 - (int)mod._kw);
                        }
                    }
                    if (MultiplyAddWord(ref words, top - mod._JfC, mod._JfC, mod._yDB, mod._6tc, high, 0u) != 0u) {
                        throw new CryptographicException(_mzb);
                    }
                }
                top--;
            }

            if (top + 1 != mod._JfC) {
                throw new CryptographicException(_mzb);
            }

            // _yDB is added once over the window; overflow then counts the bits that spill past
            // bit _kw of the top word, or the carry out of the window when _kw is 0, and those
            // bits are cleared.
            overflow = AddMaskedWords(ref words, words, mod._JfC, mod._yDB, 0, mod._6tc, -1);
            if (mod._kw > 0u) {
                overflow = (int)(((overflow << (32 - (int)mod._kw)) & 0xFFFFFFFFL) + (long)((words[mod._JfC - 1] >> (int)mod._kw) & 0xFFFFFFFFul));
                words[mod._JfC - 1] = words[mod._JfC - 1] & ((1u << (int)mod._kw) - 1u);
            }
            // The mask overflow - 1 is 0 when one bit spilled, keeping the sum with that bit
            // dropped, and -1 when none did, subtracting _yDB again to restore the folded value.
            SubtractMaskedWords(ref words, 0, words, mod._JfC, mod._yDB, mod._6tc, overflow - 1);
        }

        /// <summary>
        /// Same as ReduceModulo with the shared CurveParameters._CQc; the Default variants below
        /// follow the same null check before use.
        /// </summary>
        public static void ReduceModuloDefault(ref uint[] words, int length, uint carry) {
            if (CurveParameters._CQc == null) {
                CurveParameters._szb();
            }
            ReduceModulo(ref words, length, carry, CurveParameters._CQc);
        }

        /// <summary>
        /// After a ReduceModulo with zero carry, replaces the window by 2^(32(_JfC - 1) + _kw) -
        /// _yDB - value with one signed borrow, adding 1 &lt;&lt; _kw to the top word last.
        /// Example: _JfC 2, _6tc 1, _kw 4, _yDB [3], words [5, 2]: the first loop stores 0xFFFFFFF8
        /// with borrow -1, the second leaves -3, adding 16 stores 13, giving [0xFFFFFFF8, 13].
        /// Words past the window must be zero and the top word must fit 32 bits, or it throws.
        /// </summary>
        public static void NormalizeBelowModulus(ref uint[] words, int length, ModulusParams mod) {
            int i;
            long borrow = 0L;

            ReduceModulo(ref words, length, 0u, mod);

            for (i = 0; i < mod._6tc; i++) {
                borrow = borrow - (mod._yDB[i] & 0xFFFFFFFFL) - (words[i] & 0xFFFFFFFFL);
                words[i] = (uint)borrow;
                borrow >>= 32;
            }

            for (; i < mod._JfC; i++) {
                borrow -= words[i] & 0xFFFFFFFFL;
                words[i] = (uint)borrow;
                if (i < mod._JfC - 1) {
                    borrow >>= 32;
                }
            }

            // The borrow of the top word was left unshifted so this addition acts on its full
            // signed value; a nonzero high part afterwards means the result did not fit.
            borrow += (1 << (int)mod._kw) & 0xFFFFFFFFL;
            words[mod._JfC - 1] = (uint)borrow;

            for (; i < length; i++) {
                if (words[i] != 0u) {
                    throw new CryptographicException(_mzb);
                }
            }

            if ((borrow >> 32) != 0L) {
                throw new CryptographicException(_mzb);
            }
        }

        public static void NormalizeDefault(ref uint[] words, int length) {
            if (CurveParameters._CQc == null) {
                CurveParameters._szb();
            }
            NormalizeBelowModulus(ref words, length, CurveParameters._CQc);
        }

        /// <summary>
        /// Multiplies a by b from b's most significant word down: each step shifts the buffer up
        /// one word, adds a times that word with MultiplyAddWord and folds with ReduceModulo, so
        /// the buffer stays reduced between steps. With accumulate nonzero, the incoming contents
        /// of result are added before a final fold. result is read and written only after the loop,
        /// so it may be the same array as a or b.
        /// </summary>
        public static void ModularMultiplyWords(ref uint[] result, int resultLength, uint[] a, int aLength, uint[] b, int bLength, ModulusParams mod, int accumulate) {
            if (resultLength < mod._JfC) {
                throw new CryptographicException(_mzb);
            }

            int i, bufferLength;
            if (aLength > mod._JfC) {
                bufferLength = aLength;
            } else {
                bufferLength = mod._JfC;
            }
            // The extra word leaves room for the one-word shift, so the buffer spans at least _JfC
            // + 1 and aLength + 1 words.
            bufferLength++;
            if (bufferLength <= 0) {
                throw new CryptographicException(_mzb);
            }

            // When accumulating, the buffer must span resultLength words because AddWordsInPlace
            // reads result over resultLength words into it.
            if (bufferLength < resultLength && accumulate != 0) {
                bufferLength = resultLength;
            }

            int wordIndex;
            int j;
            uint carry;
            uint sumCarry;

            uint[] buffer = new uint[bufferLength];

            for (i = 0; i < bufferLength; i++) {
                buffer[i] = 0u;
            }

            for (wordIndex = bLength - 1; wordIndex >= 0; wordIndex--) {
                // The shift below drops the top buffer word, so it must be zero here.
                if (buffer[bufferLength - 1] != 0u)
                    throw new CryptographicException(_mzb);

                for (j = bufferLength - 2; j >= 0; j--) {
                    buffer[j + 1] = buffer[j];
                }
                buffer[0] = 0u;

                carry = MultiplyAddWord(ref buffer, 0, bufferLength, a, aLength, b[wordIndex], 0u);
                // A carry out of the whole buffer is rejected, so the fold below always receives a
                // zero carry.
                if (carry != 0u)
                    throw new CryptographicException(_mzb);

                ReduceModulo(ref buffer, bufferLength, carry, mod);
            }

            if (accumulate != 0) {
                sumCarry = AddWordsInPlace(ref buffer, result, resultLength);
                ReduceModulo(ref buffer, bufferLength, sumCarry, mod);
            }

            i = 0;
            // Copies out the low min(bufferLength, resultLength) words; buffer words beyond result
            // must be zero, and result words beyond the buffer are cleared.
            while (i < bufferLength && i < resultLength) {
                result[i] = buffer[i];
                i++;
            }

            while (i < bufferLength) {
                if (buffer[i] != 0u)
                    throw new CryptographicException(_mzb);

                i++;
            }

            while (i < resultLength) {
                result[i] = 0u;
                i++;
            }
        }

        public static void ModularMultiplyDefault(ref uint[] result, int resultLength, uint[] a, int aLength, uint[] b, int bLength, int accumulate) {
            if (CurveParameters._CQc == null) {
                CurveParameters._szb();
            }
            ModularMultiplyWords(ref result, resultLength, a, aLength, b, bLength, CurveParameters._CQc, accumulate);
        }

        /// <summary>
        /// Loads bytes little-endian, four per word, and returns a mask saying whether value + _yDB
        /// stays within bit _kw of the top word: sum carries that addition word by word, and after
        /// the final shift by _kw, or 32 when _kw is 0, only the spilled bits remain.
        /// </summary>
        public static uint ReadBytesIntoWords(ref uint[] words, byte[] bytes, ModulusParams mod) {
            ulong sum;
            uint word;
            int i, j, byteCount;
            int wordSize = 4;

            // byteCount drops the unused high bytes of the top word; with _JfC 14 and _kw 0 it
            // stays 56.
            byteCount = mod._JfC * wordSize;
            if (mod._kw != 0u) {
                byteCount -= (int)(32ul - (mod._kw & 0xFFFFFFFFul)) / 8;
            }
            sum = 0ul;
            for (i = 0; i <= (byteCount >> 2) - 1; i++) {
                // Shifting at the top of each step keeps only the previous step's carry, so the
                // last step's full sum survives for the final shift.
                sum >>= 32;
                word = 0u;
                for (j = 0; j < wordSize && wordSize * i + j < byteCount; j++) {
                    word |= (bytes[wordSize * i + j] & 255u) << (8 * j);
                }
                words[i] = word;
                sum += word & 0xFFFFFFFFul;
                if (i < mod._6tc) {
                    sum += mod._yDB[i] & 0xFFFFFFFFul;
                }
            }
            if (mod._kw != 0u) {
                sum >>= (int)mod._kw;
            } else {
                sum >>= 32;
            }
            // -(long)sum is shifted by 32 twice because C# masks a long shift count to six bits,
            // so a single shift by 64 would not shift at all; the result is -1 for a nonzero sum
            // and 0 for zero, so the method returns 0 when bits spilled and 0xFFFFFFFF when none
            // did.
            return (uint)~(-(long)sum >> 32 >> 32);
        }

        public static uint ReadBytesDefault(ref uint[] words, byte[] bytes) {
            if (CurveParameters._CQc == null) {
                CurveParameters._szb();
            }
            return ReadBytesIntoWords(ref words, bytes, CurveParameters._CQc);
        }

        /// <summary>
        /// Reads byteCount bytes little-endian into a temporary buffer of at least _JfC words,
        /// zero-filling missing bytes, reduces it and copies the low _JfC words out; every higher
        /// buffer word must be zero. Example: byteCount 57 gives ceil(57 / 4) = 15 words, the last
        /// holding only byte 56.
        /// </summary>
        public static void ReadBytesReduced(ref uint[] words, byte[] bytes, int byteCount, ModulusParams mod) {
            uint word;
            int i, j, wordCount;
            int wordSize = 4;

            wordCount = (byteCount + wordSize - 1) / wordSize;
            if (wordCount < mod._JfC) {
                wordCount = mod._JfC;
            }
            uint[] buffer = new uint[wordCount];

            for (i = 0; i <= wordCount - 1; i++) {
                word = 0u;
                for (j = 0; j < wordSize && wordSize * i + j < byteCount; j++) {
                    word |= (bytes[wordSize * i + j] & 255u) << (8 * j);
                }
                buffer[i] = word;
            }

            ReduceModulo(ref buffer, wordCount, 0u, mod);

            for (i = 0; i < mod._JfC; i++) {
                words[i] = buffer[i];
            }

            for (; i < wordCount; i++) {
                if (buffer[i] != 0u)
                    throw new CryptographicException(_mzb);
            }
        }

        public static void ReadBytesReducedDefault(ref uint[] words, byte[] bytes, int byteCount) {
            if (CurveParameters._CQc == null) {
                CurveParameters._szb();
            }
            ReadBytesReduced(ref words, bytes, byteCount, CurveParameters._CQc);
        }

        /// <summary>
        /// Writes byteCount &gt;&gt; 2 whole words little-endian, lowest byte first; byteCount 56
        /// writes words[0..14) into bytes[0..56).
        /// </summary>
        public static void WriteWordsToBytes(ref byte[] bytes, uint[] words, int byteCount) {
            int i, j;
            int wordSize = 4;

            for (i = 0; i <= ((byteCount >> 2) - 1); i++) {
                for (j = 0; j <= (wordSize - 1); j++) {
                    bytes[wordSize * i + j] = (byte)(words[i] >> (8 * j));
                }
            }
        }

        /// <summary>
        /// The callers pass a recoded sign of 0 or -1, so _FG receives 0 or 1 and _qTB receives 0
        /// or 0xFFFFFFFF; both helpers run for either sign.
        /// </summary>
        public static void NegateAndShift(ScaledValue value, int shift) {
            _FG(ref value._pwc, ref value._DJB, -shift);
            _qTB(ref value._ITb, (uint)shift);
        }

        public static void NegateAndShiftPoint(WindowPoint point, int shift) {
            NegateAndShift(point._wPc, shift);
        }

        /// <summary>
        /// Copies table[index] into target with _0VA when index is below count, otherwise applies
        /// _bbd; the only caller masks the index with &amp; 15 against a count of 16.
        /// </summary>
        public static void SelectPrecomputed(WindowPoint target, WindowPoint[] table, int count, int index) {
            if (index < count) {
                _0VA(ref target, table[index]);
                return;
            }
            _bbd(target);
        }

        /// <summary>
        /// Same selection over a flat table whose group starts at offset; TryScalarMultiplyEncoded
        /// passes groups of 1 &lt;&lt; (width - 1) entries with an index masked below that size.
        /// </summary>
        public static void SelectScaledEntry(ScaledValue target, ScaledValue[] table, int offset, int count, int index) {
            if (index < count) {
                _NhA(ref target, table[offset + index]);
                return;
            }
            _HEB(target);
        }

        /// <summary>
        /// Walks all WordLength * 32 bits from the least significant: point's input is copied into
        /// addend before point goes to _RYc, _5o folds addend into point for each set bit, and _UL
        /// updates addend after every bit, set or not.
        /// </summary>
        public static void ScalarMultiplyPoint(ref CoordinateSet point, uint[] scalar) {
            CoordinateSet addend = new CoordinateSet();

            if (scalar.Length != WordLength)
                throw new CryptographicException(_3Zb);

            _REC(ref addend, point);
            _RYc(point);

            uint word;
            for (int i = 0; i <= scalar.Length - 1; i++) {
                word = scalar[i];
                for (int bit = 0; bit <= 31; bit++) {
                    if ((word & 1u) != 0u) {
                        _5o(ref point, addend);
                    }
                    _UL(addend);
                    word >>= 1;
                }
            }
        }

        /// <summary>
        /// Like ScalarMultiplyPoint, but the addend for bit k is CurveParameters._IYb[k], with k
        /// covering all WordLength * 32 bits, so that table needs one entry per bit; _cNc and _8ZB
        /// run before any entry is read.
        /// </summary>
        public static void ScalarMultiplyBaseTable(CoordinateSet point, uint[] scalar) {
            if (scalar.Length != WordLength)
                throw new CryptographicException(_3Zb);

            CurveParameters._cNc();
            CurveParameters._8ZB();
            _RYc(point);

            uint word;
            int i, bit;
            int index = 0;
            for (i = 0; i <= scalar.Length - 1; i++) {
                word = scalar[i];
                for (bit = 0; bit <= 31; bit++) {
                    if ((word & 1u) != 0u)
                        _5o(ref point, CurveParameters._IYb[index]);

                    word >>= 1;
                    index++;
                }
            }
        }

        /// <summary>
        /// Adds one of two modulusLength-word blocks of modulus to value, chosen by value's lowest
        /// bit, and shifts the sum right one bit across length words: an even value gets
        /// modulus[0..modulusLength), an odd one modulus[modulusLength..2 * modulusLength). Example
        /// with length 1 and modulus [4, 3]: value 6 gives (6 + 4) / 2 = 5, value 5 gives (5 + 3) /
        /// 2 = 4. Both additions always run, their masks deciding which adds anything; the first
        /// also copies value into result.
        /// </summary>
        public static void HalveWords(ref uint[] result, uint[] value, int length, uint[] modulus, int modulusLength) {
            if (modulusLength > length) {
                throw new CryptographicException(_mzb);
            }

            int mask = -((int)value[0] & 1);
            uint carry = (uint)AddMaskedWords(ref result, value, length, modulus, 0, modulusLength, ~mask);
            carry += (uint)AddMaskedWords(ref result, result, length, modulus, modulusLength, modulusLength, mask);
            if ((int)~(result[0] & 1u) > 0) {
                throw new CryptographicException(_mzb);
            }

            // Each word takes the low bit of the next word as its bit 31, and the top word takes
            // the carry of the additions there.
            for (int i = 0; i <= length - 1; i++) {
                result[i] = result[i] >> 1;
                if (i < length - 1) {
                    result[i] = result[i] | (result[i + 1] << 31);
                } else {
                    result[i] = result[i] | (carry << 31);
                }
            }
        }

        /// <summary>
        /// Halves the scalar with blocks copied from _ftB, builds a 16-entry table from point, then
        /// consumes the halved scalar in 5-bit windows from bit 445 down to 0, calling _VFB five
        /// times between windows and applying each window's signed entry with _UfC. HalveWords
        /// reads 2 * WordLength of the 28 copied words.
        /// </summary>
        public static void ScalarMultiplyWindowed(ref GroupPoint point, uint[] scalar) {
            GroupPoint doubled = new GroupPoint();
            WindowPoint selected = new WindowPoint();
            WindowPoint[] table;
            int digit, sign, bit, round;
            uint[] halved = new uint[WordLength];
            uint[] modulus = new uint[28];
            Array.Copy(_ftB, 0, modulus, 0, 28);

            HalveWords(ref halved, scalar, WordLength, modulus, WordLength);
            _7bC(ref doubled, point);
            _VFB(doubled);

            table = new WindowPoint[16];
            for (bit = 0; bit < 16; bit++) {
                table[bit] = new WindowPoint();
            }

            // selected holds the converted doubled value, and table[k] is point after k
            // applications of _UfC with it, so point is consumed while the table is built.
            _Z3C(ref selected, doubled);
            _Z3C(ref table[0], point);
            for (bit = 1; bit <= 15; bit++) {
                _UfC(ref point, selected);
                _Z3C(ref table[bit], point);
            }

            // The top window starts at bit 29 of word 13, so only three bits are present and digit
            // is at most 7.
            bit = 445;
            digit = (int)(halved[bit / 32] >> (bit % 32)) & 31;
            // A digit d below 16 gives sign -1 and index 15 - d; one at or above 16 gives sign 0
            // and index d - 16. For example 5 maps to index 10 with sign -1, and 21 to index 5
            // with sign 0.
            sign = (digit >> 4) - 1;
            digit ^= sign;
            SelectPrecomputed(selected, table, 16, digit & 15);
            NegateAndShiftPoint(selected, sign);
            _t9B(ref point, selected);

            // bit steps through 440, 435, ..., 0, which is 89 more windows.
            for (bit -= 5; bit >= 0; bit -= 5) {
                for (round = 0; round <= 4; round++) {
                    _VFB(point);
                }

                digit = (int)(halved[bit / 32] >> (bit % 32));
                // A window starting at bit 28 or higher of a word continues in the next word: at
                // bit 60, bits 28 to 31 of word 1 give the low four digit bits and bit 0 of word 2
                // the fifth. The two parts sit at different bit positions, so XOR combines them
                // like OR; at bit 27 the extra bits land above the five kept and are masked off,
                // and the word test stops the read past word 13.
                if ((bit / 32) < 13 && (bit % 32) >= 27) {
                    digit ^= (int)(halved[bit / 32 + 1] << (32 - bit % 32));
                }
                digit &= 31;
                sign = (digit >> 4) - 1;
                digit ^= sign;

                SelectPrecomputed(selected, table, 16, digit & 15);
                NegateAndShiftPoint(selected, sign);
                _UfC(ref point, selected);
            }
        }

        /// <summary>
        /// Returns false unless count * width * rounds is at least bits and each factor is at least
        /// 1; otherwise copies ceil(bits / 32) words, clears bits at or above bits in the last one,
        /// zero-extends to at least WordLength words and halves with the blocks in
        /// CurveParameters._zh. Example: bits 446 copies 14 words and keeps word 13 under mask
        /// 0x3FFFFFFF. The caller sizes result to the same word count.
        /// </summary>
        static bool TryPrepareScalar(ref uint[] result, uint[] scalar, int bits) {
            int i;
            int count = CurveParameters._Zz;
            int width = CurveParameters._hEB;
            int rounds = CurveParameters._fZ;

            if (count * width * rounds < bits || count < 1 || width < 1 || rounds < 1) {
                return false;
            }

            int usedWords = (bits + 32 - 1) / 32;
            int totalWords = usedWords;
            if (totalWords < WordLength) {
                totalWords = WordLength;
            }
            uint[] words = new uint[totalWords];

            for (i = 0; i < usedWords; i++) {
                words[i] = scalar[i];
            }
            // The i > 0 test covers bits 0, and a multiple of 32 needs no mask.
            if (i > 0 && (bits % 32) > 0) {
                words[i - 1] = words[i - 1] & ((1u << (bits % 32)) - 1u);
            }
            while (i < totalWords) {
                words[i] = 0u;
                i++;
            }

            HalveWords(ref result, words, totalWords, CurveParameters._zh, WordLength);
            return true;
        }

        /// <summary>
        /// Splits the prepared scalar into count columns of width * rounds bits and handles rows
        /// from the highest offset down; in each row every column gathers width bits spaced rounds
        /// apart, recodes them into a sign and an index, and applies the signed entry from
        /// CurveParameters._VhA. _VFB runs once between rows, and only the very first entry goes
        /// through _QEc instead of _eeb. A false return from TryPrepareScalar leaves point
        /// untouched.
        /// </summary>
        public static bool TryScalarMultiplyEncoded(ref GroupPoint point, uint[] scalar, int bits) {
            int row, column, bitIndex, count, width, rounds, length, sign, digit, position;
            ScaledValue entry = new ScaledValue();
            CurveParameters._cNc();
            CurveParameters._0JB();

            count = CurveParameters._Zz;
            width = CurveParameters._hEB;
            rounds = CurveParameters._fZ;

            length = (bits + 32 - 1) / 32;
            if (length < WordLength) {
                length = WordLength;
            }
            uint[] prepared = new uint[length];

            if (!TryPrepareScalar(ref prepared, scalar, bits)) {
                return false;
            }

            if (width < 1) {
                throw new CryptographicException(_mzb);
            }

            for (row = 0; row <= rounds - 1; row++) {
                if (row > 0) {
                    _VFB(point);
                }
                for (column = 0; column <= count - 1; column++) {
                    digit = 0;
                    for (bitIndex = 0; bitIndex <= width - 1; bitIndex++) {
                        // Example: rounds 3, width 4, row 0, column 1, bitIndex 2 gives 2 + 2 * 3
                        // + 1 * 3 * 4 = 20; positions past the prepared words read as zero.
                        position = rounds - 1 - row + bitIndex * rounds + column * rounds * width;
                        if (position < length * 32) {
                            digit |= ((int)(prepared[position / 32] >> (position % 32)) & 1) << bitIndex;
                        }
                    }

                    // With width 4, digit 13 (binary 1101) has its top bit set, so sign is 0 and
                    // the index is 13 & 7 = 5; digit 5 gives sign -1 and index ~5 & 7 = 2.
                    sign = (digit >> (width - 1)) - 1;
                    digit ^= sign;
                    digit &= (1 << (width - 1)) - 1;

                    SelectScaledEntry(entry, CurveParameters._VhA, column << (width - 1), 1 << (width - 1), digit);
                    NegateAndShift(entry, sign);
                    if (row > 0 || column > 0) {
                        _eeb(ref point, entry);
                    } else {
                        _QEc(ref point, entry);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Recodes scalar from its top bit down into odd signed digits with bit positions: the
        /// accumulator doubles and takes each bit, and once it reaches 2 &lt;&lt; window or falls
        /// to -1 - (2 &lt;&lt; window), its rounded half becomes a digit and only -(accumulator
        /// &amp; 1) stays. Trailing zeros of a digit move into its position, so each stored _VMA is
        /// odd, positions fall along the list, and an entry with _sEB -1 and _VMA 0 ends it.
        /// Returns the count without that entry; digits needs bits / (window + 1) + 3 slots.
        /// </summary>
        public static int ComputeSignedDigits(SignedDigit[] digits, uint[] scalar, int bits, int window) {
            int bit, shift;
            int accumulator = 0;
            int bitValue, digit;
            int count = 0;

            for (bit = bits - 1; bit >= 0; bit--) {
                bitValue = (int)(scalar[bit / 32] >> (bit % 32)) & 1;
                accumulator = 2 * accumulator + bitValue;
                // Example, window 1 (threshold 4), bits 4, scalar 13 = 1101: the accumulator runs
                // 1, 3, 6; at 6 the digit (6 + 1) >> 1 = 3 is stored at position 2 and the
                // accumulator resets; the last bit leaves 1, stored at position 0, and 3 * 4 + 1 =
                // 13.
                if (accumulator >= (2 << window) || accumulator <= (-1 - (2 << window))) {
                    digit = (accumulator + 1) >> 1;
                    // An odd accumulator a leaves -1 so that 2 * ((a + 1) / 2) - 1 = a; for a = 5
                    // the digit is 3 and -1 stays at this bit.
                    accumulator = -(accumulator & 1);
                    shift = bit;
                    while ((digit & 1) == 0) {
                        digit >>= 1;
                        shift++;
                    }

                    digits[count]._sEB = shift + 1;
                    digits[count]._VMA = digit;
                    count++;
                    if (count > bits / (window + 1) + 2) {
                        throw new CryptographicException(_mzb);
                    }
                }
            }

            // The remainder is not halved, so its position starts at 0 rather than bit + 1 before
            // its trailing zeros are moved in.
            if (accumulator != 0) {
                shift = 0;
                while ((accumulator & 1) == 0) {
                    accumulator >>= 1;
                    shift++;
                }
                digits[count]._sEB = shift;
                digits[count]._VMA = accumulator;
                count++;
                if (count > bits / (window + 1) + 2) {
                    throw new CryptographicException(_mzb);
                }
            }

            digits[count]._sEB = -1;
            digits[count]._VMA = 0;

            return count;
        }

        /// <summary>
        /// Fills 1 &lt;&lt; window entries: table[0] is point as given; for a nonzero window, point
        /// goes through _VFB and is saved as doubled, table[1] is point after _UfC with table[0],
        /// and each further entry applies _UfC with doubled once more. point ends in the state
        /// stored last. DoubleScalarMultiply indexes odd digit d at d &gt;&gt; 1, so window 4
        /// covers digits 1 to 31.
        /// </summary>
        public static void BuildPrecomputeTable(WindowPoint[] table, ref GroupPoint point, int window) {
            WindowPoint doubled = new WindowPoint();

            _Z3C(ref table[0], point);
            if (window == 0) {
                return;
            }

            _VFB(point);
            _Z3C(ref doubled, point);
            _UfC(ref point, table[0]);
            _Z3C(ref table[1], point);
            for (int i = 2; i <= (1 << window) - 1; i++) {
                _UfC(ref point, doubled);
                _Z3C(ref table[i], point);
            }
        }

        /// <summary>
        /// Handles two scalars in one pass: first is recoded with window 4 against a table built
        /// here from point, second with PrecomputeTables._3k against PrecomputeTables._Yx. From the
        /// higher leading position down, each lower position calls _VFB once and then applies any
        /// digit of either list sitting there, positive through _UfC or _eeb and negative through
        /// _2Gc or _k2b at index -d &gt;&gt; 1. Both lists must be consumed exactly, or it throws.
        /// </summary>
        public static void DoubleScalarMultiply(GroupPoint point, uint[] first, int firstBits, uint[] second, int secondBits) {
            PrecomputeTables._YXA();
            PrecomputeTables._kUC();
            SignedDigit[] firstDigits, secondDigits;
            WindowPoint[] table;

            int firstCount, secondCount, secondIndex, firstIndex, position;

            int window = PrecomputeTables._3k;

            // Sizes are the digit limit in ComputeSignedDigits plus the terminator; firstBits / 5
            // matches window 4.
            firstDigits = new SignedDigit[firstBits / 5 + 3];
            secondDigits = new SignedDigit[secondBits / (window + 1) + 3];

            firstCount = ComputeSignedDigits(firstDigits, first, firstBits, 4);
            secondCount = ComputeSignedDigits(secondDigits, second, secondBits, window);

            table = new WindowPoint[16];

            BuildPrecomputeTable(table, ref point, 4);

            secondIndex = 0;
            firstIndex = 0;

            // Leading digits are positive, since the accumulator only gains bits before its first
            // digit, so the first lookups use _VMA >> 1 directly; on a tie both are applied at
            // once.
            position = firstDigits[0]._sEB;

            if (position > secondDigits[0]._sEB) {
                _t9B(ref point, table[firstDigits[0]._VMA >> 1]);
                firstIndex++;
            } else if (position == secondDigits[0]._sEB && position >= 0) {
                _t9B(ref point, table[firstDigits[0]._VMA >> 1]);
                _eeb(ref point, PrecomputeTables._Yx[secondDigits[0]._VMA >> 1]);

                firstIndex++;
                secondIndex++;
            } else {
                position = secondDigits[0]._sEB;
                _QEc(ref point, PrecomputeTables._Yx[secondDigits[0]._VMA >> 1]);
                secondIndex++;
            }

            // A negative position means both lists held only their terminator, so point gets _h7b
            // and the loop is never entered.
            if (position < 0) {
                _h7b(point);
                return;
            }

            for (position--; position >= 0; position--) {
                _VFB(point);

                // The terminator's position -1 never equals a loop position, so each index stops
                // at its list's count.
                if (position == firstDigits[firstIndex]._sEB) {
                    if (firstDigits[firstIndex]._VMA == 0) {
                        throw new CryptographicException(_mzb);
                    } else if (firstDigits[firstIndex]._VMA > 0) {
                        _UfC(ref point, table[firstDigits[firstIndex]._VMA >> 1]);
                    } else {
                        _2Gc(ref point, table[-firstDigits[firstIndex]._VMA >> 1]);
                    }
                    firstIndex++;
                }

                if (position == secondDigits[secondIndex]._sEB) {
                    if (secondDigits[secondIndex]._VMA == 0) {
                        throw new CryptographicException(_mzb);
                    } else if (secondDigits[secondIndex]._VMA > 0) {
                        _eeb(ref point, PrecomputeTables._Yx[secondDigits[secondIndex]._VMA >> 1]);
                    } else {
                        _k2b(ref point, PrecomputeTables._Yx[-secondDigits[secondIndex]._VMA >> 1]);
                    }
                    secondIndex++;
                }
            }

            if (firstIndex != firstCount) {
                throw new CryptographicException(_mzb);
            }

            if (secondIndex != secondCount) {
                throw new CryptographicException(_mzb);
            }
        }
    }
}

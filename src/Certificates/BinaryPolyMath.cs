/*
 * Implements elliptic-curve arithmetic on BinaryPolynomial word arrays over two kinds of field.
 * Over a prime modulus, add, subtract and halve use carries and borrows; over a binary field
 * polynomial, addition is XOR. Products from BinaryPolynomial.Multiply or MultiplyPolyLadder are
 * reduced by ApplyMultiplyKernel or ReduceByDegree, which use the integer kind code to pick a
 * fixed word fold or a general reduction. Inversion, square roots and quadratic solving build on
 * these, and the point routines combine them: affine and Jacobian formulas on the prime side, and
 * affine plus an x = X/Z, y = Y/Z^2 projective form on the binary side. Most loops run to
 * modulus.Length, so operands must be padded to that many words, and several routines write past
 * an operand's Length, so word arrays need spare capacity.
 */
using System;

namespace Certificates
{
    /// <summary>
    /// Modular arithmetic on BinaryPolynomial values. One half works over a prime modulus and uses
    /// carries and borrows. The other half works over a binary field polynomial and adds with XOR.
    /// Throughout, an x coordinate whose Length is 0 stands for the point at infinity, and each
    /// routine checks for that before doing any arithmetic.
    /// </summary>
    internal class BinaryPolyMath
    {
        /// <summary>
        /// Folds a product of up to 12 words into 6 words by adding high words back at fixed
        /// positions, using sum and term as scratch, then subtracts modulus until sum is below it
        /// and copies sum into value. The fold positions are fixed and modulus is read only by the
        /// final subtraction loop, so the result is a residue only for a modulus whose shape these
        /// folds match. Words 6..11 are added as 64-bit pairs: 6-7 at word offsets 0 and 2, 8-9 at
        /// 2 and 4, and 10-11 at 0, 2 and 4.
        /// </summary>
        public static void ReduceP192(BinaryPolynomial value, BinaryPolynomial modulus, BinaryPolynomial sum, BinaryPolynomial term)
        {
            // Words from the current Length up to index 11 are zeroed, so a product shorter than
            // 12 words reads zeros in the fixed reads of words 6..11 below. value.Words must
            // therefore have room for 12 words whatever its Length.
            int index = value.Length;
            for (; index<12; ++index)
            {
                value.Words[index] = 0;
            }
            sum.Words[0] = value.Words[0];
            sum.Words[1] = value.Words[1];
            sum.Words[2] = value.Words[2];
            sum.Words[3] = value.Words[3];
            sum.Words[4] = value.Words[4];
            sum.Words[5] = value.Words[5];
            sum.Length = 6;
            // First fold: words 6 and 7 appear twice, at word offsets 0 and 2. term.Length is set
            // to 4 so only these four words form its value.
            term.Words[0] = value.Words[6];
            term.Words[1] = value.Words[7];
            term.Words[2] = value.Words[6];
            term.Words[3] = value.Words[7];
            term.Length = 4;
            BinaryPolynomial.Add(sum, term, sum);
            // Second fold: words 8 and 9 go at offsets 2 and 4. Words 0 and 1 are cleared because
            // they still hold the previous fold.
            term.Words[0] = 0;
            term.Words[1] = 0;
            term.Words[2] = value.Words[8];
            term.Words[3] = value.Words[9];
            term.Words[4] = value.Words[8];
            term.Words[5] = value.Words[9];
            term.Length = 6;
            BinaryPolynomial.Add(sum, term, sum);
            // Third fold: words 10 and 11 repeat at offsets 0, 2 and 4, so all six term words are
            // rewritten.
            term.Words[0] = value.Words[10];
            term.Words[1] = value.Words[11];
            term.Words[2] = value.Words[10];
            term.Words[3] = value.Words[11];
            term.Words[4] = value.Words[10];
            term.Words[5] = value.Words[11];
            term.Length = 6;
            BinaryPolynomial.Add(sum, term, sum);
            // Drops leading zero words so Length no longer counts them. The index > 0 test always
            // keeps at least one word, so zero stays a 1-word value.
            index = sum.Length - 1;
            for (; index>0&&sum.Words[index]==0; index--)
            {
            }

            sum.Length = index + 1;
            // Each fold adds several terms, so the sum can exceed the modulus more than once. The
            // loop repeats until GreaterOrEqual no longer holds.
            while (BinaryPolynomial.GreaterOrEqual(sum, modulus))
            {
                BinaryPolynomial.Subtract(sum, modulus, sum);
            }

            BinaryPolynomial.Assign(ref value, sum);
        }

        /// <summary>
        /// Reduces a product of up to 14 words to 7 words. sum starts as words 0..6. Two terms
        /// taken from words 7..13, placed from offset 3, are added. Two terms are subtracted: one
        /// holds words 7..13 and one holds words 11..13. Finally modulus is subtracted until sum is
        /// below it. As in ReduceP192 the positions are fixed, and modulus is used only for the
        /// conditional and final adjustments.
        /// </summary>
        public static void ReduceP224(BinaryPolynomial value, BinaryPolynomial modulus, BinaryPolynomial sum, BinaryPolynomial term)
        {
            // Pads to 14 words for the same reason as in ReduceP192.
            int index = value.Length;
            for (; index<14; ++index)
            {
                value.Words[index] = 0;
            }
            // Both lengths are set once. term keeps Length 7 for both additions, and the zeros
            // written into its low words make the shorter terms fit that length.
            sum.Length = 7;
            term.Length = 7;
            sum.Words[0] = value.Words[0];
            sum.Words[1] = value.Words[1];
            sum.Words[2] = value.Words[2];
            sum.Words[3] = value.Words[3];
            sum.Words[4] = value.Words[4];
            sum.Words[5] = value.Words[5];
            sum.Words[6] = value.Words[6];
            // First added term: words 7..10 at offsets 3..6, with zeros below.
            term.Words[0] = 0;
            term.Words[1] = 0;
            term.Words[2] = 0;
            term.Words[3] = value.Words[7];
            term.Words[4] = value.Words[8];
            term.Words[5] = value.Words[9];
            term.Words[6] = value.Words[10];
            BinaryPolynomial.Add(sum, term, sum);
            // Second added term: words 0..2 are still zero from above, offsets 3..5 take words
            // 11..13, and offset 6 is cleared.
            term.Words[3] = value.Words[11];
            term.Words[4] = value.Words[12];
            term.Words[5] = value.Words[13];
            term.Words[6] = 0;
            BinaryPolynomial.Add(sum, term, sum);
            // First subtracted term: words 7..13 at offsets 0..6. Its Length is trimmed of leading
            // zero words before it is compared with sum, matching the trimming applied to sum
            // before the final comparison.
            term.Words[0] = value.Words[7];
            term.Words[1] = value.Words[8];
            term.Words[2] = value.Words[9];
            term.Words[3] = value.Words[10];
            term.Words[4] = value.Words[11];
            term.Words[5] = value.Words[12];
            term.Words[6] = value.Words[13];
            index = term.Length - 1;
            for (; index>0&&term.Words[index]==0; index--)
            {
            }

            term.Length = index + 1;
            // When GreaterOrEqual(term, sum) holds, the modulus is added to sum before term is removed. This
            // keeps the subtraction from going below zero.
            if (BinaryPolynomial.GreaterOrEqual(term, sum))
            {
                BinaryPolynomial.Add(sum, modulus, sum);
            }

            BinaryPolynomial.Subtract(sum, term, sum);
            // Second subtracted term: words 11..13 at offsets 0..2. Words 3..6 are zeroed, so the
            // trim loop can start at index 2 instead of 6.
            term.Words[0] = value.Words[11];
            term.Words[1] = value.Words[12];
            term.Words[2] = value.Words[13];
            term.Words[3] = 0;
            term.Words[4] = 0;
            term.Words[5] = 0;
            term.Words[6] = 0;
            index = 2;
            for (; index>0&&term.Words[index]==0; index--)
            {
            }

            term.Length = index + 1;
            if (BinaryPolynomial.GreaterOrEqual(term, sum))
            {
                BinaryPolynomial.Add(sum, modulus, sum);
            }

            BinaryPolynomial.Subtract(sum, term, sum);
            index = sum.Length - 1;
            for (; index>0&&sum.Words[index]==0; index--)
            {
            }

            sum.Length = index + 1;
            while (BinaryPolynomial.GreaterOrEqual(sum, modulus))
            {
                BinaryPolynomial.Subtract(sum, modulus, sum);
            }

            BinaryPolynomial.Assign(ref value, sum);
        }

        /// <summary>
        /// Reduces a 16-word product to 8 words (256 bits). Some terms are added twice, which is
        /// why some Add calls appear back to back. Each subtracted term is preceded by the same
        /// conditional add of the modulus.
        /// </summary>
        public static void ReduceP256(BinaryPolynomial value, BinaryPolynomial modulus, BinaryPolynomial sum, BinaryPolynomial term)
        {
            // Words Length..15 are zeroed so that the fixed reads of words 8..15 see zeros for
            // shorter products. value.Words needs room for 16 words.
            int index = value.Length;
            for (; index<16; ++index)
            {
                value.Words[index] = 0;
            }
            // sum starts as the low 8 words. term keeps Length 8 for the additions that follow,
            // and each of its words is rewritten before each use.
            sum.Length = 8;
            term.Length = 8;
            sum.Words[0] = value.Words[0];
            sum.Words[1] = value.Words[1];
            sum.Words[2] = value.Words[2];
            sum.Words[3] = value.Words[3];
            sum.Words[4] = value.Words[4];
            sum.Words[5] = value.Words[5];
            sum.Words[6] = value.Words[6];
            sum.Words[7] = value.Words[7];
            // Words 11..15 at offsets 3..7, added twice.
            term.Words[0] = 0;
            term.Words[1] = 0;
            term.Words[2] = 0;
            term.Words[3] = value.Words[11];
            term.Words[4] = value.Words[12];
            term.Words[5] = value.Words[13];
            term.Words[6] = value.Words[14];
            term.Words[7] = value.Words[15];
            BinaryPolynomial.Add(sum, term, sum);
            BinaryPolynomial.Add(sum, term, sum);
            // Words 12..15 at offsets 3..6 with offset 7 cleared, also added twice.
            term.Words[0] = 0;
            term.Words[1] = 0;
            term.Words[2] = 0;
            term.Words[3] = value.Words[12];
            term.Words[4] = value.Words[13];
            term.Words[5] = value.Words[14];
            term.Words[6] = value.Words[15];
            term.Words[7] = 0;
            BinaryPolynomial.Add(sum, term, sum);
            BinaryPolynomial.Add(sum, term, sum);
            // Words 8..10 at offsets 0..2 and words 14 and 15 at offsets 6 and 7, added once.
            term.Words[0] = value.Words[8];
            term.Words[1] = value.Words[9];
            term.Words[2] = value.Words[10];
            term.Words[3] = 0;
            term.Words[4] = 0;
            term.Words[5] = 0;
            term.Words[6] = value.Words[14];
            term.Words[7] = value.Words[15];
            BinaryPolynomial.Add(sum, term, sum);
            // Words 9..11, 13..15, 13 and 8 at offsets 0..7, added once. Word 13 appears at both
            // offset 3 and offset 6.
            term.Words[0] = value.Words[9];
            term.Words[1] = value.Words[10];
            term.Words[2] = value.Words[11];
            term.Words[3] = value.Words[13];
            term.Words[4] = value.Words[14];
            term.Words[5] = value.Words[15];
            term.Words[6] = value.Words[13];
            term.Words[7] = value.Words[8];
            BinaryPolynomial.Add(sum, term, sum);
            // First of four subtracted terms: words 11..13 at offsets 0..2, then words 8 and 10 at
            // offsets 6 and 7. Each subtracted term is trimmed from index 7 before it is compared
            // with sum.
            term.Words[0] = value.Words[11];
            term.Words[1] = value.Words[12];
            term.Words[2] = value.Words[13];
            term.Words[3] = 0;
            term.Words[4] = 0;
            term.Words[5] = 0;
            term.Words[6] = value.Words[8];
            term.Words[7] = value.Words[10];
            index = 7;
            for (; index>0&&term.Words[index]==0; index--)
            {
            }

            term.Length = index + 1;
            // Adds the modulus ahead of the subtraction, for the same reason as in ReduceP224.
            if (BinaryPolynomial.GreaterOrEqual(term, sum))
            {
                BinaryPolynomial.Add(sum, modulus, sum);
            }

            BinaryPolynomial.Subtract(sum, term, sum);
            // Second subtracted term: words 12..15 at offsets 0..3, then words 9 and 11 at offsets
            // 6 and 7.
            term.Words[0] = value.Words[12];
            term.Words[1] = value.Words[13];
            term.Words[2] = value.Words[14];
            term.Words[3] = value.Words[15];
            term.Words[4] = 0;
            term.Words[5] = 0;
            term.Words[6] = value.Words[9];
            term.Words[7] = value.Words[11];
            index = 7;
            for (; index>0&&term.Words[index]==0; index--)
            {
            }

            term.Length = index + 1;
            if (BinaryPolynomial.GreaterOrEqual(term, sum))
            {
                BinaryPolynomial.Add(sum, modulus, sum);
            }

            BinaryPolynomial.Subtract(sum, term, sum);
            // Third subtracted term: words 13..15, then words 8..10, a zero at offset 6, and word
            // 12 at offset 7.
            term.Words[0] = value.Words[13];
            term.Words[1] = value.Words[14];
            term.Words[2] = value.Words[15];
            term.Words[3] = value.Words[8];
            term.Words[4] = value.Words[9];
            term.Words[5] = value.Words[10];
            term.Words[6] = 0;
            term.Words[7] = value.Words[12];
            index = 7;
            for (; index>0&&term.Words[index]==0; index--)
            {
            }

            term.Length = index + 1;
            if (BinaryPolynomial.GreaterOrEqual(term, sum))
            {
                BinaryPolynomial.Add(sum, modulus, sum);
            }

            BinaryPolynomial.Subtract(sum, term, sum);
            // Fourth subtracted term: words 14 and 15, a zero, words 9..11, a zero, and word 13.
            term.Words[0] = value.Words[14];
            term.Words[1] = value.Words[15];
            term.Words[2] = 0;
            term.Words[3] = value.Words[9];
            term.Words[4] = value.Words[10];
            term.Words[5] = value.Words[11];
            term.Words[6] = 0;
            term.Words[7] = value.Words[13];
            index = 7;
            for (; index>0&&term.Words[index]==0; index--)
            {
            }

            term.Length = index + 1;
            if (BinaryPolynomial.GreaterOrEqual(term, sum))
            {
                BinaryPolynomial.Add(sum, modulus, sum);
            }

            BinaryPolynomial.Subtract(sum, term, sum);
            // Trims sum and subtracts modulus until it is below it, as at the end of ReduceP192.
            index = sum.Length - 1;
            for (; index>0&&sum.Words[index]==0; index--)
            {
            }

            sum.Length = index + 1;
            while (BinaryPolynomial.GreaterOrEqual(sum, modulus))
            {
                BinaryPolynomial.Subtract(sum, modulus, sum);
            }

            BinaryPolynomial.Assign(ref value, sum);
        }

        /// <summary>
        /// Reduces a product of up to 24 words to 12 words with the same add-then-subtract folding.
        /// sum starts as words 0..11, six terms built from words 12..23 are added (the first one
        /// twice), and three are subtracted, each after the conditional add of modulus. Several
        /// blocks rewrite only some term words and rely on the words left by the block before, so
        /// the order of the blocks below matters.
        /// </summary>
        public static void ReduceP384(BinaryPolynomial value, BinaryPolynomial modulus, BinaryPolynomial sum, BinaryPolynomial term)
        {
            // Zeroes words Length..23 so short products read zeros. value.Words needs room for 24
            // words.
            int index = value.Length;
            for (; index<24; ++index)
            {
                value.Words[index] = 0;
            }
            sum.Length = 12;
            term.Length = 12;
            sum.Words[0] = value.Words[0];
            sum.Words[1] = value.Words[1];
            sum.Words[2] = value.Words[2];
            sum.Words[3] = value.Words[3];
            sum.Words[4] = value.Words[4];
            sum.Words[5] = value.Words[5];
            sum.Words[6] = value.Words[6];
            sum.Words[7] = value.Words[7];
            sum.Words[8] = value.Words[8];
            sum.Words[9] = value.Words[9];
            sum.Words[10] = value.Words[10];
            sum.Words[11] = value.Words[11];
            // Words 21..23 at offsets 4..6; all other words are zero.
            term.Words[0] = 0;
            term.Words[1] = 0;
            term.Words[2] = 0;
            term.Words[3] = 0;
            term.Words[4] = value.Words[21];
            term.Words[5] = value.Words[22];
            term.Words[6] = value.Words[23];
            term.Words[7] = 0;
            term.Words[8] = 0;
            term.Words[9] = 0;
            term.Words[10] = 0;
            term.Words[11] = 0;
            // Added twice, as in ReduceP256.
            BinaryPolynomial.Add(sum, term, sum);
            BinaryPolynomial.Add(sum, term, sum);
            // Words 12..23 at offsets 0..11, the whole high half.
            term.Words[0] = value.Words[12];
            term.Words[1] = value.Words[13];
            term.Words[2] = value.Words[14];
            term.Words[3] = value.Words[15];
            term.Words[4] = value.Words[16];
            term.Words[5] = value.Words[17];
            term.Words[6] = value.Words[18];
            term.Words[7] = value.Words[19];
            term.Words[8] = value.Words[20];
            term.Words[9] = value.Words[21];
            term.Words[10] = value.Words[22];
            term.Words[11] = value.Words[23];
            BinaryPolynomial.Add(sum, term, sum);
            // High half rotated: words 21..23 at offsets 0..2, then words 12..20 at offsets 3..11.
            term.Words[0] = value.Words[21];
            term.Words[1] = value.Words[22];
            term.Words[2] = value.Words[23];
            term.Words[3] = value.Words[12];
            term.Words[4] = value.Words[13];
            term.Words[5] = value.Words[14];
            term.Words[6] = value.Words[15];
            term.Words[7] = value.Words[16];
            term.Words[8] = value.Words[17];
            term.Words[9] = value.Words[18];
            term.Words[10] = value.Words[19];
            term.Words[11] = value.Words[20];
            BinaryPolynomial.Add(sum, term, sum);
            // Zero, word 23, zero, word 20, then words 12..19 at offsets 4..11.
            term.Words[0] = 0;
            term.Words[1] = value.Words[23];
            term.Words[2] = 0;
            term.Words[3] = value.Words[20];
            term.Words[4] = value.Words[12];
            term.Words[5] = value.Words[13];
            term.Words[6] = value.Words[14];
            term.Words[7] = value.Words[15];
            term.Words[8] = value.Words[16];
            term.Words[9] = value.Words[17];
            term.Words[10] = value.Words[18];
            term.Words[11] = value.Words[19];
            BinaryPolynomial.Add(sum, term, sum);
            // Only words 1 and 3..11 are rewritten. Words 0 and 2 are still zero from the previous
            // block, so this term is words 20..23 at offsets 4..7 with zeros elsewhere.
            term.Words[1] = 0;
            term.Words[3] = 0;
            term.Words[4] = value.Words[20];
            term.Words[5] = value.Words[21];
            term.Words[6] = value.Words[22];
            term.Words[7] = value.Words[23];
            term.Words[8] = 0;
            term.Words[9] = 0;
            term.Words[10] = 0;
            term.Words[11] = 0;
            BinaryPolynomial.Add(sum, term, sum);
            // Words 1 and 2 keep the zeros from the previous block, so this term is word 20 at
            // offset 0, words 21..23 at offsets 3..5, and zeros elsewhere.
            term.Words[0] = value.Words[20];
            term.Words[3] = value.Words[21];
            term.Words[4] = value.Words[22];
            term.Words[5] = value.Words[23];
            term.Words[6] = 0;
            term.Words[7] = 0;
            term.Words[8] = 0;
            term.Words[9] = 0;
            term.Words[10] = 0;
            term.Words[11] = 0;
            BinaryPolynomial.Add(sum, term, sum);
            // First subtracted term: word 23 at offset 0 followed by words 12..22 at offsets
            // 1..11. Every word is rewritten.
            term.Words[0] = value.Words[23];
            term.Words[1] = value.Words[12];
            term.Words[2] = value.Words[13];
            term.Words[3] = value.Words[14];
            term.Words[4] = value.Words[15];
            term.Words[5] = value.Words[16];
            term.Words[6] = value.Words[17];
            term.Words[7] = value.Words[18];
            term.Words[8] = value.Words[19];
            term.Words[9] = value.Words[20];
            term.Words[10] = value.Words[21];
            term.Words[11] = value.Words[22];
            index = 11;
            for (; index>0&&term.Words[index]==0; index--)
            {
            }

            term.Length = index + 1;
            if (BinaryPolynomial.GreaterOrEqual(term, sum))
            {
                BinaryPolynomial.Add(sum, modulus, sum);
            }

            BinaryPolynomial.Subtract(sum, term, sum);
            // Second subtracted term: every word is rewritten, word 0 included, giving words
            // 20..23 at offsets 1..4 and zeros elsewhere.
            term.Words[0] = 0;
            term.Words[1] = value.Words[20];
            term.Words[2] = value.Words[21];
            term.Words[3] = value.Words[22];
            term.Words[4] = value.Words[23];
            term.Words[5] = 0;
            term.Words[6] = 0;
            term.Words[7] = 0;
            term.Words[8] = 0;
            term.Words[9] = 0;
            term.Words[10] = 0;
            term.Words[11] = 0;
            index = 11;
            for (; index>0&&term.Words[index]==0; index--)
            {
            }

            term.Length = index + 1;
            if (BinaryPolynomial.GreaterOrEqual(term, sum))
            {
                BinaryPolynomial.Add(sum, modulus, sum);
            }

            BinaryPolynomial.Subtract(sum, term, sum);
            // Word 0 still holds value.Words[23] from the block that filled word 0 earlier. Only
            // words 1..11 are rewritten here.
            term.Words[1] = 0;
            term.Words[2] = 0;
            // Words 3 and 4 both take word 23, and words 5..11 are cleared.
            term.Words[3] = value.Words[23];
            term.Words[4] = value.Words[23];
            term.Words[5] = 0;
            term.Words[6] = 0;
            term.Words[7] = 0;
            term.Words[8] = 0;
            term.Words[9] = 0;
            term.Words[10] = 0;
            term.Words[11] = 0;
            index = 11;
            for (; index>0&&term.Words[index]==0; index--)
            {
            }

            term.Length = index + 1;
            if (BinaryPolynomial.GreaterOrEqual(term, sum))
            {
                BinaryPolynomial.Add(sum, modulus, sum);
            }

            BinaryPolynomial.Subtract(sum, term, sum);
            index = sum.Length - 1;
            for (; index>0&&sum.Words[index]==0; index--)
            {
            }

            sum.Length = index + 1;
            while (BinaryPolynomial.GreaterOrEqual(sum, modulus))
            {
                BinaryPolynomial.Subtract(sum, modulus, sum);
            }

            BinaryPolynomial.Assign(ref value, sum);
        }

        /// <summary>
        /// Reduces a product of up to 34 words to at most 17 words. The bits from position 521
        /// upward are shifted down into high, value is cut to its low 521 bits, high is added back,
        /// and modulus is subtracted until value is below it. Unlike the other folds it works in
        /// value directly and uses a single scratch value.
        /// </summary>
        public static void ReduceP521(BinaryPolynomial value, BinaryPolynomial modulus, BinaryPolynomial high)
        {
            // Pads to 35 words so that reading value.Words[index + 17] for index 16 (word 33) stays
            // inside zeroed data.
            int index = value.Length;
            for (; index<35; ++index)
            {
                value.Words[index] = 0;
            }
            // Word i of high takes bits 9..31 of word i + 16, with the low 9 bits of word i + 17
            // in its top bits. So high = value >> 521, since 521 = 16 × 32 + 9. For i = 0 it reads
            // word 16 from bit 9 up and the low 9 bits of word 17.
            high.Length = 17;
            index = 0;
            for (; index<17; index++)
            {
                high.Words[index] = value.Words[index + 16]>>9|value.Words[index + 17]<<23;
            }

            // 511 = 2^9 − 1 keeps the low 9 bits of word 16, so words 0..16 hold exactly bits
            // 0..520.
            value.Words[16] = value.Words[16]&511U;
            // Words 17..33 are cleared because high now carries their bits. Word 34 stays zero
            // from the padding.
            index = 17;
            for (; index<34; index++)
            {
                value.Words[index] = 0;
            }
            value.Length = 17;
            BinaryPolynomial.Add(value, high, value);
            index = value.Length - 1;
            for (; index>0&&value.Words[index]==0; index--)
            {
            }

            value.Length = index + 1;
            while (BinaryPolynomial.GreaterOrEqual(value, modulus))
            {
                BinaryPolynomial.Subtract(value, modulus, value);
            }
        }

        /// <summary>
        /// Reduces <paramref name="value"/> in place modulo the polynomial
        /// <c>x^163 + x^7 + x^6 + x^3 + 1</c>.
        /// </summary>
        /// <param name="value">A polynomial over F<sub>2</sub>.</param>
        public static void ReduceModF163(BinaryPolynomial value)
        {
            // Folds words 10 down to 6 into lower words using x^163 ≡ x^7 + x^6 + x^3 + 1. Word i
            // covers bits 32i..32i+31. Since 163 = 5 × 32 + 3, the constant term moves bit 32i+k
            // to 32(i−6)+k+29, which is word<<29 into index−6 and word>>3 into index−5. Only words
            // 0..10 are read, so the input must be a product of at most 11 words, with any of
            // those words above Length already zero.
            int index = 10;
            uint word;
            // The loop runs downward because bits pushed into index−4 (as high as 6 when index is
            // 10) must be folded again on a later pass.
            for (; index >= 6; index--)
            {
                word = value.Words[index];
                value.Words[index - 6] = value.Words[index - 6]^word<<29;
                // The x^3, x^6 and x^7 terms add 3, 6 and 7 to that position. x^3 lands exactly
                // one word up, as the plain word at index−5. x^6 and x^7 split into word<<3 and
                // word<<4 at index−5, and word>>29 and word>>28 at index−4.
                value.Words[index - 5] = value.Words[index - 5]^word<<4^word<<3^word^word>>3;
                value.Words[index - 4] = value.Words[index - 4]^word>>28^word>>29;
            }
            // Word 5 holds bits 160..191, so its bits 3..31 are degree 163 and up, and word =
            // Words[5]>>3 holds exactly those. They fold with no word offset: shifts 0, 3, 6 and 7
            // go into word 0, and the overflow of the 6 and 7 shifts goes into word 1. Example:
            // Words[5] = 8 gives word 1, and word 0 is XORed with 1 + 8 + 64 + 128 = 201.
            word = value.Words[5]>>3;
            value.Words[0] = value.Words[0]^word<<7^word<<6^word<<3^word;
            value.Words[1] = value.Words[1]^word>>25^word>>26;
            // Masking to 3 bits leaves degree at most 162 in 6 words. Words 6 and up are cleared
            // and Length is set to 6.
            value.Words[5] = value.Words[5]&7U;
            index = 6;
            for (; index<value.Length; index++)
            {
                value.Words[index] = 0;
            }
            value.Length = 6;
        }

        /// <summary>
        /// Reduces <paramref name="value"/> in place modulo the polynomial
        /// <c>x^233 + x^74 + 1</c>.
        /// </summary>
        /// <param name="value">A polynomial over F<sub>2</sub>.</param>
        public static void ReduceModF233(BinaryPolynomial value)
        {
            // Uses x^233 ≡ x^74 + 1, with 233 = 7 × 32 + 9 and 74 = 2 × 32 + 10. For a word at
            // index i ≥ 8, the constant term sends bit 32i+k to 32(i−8)+k+23, which is word<<23
            // into index−8 and word>>9 into index−7. Adding 74 gives 32(i−5)+k+1, which is word<<1
            // into index−5 and word>>31 into index−4. Words 15 down to 8 are read, and the
            // downward order refolds bits pushed into index−4 (up to 11).
            int index = 15;
            uint word;
            for (; index >= 8; index--)
            {
                word = value.Words[index];
                value.Words[index - 8] = value.Words[index - 8]^word<<23;
                value.Words[index - 7] = value.Words[index - 7]^word>>9;
                value.Words[index - 5] = value.Words[index - 5]^word<<1;
                value.Words[index - 4] = value.Words[index - 4]^word>>31;
            }
            // Bits 9..31 of word 7 are degree 233 and up. They are added at shift 0 and at 74 = 2
            // × 32 + 10, which is word<<10 into word 2 and word>>22 into word 3. Example: Words[7]
            // = 512 gives word 1, which flips bit 0 and bit 74.
            word = value.Words[7]>>9;
            value.Words[0] = value.Words[0]^word;
            value.Words[2] = value.Words[2]^word<<10;
            value.Words[3] = value.Words[3]^word>>22;
            // 511 keeps bits 224..232 of word 7, so 8 words remain.
            value.Words[7] = value.Words[7]&511U;
            index = 8;
            for (; index<value.Length; index++)
            {
                value.Words[index] = 0;
            }
            value.Length = 8;
        }

        /// <summary>
        /// Reduces <paramref name="value"/> in place modulo the polynomial
        /// <c>x^283 + x^12 + x^7 + x^5 + 1</c>.
        /// </summary>
        /// <param name="value">A polynomial over F<sub>2</sub>.</param>
        public static void ReduceModF283(BinaryPolynomial value)
        {
            // Uses x^283 ≡ x^12 + x^7 + x^5 + 1, with 283 = 8 × 32 + 27. Since 9 × 32 = 288 is 5
            // past 283, bit 32i+k of a word at index i ≥ 9 goes to 32(i−9)+k+5 for the constant
            // term and to 10, 12 and 17 past that for the other terms. That gives shifts 5, 10, 12
            // and 17 into index−9 and the matching right shifts into index−8. Downward order
            // refolds bits pushed into index−8 (up to 9).
            int index = 17;
            uint word;
            for (; index >= 9; index--)
            {
                word = value.Words[index];
                value.Words[index - 9] = value.Words[index - 9]^word<<5^word<<10^word<<12^word<<17;
                value.Words[index - 8] = value.Words[index - 8]^word>>27^word>>22^word>>20^word>>15;
            }
            // Word 8 holds bits 256..287, and bits 27..31 are degree 283 and up. word is at most
            // 31, so every shift (0, 5, 7, 12) stays inside word 0. Example: Words[8] = 1 << 27
            // gives word 1, and word 0 is XORed with 1 + 32 + 128 + 4096 = 4257.
            word = value.Words[8]>>27;
            value.Words[0] = value.Words[0]^word^word<<5^word<<7^word<<12;
            value.Words[8] = value.Words[8]&134217727U;//0x7ffffff;
            index = 9;
            for (; index<value.Length; index++)
            {
                value.Words[index] = 0;
            }
            value.Length = 9;
        }

        /// <summary>
        /// Reduces <paramref name="value"/> in place modulo the polynomial
        /// <c>x^409 + x^87 + 1</c>.
        /// </summary>
        /// <param name="value">A polynomial over F<sub>2</sub>.</param>
        public static void ReduceModF409(BinaryPolynomial value)
        {
            // Uses x^409 ≡ x^87 + 1, with 409 = 12 × 32 + 25. For a word at index i ≥ 13 (13 × 32
            // = 416, which is 7 past 409), bit 32i+k goes to 32(i−13)+k+7: word<<7 into index−13
            // and word>>25 into index−12. Adding 87 gives 32(i−11)+k+30: word<<30 into index−11
            // and word>>2 into index−10. Downward order refolds bits pushed into index−10 (up to
            // 15).
            int index = 25;
            uint word;
            for (; index >= 13; index--)
            {
                word = value.Words[index];
                value.Words[index - 13] = value.Words[index - 13]^word<<7;
                value.Words[index - 12] = value.Words[index - 12]^word>>25;
                value.Words[index - 11] = value.Words[index - 11]^word<<30;
                value.Words[index - 10] = value.Words[index - 10]^word>>2;
            }
            // Word 12 holds bits 384..415, and bits 25..31 are degree 409 and up. word is at most
            // 127 and is added at shift 0 and at 87 = 2 × 32 + 23; 127 << 23 still fits in word 2.
            word = value.Words[12]>>25;
            value.Words[0] = value.Words[0]^word;
            value.Words[2] = value.Words[2]^word<<23;
            value.Words[12] = value.Words[12]&33554431U;//0x1ffffff;
            index = 13;
            for (; index<value.Length; index++)
            {
                value.Words[index] = 0;
            }
            value.Length = 13;
        }

        /// <summary>
        /// Reduces <paramref name="value"/> in place modulo the polynomial
        /// <c>x^571 + x^10 + x^5 + x^2 + 1</c>.
        /// </summary>
        /// <param name="value">A polynomial over F<sub>2</sub>.</param>
        public static void ReduceModF571(BinaryPolynomial value)
        {
            // Uses x^571 ≡ x^10 + x^5 + x^2 + 1, with 571 = 17 × 32 + 27. Since 18 × 32 = 576 is 5
            // past 571, a word at index i ≥ 18 folds with shifts 5, 7, 10 and 15 into index−18 and
            // the matching right shifts into index−17. Inputs may run to word 35, and the downward
            // order refolds bits pushed into index−17 (up to 18).
            int index = 35;
            uint word;
            for (; index >= 18; index--)
            {
                word = value.Words[index];
                value.Words[index - 18] = value.Words[index - 18]^word<<5^word<<7^word<<10^word<<15;
                value.Words[index - 17] = value.Words[index - 17]^word>>27^word>>25^word>>22^word>>17;
            }
            // Bits 27..31 of word 17 are degree 571 and up. They are added into word 0 at shifts
            // 0, 2, 5 and 10, all inside the word because word is at most 31.
            word = value.Words[17]>>27;
            value.Words[0] = value.Words[0]^word^word<<2^word<<5^word<<10;
            value.Words[17] = value.Words[17]&134217727U;//0x7ffffff;
            index = 18;
            for (; index<value.Length; index++)
            {
                value.Words[index] = 0;
            }
            value.Length = 18;
        }

        /// <summary>
        /// Sets target to zero at the modulus's word length, so later word-by-word loops over
        /// modulus.Length read only zeros.
        /// </summary>
        public static void ResetToZero(ref BinaryPolynomial target, BinaryPolynomial modulus)
        {
            target.Length = modulus.Length;
            for (int index = 0; index<target.Length; index++)
            {
                target.Words[index] = 0;
            }
        }

        /// <summary>
        /// Writes the value 1 padded with zeros to modulus.Length words. It serves as one in both
        /// the prime field and the binary field.
        /// </summary>
        public static void SetToOne(ref BinaryPolynomial target, BinaryPolynomial modulus)
        {
            target.Length = modulus.Length;
            target.Words[0] = 1U;
            for (int index = 1; index<target.Length; index++)
            {
                target.Words[index] = 0;
            }
        }

        /// <summary>
        /// Words 1.. are copied from BinaryPolynomial.Zero and word 0 is set to lowWord. Target
        /// must hold modulus.Length words.
        /// </summary>
        public static void SetShiftedWord(ref BinaryPolynomial target, BinaryPolynomial modulus, uint lowWord)
        {
            target.Length = modulus.Length;
            Array.Copy(BinaryPolynomial.Zero.Words, 0, target.Words, 1, target.Length - 1);
            target.Words[0] = lowWord;
        }

        /// <summary>
        /// Only the first modulus.Length words are inspected. Words beyond that are ignored even if
        /// they are nonzero.
        /// </summary>
        public static bool IsOneUpTo(BinaryPolynomial value, BinaryPolynomial modulus)
        {
            if (value.Words[0]!=1)
            {
                return false;
            }
            for (int index = 1; index<modulus.Length; index++)
            {
                if (value.Words[index]!=0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Like IsOneUpTo, it reads only the first modulus.Length words and ignores value.Length,
        /// so a value whose Length is 0 but whose words are zero counts as zero.
        /// </summary>
        public static bool IsZeroUpTo(BinaryPolynomial value, BinaryPolynomial modulus)
        {
            for (int index = 0; index<modulus.Length; index++)
            {
                if (value.Words[index]!=0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Squares value by passing it as both factors to MultiplyModInto.
        /// </summary>
        public static void MultiplyMod(BinaryPolynomial value, BinaryPolynomial modulus, BinaryPolynomial temp1, BinaryPolynomial temp2, int kind, ref BinaryPolynomial result)
        {
            MultiplyModInto(value, value, modulus, temp1, temp2, kind, ref result);
        }

        /// <summary>
        /// Forms the full product with BinaryPolynomial.Multiply into result, then reduces result
        /// in place through ApplyMultiplyKernel. temp1 and temp2 are scratch only and are
        /// overwritten.
        /// </summary>
        public static void MultiplyModInto(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial modulus, BinaryPolynomial temp1, BinaryPolynomial temp2, int kind, ref BinaryPolynomial result)
        {
            BinaryPolynomial.Multiply(left, right, ref result);
            ApplyMultiplyKernel(ref result, modulus, temp1, temp2, kind);
        }

        /// <summary>
        /// The kind codes 24833..24837 choose the fixed-shape folds. Any other code falls back to
        /// the general routine Mod.
        /// </summary>
        public static void ApplyMultiplyKernel(ref BinaryPolynomial value, BinaryPolynomial modulus, BinaryPolynomial temp1, BinaryPolynomial temp2, int kind)
        {
            switch (kind)
            {
                // Cases 24833..24836 pass temp1 and temp2 as the sum and term scratch of the word
                // folds. 24837 needs only one scratch value.
                case 24833:
                {
                    ReduceP192(value, modulus, temp1, temp2);
                    break;
                }

                case 24834:
                {
                    ReduceP224(value, modulus, temp1, temp2);
                    break;
                }

                case 24835:
                {
                    ReduceP256(value, modulus, temp1, temp2);
                    break;
                }

                case 24836:
                {
                    ReduceP384(value, modulus, temp1, temp2);
                    break;
                }

                case 24837:
                {
                    ReduceP521(value, modulus, temp1);
                    break;
                }

                default:
                {
                    // The general path writes the remainder into temp1 and copies it back into
                    // value, so temp1 is overwritten here too.
                    BinaryPolynomial.Mod(value, modulus, ref temp1);
                    BinaryPolynomial.Assign(ref value, temp1);
                    break;
                }
            }
            // Pads the result to the modulus's word length. Every word loop in this class runs to
            // modulus.Length, so a shorter result would otherwise expose stale words.
            for (int index = value.Length; index<modulus.Length; index++)
            {
                value.Words[index] = 0;
            }
            value.Length = modulus.Length;
        }

        /// <summary>
        /// Compares as unsigned multiword numbers from the most significant word down, using only
        /// modulus.Length words.
        /// </summary>
        public static int Compare(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial modulus)
        {
            for (int index = modulus.Length - 1; index >= 0; index--)
            {
                if (left.Words[index]!=right.Words[index])
                {
                    if (left.Words[index]>right.Words[index])
                    {
                        return 1;
                    }
                    return -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Raises value to exponent with BinaryPolynomial.ModPow and pads the result with zero
        /// words to modulus.Length, so it can feed the word loops that run to that length.
        /// TrySquareRoot uses it for its exponent-based candidates.
        /// </summary>
        public static void MultiplyPlain(BinaryPolynomial value, BinaryPolynomial exponent, BinaryPolynomial modulus, ref BinaryPolynomial result)
        {
            BinaryPolynomial.ModPow(value, exponent, modulus, ref result);
            for (int index = result.Length; index<modulus.Length; index++)
            {
                result.Words[index] = 0;
            }
            result.Length = modulus.Length;
        }

        /// <summary>
        /// Adds two residues word by word with a carry. modulus is subtracted once if the sum
        /// carried out of modulus.Length words or is at least modulus, so inputs below modulus give
        /// a result below modulus. result may be the same object as left or right, because each
        /// word is read before that word is written.
        /// </summary>
        public static void AddModulo(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial modulus, ref BinaryPolynomial result)
        {
            uint carry = 0;
            uint sum;
            int index = 0;
            for (; index<modulus.Length; index++)
            {
                // Each word is added in two parts so that no uint overflows. The low 31 bits plus
                // carry fit in 32 bits, and the two top bits plus bit 31 of that partial sum give
                // a count from 0 to 3. Bit 0 of the count becomes the output's bit 31 (the << 31
                // drops the rest), and bit 1 becomes the next carry. Example: 0xFFFFFFFF + 1 gives
                // partial 0x80000000, count 2, output word 0 and carry 1.
                sum = (left.Words[index]&2147483647U)+(right.Words[index]&2147483647U)+carry;
                carry = (left.Words[index]>>31)+(right.Words[index]>>31)+(sum>>31);
                result.Words[index] = (sum&2147483647U)|carry<<31;
                carry >>= 1;
            }
            if (carry!=0||Compare(result, modulus, modulus)>=0)
            {
                // Subtracts modulus with a borrow flag that is 0 or all ones. With a borrow
                // pending, word − m − 1 is taken and the borrow clears only if word > m; otherwise
                // a borrow starts when word < m. When the addition carried out of the top word,
                // the borrow out of the top word cancels it, because each word wraps modulo 2^32.
                carry = 0;
                index = 0;
                for (; index<modulus.Length; index++)
                {
                    sum = modulus.Words[index];
                    if (carry!=0)
                    {
                        if (result.Words[index]>sum)
                        {
                            carry = 0;
                        }
                        result.Words[index] = result.Words[index] - sum - 1;
                    }
                    else
                    {
                        if (result.Words[index]<sum)
                        {
                            carry = ~carry;
                        }
                        result.Words[index] -= sum;
                    }
                }
            }
            result.Length = modulus.Length;
        }

        /// <summary>
        /// Computes left − right modulo modulus for inputs below modulus. When left &lt; right it
        /// forms left + modulus − right in a single pass that adds and subtracts each word;
        /// otherwise it does a plain borrow subtraction. result may alias left or right, since both
        /// are read at each index before result is written there.
        /// </summary>
        public static void SubtractModulo(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial modulus, ref BinaryPolynomial result)
        {
            uint carry;
            uint borrow;
            uint word;
            uint subtrahend;
            int index;
            if (Compare(left, right, modulus)<0)
            {
                carry = 0;
                borrow = 0;
                index = 0;
                for (; index<modulus.Length; index++)
                {
                    // The same split-carry addition as AddModulo produces the word of left +
                    // modulus, and right's word is then taken off with the borrow rule. The
                    // addition's last carry can be dropped because left + modulus − right is below
                    // modulus and fits. Example with one word: left 2, right 5, modulus 7 gives 2
                    // + 7 − 5 = 4.
                    word = (left.Words[index]&2147483647U)+(modulus.Words[index]&2147483647U)+carry;
                    carry = (left.Words[index]>>31)+(modulus.Words[index]>>31)+(word>>31);
                    word = (word&2147483647U)|carry<<31;
                    carry >>= 1;
                    subtrahend = right.Words[index];
                    if (borrow!=0)
                    {
                        if (word>subtrahend)
                        {
                            borrow = 0;
                        }
                        result.Words[index] = word - subtrahend - 1;
                    }
                    else
                    {
                        if (word<subtrahend)
                        {
                            borrow = ~borrow;
                        }
                        result.Words[index] = word - subtrahend;
                    }
                }
            }
            else
            {
                // left ≥ right here, so the borrow chain ends with no borrow out of the top word.
                carry = 0;
                index = 0;
                for (; index<modulus.Length; index++)
                {
                    word = right.Words[index];
                    if (carry!=0)
                    {
                        if (left.Words[index]>word)
                        {
                            carry = 0;
                        }
                        result.Words[index] = left.Words[index] - word - 1;
                    }
                    else
                    {
                        if (left.Words[index]<word)
                        {
                            carry = ~carry;
                        }
                        result.Words[index] = left.Words[index] - word;
                    }
                }
            }
            result.Length = modulus.Length;
        }

        /// <summary>
        /// Halves value modulo an odd modulus. An even value is shifted right one bit. An odd value
        /// first has modulus added, which makes it even, and the sum is then shifted. Example:
        /// modulus 7, value 3 gives 3 + 7 = 10, halved to 5, and 2 × 5 = 10 ≡ 3 (mod 7). result may
        /// alias value, because each word is read before it or the word above it is overwritten.
        /// </summary>
        public static void HalfAddModulo(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial result)
        {
            int index;
            if ((value.Words[0]&1)!=0U)
            {
                uint carry = 0;
                index = 0;
                for (; index<modulus.Length; index++)
                {
                    uint sum = (value.Words[index]&2147483647U)+(modulus.Words[index]&2147483647U)+carry;
                    carry = (value.Words[index]>>31)+(modulus.Words[index]>>31)+(sum>>31);
                    result.Words[index] = (sum&2147483647U)|carry<<31;
                    carry >>= 1;
                }
                // The carry is stored one word past the modulus length so the shift can move it
                // into the top bit. Result therefore needs capacity for modulus.Length + 1 words.
                result.Words[modulus.Length] = carry;
                index = 0;
                for (; index<modulus.Length; index++)
                {
                    result.Words[index] = result.Words[index]>>1|result.Words[index + 1]<<31;
                }
            }
            else
            {
                index = 0;
                for (; index<modulus.Length - 1; index++)
                {
                    result.Words[index] = value.Words[index]>>1|value.Words[index + 1]<<31;
                }
                // The top word takes a zero high bit: an even value needs no bit from above.
                result.Words[modulus.Length - 1] = value.Words[modulus.Length - 1]>>1;
            }
            result.Length = modulus.Length;
        }

        /// <summary>
        /// Computes <paramref name="numerator"/> / <paramref name="denominator"/> modulo the prime <paramref name="modulus"/>.
        /// </summary>
        public static void InvertBinaryEgcd(BinaryPolynomial numerator, BinaryPolynomial denominator, BinaryPolynomial modulus, ref BinaryPolynomial result)
        {
            // Binary extended Euclid. u starts at denominator and v at modulus, with x1 =
            // numerator and x2 = 0. Each halving or subtraction keeps x1·denominator ≡ numerator·u
            // and x2·denominator ≡ numerator·v (mod modulus). Example: modulus 7, numerator 1,
            // denominator 3: v becomes 7 − 3 = 4 and is then halved twice to 1, while x2 goes 0 −
            // 1 ≡ 6, then 3, then 5; and 3 × 5 = 15 ≡ 1. denominator must be nonzero modulo
            // modulus, because a zero u never turns odd and the halving loop would not end.
            BinaryPolynomial u = new BinaryPolynomial();
            BinaryPolynomial v = new BinaryPolynomial();
            BinaryPolynomial x1 = new BinaryPolynomial();
            BinaryPolynomial x2 = new BinaryPolynomial();
            BinaryPolynomial.Assign(ref u, denominator);
            BinaryPolynomial.Assign(ref v, modulus);
            BinaryPolynomial.Assign(ref x1, numerator);
            ResetToZero(ref x2, modulus);
            while (!IsOneUpTo(u, modulus)&&!IsOneUpTo(v, modulus))
            {
                while ((u.Words[0]&1)==0)
                {
                    HalfAddModulo(u, modulus, ref u);
                    HalfAddModulo(x1, modulus, ref x1);
                }
                while ((v.Words[0]&1)==0)
                {
                    HalfAddModulo(v, modulus, ref v);
                    HalfAddModulo(x2, modulus, ref x2);
                }
                if (Compare(u, v, modulus)>=0)
                {
                    SubtractModulo(u, v, modulus, ref u);
                    SubtractModulo(x1, x2, modulus, ref x1);
                }
                else
                {
                    SubtractModulo(v, u, modulus, ref v);
                    SubtractModulo(x2, x1, modulus, ref x2);
                }
            }
            // The loop stops once u or v is 1. The x tied to whichever reached 1 is the quotient.
            if (IsOneUpTo(u, modulus))
            {
                BinaryPolynomial.Assign(ref result, x1);
            }
            else
            {
                BinaryPolynomial.Assign(ref result, x2);
            }
            result.Length = modulus.Length;
        }

        /// <summary>
        /// Computes a square root of <paramref name="value"/> modulo the prime <paramref name="modulus"/>.
        /// </summary>
        /// <returns>True if a root was found and stored in <paramref name="root"/>, false otherwise.</returns>
        public static bool TrySquareRoot(BinaryPolynomial value, BinaryPolynomial modulus, int kind, ref BinaryPolynomial root)
        {
            bool found = false;
            BinaryPolynomial candidate, temp, scratch1, scratch2, work;
            // Modulus ≡ 3 mod 4: the candidate is value raised to an exponent derived from the
            // modulus by _lpb and Increment.
            if ((modulus.Words[0]&3U)==3U)
            {
                candidate = new BinaryPolynomial();
                temp = new BinaryPolynomial();
                scratch1 = new BinaryPolynomial();
                scratch2 = new BinaryPolynomial();
                work = new BinaryPolynomial();
                // temp = (modulus >> 2) + 1, which equals (modulus + 1)/4 when modulus ≡ 3 mod 4;
                // for modulus 7 that is 1 + 1 = 2. The candidate value^temp is squared and kept
                // only if the square equals value, so a non-square returns false.
                BinaryPolynomial.Assign(ref temp, modulus);
                BinaryPolynomial.ShiftRight(temp, 2);
                BinaryPolynomial.Increment(temp);
                MultiplyPlain(value, temp, modulus, ref candidate);
                MultiplyMod(candidate, modulus, scratch1, scratch2, kind, ref work);
                found = Compare(value, work, modulus)==0;
                if (found)
                {
                    BinaryPolynomial.Assign(ref root, candidate);
                }
            }
            else if ((modulus.Words[0]&7U)==5U)
            {
                temp = new BinaryPolynomial();
                scratch1 = new BinaryPolynomial();
                scratch2 = new BinaryPolynomial();
                work = new BinaryPolynomial();
                BinaryPolynomial doubled = new BinaryPolynomial();
                BinaryPolynomial factor = new BinaryPolynomial();
                // For modulus ≡ 5 mod 8, temp = modulus >> 3 = (modulus − 5)/8, so 13 gives 1.
                // With v = (2·value)^temp and i = 2·value·v^2, the candidate root is value·v·(i −
                // 1), and its square is compared with value before it is stored. temp holds the
                // exponent only until MultiplyPlain has used it, and is then reused for products.
                BinaryPolynomial.Assign(ref temp, modulus);
                BinaryPolynomial.ShiftRight(temp, 3);
                AddModulo(value, value, modulus, ref doubled);
                MultiplyPlain(doubled, temp, modulus, ref work);
                MultiplyMod(work, modulus, scratch1, scratch2, kind, ref temp);
                MultiplyModInto(doubled, temp, modulus, scratch1, scratch2, kind, ref factor);
                SetToOne(ref scratch1, modulus);
                SubtractModulo(factor, scratch1, modulus, ref factor);
                MultiplyModInto(factor, work, modulus, scratch1, scratch2, kind, ref temp);
                MultiplyModInto(temp, value, modulus, scratch1, scratch2, kind, ref work);
                MultiplyMod(work, modulus, scratch1, scratch2, kind, ref temp);
                found = Compare(temp, value, modulus)==0;
                if (found)
                {
                    BinaryPolynomial.Assign(ref root, work);
                }
            }
            else if ((modulus.Words[0]&3U)==1U)
            {
                // For modulus ≡ 1 mod 4, the loop draws a random P and has SolveQuadraticStep
                // compute U and V of the Lucas sequences for P and Q = value at index (modulus >>
                // 1) + 1 = (modulus + 1)/2. If V^2 = 4·value, then V/2 is a root and is returned.
                temp = new BinaryPolynomial();
                scratch1 = new BinaryPolynomial();
                scratch2 = new BinaryPolynomial();
                work = new BinaryPolynomial();
                candidate = new BinaryPolynomial();
                BinaryPolynomial randomValue = new BinaryPolynomial();
                BinaryPolynomial valueCopy = new BinaryPolynomial();
                BinaryPolynomial partial = new BinaryPolynomial();
                BinaryPolynomial loopExponent = new BinaryPolynomial();
                while (true)
                {
                    // Randomize fills modulus.Length words, and ApplyMultiplyKernel reduces them
                    // and pads the result to modulus.Length.
                    BinaryPolynomial.Randomize(randomValue, modulus.Length);
                    ApplyMultiplyKernel(ref randomValue, modulus, scratch1, scratch2, kind);
                    BinaryPolynomial.Assign(ref valueCopy, value);
                    // loopExponent is rebuilt from modulus on each pass, because ShiftRightOneBit
                    // and Increment change it in place.
                    BinaryPolynomial.Assign(ref loopExponent, modulus);
                    BinaryPolynomial.ShiftRightOneBit(loopExponent);
                    BinaryPolynomial.Increment(loopExponent);
                    if (SolveQuadraticStep(loopExponent, randomValue, valueCopy, modulus, kind, ref candidate, ref partial))
                    {
                        MultiplyMod(partial, modulus, scratch1, scratch2, kind, ref temp);
                        // work = 4·value, formed by doubling twice.
                        AddModulo(valueCopy, valueCopy, modulus, ref work);
                        AddModulo(work, work, modulus, ref work);
                        if (Compare(temp, work, modulus)==0)
                        {
                            HalfAddModulo(partial, modulus, ref root);
                            return true;
                        }
                        // If U is 1, or U + 1 is zero (U = −1), this P gave no answer and another
                        // is drawn. Any other U ends the search with false. A zero discriminant
                        // (SolveQuadraticStep returning false) also leads to a new draw.
                        if (!IsOneUpTo(candidate, modulus))
                        {
                            SetToOne(ref scratch1, modulus);
                            AddModulo(candidate, scratch1, modulus, ref work);
                            if (!IsZeroUpTo(work, modulus))
                            {
                                break;
                            }
                        }
                    }
                }
                return false;
            }
            return found;
        }

        /// <summary>
        /// Compute inverse modulo a prime: result = (value^-1) mod modulus.
        /// </summary>
        /// <param name="value">Integer to invert.</param>
        /// <param name="modulus">Prime modulus.</param>
        /// <param name="result">Receives (value^-1) mod modulus.</param>
        public static void InvertWithinField(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial result)
        {
            // The same binary extended Euclid as InvertBinaryEgcd with x1 starting at one, so the
            // result is value^−1. value must be nonzero modulo modulus, or the halving loop on u
            // does not end. ConvertToAffine calls it on Z, which ScalarMultiplyLadder checks for
            // zero first.
            BinaryPolynomial u = new BinaryPolynomial();
            BinaryPolynomial v = new BinaryPolynomial();
            BinaryPolynomial x1 = new BinaryPolynomial();
            BinaryPolynomial x2 = new BinaryPolynomial();
            BinaryPolynomial.Assign(ref u, value);
            BinaryPolynomial.Assign(ref v, modulus);
            SetToOne(ref x1, modulus);
            ResetToZero(ref x2, modulus);

            while (!IsOneUpTo(u, modulus)&&!IsOneUpTo(v, modulus))
            {
                while ((u.Words[0]&1)==0)
                {
                    HalfAddModulo(u, modulus, ref u);
                    HalfAddModulo(x1, modulus, ref x1);
                }
                while ((v.Words[0]&1)==0)
                {
                    HalfAddModulo(v, modulus, ref v);
                    HalfAddModulo(x2, modulus, ref x2);
                }
                if (Compare(u, v, modulus)>=0)
                {
                    SubtractModulo(u, v, modulus, ref u);
                    SubtractModulo(x1, x2, modulus, ref x1);
                }
                else
                {
                    SubtractModulo(v, u, modulus, ref v);
                    SubtractModulo(x2, x1, modulus, ref x2);
                }
            }

            if (IsOneUpTo(u, modulus))
            {
                BinaryPolynomial.Assign(ref result, x1);
            }
            else
            {
                BinaryPolynomial.Assign(ref result, x2);
            }
            result.Length = modulus.Length;
        }

        /// <summary>
        /// Computes U_k and V_k of the Lucas sequences with P = candidate and Q = value, for k =
        /// exponent, and returns U in first and V in second. It starts from U_1 = 1, V_1 = P and D
        /// = P^2 − 4Q. Each remaining exponent bit doubles the index with U_2k = U_k·V_k and V_2k =
        /// (V_k^2 + D·U_k^2)/2, and a set bit then steps to k + 1. It returns false, leaving first
        /// = 1 and second = P, when D is zero.
        /// </summary>
        public static bool SolveQuadraticStep(BinaryPolynomial exponent, BinaryPolynomial candidate, BinaryPolynomial value, BinaryPolynomial modulus, int kind, ref BinaryPolynomial first, ref BinaryPolynomial second)
        {
            BinaryPolynomial square = new BinaryPolynomial();
            BinaryPolynomial temp1 = new BinaryPolynomial();
            BinaryPolynomial temp2 = new BinaryPolynomial();
            BinaryPolynomial product = new BinaryPolynomial();
            BinaryPolynomial discriminant = new BinaryPolynomial();
            SetToOne(ref first, modulus);
            BinaryPolynomial.Assign(ref second, candidate);
            MultiplyMod(candidate, modulus, temp1, temp2, kind, ref discriminant);
            AddModulo(value, value, modulus, ref temp1);
            AddModulo(temp1, temp1, modulus, ref temp1);
            SubtractModulo(discriminant, temp1, modulus, ref discriminant);
            if (IsZeroUpTo(discriminant, modulus))
            {
                return false;
            }
            // Starting at BitLength − 2 skips the top bit, which the starting U_1 and V_1 already
            // stand for. Example: exponent 4 (binary 100) doubles twice, taking the index 1 → 2 →
            // 4.
            for (int bit = BinaryPolynomial.BitLength(exponent)-2; bit>=0; bit--)
            {
                // square = U^2, product = D·U^2, square = V^2, and the halved sum becomes the new
                // V; product = U·V is the new U. first and second are overwritten only after both
                // new values exist.
                MultiplyMod(first, modulus, temp1, temp2, kind, ref square);
                MultiplyModInto(square, discriminant, modulus, temp1, temp2, kind, ref product);
                MultiplyMod(second, modulus, temp1, temp2, kind, ref square);
                AddModulo(square, product, modulus, ref temp1);
                HalfAddModulo(temp1, modulus, ref square);
                MultiplyModInto(first, second, modulus, temp1, temp2, kind, ref product);
                BinaryPolynomial.Assign(ref first, product);
                BinaryPolynomial.Assign(ref second, square);
                if (BinaryPolynomial.TestBit(exponent, bit))
                {
                    // Steps to k + 1: the new V = (D·U + P·V)/2 lands in product and the new U =
                    // (P·U + V)/2 in square. The halvings use HalfAddModulo, so modulus must be
                    // odd.
                    MultiplyModInto(discriminant, first, modulus, temp1, temp2, kind, ref square);
                    MultiplyModInto(candidate, second, modulus, temp1, temp2, kind, ref product);
                    AddModulo(product, square, modulus, ref temp1);
                    HalfAddModulo(temp1, modulus, ref product);
                    MultiplyModInto(candidate, first, modulus, temp1, temp2, kind, ref square);
                    AddModulo(square, second, modulus, ref temp1);
                    HalfAddModulo(temp1, modulus, ref square);
                    BinaryPolynomial.Assign(ref first, square);
                    BinaryPolynomial.Assign(ref second, product);
                }
            }
            return true;
        }

        /// <summary>
        /// Doubles a point in Jacobian coordinates (x = X/Z^2, y = Y/Z^3) for a general a: M = 3X^2
        /// + a·Z^4, S = 4X·Y^2, X' = M^2 − 2S, Y' = M(S − X') − 8Y^4, Z' = 2Y·Z. temps needs at
        /// least six entries, with temps[4] and temps[5] as multiply scratch. The out values must
        /// be objects distinct from x, y and z, because outY is written before x is last read.
        /// </summary>
        public static void ScalarLadderStep(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial z, BinaryPolynomial modulus, BinaryPolynomial curveA, int kind, BinaryPolynomial[] temps, ref BinaryPolynomial outX, ref BinaryPolynomial outY, ref BinaryPolynomial outZ)
        {
            // A Length-0 x (the point at infinity) only sets outX.Length to 0. outY and outZ keep
            // whatever they held.
            if (x.Length==0)
            {
                outX.Length = 0;
                return;
            }
            BinaryPolynomial work0 = temps[0];
            BinaryPolynomial work1 = temps[1];
            BinaryPolynomial work2 = temps[2];
            BinaryPolynomial work3 = temps[3];
            BinaryPolynomial scratch1 = temps[4];
            BinaryPolynomial scratch2 = temps[5];
            // The a·Z^4 term is formed from Z^2 squared, and is skipped with a zero work0 when
            // curveA is zero.
            if (!IsZeroUpTo(curveA, modulus))
            {
                MultiplyMod(z, modulus, scratch1, scratch2, kind, ref work0);
                MultiplyMod(work0, modulus, scratch1, scratch2, kind, ref work2);
                MultiplyModInto(curveA, work2, modulus, scratch1, scratch2, kind, ref work0);
            }
            else
            {
                ResetToZero(ref work0, modulus);
            }
            // work1 = X^2, work2 = 2X^2, work1 = 3X^2, then work2 = M.
            MultiplyMod(x, modulus, scratch1, scratch2, kind, ref work1);
            AddModulo(work1, work1, modulus, ref work2);
            AddModulo(work2, work1, modulus, ref work1);
            AddModulo(work0, work1, modulus, ref work2);
            // work0 = 2Y is used twice: outZ = 2Y·Z and outY = 4Y^2.
            AddModulo(y, y, modulus, ref work0);
            MultiplyModInto(work0, z, modulus, scratch1, scratch2, kind, ref outZ);
            MultiplyMod(work0, modulus, scratch1, scratch2, kind, ref outY);
            // work3 = S = 4Y^2·X. Then 16Y^4 is halved into outY, giving 8Y^4.
            MultiplyModInto(outY, x, modulus, scratch1, scratch2, kind, ref work3);
            MultiplyMod(outY, modulus, scratch1, scratch2, kind, ref work0);
            HalfAddModulo(work0, modulus, ref outY);
            // outX = M^2 − 2S. Then work1 = M(S − X'), and outY becomes that minus 8Y^4.
            MultiplyMod(work2, modulus, scratch1, scratch2, kind, ref work0);
            AddModulo(work3, work3, modulus, ref work1);
            SubtractModulo(work0, work1, modulus, ref outX);
            SubtractModulo(work3, outX, modulus, ref work0);
            MultiplyModInto(work0, work2, modulus, scratch1, scratch2, kind, ref work1);
            SubtractModulo(work1, outY, modulus, ref work0);
            BinaryPolynomial.Assign(ref outY, work0);
        }

        /// <summary>
        /// The same Jacobian doubling as ScalarLadderStep, but with M = 3(X − Z^2)(X + Z^2). That
        /// equals 3X^2 + a·Z^4 when a = −3, and ScalarMultiplyLadder picks this step after finding
        /// a + 3 ≡ 0. The rules on temps and on distinct out values are the same.
        /// </summary>
        public static void ScalarLadderStepAlt(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial z, BinaryPolynomial modulus, int kind, BinaryPolynomial[] temps, ref BinaryPolynomial outX, ref BinaryPolynomial outY, ref BinaryPolynomial outZ)
        {

            if (x.Length==0)
            {
                outX.Length = 0;
                return;
            }
            BinaryPolynomial work0 = temps[0];
            BinaryPolynomial work1 = temps[1];
            BinaryPolynomial work2 = temps[2];
            BinaryPolynomial work3 = temps[3];
            BinaryPolynomial scratch1 = temps[4];
            BinaryPolynomial scratch2 = temps[5];
            // work0 = Z^2, work2 = X − Z^2, work1 = X + Z^2. Their product is tripled through
            // scratch1, which is free again before the next multiply uses it as scratch.
            MultiplyMod(z, modulus, scratch1, scratch2, kind, ref work0);
            SubtractModulo(x, work0, modulus, ref work2);
            AddModulo(x, work0, modulus, ref work1);
            MultiplyModInto(work1, work2, modulus, scratch1, scratch2, kind, ref work0);
            AddModulo(work0, work0, modulus, ref scratch1);
            AddModulo(scratch1, work0, modulus, ref work2);
            AddModulo(y, y, modulus, ref work0);
            MultiplyModInto(work0, z, modulus, scratch1, scratch2, kind, ref outZ);
            MultiplyMod(work0, modulus, scratch1, scratch2, kind, ref outY);
            MultiplyModInto(outY, x, modulus, scratch1, scratch2, kind, ref work3);
            MultiplyMod(outY, modulus, scratch1, scratch2, kind, ref work0);
            HalfAddModulo(work0, modulus, ref outY);
            MultiplyMod(work2, modulus, scratch1, scratch2, kind, ref work0);
            AddModulo(work3, work3, modulus, ref work1);
            SubtractModulo(work0, work1, modulus, ref outX);
            SubtractModulo(work3, outX, modulus, ref work0);
            MultiplyModInto(work0, work2, modulus, scratch1, scratch2, kind, ref work1);
            SubtractModulo(work1, outY, modulus, ref work0);
            BinaryPolynomial.Assign(ref outY, work0);
        }

        /// <summary>
        /// Adds an affine point (x2, y2) to a Jacobian point (x1, y1, z1): U = x2·Z1^2, H = U − X1,
        /// R = y2·Z1^3 − Y1, then Z' = Z1·H, X' = R^2 − 2X1·H^2 − H^3 and Y' = R(X1·H^2 − X') −
        /// Y1·H^3. A Length-0 x marks infinity on either side, and a lone affine point is returned
        /// with Z = 1. temps needs seven entries, with temps[5] and temps[6] as multiply scratch.
        /// </summary>
        public static void ProjectiveAddStep(BinaryPolynomial x1, BinaryPolynomial y1, BinaryPolynomial z1, BinaryPolynomial x2, BinaryPolynomial y2, BinaryPolynomial modulus, int kind, BinaryPolynomial[] temps, ref BinaryPolynomial outX, ref BinaryPolynomial outY, ref BinaryPolynomial outZ)
        {
            if (x2.Length==0)
            {
                BinaryPolynomial.Assign(ref outX, x1);
                BinaryPolynomial.Assign(ref outY, y1);
                BinaryPolynomial.Assign(ref outZ, z1);
                return;
            }
            if (x1.Length==0)
            {
                BinaryPolynomial.Assign(ref outX, x2);
                BinaryPolynomial.Assign(ref outY, y2);
                SetToOne(ref outZ, modulus);
                return;
            }
            BinaryPolynomial work0 = temps[0];
            BinaryPolynomial work1 = temps[1];
            BinaryPolynomial work2 = temps[2];
            BinaryPolynomial work3 = temps[3];
            BinaryPolynomial work4 = temps[4];
            BinaryPolynomial scratch1 = temps[5];
            BinaryPolynomial scratch2 = temps[6];
            MultiplyMod(z1, modulus, scratch1, scratch2, kind, ref work1);
            MultiplyModInto(work1, z1, modulus, scratch1, scratch2, kind, ref work2);
            MultiplyModInto(work1, x2, modulus, scratch1, scratch2, kind, ref work0);
            SubtractModulo(work0, x1, modulus, ref work1);
            MultiplyModInto(work2, y2, modulus, scratch1, scratch2, kind, ref work0);
            SubtractModulo(work0, y1, modulus, ref work2);
            // H = 0 means the x coordinates agree. If R = 0 as well, the points are equal and (x2,
            // y2, 1) is doubled through ScalarLadderStepAlt; otherwise the points are negatives of
            // each other and the sum is infinity.
            if (IsZeroUpTo(work1, modulus))
            {
                if (IsZeroUpTo(work2, modulus))
                {
                    BinaryPolynomial one = new BinaryPolynomial();
                    SetToOne(ref one, modulus);
                    ScalarLadderStepAlt(x2, y2, one, modulus, kind, temps, ref outX, ref outY, ref outZ);
                    return;
                }
                outX.Length = 0;
                return;
            }
            MultiplyModInto(z1, work1, modulus, scratch1, scratch2, kind, ref outZ);
            // work3 = H^2 and work4 = H^3. Then work3 becomes X1·H^2 and work1 = 2X1·H^2, before
            // R^2 is formed in outX.
            MultiplyMod(work1, modulus, scratch1, scratch2, kind, ref work3);
            MultiplyModInto(work3, work1, modulus, scratch1, scratch2, kind, ref work4);
            MultiplyModInto(work3, x1, modulus, scratch1, scratch2, kind, ref work0);
            BinaryPolynomial.Assign(ref work3, work0);
            AddModulo(work3, work3, modulus, ref work1);
            MultiplyMod(work2, modulus, scratch1, scratch2, kind, ref outX);
            SubtractModulo(outX, work1, modulus, ref work0);
            SubtractModulo(work0, work4, modulus, ref outX);
            SubtractModulo(work3, outX, modulus, ref work0);
            MultiplyModInto(work0, work2, modulus, scratch1, scratch2, kind, ref work3);
            MultiplyModInto(work4, y1, modulus, scratch1, scratch2, kind, ref work0);
            SubtractModulo(work3, work0, modulus, ref outY);
        }

        /// <summary>
        /// Doubles an affine point: slope = (3x^2 + a)/(2y) with one InvertBinaryEgcd division, x'
        /// = slope^2 − 2x, y' = slope(x − x') − y. A Length-0 x or y = 0 gives infinity, which also
        /// keeps the division from getting a zero denominator. Each call allocates its own scratch
        /// values.
        /// </summary>
        public static void PointDoubleProjective(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial modulus, BinaryPolynomial curveA, int kind, ref BinaryPolynomial outX, ref BinaryPolynomial outY)
        {
            if (x.Length==0||IsZeroUpTo(y, modulus))
            {
                outX.Length = 0;
                return;
            }
            BinaryPolynomial work1 = new BinaryPolynomial();
            BinaryPolynomial work2 = new BinaryPolynomial();
            BinaryPolynomial slope = new BinaryPolynomial();
            BinaryPolynomial scratch1 = new BinaryPolynomial();
            BinaryPolynomial scratch2 = new BinaryPolynomial();
            MultiplyMod(x, modulus, scratch1, scratch2, kind, ref work1);
            AddModulo(work1, work1, modulus, ref work2);
            AddModulo(work2, work1, modulus, ref slope);
            AddModulo(slope, curveA, modulus, ref work2);
            AddModulo(y, y, modulus, ref work1);
            InvertBinaryEgcd(work2, work1, modulus, ref slope);
            MultiplyMod(slope, modulus, scratch1, scratch2, kind, ref work1);
            AddModulo(x, x, modulus, ref work2);
            SubtractModulo(work1, work2, modulus, ref outX);
            SubtractModulo(x, outX, modulus, ref work1);
            MultiplyModInto(slope, work1, modulus, scratch1, scratch2, kind, ref work2);
            SubtractModulo(work2, y, modulus, ref outY);
        }

        /// <summary>
        /// Adds two affine points with slope = (y2 − y1)/(x2 − x1): x' = slope^2 − x1 − x2 and y' =
        /// slope(x1 − x') − y1. Equal x with equal y falls back to PointDoubleProjective; equal x
        /// with different y returns infinity. Testing dx for zero first keeps InvertBinaryEgcd from
        /// getting a zero denominator.
        /// </summary>
        public static void PointAddProjective(BinaryPolynomial x1, BinaryPolynomial y1, BinaryPolynomial x2, BinaryPolynomial y2, BinaryPolynomial modulus, BinaryPolynomial curveA, int kind, ref BinaryPolynomial outX, ref BinaryPolynomial outY)
        {
            if (x1.Length==0)
            {
                BinaryPolynomial.Assign(ref outX, x2);
                BinaryPolynomial.Assign(ref outY, y2);
                return;
            }
            if (x2.Length==0)
            {
                BinaryPolynomial.Assign(ref outX, x1);
                BinaryPolynomial.Assign(ref outY, y1);
                return;
            }
            BinaryPolynomial work = new BinaryPolynomial();
            BinaryPolynomial dx = new BinaryPolynomial();
            BinaryPolynomial dy = new BinaryPolynomial();
            BinaryPolynomial slope = new BinaryPolynomial();
            BinaryPolynomial scratch1 = new BinaryPolynomial();
            BinaryPolynomial scratch2 = new BinaryPolynomial();
            SubtractModulo(x2, x1, modulus, ref dx);
            SubtractModulo(y2, y1, modulus, ref dy);
            if (IsZeroUpTo(dx, modulus))
            {
                if (IsZeroUpTo(dy, modulus))
                {
                    PointDoubleProjective(x1, y1, modulus, curveA, kind, ref outX, ref outY);
                }
                else
                {
                    outX.Length = 0;
                }
                return;
            }
            InvertBinaryEgcd(dy, dx, modulus, ref slope);
            // dx is reused, first for slope^2 and then for x1 − x', once the division no longer
            // needs it.
            MultiplyMod(slope, modulus, scratch1, scratch2, kind, ref dx);
            SubtractModulo(dx, x1, modulus, ref work);
            SubtractModulo(work, x2, modulus, ref outX);
            SubtractModulo(x1, outX, modulus, ref dx);
            MultiplyModInto(slope, dx, modulus, scratch1, scratch2, kind, ref work);
            SubtractModulo(work, y1, modulus, ref outY);
        }

        /// <summary>
        /// Converts Jacobian (X, Y, Z) to affine x = X/Z^2 and y = Y/Z^3 with one inversion of Z.
        /// outX briefly holds Z^−3 so that Y can be multiplied by it before outX is overwritten
        /// with X·Z^−2; reordering these lines would lose Z^−3. Z must be nonzero.
        /// </summary>
        public static void ConvertToAffine(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial z, BinaryPolynomial modulus, int kind, ref BinaryPolynomial outX, ref BinaryPolynomial outY)
        {
            BinaryPolynomial inverse = new BinaryPolynomial();
            BinaryPolynomial inverseSquared = new BinaryPolynomial();
            BinaryPolynomial scratch1 = new BinaryPolynomial();
            BinaryPolynomial scratch2 = new BinaryPolynomial();
            InvertWithinField(z, modulus, ref inverse);
            MultiplyMod(inverse, modulus, scratch1, scratch2, kind, ref inverseSquared);
            MultiplyModInto(inverse, inverseSquared, modulus, scratch1, scratch2, kind, ref outX);
            MultiplyModInto(y, outX, modulus, scratch1, scratch2, kind, ref outY);
            MultiplyModInto(x, inverseSquared, modulus, scratch1, scratch2, kind, ref outX);
        }

        /// <summary>
        /// Left-to-right double-and-add in Jacobian coordinates. The accumulator starts at
        /// infinity, and for each scalar bit from the top down to bit 1 the point is added when the
        /// bit is set and the result is then doubled; bit 0 only adds. Example: for scalar 5 (101),
        /// bit 2 gives P then 2P, bit 1 gives 4P, and bit 0 gives 5P. The acc and next triples
        /// alternate, so no step reads its own output.
        /// </summary>
        public static void ScalarMultiplyLadder(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial modulus, BinaryPolynomial curveA, BinaryPolynomial scalar, int kind, ref BinaryPolynomial outX, ref BinaryPolynomial outY)
        {
            BinaryPolynomial accX = new BinaryPolynomial();
            BinaryPolynomial accY = new BinaryPolynomial();
            BinaryPolynomial accZ = new BinaryPolynomial();
            BinaryPolynomial nextX = new BinaryPolynomial();
            BinaryPolynomial nextY = new BinaryPolynomial();
            BinaryPolynomial nextZ = new BinaryPolynomial();
            BinaryPolynomial[] temps = new BinaryPolynomial[7];
            bool aIsMinusThree;
            for (int index = 0; index<temps.Length; index++)
            {
                temps[index] = new BinaryPolynomial();
            }
            // accX briefly holds 3 so that a + 3 ≡ 0 (mod modulus) can be tested. When it holds,
            // the a = −3 doubling is used. accX is then reset to infinity.
            SetShiftedWord(ref accX, modulus, 3);
            AddModulo(curveA, accX, modulus, ref accX);
            aIsMinusThree = IsZeroUpTo(accX, modulus);
            accX.Length = 0;
            for (int bit = BinaryPolynomial.BitLength(scalar)-1; bit>=1; bit--)
            {
                if (BinaryPolynomial.TestBit(scalar, bit))
                {
                    ProjectiveAddStep(accX, accY, accZ, pointX, pointY, modulus, kind, temps, ref nextX, ref nextY, ref nextZ);
                }
                else
                {
                    BinaryPolynomial.Assign(ref nextX, accX);
                    BinaryPolynomial.Assign(ref nextY, accY);
                    BinaryPolynomial.Assign(ref nextZ, accZ);
                }
                if (aIsMinusThree)
                {
                    ScalarLadderStepAlt(nextX, nextY, nextZ, modulus, kind, temps, ref accX, ref accY, ref accZ);
                    continue;
                }
                ScalarLadderStep(nextX, nextY, nextZ, modulus, curveA, kind, temps, ref accX, ref accY, ref accZ);
            }
            if (BinaryPolynomial.TestBit(scalar, 0))
            {
                ProjectiveAddStep(accX, accY, accZ, pointX, pointY, modulus, kind, temps, ref nextX, ref nextY, ref nextZ);
                BinaryPolynomial.Assign(ref accX, nextX);
                BinaryPolynomial.Assign(ref accY, nextY);
                BinaryPolynomial.Assign(ref accZ, nextZ);
            }
            // Infinity, or Z = 0, yields outX with Length 0 and a zero outY instead of an
            // inversion of zero.
            if (accX.Length==0||IsZeroUpTo(accZ, modulus))
            {
                outX.Length = 0;
                ResetToZero(ref outY, modulus);
            }
            else
            {
                ConvertToAffine(accX, accY, accZ, modulus, kind, ref outX, ref outY);
            }
        }

        /// <summary>
        /// The same bit scan as ScalarMultiplyLadder, but on affine points with PointAddProjective
        /// and PointDoubleProjective. Each step makes its own InvertBinaryEgcd division, and no
        /// final conversion is needed. Infinity comes back as Length 0 in outX.
        /// </summary>
        public static void ScalarMultiplyMontgomery(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial modulus, BinaryPolynomial curveA, BinaryPolynomial scalar, int kind, ref BinaryPolynomial outX, ref BinaryPolynomial outY)
        {
            BinaryPolynomial accX = new BinaryPolynomial();
            BinaryPolynomial accY = new BinaryPolynomial();
            BinaryPolynomial nextX = new BinaryPolynomial();
            BinaryPolynomial nextY = new BinaryPolynomial();
            accX.Length = 0;
            for (int bit = BinaryPolynomial.BitLength(scalar)-1; bit>=1; bit--)
            {
                if (BinaryPolynomial.TestBit(scalar, bit))
                {
                    PointAddProjective(accX, accY, pointX, pointY, modulus, curveA, kind, ref nextX, ref nextY);
                }
                else
                {
                    BinaryPolynomial.Assign(ref nextX, accX);
                    BinaryPolynomial.Assign(ref nextY, accY);
                }
                PointDoubleProjective(nextX, nextY, modulus, curveA, kind, ref accX, ref accY);
            }
            if (BinaryPolynomial.TestBit(scalar, 0))
            {
                PointAddProjective(accX, accY, pointX, pointY, modulus, curveA, kind, ref nextX, ref nextY);
                BinaryPolynomial.Assign(ref accX, nextX);
                BinaryPolynomial.Assign(ref accY, nextY);
            }
            BinaryPolynomial.Assign(ref outX, accX);
            BinaryPolynomial.Assign(ref outY, accY);
        }

        /// <summary>
        /// Computes the y coordinate for <paramref name="x"/> from y^2 = x^3 + a·x + b,
        /// choosing the root whose lowest bit equals <paramref name="parity"/>.
        /// </summary>
        /// <returns>True if x^3 + a·x + b is a square, false otherwise.</returns>
        public static bool TrySolveWithTrace(int parity, BinaryPolynomial x, BinaryPolynomial curveA, BinaryPolynomial curveB, BinaryPolynomial modulus, int kind, ref BinaryPolynomial y)
        {
            BinaryPolynomial work = new BinaryPolynomial();
            BinaryPolynomial scratch1 = new BinaryPolynomial();
            BinaryPolynomial scratch2 = new BinaryPolynomial();
            BinaryPolynomial rhs = new BinaryPolynomial();
            // rhs = x^3 + a·x + b, built as x·x, then times x, plus a·x and b.
            MultiplyModInto(x, x, modulus, scratch1, scratch2, kind, ref work);
            MultiplyModInto(work, x, modulus, scratch1, scratch2, kind, ref rhs);
            MultiplyModInto(curveA, x, modulus, scratch1, scratch2, kind, ref work);
            AddModulo(rhs, work, modulus, ref rhs);
            AddModulo(rhs, curveB, modulus, ref rhs);
            bool found = TrySquareRoot(rhs, modulus, kind, ref work);
            if (found)
            {
                // If bit 0 of the root differs from parity, the other root modulus − root is
                // taken; because modulus is odd, it has the opposite low bit. Example: modulus 7,
                // rhs 2, root 3, parity 0 gives 7 − 3 = 4, and 16 ≡ 2.
                if ((work.Words[0] & 1U) != parity)
                {
                    SubtractModulo(modulus, work, modulus, ref y);
                    return found;
                }
                BinaryPolynomial.Assign(ref y, work);
            }
            return found;
        }

        /// <summary>
        /// Checks that the point (x,y) satisfies the curve equation
        /// <code>y^2 = x^3 + a·x + b</code>.
        /// </summary>
        /// <returns>True if the point is on the curve, false otherwise.</returns>
        public static bool PointsEqual(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial curveA, BinaryPolynomial curveB, BinaryPolynomial modulus, int kind)
        {
            BinaryPolynomial left = new BinaryPolynomial();
            BinaryPolynomial scratch1 = new BinaryPolynomial();
            BinaryPolynomial scratch2 = new BinaryPolynomial();
            BinaryPolynomial work = new BinaryPolynomial();
            // left = x^2, work = x^3, then left = a·x + x^3 + b, which is compared word by word
            // with y^2 over modulus.Length words.
            MultiplyMod(x, modulus, scratch1, scratch2, kind, ref left);
            MultiplyModInto(left, x, modulus, scratch1, scratch2, kind, ref work);
            MultiplyModInto(x, curveA, modulus, scratch1, scratch2, kind, ref left);
            AddModulo(left, work, modulus, ref left);
            AddModulo(left, curveB, modulus, ref left);
            MultiplyMod(y, modulus, scratch1, scratch2, kind, ref work);
            return Compare(left, work, modulus)==0;
        }

        /// <summary>
        /// Zeros target at modulus.Length words through ResetToZero. Nothing but the length is
        /// taken from modulus.
        /// </summary>
        public static void AssignCopy(ref BinaryPolynomial target, BinaryPolynomial modulus)
        {
            ResetToZero(ref target, modulus);
        }

        public static void AssignOne(ref BinaryPolynomial target, BinaryPolynomial modulus)
        {
            SetToOne(ref target, modulus);
        }

        public static bool IsZero(BinaryPolynomial value, BinaryPolynomial modulus)
        {
            return IsZeroUpTo(value, modulus);
        }

        public static bool IsOne(BinaryPolynomial value, BinaryPolynomial modulus)
        {
            return IsOneUpTo(value, modulus);
        }

        /// <summary>
        /// Integer-order comparison. The binary-field inversions use it to decide which of u and v
        /// to XOR.
        /// </summary>
        public static int CompareValues(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial modulus)
        {
            return Compare(left, right, modulus);
        }

        /// <summary>
        /// Adds two binary-field elements, which is word-wise XOR with no carry; XOR undoes itself,
        /// so it also serves as subtraction. result may be left or right, since each index is read
        /// before it is written. Example: 0b1011 XOR 0b0110 = 0b1101.
        /// </summary>
        public static void XorInto(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial modulus, ref BinaryPolynomial result)
        {
            result.Length = modulus.Length;
            for (int index = 0; index<result.Length; index++)
            {
                result.Words[index] = left.Words[index]^right.Words[index];
            }
        }

        /// <summary>
        /// Picks the reduction for a binary-field product. Codes 24838..24842 go to the fixed word
        /// folds, which ignore modulus; any other code goes to ReduceGeneric, which relies on
        /// modulus alone.
        /// </summary>
        public static void ReduceByDegree(ref BinaryPolynomial value, BinaryPolynomial modulus, int kind)
        {
            switch (kind)
            {
                case 24838:
                {
                    ReduceModF163(value);
                    break;
                }

                case 24839:
                {
                    ReduceModF233(value);
                    break;
                }

                case 24840:
                {
                    ReduceModF283(value);
                    break;
                }

                case 24841:
                {
                    ReduceModF409(value);
                    break;
                }

                case 24842:
                {
                    ReduceModF571(value);
                    break;
                }

                default:
                {
                    ReduceGeneric(value, modulus);
                    break;
                }
            }
        }

        /// <summary>
        /// Reduce a value modulo a modulus.
        /// </summary>
        /// <param name="value">Value to reduce.</param>
        /// <param name="modulus">Modulus.</param>
        public static void ReduceGeneric(BinaryPolynomial value, BinaryPolynomial modulus)
        {
            BinaryPolynomial shifted = new BinaryPolynomial();
            int shift;
            int index;
            int degreeDifference;
            // degree is the bit length of modulus, so the modulus's top bit is bit degree − 1, and
            // degreeDifference is how far value's top bit lies above that. A value already shorter
            // is only given modulus.Length as its Length.
            int degree = BinaryPolynomial.BitLength(modulus);
            degreeDifference = BinaryPolynomial.BitLength(value)-degree;
            if (degreeDifference<0)
            {
                value.Length = modulus.Length;
                return;
            }
            // Long division over GF(2). shifted starts as modulus moved up by degreeDifference.
            // For each shift from the top down, a set bit at shift + degree − 1 is cleared by
            // XORing shifted in, and shifted then moves down one bit. Example: modulus 0b1011,
            // value 0b11000: the difference is 1, bit 4 is set, and XOR with 0b10110 gives
            // 0b01110; shifted becomes 0b1011, bit 3 is set, and XOR gives 0b0101.
            BinaryPolynomial.ShiftLeft(modulus, degreeDifference, shifted);
            for (shift = degreeDifference; shift>=1; shift--)
            {
                if (BinaryPolynomial.TestBit(value, shift + degree - 1))
                {
                    for (index = 0; index<shifted.Length; index++)
                    {
                        value.Words[index] = value.Words[index]^shifted.Words[index];
                    }
                }
                BinaryPolynomial.ShiftRight(shifted, 1);
            }
            // The last step, with shifted back at modulus itself, clears bit degree − 1.
            if (BinaryPolynomial.TestBit(value, degree - 1))
            {
                for (index = 0; index<shifted.Length; index++)
                {
                    value.Words[index] = value.Words[index]^shifted.Words[index];
                }
            }
            value.Length = modulus.Length;
        }

        /// <summary>
        /// Perform a modular multiplication.
        /// </summary>
        /// <param name="left">First multiplier.</param>
        /// <param name="right">Second multiplier.</param>
        /// <param name="modulus">Modulus.</param>
        /// <param name="kind">Selects the reduction.</param>
        /// <param name="shifted">Work value.</param>
        /// <param name="product">Result.</param>
        public static void MultiplyPolyLadder(BinaryPolynomial left, BinaryPolynomial right, BinaryPolynomial modulus, int kind, ref BinaryPolynomial shifted, ref BinaryPolynomial product)
        {
            // AssignCopy zeros product at modulus length. The loop below then zeros 2·left.Length
            // + 1 words, which holds the product of left and a right no longer than left, plus one
            // word for bits shifted out of left's top word.
            AssignCopy(ref product, modulus);
            product.Length = (left.Length<<1)+1;
            int index = 0;
            for (; index<product.Length; index++)
            {
                product.Words[index] = 0;
            }
            // Shift-and-XOR multiply. On pass b, shifted is left moved up b bits, and for each
            // word of right whose bit b is set, shifted is XORed into product starting at that
            // word's index. After 32 passes, each bit of right has been used once. Example: left
            // 0b11, right 0b101: pass 0 XORs 0b11 and pass 2 XORs 0b1100, giving 0b1111.
            BinaryPolynomial.Assign(ref shifted, left);
            uint mask = 1U;
            index = 0;
            for (; index<32; index++)
            {
                for (int rightIndex = 0; rightIndex<right.Length; rightIndex++)
                {
                    if ((right.Words[rightIndex]&mask)!=0)
                    {
                        for (int leftIndex = 0; leftIndex<shifted.Length; leftIndex++)
                        {
                            product.Words[leftIndex + rightIndex] = product.Words[leftIndex + rightIndex]^shifted.Words[leftIndex];
                        }
                    }
                }
                BinaryPolynomial.ShiftLeftOneBit(shifted);
                mask <<= 1;
            }
            // The product is reduced by the routine the kind code selects.
            ReduceByDegree(ref product, modulus, kind);
        }

        /// <summary>
        /// Squares a polynomial and reduces the result modulo a modulus.
        /// </summary>
        /// <param name="value">The value to square.</param>
        /// <param name="modulus">Modulus.</param>
        /// <param name="kind">Selects the reduction.</param>
        /// <param name="result">Result.</param>
        public static void SquareMod(BinaryPolynomial value, BinaryPolynomial modulus, int kind, ref BinaryPolynomial result)
        {
            // Each input word yields two output words from four byte lookups in SquareSpreadTable,
            // the second of each pair shifted up 16 bits. The doubled length is then reduced by
            // ReduceByDegree. result must not be the same object as value, because word 2i is
            // written while word i may still be unread.
            result.Length = value.Length<<1;
            for (int index = 0; index<value.Length; index++)
            {
                result.Words[index<<1] = SquareSpreadTable[(int)(value.Words[index]&255U)]|SquareSpreadTable[(int)(value.Words[index]>>8&255U)]<<16;
                result.Words[(index<<1)+1] = SquareSpreadTable[(int)(value.Words[index]>>16&255U)]|SquareSpreadTable[(int)(value.Words[index]>>24&255U)]<<16;
            }
            ReduceByDegree(ref result, modulus, kind);
        }

        /// <summary>
        /// Divides a polynomial by x modulo the field polynomial.
        /// </summary>
        /// <param name="value">The polynomial to halve.</param>
        /// <param name="modulus">The field polynomial.</param>
        /// <param name="result">The result.</param>
        public static void HalfModulo(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial result)
        {
            // Divides by x modulo the field polynomial. An element with constant term 0 is shifted
            // right one bit. Otherwise it is first XORed with modulus, whose constant term is set
            // for polynomials built by SetFromExponents, and then shifted. Example: modulus 0b1011
            // (x^3 + x + 1), value 1: 1 XOR 0b1011 = 0b1010, shifted to 0b101 = x^2 + 1, and
            // x·(x^2 + 1) = x^3 + x ≡ 1. result may alias value, and Length is not changed.
            int index;
            if ((value.Words[0]&1)==0)
            {
                index = 0;
                for (; index<modulus.Length - 1; index++)
                {
                    result.Words[index] = value.Words[index]>>1|value.Words[index + 1]<<31;
                }
                result.Words[modulus.Length - 1] = value.Words[modulus.Length - 1]>>1;
            }
            else
            {
                index = 0;
                for (; index<modulus.Length - 1; index++)
                {
                    result.Words[index] = ((value.Words[index]^modulus.Words[index])>>1)|((value.Words[index + 1]^modulus.Words[index + 1])<<31);
                }
                result.Words[modulus.Length - 1] = (value.Words[modulus.Length - 1]^modulus.Words[modulus.Length - 1])>>1;
            }
        }

        /// <summary>
        /// Binary extended Euclid over GF(2)[x], computing numerator/denominator modulo the field
        /// polynomial. Halving is HalfModulo, subtraction is XOR, and x1·denominator = numerator·u
        /// and x2·denominator = numerator·v hold throughout. Both u and v are odd when they are
        /// XORed, so the result has constant term 0 and the next pass halves it. denominator must
        /// be nonzero; the point routines test x, or x1 against x2, before dividing.
        /// </summary>
        public static void InvertOddModulus(BinaryPolynomial numerator, BinaryPolynomial denominator, BinaryPolynomial modulus, ref BinaryPolynomial result)
        {
            BinaryPolynomial u = new BinaryPolynomial();
            BinaryPolynomial v = new BinaryPolynomial();
            BinaryPolynomial x1 = new BinaryPolynomial();
            BinaryPolynomial x2 = new BinaryPolynomial();
            BinaryPolynomial.Assign(ref u, denominator);
            BinaryPolynomial.Assign(ref v, modulus);
            BinaryPolynomial.Assign(ref x1, numerator);
            x1.Length = modulus.Length;
            AssignCopy(ref x2, modulus);
            while (!IsOne(u, modulus)&&!IsOne(v, modulus))
            {
                while ((u.Words[0]&1)==0)
                {
                    HalfModulo(u, modulus, ref u);
                    HalfModulo(x1, modulus, ref x1);
                }
                while ((v.Words[0]&1)==0)
                {
                    HalfModulo(v, modulus, ref v);
                    HalfModulo(x2, modulus, ref x2);
                }
                if (CompareValues(u, v, modulus)==1)
                {
                    XorInto(u, v, modulus, ref u);
                    XorInto(x1, x2, modulus, ref x1);
                }
                else
                {
                    XorInto(v, u, modulus, ref v);
                    XorInto(x2, x1, modulus, ref x2);
                }
            }
            if (IsOne(u, modulus))
            {
                BinaryPolynomial.Assign(ref result, x1);
            }
            else
            {
                BinaryPolynomial.Assign(ref result, x2);
            }
        }

        /// <summary>
        /// Computes the inverse modulo the field polynomial.
        /// </summary>
        /// <param name="value">Polynomial to invert.</param>
        /// <param name="modulus">Field polynomial.</param>
        /// <param name="result">Inverse of <paramref name="value"/>.</param>
        public static void InvertOddModulusInto(BinaryPolynomial value, BinaryPolynomial modulus, ref BinaryPolynomial result)
        {
            // The same loop as InvertOddModulus with x1 starting at one, so the result is
            // value^−1. Example with x^3 + x + 1: value x (0b10) halves at once to u = 1 while x1
            // becomes 0b101 = x^2 + 1, the inverse, since x^3 + x ≡ 1.
            BinaryPolynomial u = new BinaryPolynomial();
            BinaryPolynomial v = new BinaryPolynomial();
            BinaryPolynomial x1 = new BinaryPolynomial();
            BinaryPolynomial x2 = new BinaryPolynomial();
            BinaryPolynomial.Assign(ref u, value);
            BinaryPolynomial.Assign(ref v, modulus);
            AssignOne(ref x1, modulus);
            AssignCopy(ref x2, modulus);
            while (!IsOne(u, modulus)&&!IsOne(v, modulus))
            {
                while ((u.Words[0]&1)==0)
                {
                    HalfModulo(u, modulus, ref u);
                    HalfModulo(x1, modulus, ref x1);
                }
                while ((v.Words[0]&1)==0)
                {
                    HalfModulo(v, modulus, ref v);
                    HalfModulo(x2, modulus, ref x2);
                }
                if (CompareValues(u, v, modulus)==1)
                {
                    XorInto(u, v, modulus, ref u);
                    XorInto(x1, x2, modulus, ref x1);
                }
                else
                {
                    XorInto(v, u, modulus, ref v);
                    XorInto(x2, x1, modulus, ref x2);
                }
            }
            if (IsOne(u, modulus))
            {
                BinaryPolynomial.Assign(ref result, x1);
            }
            else
            {
                BinaryPolynomial.Assign(ref result, x2);
            }
        }

        /// <summary>
        /// Sums value^(4^i) for i from 0 to count, where count = (BitLength(modulus) − 1) &gt;&gt;
        /// 1, since − binds tighter than &gt;&gt;. Each pass squares twice and XORs value back in.
        /// For degree 163 (BitLength 164) that is 163 &gt;&gt; 1 = 81 passes. TryInvertViaPower
        /// accepts the result as a solution of z^2 + z = value only after checking it.
        /// </summary>
        public static void SquareRepeated(BinaryPolynomial value, BinaryPolynomial modulus, int kind, ref BinaryPolynomial result)
        {
            int index;
            int count = BinaryPolynomial.BitLength(modulus);
            count = count - 1>>1;
            BinaryPolynomial.Assign(ref result, value);
            for (index = 0; index<count; index++)
            {
                BinaryPolynomial square = new BinaryPolynomial();
                SquareMod(result, modulus, kind, ref square);
                SquareMod(square, modulus, kind, ref result);
                XorInto(result, value, modulus, ref result);
            }
        }

        /// <summary>
        /// Left-to-right square-and-multiply. result starts as value, standing for the exponent's
        /// top bit, and each lower bit squares and then multiplies by value if the bit is set;
        /// exponent must be at least 1. With exponent 2^k the loop only squares, k times.
        /// TrySolveQuadratic passes 2^(m−1), and in a field of 2^m elements the square of
        /// value^(2^(m−1)) is value.
        /// </summary>
        public static void ExponentiateBinary(BinaryPolynomial value, BinaryPolynomial exponent, BinaryPolynomial modulus, int kind, ref BinaryPolynomial result)
        {
            BinaryPolynomial square = new BinaryPolynomial();
            BinaryPolynomial scratch = new BinaryPolynomial();
            BinaryPolynomial.Assign(ref result, value);
            for (int bit = BinaryPolynomial.BitLength(exponent)-2; bit>=0; bit--)
            {
                SquareMod(result, modulus, kind, ref square);
                if (BinaryPolynomial.TestBit(exponent, bit))
                {
                    MultiplyPolyLadder(square, value, modulus, kind, ref scratch, ref result);
                }
                else
                {
                    BinaryPolynomial.Assign(ref result, square);
                }
            }
        }

        /// <summary>
        /// Looks for z with z^2 + z = value. For odd degree, the candidate from SquareRepeated is
        /// accepted only if candidate^2 + candidate equals value. For even degree it draws a random
        /// ρ, starts z at 0 and w at value, and runs degree − 1 rounds of z = z^2 + ρ·w^2 and w =
        /// w^2 + value; a z with z^2 + z = 0 is discarded and a new ρ is drawn.
        /// </summary>
        public static bool TryInvertViaPower(BinaryPolynomial value, BinaryPolynomial modulus, int kind, ref BinaryPolynomial result)
        {
            int degree = BinaryPolynomial.BitLength(modulus) - 1;
            BinaryPolynomial candidate = new BinaryPolynomial();
            BinaryPolynomial check = new BinaryPolynomial();
            if ((degree&1)==1)
            {
                SquareRepeated(value, modulus, kind, ref candidate);
                SquareMod(candidate, modulus, kind, ref check);
                XorInto(check, candidate, modulus, ref check);
                if (CompareValues(value, check, modulus)==0)
                {
                    BinaryPolynomial.Assign(ref result, candidate);
                    return true;
                }
            }
            else
            {
                BinaryPolynomial scratch = new BinaryPolynomial();
                BinaryPolynomial square = new BinaryPolynomial();
                BinaryPolynomial product = new BinaryPolynomial();
                BinaryPolynomial power = new BinaryPolynomial();
                do
                {
                    BinaryPolynomial.Randomize(check, modulus.Length);
                    ReduceByDegree(ref check, modulus, kind);
                    AssignCopy(ref candidate, modulus);
                    BinaryPolynomial.Assign(ref power, value);
                    for (int index = 1; index<=degree - 1; index++)
                    {
                        SquareMod(power, modulus, kind, ref square);
                        MultiplyPolyLadder(check, square, modulus, kind, ref scratch, ref product);
                        SquareMod(candidate, modulus, kind, ref scratch);
                        XorInto(product, scratch, modulus, ref candidate);
                        XorInto(square, value, modulus, ref power);
                    }
                    // w now equals value + value^2 + … + value^(2^(degree−1)). When that is
                    // nonzero, no solution exists, so false is returned without another draw.
                    if (!IsZero(power, modulus))
                    {
                        return false;
                    }
                    SquareMod(candidate, modulus, kind, ref scratch);
                    XorInto(scratch, candidate, modulus, ref scratch);
                } while (IsZero(scratch, modulus));
                BinaryPolynomial.Assign(ref result, candidate);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds two affine points on the binary curve y^2 + xy = x^3 + a·x^2 + b: λ = (y1 + y2)/(x1
        /// + x2), x' = λ^2 + λ + x1 + x2 + a, y' = λ(x1 + x') + x' + y1, with every addition done
        /// by XOR. Equal points are doubled. Equal x with different y gives infinity, since the
        /// negative of (x, y) here is (x, x + y).
        /// </summary>
        public static void ProjectiveAddGeneric(BinaryPolynomial x1, BinaryPolynomial y1, BinaryPolynomial x2, BinaryPolynomial y2, BinaryPolynomial curveA, BinaryPolynomial modulus, int kind, ref BinaryPolynomial outX, ref BinaryPolynomial outY)
        {
            if (x2.Length==0)
            {
                BinaryPolynomial.Assign(ref outX, x1);
                BinaryPolynomial.Assign(ref outY, y1);
                return;
            }
            if (x1.Length==0)
            {
                BinaryPolynomial.Assign(ref outX, x2);
                BinaryPolynomial.Assign(ref outY, y2);
                return;
            }
            BinaryPolynomial dx = new BinaryPolynomial();
            BinaryPolynomial dy = new BinaryPolynomial();
            BinaryPolynomial slope = new BinaryPolynomial();
            BinaryPolynomial scratch = new BinaryPolynomial();
            if (CompareValues(x1, x2, modulus)==0)
            {
                if (CompareValues(y1, y2, modulus)==0)
                {
                    ProjectiveDoubleGeneric(x1, y1, curveA, modulus, kind, ref outX, ref outY);
                }
                else
                {
                    outX.Length = 0;
                }
                return;
            }
            XorInto(x1, x2, modulus, ref dx);
            XorInto(y1, y2, modulus, ref dy);
            InvertOddModulus(dy, dx, modulus, ref slope);
            SquareMod(slope, modulus, kind, ref outX);
            XorInto(outX, slope, modulus, ref outX);
            XorInto(outX, dx, modulus, ref outX);
            XorInto(outX, curveA, modulus, ref outX);
            XorInto(x1, outX, modulus, ref dx);
            MultiplyPolyLadder(slope, dx, modulus, kind, ref scratch, ref outY);
            XorInto(outY, outX, modulus, ref outY);
            XorInto(outY, y1, modulus, ref outY);
        }

        /// <summary>
        /// Doubles an affine point on the binary curve: λ = x + y/x, x' = λ^2 + λ + a, y' = x^2 +
        /// λ·x' + x'. x = 0 returns infinity, which also keeps the division by x from seeing zero.
        /// </summary>
        public static void ProjectiveDoubleGeneric(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial curveA, BinaryPolynomial modulus, int kind, ref BinaryPolynomial outX, ref BinaryPolynomial outY)
        {
            if (x.Length==0||IsZero(x, modulus))
            {
                outX.Length = 0;
                return;
            }
            BinaryPolynomial slope = new BinaryPolynomial();
            BinaryPolynomial work = new BinaryPolynomial();
            BinaryPolynomial scratch = new BinaryPolynomial();
            InvertOddModulus(y, x, modulus, ref slope);
            XorInto(x, slope, modulus, ref slope);
            SquareMod(slope, modulus, kind, ref work);
            XorInto(slope, work, modulus, ref outX);
            XorInto(outX, curveA, modulus, ref outX);
            SquareMod(x, modulus, kind, ref outY);
            MultiplyPolyLadder(slope, outX, modulus, kind, ref scratch, ref work);
            XorInto(outY, work, modulus, ref outY);
            XorInto(outY, outX, modulus, ref outY);
        }

        /// <summary>
        /// Double-and-add like ScalarMultiplyLadder, on affine binary-curve points with
        /// ProjectiveAddGeneric and ProjectiveDoubleGeneric; each add and each double makes one
        /// InvertOddModulus division.
        /// </summary>
        public static void ScalarMultiplyGeneric(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial curveA, BinaryPolynomial modulus, BinaryPolynomial scalar, int kind, ref BinaryPolynomial outX, ref BinaryPolynomial outY)
        {
            BinaryPolynomial accX = new BinaryPolynomial();
            BinaryPolynomial accY = new BinaryPolynomial();
            BinaryPolynomial nextX = new BinaryPolynomial();
            BinaryPolynomial nextY = new BinaryPolynomial();
            accX.Length = 0;
            for (int bit = BinaryPolynomial.BitLength(scalar)-1; bit>=1; bit--)
            {
                if (BinaryPolynomial.TestBit(scalar, bit))
                {
                    ProjectiveAddGeneric(accX, accY, pointX, pointY, curveA, modulus, kind, ref nextX, ref nextY);
                }
                else
                {
                    BinaryPolynomial.Assign(ref nextX, accX);
                    BinaryPolynomial.Assign(ref nextY, accY);
                }
                ProjectiveDoubleGeneric(nextX, nextY, curveA, modulus, kind, ref accX, ref accY);
            }
            if (BinaryPolynomial.TestBit(scalar, 0))
            {
                ProjectiveAddGeneric(accX, accY, pointX, pointY, curveA, modulus, kind, ref nextX, ref nextY);
                BinaryPolynomial.Assign(ref accX, nextX);
                BinaryPolynomial.Assign(ref accY, nextY);
            }
            BinaryPolynomial.Assign(ref outX, accX);
            BinaryPolynomial.Assign(ref outY, accY);
        }

        /// <summary>
        /// Tests y^2 + x·y = x^3 + a·x^2 + b. left builds x^2·a + x^2·x + b, work2 builds x·y +
        /// y^2, and the two are compared over modulus.Length words.
        /// </summary>
        public static bool CheckPointOnCurve(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial curveA, BinaryPolynomial curveB, BinaryPolynomial modulus, int kind)
        {
            BinaryPolynomial left = new BinaryPolynomial();
            BinaryPolynomial scratch = new BinaryPolynomial();
            BinaryPolynomial work1 = new BinaryPolynomial();
            BinaryPolynomial work2 = new BinaryPolynomial();
            SquareMod(x, modulus, kind, ref left);
            MultiplyPolyLadder(left, curveA, modulus, kind, ref scratch, ref work1);
            MultiplyPolyLadder(left, x, modulus, kind, ref scratch, ref work2);
            XorInto(work1, work2, modulus, ref left);
            XorInto(left, curveB, modulus, ref left);
            SquareMod(y, modulus, kind, ref work2);
            MultiplyPolyLadder(y, x, modulus, kind, ref scratch, ref work1);
            XorInto(work1, work2, modulus, ref work2);
            return CompareValues(left, work2, modulus)==0;
        }

        /// <summary>
        /// Returns bit 0 of y·x^−1, or 0 when x is zero. For a y that TrySolveQuadratic produced
        /// from a nonzero x, y·x^−1 is the z it chose, so this returns the parity it was given.
        /// </summary>
        public static int TraceOfElement(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial modulus, int kind)
        {
            BinaryPolynomial inverse = new BinaryPolynomial();
            BinaryPolynomial scratch = new BinaryPolynomial();
            BinaryPolynomial product = new BinaryPolynomial();
            if (IsZero(x, modulus))
            {
                return 0;
            }
            InvertOddModulusInto(x, modulus, ref inverse);
            MultiplyPolyLadder(y, inverse, modulus, kind, ref scratch, ref product);
            return (int)product.Words[0]&1;
        }

        /// <summary>
        /// Finds y with y^2 + x·y = x^3 + a·x^2 + b for a given x. When x = 0 the equation reduces
        /// to y^2 = b, solved as b^(2^(degree−1)). Otherwise dividing by x^2 gives z^2 + z = β,
        /// with z = y/x and β = x + a + b/x^2; TryInvertViaPower solves it, and y = z·x. The two
        /// solutions z and z + 1 differ in bit 0, so parity selects one.
        /// </summary>
        public static bool TrySolveQuadratic(int parity, BinaryPolynomial x, BinaryPolynomial curveA, BinaryPolynomial curveB, BinaryPolynomial modulus, int kind, ref BinaryPolynomial y)
        {
            BinaryPolynomial work = new BinaryPolynomial();
            if (IsZero(x, modulus))
            {
                // SetPowerOfTwo puts 2^(BitLength − 1) in work as the exponent.
                BinaryPolynomial.SetPowerOfTwo(work, BinaryPolynomial.BitLength(modulus) - 1);
                ExponentiateBinary(curveB, work, modulus, kind, ref y);
                return true;
            }
            BinaryPolynomial root = new BinaryPolynomial();
            BinaryPolynomial scratch = new BinaryPolynomial();
            // work = x^−1 and root = x^−2. Then work = b·x^−2 + a + x, which is β.
            InvertOddModulusInto(x, modulus, ref work);
            SquareMod(work, modulus, kind, ref root);
            MultiplyPolyLadder(root, curveB, modulus, kind, ref scratch, ref work);
            XorInto(work, curveA, modulus, ref work);
            XorInto(work, x, modulus, ref work);
            if (TryInvertViaPower(work, modulus, kind, ref root))
            {
                if ((root.Words[0] & 1U) == parity)
                {
                    MultiplyPolyLadder(root, x, modulus, kind, ref scratch, ref y);
                }
                else
                {
                    AssignOne(ref work, modulus);
                    XorInto(root, work, modulus, ref root);
                    MultiplyPolyLadder(root, x, modulus, kind, ref scratch, ref y);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Doubles a point in the projective form x = X/Z, y = Y/Z^2 that RecoverYCoordinate
        /// converts back: Z' = X^2·Z^2, X' = X^4 + b·Z^4, Y' = b·Z^4·Z' + X'(a·Z' + Y^2 + b·Z^4).
        /// When a is 1 the a·Z' multiply is skipped, and when a is 0 the term is dropped. The out
        /// values must differ from the inputs, since outZ is written before y is read.
        /// </summary>
        public static void LadderAddStep(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial z, BinaryPolynomial curveA, BinaryPolynomial curveB, BinaryPolynomial modulus, int kind, ref BinaryPolynomial outX, ref BinaryPolynomial outY, ref BinaryPolynomial outZ)
        {
            if (x.Length==0)
            {
                outX.Length = 0;
                return;
            }
            BinaryPolynomial work3 = new BinaryPolynomial();
            BinaryPolynomial work1 = new BinaryPolynomial();
            BinaryPolynomial work2 = new BinaryPolynomial();
            BinaryPolynomial scratch = new BinaryPolynomial();
            SquareMod(z, modulus, kind, ref work1);
            SquareMod(x, modulus, kind, ref work2);
            MultiplyPolyLadder(work1, work2, modulus, kind, ref scratch, ref outZ);
            SquareMod(work2, modulus, kind, ref outX);
            SquareMod(work1, modulus, kind, ref work3);
            MultiplyPolyLadder(curveB, work3, modulus, kind, ref scratch, ref work2);
            XorInto(outX, work2, modulus, ref outX);
            SquareMod(y, modulus, kind, ref work1);
            if (IsOne(curveA, modulus))
            {
                XorInto(work1, outZ, modulus, ref work1);
            }
            else if (!IsZero(curveA, modulus))
            {
                MultiplyPolyLadder(curveA, outZ, modulus, kind, ref scratch, ref work3);
                XorInto(work1, work3, modulus, ref work1);
            }
            XorInto(work1, work2, modulus, ref work1);
            MultiplyPolyLadder(outX, work1, modulus, kind, ref scratch, ref outY);
            MultiplyPolyLadder(work2, outZ, modulus, kind, ref scratch, ref work1);
            XorInto(outY, work1, modulus, ref outY);
        }

        /// <summary>
        /// Adds an affine point (x2, y2) to a projective point (x1, y1, z1) of the same form: B =
        /// x2·Z1 + X1, A = y2·Z1^2 + Y1, C = Z1·B, Z' = C^2, E = A·C, X' = A^2 + B^2(C + a·Z1^2) +
        /// E, Y' = (E + Z')(X' + x2·Z') + (x2 + y2)·Z'^2. If either side is infinity the other is
        /// returned, with Z = 1 for the affine point.
        /// </summary>
        public static void LadderDoubleStep(BinaryPolynomial x1, BinaryPolynomial y1, BinaryPolynomial z1, BinaryPolynomial x2, BinaryPolynomial y2, BinaryPolynomial curveA, BinaryPolynomial curveB, BinaryPolynomial modulus, int kind, ref BinaryPolynomial outX, ref BinaryPolynomial outY, ref BinaryPolynomial outZ)
        {
            if (x2.Length==0)
            {
                BinaryPolynomial.Assign(ref outX, x1);
                BinaryPolynomial.Assign(ref outY, y1);
                BinaryPolynomial.Assign(ref outZ, z1);
                return;
            }
            if (x1.Length==0)
            {
                BinaryPolynomial.Assign(ref outX, x2);
                BinaryPolynomial.Assign(ref outY, y2);
                AssignOne(ref outZ, modulus);
                return;
            }
            BinaryPolynomial work1 = new BinaryPolynomial();
            BinaryPolynomial work2 = new BinaryPolynomial();
            BinaryPolynomial work3 = new BinaryPolynomial();
            BinaryPolynomial work4 = new BinaryPolynomial();
            BinaryPolynomial scratch = new BinaryPolynomial();
            MultiplyPolyLadder(x2, z1, modulus, kind, ref scratch, ref work1);
            SquareMod(z1, modulus, kind, ref work2);
            XorInto(work1, x1, modulus, ref outX);
            MultiplyPolyLadder(z1, outX, modulus, kind, ref scratch, ref work1);
            MultiplyPolyLadder(work2, y2, modulus, kind, ref scratch, ref work3);
            XorInto(y1, work3, modulus, ref outY);
            // B = 0 means equal x. If A = 0 too, the points are equal and (x2, y2, 1) is doubled
            // through LadderAddStep; otherwise the sum is infinity.
            if (IsZero(outX, modulus))
            {
                if (IsZero(outY, modulus))
                {
                    AssignOne(ref work1, modulus);
                    LadderAddStep(x2, y2, work1, curveA, curveB, modulus, kind, ref outX, ref outY, ref outZ);
                }
                else
                {
                    outX.Length = 0;
                }
                return;
            }
            SquareMod(work1, modulus, kind, ref outZ);
            MultiplyPolyLadder(work1, outY, modulus, kind, ref scratch, ref work3);
            // work1 becomes C + a·Z1^2, with the same shortcuts for a = 1 and a = 0 as in
            // LadderAddStep.
            if (IsOne(curveA, modulus))
            {
                XorInto(work1, work2, modulus, ref work1);
            }
            else if (!IsZero(curveA, modulus))
            {
                MultiplyPolyLadder(work2, curveA, modulus, kind, ref scratch, ref work4);
                XorInto(work1, work4, modulus, ref work1);
            }
            SquareMod(outX, modulus, kind, ref work2);
            MultiplyPolyLadder(work1, work2, modulus, kind, ref scratch, ref outX);
            SquareMod(outY, modulus, kind, ref work2);
            XorInto(outX, work2, modulus, ref outX);
            XorInto(outX, work3, modulus, ref outX);
            MultiplyPolyLadder(x2, outZ, modulus, kind, ref scratch, ref work2);
            XorInto(work2, outX, modulus, ref work2);
            SquareMod(outZ, modulus, kind, ref work1);
            XorInto(work3, outZ, modulus, ref work3);
            MultiplyPolyLadder(work2, work3, modulus, kind, ref scratch, ref outY);
            XorInto(x2, y2, modulus, ref work2);
            MultiplyPolyLadder(work1, work2, modulus, kind, ref scratch, ref work3);
            XorInto(outY, work3, modulus, ref outY);
        }

        /// <summary>
        /// The same computation, line for line, as ProjectiveDoubleGeneric.
        /// </summary>
        public static void ProjectiveDoubleStep(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial curveA, BinaryPolynomial modulus, int kind, ref BinaryPolynomial outX, ref BinaryPolynomial outY)
        {
            if (x.Length==0||IsZero(x, modulus))
            {
                outX.Length = 0;
                return;
            }
            BinaryPolynomial slope = new BinaryPolynomial();
            BinaryPolynomial work = new BinaryPolynomial();
            BinaryPolynomial scratch = new BinaryPolynomial();
            InvertOddModulus(y, x, modulus, ref slope);
            XorInto(x, slope, modulus, ref slope);
            SquareMod(slope, modulus, kind, ref work);
            XorInto(slope, work, modulus, ref outX);
            XorInto(outX, curveA, modulus, ref outX);
            SquareMod(x, modulus, kind, ref outY);
            MultiplyPolyLadder(slope, outX, modulus, kind, ref scratch, ref work);
            XorInto(outY, work, modulus, ref outY);
            XorInto(outY, outX, modulus, ref outY);
        }

        /// <summary>
        /// Converts (X, Y, Z) to affine x = X/Z and y = Y/Z^2 with one inversion. Z must be
        /// nonzero, which LadderScalarMultiply checks.
        /// </summary>
        public static void RecoverYCoordinate(BinaryPolynomial x, BinaryPolynomial y, BinaryPolynomial z, BinaryPolynomial modulus, int kind, ref BinaryPolynomial outX, ref BinaryPolynomial outY)
        {
            BinaryPolynomial inverse = new BinaryPolynomial();
            BinaryPolynomial inverseSquared = new BinaryPolynomial();
            BinaryPolynomial scratch = new BinaryPolynomial();
            InvertOddModulusInto(z, modulus, ref inverse);
            SquareMod(inverse, modulus, kind, ref inverseSquared);
            MultiplyPolyLadder(x, inverse, modulus, kind, ref scratch, ref outX);
            MultiplyPolyLadder(y, inverseSquared, modulus, kind, ref scratch, ref outY);
        }

        /// <summary>
        /// Double-and-add over the binary curve in the X/Z, Y/Z^2 projective form. Set bits add the
        /// affine point with LadderDoubleStep, each bit above bit 0 then doubles with
        /// LadderAddStep, and RecoverYCoordinate returns affine coordinates at the end. Infinity,
        /// or Z = 0, gives outX with Length 0 and a zero outY.
        /// </summary>
        public static void LadderScalarMultiply(BinaryPolynomial pointX, BinaryPolynomial pointY, BinaryPolynomial curveA, BinaryPolynomial curveB, BinaryPolynomial modulus, BinaryPolynomial scalar, int kind, ref BinaryPolynomial outX, ref BinaryPolynomial outY)
        {
            BinaryPolynomial accX = new BinaryPolynomial();
            BinaryPolynomial accY = new BinaryPolynomial();
            BinaryPolynomial accZ = new BinaryPolynomial();
            BinaryPolynomial nextX = new BinaryPolynomial();
            BinaryPolynomial nextY = new BinaryPolynomial();
            BinaryPolynomial nextZ = new BinaryPolynomial();
            accX.Length = 0;
            for (int bit = BinaryPolynomial.BitLength(scalar)-1; bit>0; bit--)
            {
                if (BinaryPolynomial.TestBit(scalar, bit))
                {
                    LadderDoubleStep(accX, accY, accZ, pointX, pointY, curveA, curveB, modulus, kind, ref nextX, ref nextY, ref nextZ);
                }
                else
                {
                    BinaryPolynomial.Assign(ref nextX, accX);
                    BinaryPolynomial.Assign(ref nextY, accY);
                    BinaryPolynomial.Assign(ref nextZ, accZ);
                }
                LadderAddStep(nextX, nextY, nextZ, curveA, curveB, modulus, kind, ref accX, ref accY, ref accZ);
            }
            if (BinaryPolynomial.TestBit(scalar, 0))
            {
                LadderDoubleStep(accX, accY, accZ, pointX, pointY, curveA, curveB, modulus, kind, ref nextX, ref nextY, ref nextZ);
                BinaryPolynomial.Assign(ref accX, nextX);
                BinaryPolynomial.Assign(ref accY, nextY);
                BinaryPolynomial.Assign(ref accZ, nextZ);
            }
            if (accX.Length==0||IsZeroUpTo(accZ, modulus))
            {
                outX.Length = 0;
                AssignCopy(ref outY, modulus);
            }
            else
            {
                RecoverYCoordinate(accX, accY, accZ, modulus, kind, ref outX, ref outY);
            }
        }

        /// <summary>
        /// Emits 4 bytes per word, most significant word first, so the length is always Length × 4
        /// and may include leading zero bytes.
        /// </summary>
        public static byte[] ToBigEndianBytes(BinaryPolynomial value)
        {
            byte[] bytes = new byte[value.Length<<2];
            int offset = 0;
            for (int index = value.Length - 1; index >= 0; index--)
            {
                bytes[offset] = (byte)(value.Words[index]>>24&255U);
                bytes[offset + 1] = (byte)(value.Words[index]>>16&255U);
                bytes[offset + 2] = (byte)(value.Words[index]>>8&255U);
                bytes[offset + 3] = (byte)(value.Words[index]&255U);
                offset += 4;
            }
            return bytes;
        }

        /// <summary>
        /// Encodes <paramref name="value"/> in unsigned big-endian notation, left-padded with zeroes
        /// to exactly <paramref name="size"/> bytes.
        /// </summary>
        /// <param name="value">The integer to encode.</param>
        /// <param name="size">Length of the output.</param>
        /// <returns>The encoded integer.</returns>
        /// <exception cref="System.Security.Cryptography.CryptographicException">The value needs more than <paramref name="size"/> bytes.</exception>
        public static byte[] ToFixedSizeBytes(BinaryPolynomial value, int size)
        {
            byte[] result;
            byte[] encoded = ToBigEndianBytes(value);
            int length = encoded.Length;
            int significant;
            int start = 0;
            // start counts leading zero bytes. A zero value has only zero bytes, so significant is
            // 0 and the result is size zero bytes. Example: one word 0x00000102 with size 4
            // encodes as 00 00 01 02, start is 2, significant is 2, and the result is 00 00 01 02.
            for (; start<length&&encoded[start]==0; start++)
            {
            }
            if (start<=length)
            {
                significant = length - start;
                if (size<significant)
                {
                    throw new System.Security.Cryptography.CryptographicException("Size too small");
                }
                result = new byte[size];
                Array.Copy(encoded, start, result, size - significant, significant);
            }
            else
            {
                result = new byte[0];
            }
            return result;
        }

        /// <summary>
        /// Builds x^degree + x^first + x^second + x^third + 1 in target. An exponent of 0 or less
        /// is skipped, so a trinomial passes 0 for second and third. Length is (degree + 32)
        /// &gt;&gt; 5 words, enough to hold bit degree: degree 163 gives 195 &gt;&gt; 5 = 6 words.
        /// </summary>
        public static void SetFromExponents(BinaryPolynomial target, int degree, int first, int second, int third)
        {
            target.Length = degree + 32>>5;
            for (int index = 0; index<target.Length; index++)
            {
                target.Words[index] = 0;
            }
            BinaryPolynomial.SetBit(target, degree, true);
            BinaryPolynomial.SetBit(target, 0, true);
            if (first>0)
            {
                BinaryPolynomial.SetBit(target, first, true);
            }
            if (second>0)
            {
                BinaryPolynomial.SetBit(target, second, true);
            }
            if (third>0)
            {
                BinaryPolynomial.SetBit(target, third, true);
            }
        }

        /// <summary>
        /// Finds the degree and up to three middle exponents (in increasing order) of the polynomial in <paramref name="value"/>.
        /// </summary>
        /// <param name="value">The value from which to find exponents.</param>
        /// <param name="degree">Receives the degree of the polynomial.</param>
        /// <param name="first">Receives the first middle exponent.</param>
        /// <param name="second">Receives the second middle exponent.</param>
        /// <param name="third">Receives the third middle exponent.</param>
        public static void ExtractIrreducibleTerms(BinaryPolynomial value, int[] degree, int[] first, int[] second, int[] third)
        {
            // Scans bits 1 through degree − 1 upward and keeps the first three set bits. Bit 0 and
            // the top bit are not examined, and any term not found stays 0. Example: x^233 + x^74
            // + 1 gives degree 233, first 74, second 0 and third 0. Results are returned in
            // element 0 of each array.
            int firstTerm = 0;
            int secondTerm = 0;
            int thirdTerm = 0;
            int top = BinaryPolynomial.BitLength(value) - 1;
            int bit;
            int start = 0;
            for (bit = 1; bit<top; bit++)
            {
                if (BinaryPolynomial.TestBit(value, bit))
                {
                    firstTerm = bit;
                    start = bit + 1;
                    break;
                }
            }
            for (bit = start; bit<top; bit++)
            {
                if (BinaryPolynomial.TestBit(value, bit))
                {
                    secondTerm = bit;
                    start = bit + 1;
                    break;
                }
            }
            for (bit = start; bit<top; bit++)
            {
                if (BinaryPolynomial.TestBit(value, bit))
                {
                    thirdTerm = bit;
                    break;
                }
            }
            degree[0] = top;
            first[0] = firstTerm;
            second[0] = secondTerm;
            third[0] = thirdTerm;
        }

        /// <summary>
        /// Lookup table read only by SquareMod, indexed by one byte (0..255) of an input word.
        /// SquareMod ORs two entries into each output word, the second shifted left 16 bits.
        /// </summary>
        private static uint[] SquareSpreadTable = new uint[]
        {
            0U,
            1U,
            4U,
            5U,
            16U,
            17U,
            20U,
            21U,
            64U,
            65U,
            68U,
            69U,
            80U,
            81U,
            84U,
            85U,
            256U,
            257U,
            260U,
            261U,
            272U,
            273U,
            276U,
            277U,
            320U,
            321U,
            324U,
            325U,
            336U,
            337U,
            340U,
            341U,
            1024U,
            1025U,
            1028U,
            1029U,
            1040U,
            1041U,
            1044U,
            1045U,
            1088U,
            1089U,
            1092U,
            1093U,
            1104U,
            1105U,
            1108U,
            1109U,
            1280U,
            1281U,
            1284U,
            1285U,
            1296U,
            1297U,
            1300U,
            1301U,
            1344U,
            1345U,
            1348U,
            1349U,
            1360U,
            1361U,
            1364U,
            1365U,
            4096U,
            4097U,
            4100U,
            4101U,
            4112U,
            4113U,
            4116U,
            4117U,
            4160U,
            4161U,
            4164U,
            4165U,
            4176U,
            4177U,
            4180U,
            4181U,
            4352U,
            4353U,
            4356U,
            4357U,
            4368U,
            4369U,
            4372U,
            4373U,
            4416U,
            4417U,
            4420U,
            4421U,
            4432U,
            4433U,
            4436U,
            4437U,
            5120U,
            5121U,
            5124U,
            5125U,
            5136U,
            5137U,
            5140U,
            5141U,
            5184U,
            5185U,
            5188U,
            5189U,
            5200U,
            5201U,
            5204U,
            5205U,
            5376U,
            5377U,
            5380U,
            5381U,
            5392U,
            5393U,
            5396U,
            5397U,
            5440U,
            5441U,
            5444U,
            5445U,
            5456U,
            5457U,
            5460U,
            5461U,
            16384U,
            16385U,
            16388U,
            16389U,
            16400U,
            16401U,
            16404U,
            16405U,
            16448U,
            16449U,
            16452U,
            16453U,
            16464U,
            16465U,
            16468U,
            16469U,
            16640U,
            16641U,
            16644U,
            16645U,
            16656U,
            16657U,
            16660U,
            16661U,
            16704U,
            16705U,
            16708U,
            16709U,
            16720U,
            16721U,
            16724U,
            16725U,
            17408U,
            17409U,
            17412U,
            17413U,
            17424U,
            17425U,
            17428U,
            17429U,
            17472U,
            17473U,
            17476U,
            17477U,
            17488U,
            17489U,
            17492U,
            17493U,
            17664U,
            17665U,
            17668U,
            17669U,
            17680U,
            17681U,
            17684U,
            17685U,
            17728U,
            17729U,
            17732U,
            17733U,
            17744U,
            17745U,
            17748U,
            17749U,
            20480U,
            20481U,
            20484U,
            20485U,
            20496U,
            20497U,
            20500U,
            20501U,
            20544U,
            20545U,
            20548U,
            20549U,
            20560U,
            20561U,
            20564U,
            20565U,
            20736U,
            20737U,
            20740U,
            20741U,
            20752U,
            20753U,
            20756U,
            20757U,
            20800U,
            20801U,
            20804U,
            20805U,
            20816U,
            20817U,
            20820U,
            20821U,
            21504U,
            21505U,
            21508U,
            21509U,
            21520U,
            21521U,
            21524U,
            21525U,
            21568U,
            21569U,
            21572U,
            21573U,
            21584U,
            21585U,
            21588U,
            21589U,
            21760U,
            21761U,
            21764U,
            21765U,
            21776U,
            21777U,
            21780U,
            21781U,
            21824U,
            21825U,
            21828U,
            21829U,
            21840U,
            21841U,
            21844U,
            21845U
        };
    }
}

/*
 * Compresses bytes into deflate blocks with dynamic Huffman codes, using a sliding window and hash
 * chains. Read copies bytes from _PpB into the window _qpc through FillWindow. DeflateLazy then
 * moves _GkC forward, using Hash, InsertString and FindLongestMatch to choose between a literal
 * and a back-reference, and hands each choice to Trees. When Trees reports its buffer full, or the
 * data ends, Read has Trees write a block to _LtC and start a fresh one. HashHead, HashPrev and
 * the window all index the same positions, so SlideHashTables must shift the tables by the same
 * offset whenever FillWindow moves the window.
 */
using FileSystem;

namespace Certificates {
    internal class DeflateCompressor : CompressorBase {
        /// <summary>
        /// Collects the literals and matches for the block being built; after each FlushBlock,
        /// Trees.Reset starts a new block.
        /// </summary>
        internal DeflateTrees Trees;
        /// <summary>
        /// Upper bound for FindLongestMatch: DeflateLazy sets it to 258, and CompressTail lowers it
        /// near the end of the data.
        /// </summary>
        internal int MaxMatchLength;
        /// <summary>
        /// Indexed by hash: the newest window position whose next three bytes hash to that slot, or
        /// _Y0C when there is none.
        /// </summary>
        internal short[] HashHead;
        /// <summary>
        /// Indexed by window position: the previous position with the same hash, so HashHead and
        /// HashPrev form one chain per hash, newest first.
        /// </summary>
        internal short[] HashPrev;
        /// <summary>
        /// Output of FindLongestMatch; callers set it before searching, and only a strictly longer
        /// match replaces it.
        /// </summary>
        internal int BestMatchLength;
        internal int BestMatchPosition;
        /// <summary>
        /// Clamps the level to 1 through 6 and takes that entry of ChainLengths as the chain
        /// budget; for example level 9 becomes 6 and uses _Nqc, and level 0 becomes 1 and uses 6.
        /// </summary>
        public void SetLevel(int level) {
            if (level < 1) {
                level = 1;
            }
            if (level > 6) {
                level = 6;
            }
            CurrentMaxChain = ChainLengths[level - 1];
        }
        /// <summary>
        /// Mixes three bytes with shifts of 6 and 3 and keeps the low 14 bits, giving an index from
        /// 0 to 16383.
        /// </summary>
        private int Hash(int first, int second, int third) {
            return (first << 6 ^ second << 3 ^ third) & 16383;
        }
        /// <summary>
        /// Pushes position onto the front of its hash chain: the old head moves into
        /// HashPrev[position] and position becomes the head. It repeats the Hash formula inline.
        /// </summary>
        private void InsertString(int first, int second, int third, int position) {
            int hash = (first << 6 ^ second << 3 ^ third) & 16383;
            short previous = HashHead[hash];
            HashHead[hash] = (short)position;
            HashPrev[position] = previous;
        }
        /// <summary>
        /// Keeps the chains valid after FillWindow moves the window bytes down by offset: links to
        /// positions below offset have left the window and become empty, and the rest drop by
        /// offset.
        /// </summary>
        private void SlideHashTables(int offset) {
            for (int i = 0; i < HashSize; i++) {
                int head = HashHead[i] & _ilb;
                if (head != _ilb) {
                    if (head < offset) {
                        HashHead[i] = CompressorBase._Y0C;
                    } else {
                        HashHead[i] -= (short)offset;
                    }
                }
            }
            // The link for position p moves to p - offset, for positions up to _GkC; with offset
            // 7232, the link stored at 40000 lands at 32768.
            for (int position = offset; position < _GkC; position++) {
                int previous = HashPrev[position] & _ilb;
                if (previous == _ilb || previous < offset) {
                    HashPrev[position - offset] = CompressorBase._Y0C;
                } else {
                    HashPrev[position - offset] = (short)(previous - offset);
                }
            }
        }
        /// <summary>
        /// Chain budget for each level from 1 to 6, read by SetLevel.
        /// </summary>
        private int[] ChainLengths = new int[6];
        /// <summary>
        /// Number of chain candidates FindLongestMatch may try; 80 is also the level-4 entry.
        /// </summary>
        internal int CurrentMaxChain = 80;
        /// <summary>
        /// Fills the six chain budgets, allocates a window and HashPrev of _ilb entries and empties
        /// both hash tables before calling Reset.
        /// </summary>
        public DeflateCompressor() {
            ChainLengths[0] = 6;
            ChainLengths[1] = 20;
            ChainLengths[2] = 45;
            ChainLengths[3] = 80;
            ChainLengths[4] = 200;
            ChainLengths[5] = _Nqc;
            Trees = new DeflateTrees();
            _LtC = new BitWriter();
            _iuA = 0;
            _mGC = 0L;
            _qpc = new byte[_ilb];
            _GkC = 0;
            _9RB = 0;
            HashHead = new short[HashSize];
            for (int i = 0; i < HashSize; i++) {
                HashHead[i] = CompressorBase._Y0C;
            }
            HashPrev = new short[_ilb];
            for (int i = 0; i < _ilb; i++) {
                HashPrev[i] = CompressorBase._Y0C;
            }
            Reset();
        }
        /// <summary>
        /// Clears the base state, the block being built and every hash chain, so no match can point
        /// into data from before the reset.
        /// </summary>
        public override void Reset() {
            base.Reset();
            Trees.Reset();
            for (int i = 0; i < HashSize; i++) {
                HashHead[i] = CompressorBase._Y0C;
            }
            for (int i = 0; i < _ilb; i++) {
                HashPrev[i] = CompressorBase._Y0C;
            }
        }
        /// <summary>
        /// Walks the chain from HashHead[hash] for the string at _GkC + lookAhead. It tries at most
        /// about CurrentMaxChain candidates and none more than 32768 bytes back, and keeps the
        /// longest match in BestMatchLength and BestMatchPosition.
        /// </summary>
        private void FindLongestMatch(int hash, int lookAhead) {
            int chain = CurrentMaxChain;
            int candidate = HashHead[hash] & _ilb;
            int current = _GkC + lookAhead;
            while (candidate != _ilb && candidate >= current - 32768 && chain-- > 0) {
                // A candidate can beat the current best only if the byte at offset BestMatchLength
                // also matches, so that single byte is checked before the full scan.
                if (_qpc[candidate + BestMatchLength] == _qpc[current + BestMatchLength]) {
                    int length = 0;
                    for (; length < MaxMatchLength && _qpc[candidate + length] == _qpc[current + length]; length++) {
                    }
                    if (length > BestMatchLength) {
                        BestMatchLength = length;
                        BestMatchPosition = candidate;
                        // A match of MaxMatchLength cannot be improved, so the search stops here.
                        if (length == MaxMatchLength) {
                            return;
                        }
                    }
                }
                if ((chain = chain - 1) == 0) {
                    HashPrev[candidate] = CompressorBase._Y0C;
                    return;
                }
                candidate = HashPrev[candidate] & _ilb;
            }
        }
        /// <summary>
        /// Lazy matching: after finding a match at _GkC it also searches from _GkC + 1. If that
        /// match is longer, the byte at _GkC goes out as a literal and the later match is used
        /// instead. Returns true when Trees fills or after CompressTail, and false when it stopped
        /// only for lack of lookahead.
        /// </summary>
        private bool DeflateLazy(bool waitForInput) {
            int hash, previous;
            bool blockFull = false;
            int hashIndex;
            // While input may still arrive, the loop stops _eMB + 2 bytes short of _9RB; a later
            // call or CompressTail handles the rest.
            int limit = _9RB - _eMB - 2;
            MaxMatchLength = 258;
            while (_GkC < limit) {
                hashIndex = Hash(_qpc[_GkC], _qpc[_GkC + 1], _qpc[_GkC + 2]);
                BestMatchLength = 0;
                if (HashHead[hashIndex] != CompressorBase._Y0C) {
                    FindLongestMatch(hashIndex, 0);
                }
                if (BestMatchLength > 2) {
                    // The second search starts with BestMatchLength still equal to firstLength, so
                    // it replaces the match only with a strictly longer one; otherwise
                    // BestMatchPosition keeps the first match.
                    int firstLength = BestMatchLength;
                    hashIndex = Hash(_qpc[_GkC + 1], _qpc[_GkC + 2], _qpc[_GkC + 3]);
                    if (HashHead[hashIndex] != CompressorBase._Y0C) {
                        FindLongestMatch(hashIndex, 1);
                        if (firstLength < BestMatchLength) {
                            // The literal is taken at the old position and _GkC advances, so the
                            // longer match found with lookAhead 1 now starts exactly at _GkC.
                            InsertString(_qpc[_GkC], _qpc[_GkC + 1], _qpc[_GkC + 2], _GkC);
                            blockFull = Trees.AddLiteral(_qpc[_GkC++] & 255);
                            if (blockFull) {
                                return true;
                            }
                        }
                    }
                    InsertString(_qpc[_GkC], _qpc[_GkC + 1], _qpc[_GkC + 2], _GkC);
                    // The distance is measured back from _GkC; a match at position 100 seen from
                    // _GkC 350 is stored as distance 250.
                    blockFull = Trees.AddMatch(BestMatchLength, _GkC - BestMatchPosition);
                    int matchEnd = _GkC + BestMatchLength;
                    _GkC++;
                    // On a full block, _GkC jumps to the end of the match without hashing the
                    // skipped positions, so those positions never join a chain.
                    if (blockFull) {
                        _GkC = matchEnd;
                        return true;
                    }
                    // Every position covered by the match is still added to its chain, so later
                    // strings can refer into it.
                    while (_GkC < matchEnd) {
                        hash = (_qpc[_GkC] << 6 ^ _qpc[_GkC + 1] << 3 ^ _qpc[_GkC + 2]) & 16383;
                        previous = HashHead[hash];
                        HashHead[hash] = (short)_GkC;
                        HashPrev[_GkC] = (short)previous;
                        _GkC++;
                    }
                } else {
                    hash = (_qpc[_GkC] << 6 ^ _qpc[_GkC + 1] << 3 ^ _qpc[_GkC + 2]) & 16383;
                    previous = HashHead[hash];
                    HashHead[hash] = (short)_GkC;
                    HashPrev[_GkC] = (short)previous;
                    blockFull = Trees.AddLiteral(_qpc[_GkC++] & 255);
                }
                if (blockFull) {
                    return true;
                }
            }
            // Lookahead ran out while more input is expected; returning false lets Read supply
            // more before the last bytes are compressed.
            if (waitForInput) {
                return false;
            }
            CompressTail();
            return true;
        }
        /// <summary>
        /// Compresses the rest of the window greedily once no more input is expected, taking any
        /// match of 3 or more bytes without a lazy check. The last two bytes can't start a
        /// three-byte hash, so they end up either inside a match or as literals in the second loop.
        /// </summary>
        private void CompressTail() {
            bool blockFull = true;
            while (_GkC < _9RB - 2) {
                int hash = Hash(_qpc[_GkC], _qpc[_GkC + 1], _qpc[_GkC + 2]);
                BestMatchLength = 0;
                if (HashHead[hash] != CompressorBase._Y0C) {
                    // Caps matches at the bytes left; with 40 bytes left, MaxMatchLength is 40
                    // rather than 258.
                    MaxMatchLength = _9RB - _GkC < 258 ? _9RB - _GkC : 258;
                    FindLongestMatch(hash, 0);
                }
                InsertString(_qpc[_GkC], _qpc[_GkC + 1], _qpc[_GkC + 2], _GkC);
                if (BestMatchLength >= 3) {
                    blockFull = Trees.AddMatch(BestMatchLength, _GkC - BestMatchPosition);
                    int matchEnd = _GkC + BestMatchLength;
                    _GkC++;
                    while (_GkC < matchEnd) {
                        // Positions within two bytes of _9RB are not hashed, because a three-byte
                        // hash would read past the filled data.
                        if (_GkC < _9RB - 2) {
                            InsertString(_qpc[_GkC], _qpc[_GkC + 1], _qpc[_GkC + 2], _GkC);
                        }
                        _GkC++;
                    }
                } else {
                    blockFull = Trees.AddLiteral(_qpc[_GkC++] & 255);
                }
                // Returning on a full block leaves _GkC short of _9RB; Read sees this and writes a
                // non-final block.
                if (blockFull) {
                    return;
                }
            }
            while (_GkC < _9RB) {
                blockFull = Trees.AddLiteral(_qpc[_GkC++] & 255);
                if (blockFull) {
                    return;
                }
            }
        }
        /// <summary>
        /// Copies as much pending data from _PpB as fits into the free end of the window. If the
        /// rest can't fit and _GkC is past 32768, it first slides everything down so exactly 32768
        /// bytes of history stay before _GkC, matching FindLongestMatch's distance limit. For
        /// example, _GkC 40000 gives offset 7232 and leaves _GkC at 32768.
        /// </summary>
        private void FillWindow() {
            int length;
            if (_9RB + _n8 - _9UB >= _ilb && _GkC > 32768) {
                int offset = _GkC - 32768;
                StreamUtil.CopyArray(_qpc, offset, _qpc, 0, _9RB - offset);
                SlideHashTables(offset);
                _GkC -= offset;
                _9RB -= offset;
            }
            length = System.Math.Min(_ilb - _9RB, _n8 - _9UB);
            StreamUtil.CopyArray(_PpB, _9UB, _qpc, _9RB, length);
            _9RB += length;
            _9UB += length;
        }
        /// <summary>
        /// Each call loads more data, compresses what it can and passes the result on through _N7.
        /// A full block is flushed as non-final. When _iuA is 1 or 3 everything left is compressed,
        /// and the last block is written only once nothing remains; it is marked final only for
        /// _iuA 1, and _iuA then moves from 1 to 2 or from 3 to 0.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) {
            // When _LtC._L9A() is false, this call does no compression and only calls _N7.
            if (!_LtC._L9A()) {
                return _N7(buffer, offset, count);
            }
            if (_9UB < _n8) {
                FillWindow();
            }
            // Requires at least _eMB bytes of lookahead; the block is written only when
            // DeflateLazy reports it full.
            if (_GkC + _eMB <= _9RB && DeflateLazy(true)) {
                Trees.FlushBlock(_LtC, false);
                Trees.Reset();
                return _N7(buffer, offset, count);
            }
            if (_iuA == 1 || _iuA == 3) {
                DeflateLazy(false);
                // Data left in the window or the input means the block or the window filled
                // first; it is flushed and the rest goes out on a later call.
                if (_GkC != _9RB || _9UB < _n8) {
                    Trees.FlushBlock(_LtC, false);
                    Trees.Reset();
                    return _N7(buffer, offset, count);
                }
                Trees.FlushBlock(_LtC, _iuA == 1);
                Trees.Reset();
                if (_iuA == 1) {
                    _LtC._QgA();
                }
                _iuA = _iuA == 1 ? 2 : 0;
                return _N7(buffer, offset, count);
            }
            // In state 2, reached after the final block, Read falls through to here and just calls
            // _N7; any other state returns 0.
            if (_iuA == 2) {
                return _N7(buffer, offset, count);
            }
            return 0;
        }
        /// <summary>
        /// Hash yields indices up to 16383, so HashHead needs at least this many slots.
        /// </summary>
        public static int HashSize = 16384;
    }
}

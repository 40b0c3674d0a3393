using System;
using System.Text;

namespace Certificates
{
    class EscapeSequenceFilter
    {
        private const byte Escape = 27;
        private bool _inSequence;
        private int _segmentStart;
        private static byte[] OscTitle0 = new byte[] {
            93, 48, 59 };
        private static byte[] OscTitle2 = new byte[] { 93, 50, 59 };
        private bool _inQuotes;
        private const byte Bell = 7;
        private ByteBuffer _sequence = new ByteBuffer();

        /// <summary>
        /// Drops any partially read sequence, for example when a new stream starts. Otherwise its
        /// bytes would swallow the next stream's opening text.
        /// </summary>
        public void Reset()
        {
            _segmentStart = 0;
            ResetState(false);
        }

        /// <summary>
        /// Sequence state persists between calls, so an escape sequence split across chunks keeps
        /// being consumed at the start of the next chunk. Only _segmentStart is per call.
        /// </summary>
        public byte[] Filter(byte[] data)

        {
            ByteBuffer @as = new ByteBuffer();
            // Each chunk's text starts at index 0 unless a sequence carried over from the previous
            // chunk ends partway in. In that case, text resumes just after its final byte.
            _segmentStart = 0;
            for (int by = 0; by < data.Length; by++)

            {
                if (_inSequence)

                {
                    // The escape byte itself is never stored, so _sequence holds only what follows
                    // it, e.g. "[2J". All SequenceEquals patterns rely on this.
                    _sequence.AppendByte(data[by]);
                    if (IsSequenceComplete(data[by]))
                    {
                        // Text resumes after the final byte, so the whole sequence, including any
                        // part from an earlier chunk, is dropped from the output.
                        _segmentStart = by + 1;
                        ResetState(false);
                    }

                }

                else if (data[by] == 27)


                {
                    // Flush the plain text gathered since the last sequence ended, stopping before
                    // the escape byte.
                    @as.AppendRange(data, _segmentStart, by);
                    // Clears any leftover bytes and quote state so the new sequence starts empty.
                    ResetState(true);
                }

            }
            // If the chunk ends inside a sequence, everything from the escape onward is held back.
            // Nothing after it is emitted until the sequence completes in a later chunk.
            if (!_inSequence)
            {
                @as.AppendRange(data, _segmentStart, data.Length);

            }
            return @as.ToArray();
        }

        /// <summary>
        /// Called after each byte is appended. Returns true when that byte ends the sequence.
        /// Returning false keeps consuming bytes, so an unrecognised final byte means the following
        /// bytes are swallowed until one matches.
        /// </summary>
        private bool IsSequenceComplete(byte current)

        {
            // Outside title commands, a quote byte toggles quoted mode. While quoted, no byte can
            // end the sequence, so quoted text may contain final-byte values.
            if (current == 34 && !(_sequence.StartsWith(OscTitle0) || _sequence.StartsWith(OscTitle2)))
            {
                _inQuotes = (_inQuotes ? false : true);

            }
            if (_inQuotes)
            {
                return false;
            }
            // Title commands can contain any text, so only the bell byte ends them, whatever other
            // final bytes appear.
            if (_sequence.StartsWith(OscTitle0) || _sequence.StartsWith(OscTitle2))

            {
                return current == 7;

            }
            string @as = "";
            if (current == 99)

            {
                if (SequenceEquals("c"))
                {
                    @as = "Reset Device";
                }
                else if (SequenceEquals("[c"))

                {
                    @as = "Query Device Code";

                }
                else if (HasParameters())

                {
                    @as = "Report Device Code";

                }

            }
            else if (current == 110)

            {
                if (SequenceEquals("[5n"))
                {
                    @as = "Query Device Status";

                }
                if (SequenceEquals("[0n"))
                {
                    @as = "Report Device OK";

                }
                if (SequenceEquals("[3n"))
                {
                    @as = "Report Device Failure";

                }
                if (SequenceEquals("[6n"))
                {
                    @as = "Query Cursor Position";

                }

            }
            else if (current == 82)

            {
                if (HasParameters())
                {
                    @as = "Report Cursor Position";

                }

            }
            else if (current == 104)

            {
                if (SequenceEquals("[7h"))
                {
                    @as = "Enable Line Wrap";


                }
                else if (SequenceEquals("[?12h"))
                {
                    @as = "Text Cursor Enable Blinking";


                }
                else if (SequenceEquals("[?25h"))
                {

                    @as = "Text Cursor Enable Mode Show";
                }
            }




            else if (current == 108)

            {
                if (SequenceEquals("[7l"))
                {
                    @as = "Disable Line Wrap";




                }
                else if (SequenceEquals("[?12l"))
                {
                    @as = "Text Cursor Disable Blinking";



                }
                else if (SequenceEquals("[?25l"))

                {
                    @as = "Text Cursor Enable Mode Hide";

                }

            }
            else if (current == 40)

            {
                if (SequenceEquals("("))
                {
                    @as = "Font Set G0";


                }

            }
            else if (current == 41)

            {
                if (SequenceEquals(")"))
                {
                    @as = "Font Set G1";


                }
            }

            else if (current == 72)

            {
                if (SequenceEquals("H"))
                {
                    @as = "Set Tab";
                }
                else if (HasParameters())

                {
                    @as = "Cursor Home";

                }

            }
            else if (current == 65)

            {
                if (HasParameters())
                {
                    @as = "Cursor Up";
                }

            }
            else if (current == 66)

            {
                if (HasParameters())
                {
                    @as = "Cursor Down";
                }

            }
            else if (current == 67)

            {
                if (HasParameters())
                {
                    @as = "Cursor Forward";
                }

            }
            else if (current == 68)

            {
                if (SequenceEquals("D"))
                {
                    @as = "Scroll Down";
                }
                else if (HasParameters())

                {
                    @as = "Cursor Backward";

                }

            }
            else if (current == 102)

            {
                if (HasParameters())
                {
                    @as = "Force Cursor Position";
                }

            }
            else if (current == 115)

            {
                if (SequenceEquals("[s"))
                {
                    @as = "Save Cursor";
                }

            }
            else if (current == 117)

            {
                if (SequenceEquals("[u"))
                {
                    @as = "Unsave Cursor";
                }

            }
            else if (current == 55)

            {
                // A digit that is not the whole sequence may be a parameter, as in "[7h".
                // Returning false keeps reading instead of ending early.
                if (SequenceEquals("7"))
                {
                    @as = "Save Cursor & Attrs";


                }

                else

                {

                    return false;


                }
            }
            else if (current == 56)

            {
                if (SequenceEquals("8"))
                {

                    @as = "Restore Cursor & Attrs";
                }

                else

                {




                    return false;

                }
            }
            else if (current == 114)

            {
                if (SequenceEquals("[r"))
                {

                    @as = "Scroll Screen";
                }
                else if (HasParameters())

                {
                    @as = "Scroll Screen";

                }

            }
            else if (current == 77)

            {
                if (SequenceEquals("M"))
                {

                    @as = "Scroll Up";
                }

            }
            else if (current == 103)

            {
                if (SequenceEquals("[g"))
                {
                    @as = "Clear Tab";

                }
                else if (SequenceEquals("[3g"))

                {
                    @as = "Clear All Tabs";

                }
            }
            else if (current == 75)

            {
                if (SequenceEquals("[K"))
                {
                    @as = "Erase End of Line";


                }
                else if (SequenceEquals("[1K"))
                {
                    @as = "Erase Start of Line";


                }
                else if (SequenceEquals("[2K"))

                {
                    @as = "Erase Line";

                }
            }
            else if (current == 74)

            {
                if (SequenceEquals("[J"))
                {
                    @as = "Erase Down";


                }
                else if (SequenceEquals("[1J"))
                {
                    @as = "Erase Up";


                }
                else if (SequenceEquals("[2J"))

                {
                    @as = "Erase Screen";

                }
            }
            else if (current == 105)

            {
                if (SequenceEquals("[i"))
                {
                    @as = "Print Screen";


                }
                else if (SequenceEquals("[1i"))
                {
                    @as = "Print Line";


                }
                else if (SequenceEquals("[4i"))
                {
                    @as = "Stop Print Log";
                }
                else if (SequenceEquals("[5i"))
                {

                    @as = "Start Print Log";
                }
            }
            else if (current != 112)


            {
                if (current == 109)

                {
                    if (HasParameters())
                    {
                        @as = "Set Attribute Mode";
                    }

                }
                else if (current == 88)

                {
                    if (HasParameters())
                    {
                        @as = "Erase Character";
                    }

                }

                else

                {
                    return false;

                }
            }
            // A recognised final byte with no matching pattern still ends the sequence. Only the
            // label differs.
            if (@as.Length == 0)
            {
                @as = "Unknown Escape sequence '" + _sequence.GetStringAll() + "'";

            }
            // The label exists only for this hook, which currently does nothing. Filtering does
            // not depend on it.
            OnSequence(@as);
            return true;
        }

        /// <summary>
        /// True for any control sequence opening with '['. Index 0 is always present because the
        /// current byte was appended before this check.
        /// </summary>
        private bool HasParameters()

        {
            byte[] bytes = _sequence.ToArray();
            if (bytes[0] != 91)
            {
                return false;

            }
            string[] @as = ByteArrayHelper.Split(ByteArrayHelper.GetString(bytes, 1, bytes.Length - 1), ";");


            if (@as.Length == 0)
            {
                return false;

            }
            return true;

        }
        /// <summary>
        /// Notification hook for each completed sequence. The label describes it and does not
        /// affect filtering.
        /// </summary>
        private void OnSequence(string label)
        {
        }
        private bool SequenceEquals(string pattern)
        {
            // A length mismatch rejects the pattern before any arrays are built.
            if (_sequence.GetLength() != pattern.Length)
            {
                return false;
            }
            byte[] by = _sequence.ToArray();
            byte[] @as = ByteArrayHelper.GetBytes(pattern);
            return ByteArrayHelper.AreEqual(by, @as);
        }

        /// <summary>
        /// Pass true when an escape byte has just started a sequence, and false when one has ended
        /// or on Reset. The quote state must not leak into the next sequence.
        /// </summary>
        private void ResetState(bool inSequence)
        {
            _sequence.Reset();
            _inSequence = inSequence;
            _inQuotes = false;
        }
    }
}

/*
 * Strips terminal escape sequences out of byte chunks and returns only the bytes outside them.
 * Filter copies plain runs to the output. On each escape byte it switches to sequence mode, and
 * bytes then collect in _sequence until IsSequenceComplete recognises an ending byte. _inSequence,
 * _sequence and _inQuotes survive between Filter calls, so a sequence split across two chunks is
 * still removed, while _segmentStart only has meaning within one call. IsSequenceComplete names
 * each finished sequence with SequenceEquals and HasParameters and passes the name to OnSequence.
 */
using System;
using System.Text;

namespace Certificates
{
    class EscapeSequenceFilter
    {
        private const byte Escape = 27;
        /// <summary>
        /// True from an escape byte until its sequence ends; it persists across Filter calls, so a
        /// new chunk may begin inside a sequence.
        /// </summary>
        private bool _inSequence;
        /// <summary>
        /// Index in the current data array where the next run of plain bytes begins; it moves past
        /// each sequence's final byte.
        /// </summary>
        private int _segmentStart;
        /// <summary>
        /// Prefixes of title commands; a sequence starting with either ignores quotes and ends only
        /// on byte value 7.
        /// </summary>
        private static byte[] OscTitle0 = new byte[] {
            93, 48, 59 };
        private static byte[] OscTitle2 = new byte[] { 93, 50, 59 };
        /// <summary>
        /// Set while inside a quoted run of a non-title sequence; cleared by ResetState.
        /// </summary>
        private bool _inQuotes;
        private const byte Bell = 7;
        /// <summary>
        /// Holds the bytes after the escape byte, up to and including the current one; the escape
        /// byte itself is never stored.
        /// </summary>
        private ByteBuffer _sequence = new ByteBuffer();

        /// <summary>
        /// Drops any partly read sequence so the next Filter call starts in plain mode.
        /// </summary>
        public void Reset()
        {
            _segmentStart = 0;
            ResetState(false);
        }

        /// <summary>
        /// Example with fresh state: data 'A', 27, '[', '2', 'J', 'B'. The 'A' is flushed at the
        /// escape, the '[' and '2' return false, 'J' completes "[2J" and moves the segment start to
        /// 5, and the final flush adds 'B', giving "AB".
        /// </summary>
        public byte[] Filter(byte[] data)

        {
            ByteBuffer output = new ByteBuffer();
            // Indices refer only to this array, while the sequence state carries over from the
            // previous call.
            _segmentStart = 0;
            for (int i = 0; i < data.Length; i++)

            {
                if (_inSequence)

                {
                    // The byte is stored before the check because IsSequenceComplete inspects
                    // _sequence including it, which also keeps _sequence non-empty for
                    // HasParameters.
                    _sequence.AppendByte(data[i]);
                    if (IsSequenceComplete(data[i]))
                    {
                        // Plain output resumes after the final byte, so the whole sequence is
                        // dropped.
                        _segmentStart = i + 1;
                        ResetState(false);
                    }

                }

                else if (data[i] == 27)


                {
                    // Flush the plain run that precedes the escape; the escape byte itself is not
                    // copied.
                    output.AppendRange(data, _segmentStart, i);
                    ResetState(true);
                }

            }
            // When the chunk ends mid-sequence, its trailing bytes are already in _sequence and
            // nothing more is output; the next call continues that sequence.
            if (!_inSequence)
            {
                output.AppendRange(data, _segmentStart, data.Length);

            }
            return output.ToArray();
        }

        /// <summary>
        /// Returns true when current ends the sequence. A listed final byte ends it even if no
        /// pattern matches, and the label then becomes Unknown. Bytes not listed return false, so
        /// collection continues. Byte 112 always ends a sequence with the Unknown label, while 55
        /// and 56 end it only as the sole byte.
        /// </summary>
        private bool IsSequenceComplete(byte current)

        {
            // Outside title commands, a quote byte toggles quoted mode. While quoted, no byte can
            // end the sequence, so quoted text may contain final-byte values.
            if (current == 34 && !(_sequence.StartsWith(OscTitle0) || _sequence.StartsWith(OscTitle2)))
            {
                _inQuotes = (_inQuotes ? false : true);

            }
            // A closing quote falls through to the checks below; 34 is not a listed final byte, so
            // it returns false.
            if (_inQuotes)
            {
                return false;
            }
            // Title commands end only on byte value 7, the same value as Bell, so their text may
            // contain any other byte.
            if (_sequence.StartsWith(OscTitle0) || _sequence.StartsWith(OscTitle2))

            {
                return current == 7;

            }
            // An empty label after the checks means the final byte was recognised but the whole
            // sequence matched no pattern.
            string label = "";
            if (current == 99)

            {
                if (SequenceEquals("c"))
                {
                    label = "Reset Device";
                }
                else if (SequenceEquals("[c"))

                {
                    label = "Query Device Code";

                }
                else if (HasParameters())

                {
                    label = "Report Device Code";

                }

            }
            else if (current == 110)

            {
                // These are separate ifs rather than else-ifs; because the patterns differ, at
                // most one matches.
                if (SequenceEquals("[5n"))
                {
                    label = "Query Device Status";

                }
                if (SequenceEquals("[0n"))
                {
                    label = "Report Device OK";

                }
                if (SequenceEquals("[3n"))
                {
                    label = "Report Device Failure";

                }
                if (SequenceEquals("[6n"))
                {
                    label = "Query Cursor Position";

                }

            }
            else if (current == 82)

            {
                if (HasParameters())
                {
                    label = "Report Cursor Position";

                }

            }
            else if (current == 104)

            {
                if (SequenceEquals("[7h"))
                {
                    label = "Enable Line Wrap";


                }
                else if (SequenceEquals("[?12h"))
                {
                    label = "Text Cursor Enable Blinking";


                }
                else if (SequenceEquals("[?25h"))
                {

                    label = "Text Cursor Enable Mode Show";
                }
            }




            else if (current == 108)

            {
                if (SequenceEquals("[7l"))
                {
                    label = "Disable Line Wrap";




                }
                else if (SequenceEquals("[?12l"))
                {
                    label = "Text Cursor Disable Blinking";



                }
                else if (SequenceEquals("[?25l"))

                {
                    label = "Text Cursor Enable Mode Hide";

                }

            }
            else if (current == 40)

            {
                if (SequenceEquals("("))
                {
                    label = "Font Set G0";


                }

            }
            else if (current == 41)

            {
                if (SequenceEquals(")"))
                {
                    label = "Font Set G1";


                }
            }

            else if (current == 72)

            {
                if (SequenceEquals("H"))
                {
                    label = "Set Tab";
                }
                else if (HasParameters())

                {
                    label = "Cursor Home";

                }

            }
            else if (current == 65)

            {
                if (HasParameters())
                {
                    label = "Cursor Up";
                }

            }
            else if (current == 66)

            {
                if (HasParameters())
                {
                    label = "Cursor Down";
                }

            }
            else if (current == 67)

            {
                if (HasParameters())
                {
                    label = "Cursor Forward";
                }

            }
            else if (current == 68)

            {
                if (SequenceEquals("D"))
                {
                    label = "Scroll Down";
                }
                else if (HasParameters())

                {
                    label = "Cursor Backward";

                }

            }
            else if (current == 102)

            {
                if (HasParameters())
                {
                    label = "Force Cursor Position";
                }

            }
            else if (current == 115)

            {
                if (SequenceEquals("[s"))
                {
                    label = "Save Cursor";
                }

            }
            else if (current == 117)

            {
                if (SequenceEquals("[u"))
                {
                    label = "Unsave Cursor";
                }

            }
            else if (current == 55)

            {
                // When this byte is not the sole byte, returning false keeps collecting, so the
                // same value can occur inside longer sequences.
                if (SequenceEquals("7"))
                {
                    label = "Save Cursor & Attrs";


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

                    label = "Restore Cursor & Attrs";
                }

                else

                {




                    return false;

                }
            }
            else if (current == 114)

            {
                // The bare form and the parameterised form both give the same label.
                if (SequenceEquals("[r"))
                {

                    label = "Scroll Screen";
                }
                else if (HasParameters())

                {
                    label = "Scroll Screen";

                }

            }
            else if (current == 77)

            {
                if (SequenceEquals("M"))
                {

                    label = "Scroll Up";
                }

            }
            else if (current == 103)

            {
                if (SequenceEquals("[g"))
                {
                    label = "Clear Tab";

                }
                else if (SequenceEquals("[3g"))

                {
                    label = "Clear All Tabs";

                }
            }
            else if (current == 75)

            {
                if (SequenceEquals("[K"))
                {
                    label = "Erase End of Line";


                }
                else if (SequenceEquals("[1K"))
                {
                    label = "Erase Start of Line";


                }
                else if (SequenceEquals("[2K"))

                {
                    label = "Erase Line";

                }
            }
            else if (current == 74)

            {
                if (SequenceEquals("[J"))
                {
                    label = "Erase Down";


                }
                else if (SequenceEquals("[1J"))
                {
                    label = "Erase Up";


                }
                else if (SequenceEquals("[2J"))

                {
                    label = "Erase Screen";

                }
            }
            else if (current == 105)

            {
                if (SequenceEquals("[i"))
                {
                    label = "Print Screen";


                }
                else if (SequenceEquals("[1i"))
                {
                    label = "Print Line";


                }
                else if (SequenceEquals("[4i"))
                {
                    label = "Stop Print Log";
                }
                else if (SequenceEquals("[5i"))
                {

                    label = "Start Print Log";
                }
            }
            else if (current != 112)


            {
                // Reached only when current is not 112; a 112 skips this block and ends the
                // sequence with the Unknown label.
                if (current == 109)

                {
                    if (HasParameters())
                    {
                        label = "Set Attribute Mode";
                    }

                }
                else if (current == 88)

                {
                    if (HasParameters())
                    {
                        label = "Erase Character";
                    }

                }

                else

                {
                    // Any unlisted byte keeps the sequence open.
                    return false;

                }
            }
            if (label.Length == 0)
            {
                // Example: "[9K" reaches the 75 branch, matches none of "[K", "[1K" or "[2K", and
                // is labelled Unknown Escape sequence '[9K'.
                label = "Unknown Escape sequence '" + _sequence.GetStringAll() + "'";

            }
            OnSequence(label);
            return true;
        }

        /// <summary>
        /// True when the first byte is 91 and splitting the rest on ";" yields at least one piece.
        /// The rest includes the final byte and its values are never parsed, so this checks the
        /// lead byte rather than the numbers. bytes[0] is safe because Filter appends the current
        /// byte before asking.
        /// </summary>
        private bool HasParameters()

        {
            byte[] bytes = _sequence.ToArray();
            if (bytes[0] != 91)
            {
                return false;

            }
            string[] parameters = ByteArrayHelper.Split(ByteArrayHelper.GetString(bytes, 1, bytes.Length - 1), ";");


            if (parameters.Length == 0)
            {
                return false;

            }
            return true;

        }
        /// <summary>
        /// Receives the label of each sequence that ends through the labelled path; title and
        /// quoted endings do not reach it.
        /// </summary>
        private void OnSequence(string label)
        {
        }
        private bool SequenceEquals(string pattern)
        {
            // Checking the length first avoids converting and comparing when the sizes differ.
            if (_sequence.GetLength() != pattern.Length)
            {
                return false;
            }
            byte[] sequenceBytes = _sequence.ToArray();
            byte[] patternBytes = ByteArrayHelper.GetBytes(pattern);
            return ByteArrayHelper.AreEqual(sequenceBytes, patternBytes);
        }

        /// <summary>
        /// Shared by Reset, sequence completion and sequence start; clearing _inQuotes here stops
        /// an unclosed quote from carrying into the next sequence.
        /// </summary>
        private void ResetState(bool inSequence)
        {
            _sequence.Reset();
            _inSequence = inSequence;
            _inQuotes = false;
        }
    }
}

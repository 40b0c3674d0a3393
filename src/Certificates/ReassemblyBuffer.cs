namespace Certificates
{
    using System;

    /// <summary>
    /// Rebuilds a continuous stream from fragments that arrive at arbitrary offsets. Out-of-order
    /// fragments are held sorted by start offset until the gap before them is filled.
    /// </summary>
    internal class ReassemblyBuffer
    {
        private Int64 _nextOffset;
        private byte[] _assembled;
        private SortedNodeList _segments = new SortedNodeList();          //  Data holder
        public const int Discarded = -1;               //  Range doesn't hit the data.
        public const int Completed = 0;                //  Range was added with no fragment.
        public const int Buffered = 1;                //  Range was added as new fragment.

        //  Inner class to hold data fragment.
        private class Segment
        {
            public Int64 Start;
            public byte[] Data;

            public Segment(Int64 start, byte[] data)
            {
                Start = start;
                Data = data;
            }

            public Int64 End()
            {
                return Start + (Data == null ? 0 : Data.Length);
            }
        }

        //  Get the length (in bytes) of received data.
        public Int64 NextOffset()
        {
            return _nextOffset;
        }

        //  Get the continuous data assembled by the last Receive call.
        public byte[] Assembled()
        {
            return _assembled;
        }

        //  Add a new data fragment.  Note that if the given fragment lies entirely
        //  within the data already received, this returns error status (Discarded).
        public Int32 Receive(Int64 offset, byte[] data)
        {
            _assembled = null;
            Int64 start = offset;
            Int64 length = data.Length;

            //  Nothing to go.  All of the data is already received.
            if (start + length <= _nextOffset)
            {
                return Discarded;    //    Already in.
            }

            //  Beginning of new data goes before the end of the current total.
            if (start < _nextOffset)
            {
                // Trims the part already received. For example, with _nextOffset 100, offset 90
                // and 30 bytes, skip is 10 and the remaining 20 bytes start at 100. The cast
                // limits the overlap to the Int32 range.
                Int32 skip = (Int32)(_nextOffset - start);

                length -= skip;
                data = ByteArrayHelper.SubArray(data, skip, (Int32)length);
                start = _nextOffset;
            }

            if (start == _nextOffset)
            {
                // If the first held fragment starts strictly after this data ends, nothing can be
                // joined. A fragment that starts exactly at the end goes through the join path
                // instead.
                if (_segments.IsEmpty() || ((Segment)_segments.First().Value).Start > start + length)
                {
                    _nextOffset += length;
                    _assembled = data;
                    return Completed;
                }

                //  We have a discontinuous part.  Need to join all parts and get
                //  one continuous data in a byte stream.

                ByteBuffer joined = new ByteBuffer();

                joined.Append(data);
                Int64 end = start + length;
                LinkedNodeList.Node node;
                for (node = _segments.First(); node != null; node = node.Previous)
                {
                    Segment segment = (Segment)node.Value;

                    // A gap remains before this fragment, so joining stops here.
                    if (end < segment.Start)
                    {
                        break;      // no more overlapped part. Done.
                    }

                    // Only the part past the current end is appended. A fragment lying wholly
                    // inside the joined range adds nothing but is still passed and removed.
                    if (end >= segment.Start && end < segment.End())
                    {
                        Int32 from = (Int32)(end - segment.Start);
                        joined.AppendRange(segment.Data, from, segment.Data.Length);
                        end = segment.End();
                    }
                }

                //  The first 'node' points to the last node that doesn't have
                //  any more overlapped part.  Delete all ones before that node.
                if (node != null)
                {
                    // Every fragment passed during the scan has been merged or was already
                    // covered.
                    _segments.RemoveBefore(node);
                }
                else
                {
                    //  All overlappedp part and none overlapped all in this new
                    //  data.  Remove all and make the new one as the data.
                    _segments.Clear();
                }

                _nextOffset = end;
                _assembled = joined.ToArray(); 
                return Completed;
            }

            //  This is a new fragment so add it.
            Segment created = new Segment(start, data);
            // A fragment with a gap before it is held, keyed by its start, until earlier data
            // arrives.
            _segments.Insert(start, created);

            return Buffered;
        }

        //  Remove all the buffered data.
        public void Reset()
        {
            _nextOffset = 0;
            _segments.Clear();
            _assembled = null;
        }
    }
}

/*
 * Tracks which byte ranges of a space are in use and finds free gaps in it, and wraps a stream so
 * that a slice of it reads like a whole stream. RangeMap keeps an ordered list of boundary
 * offsets. MarkFilled and MarkEmpty split, merge or drop boundaries around a range. FindGapStart
 * does a first-fit search over that list. SliceStream measures Position, Seek and Length from the
 * inner stream's position at construction, and can cap reads at a fixed length.
 */
using App;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace App {
    /// <summary>
    /// Each segment is a boundary, and its State describes the run that ends at its offset. A
    /// Filled boundary therefore starts an empty run, and an Empty boundary starts a filled one.
    /// The last boundary's offset is the end of the mapped space.
    /// </summary>
    class RangeMap {
        LinkedList<Segment> segments = new LinkedList<Segment>();
        enum SegmentState {
            Empty,
            Filled,
        }
        struct Segment {
            internal long Offset;
            internal SegmentState State;
        }
        /// <summary>
        /// The single zero-offset Filled boundary gives an empty map whose EndOffset is 0.
        /// </summary>
        internal RangeMap() {
            Segment first;
            first.Offset = 0;
            first.State = SegmentState.Filled;
            segments.AddLast(first);
        }
        internal void MarkEmpty(long offset, long count) {
            // Ranges that start at or past the end change nothing, because space there is already
            // free.
            long lastOffset = segments.Last.Value.Offset;
            if (lastOffset <= offset) {
                return;
            }
            // The range is clipped to the mapped end, so no boundary is written past it.
            var end = Math.Min(lastOffset, offset + count);
            var start = FindSegmentAt(offset);
            // If offset falls inside a filled run, a Filled boundary at offset closes that run
            // there.
            if (start.Value.State == SegmentState.Filled) {
                Segment boundary;
                boundary.Offset = offset;
                boundary.State = SegmentState.Filled;
                segments.AddBefore(start, boundary);
            }
            LinkedListNode<Segment> node;
            for (node = start; node != null;) {
                var next = node.Next;
                var segment = node.Value;
                // Removes every boundary up to and including end, because the whole span becomes
                // one empty run.
                if (segment.Offset > end) {
                    break;
                }
                segments.Remove(node);
                node = next;
            }
            if (node != null) {
                var following = node.Value;
                // If end falls inside a filled run, an Empty boundary at end closes the new empty
                // run before that filled run resumes.
                if (following.State == SegmentState.Filled) {
                    Segment boundary;
                    boundary.Offset = end;
                    boundary.State = SegmentState.Empty;
                    segments.AddBefore(node, boundary);
                }
            }
        }
        /// <summary>
        /// Example: from {0,E},{10,F}, MarkFilled(10,5) moves the last boundary to 15.
        /// MarkFilled(20,5) then appends {20,E},{25,F}, which leaves 15..20 as a gap.
        /// </summary>
        internal void MarkFilled(long offset, long count) {
            var end = offset + count;
            var last = segments.Last;
            var lastOffset = last.Value.Offset;
            Segment startBoundary;
            startBoundary.Offset = offset;
            startBoundary.State = SegmentState.Empty;
            Segment endBoundary;
            endBoundary.Offset = end;
            endBoundary.State = SegmentState.Filled;
            // A range at or past the end only extends the list. Past the end, the space in between
            // becomes an empty run.
            if (lastOffset <= offset) {
                if (lastOffset < offset) {
                    segments.AddLast(startBoundary);
                    segments.AddLast(endBoundary);
                } else {
                    // On the initial lone boundary, a start boundary is added. Otherwise the last
                    // Filled boundary just moves to end, which merges with the filled run already
                    // ending there.
                    if (last.Previous == null) {
                        segments.AddBefore(last, startBoundary);
                    }
                    last.Value = endBoundary;
                }
                return;
            }
            var start = FindSegmentAt(offset);
            // If offset lies inside an empty run, an Empty boundary closes that run at offset.
            if (start.Value.State == SegmentState.Empty) {
                segments.AddBefore(start, startBoundary);
            }
            LinkedListNode<Segment> node;
            for (node = start; node != null;) {
                var next = node.Next;
                var segment = node.Value;
                if (segment.Offset > end) {
                    break;
                }
                segments.Remove(node);
                node = next;
            }
            if (node != null) {
                // An Empty state on the next boundary means end is inside an empty run, so a
                // Filled boundary marks where the new filled run stops.
                if (node.Value.State == SegmentState.Empty) {
                    segments.AddBefore(node, endBoundary);
                }
            } else {
                segments.AddLast(endBoundary);
            }
        }
        /// <summary>
        /// Returns the first boundary at or after offset by a linear scan, or null if every
        /// boundary lies before it.
        /// </summary>
        LinkedListNode<Segment> FindSegmentAt(long offset) {
            for (var node = segments.First; node != null;) {
                if (node.Value.Offset >= offset) {
                    return node;
                }
                var next = node.Next;
                node = next;
            }
            return null;
        }
        /// <summary>
        /// Returns the first gap of at least count units, else the mapped end. With
        /// {0,E},{15,F},{20,E},{25,F}, count 5 returns 15 and count 6 returns 25.
        /// </summary>
        internal long FindGapStart(long count) {
            var node = segments.First;
            // Skips the leading start boundary of a filled run, so the scan sits on a Filled
            // boundary, where a gap begins.
            if (node.Value.State != SegmentState.Filled) {
                node = node.Next;
            }
            while (true) {
                var next = node.Next;
                var current = node.Value;
                if (next == null) {
                    var lastSegment = node.Value;
                    return lastSegment.Offset;
                }
                var following = next.Value;
                if (following.Offset - current.Offset >= count) {
                    return current.Offset;
                }
                // Steps two nodes at a time, from one gap start to the next.
                node = next.Next;
            }
        }
        internal long EndOffset {
            get {
                var last = segments.Last.Value;
                return last.Offset;
            }
        }
    }
    /// <summary>
    /// Read-only view of a stream that starts at the stream's position when the view is built. An
    /// optional length caps how far reads and end-relative seeks reach.
    /// </summary>
    class SliceStream : Stream, IDisposable {
        long baseOffset;
        Stream inner;
        long? length;
        public SliceStream(Stream stream, long? length) {
            // The base is captured once, so the inner stream must already sit at the slice start.
            baseOffset = stream.Position;
            inner = stream;
            this.length = length;
        }
        public SliceStream(Stream stream) : this(stream, null) {
        }
        public override int Read(byte[] buffer, int offset, int count) {
            if (length != null) {
                // Caps the request at the bytes left in the slice. At position 90 of a 100-byte
                // slice, a count of 50 reads at most 10.
                var toRead = (int)Math.Min(length.Value - Position, count);
                return inner.Read(buffer, offset, toRead);
            }
            return inner.Read(buffer, offset, count);
        }
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
            if (length != null) {
                var toRead = (int)Math.Min(length.Value - Position, count);
                return inner.BeginRead(buffer, offset, toRead, callback, state);
            }
            return inner.BeginRead(buffer, offset, count, callback, state);
        }
        public override int EndRead(IAsyncResult asyncResult) {
            return inner.EndRead(asyncResult);
        }
        public override void Write(byte[] buffer, int offset, int count) {
            throw new NotSupportedException();
        }
        public override bool CanRead {
            get { return inner.CanRead; }
        }
        public override bool CanSeek {
            get { return inner.CanSeek; }
        }
        public override bool CanWrite {
            get { return false; }
        }
        public override void Flush() {
            inner.Flush();
        }
        public override long Length {
            get {
                var limit = length;
                if (limit == null) {
                    return inner.Length - baseOffset;
                }
                return limit.Value;
            }
        }
        public override long Position {
            get {
                return inner.Position - baseOffset;
            }
            set {
                inner.Position = baseOffset + value;
            }
        }
        public override long Seek(long offset, SeekOrigin origin) {
            if (origin == SeekOrigin.Begin) {
                return inner.Seek(baseOffset + offset, origin) - baseOffset;
            }
            if (origin == SeekOrigin.End && length != null) {
                // With a length, an end-relative seek goes to baseOffset plus length plus offset,
                // from the inner stream's start.
                return inner.Seek(baseOffset + length.Value + offset, SeekOrigin.Begin) - baseOffset;
            }
            // Current and unbounded End seeks pass through, and the result is shifted back into
            // slice coordinates.
            return inner.Seek(offset, origin) - baseOffset;
        }
        public override void SetLength(long value) {
            throw new NotSupportedException();
        }
        void IDisposable.Dispose() {
            Close();
        }
        /// <summary>
        /// Dispose(bool) is not overridden, so closing runs only the base Stream logic and does not
        /// close the inner stream here.
        /// </summary>
        public override void Close() {
            base.Close();
        }
    }
}

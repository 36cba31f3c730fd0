namespace SolbeLor.Tools.Common.Collections;

public sealed partial class PooledSegmentedBuffer<T>
{
    public ref partial struct LiveWritableSpanCursor
    {
        /// <summary>
        /// Hands out the next completely published block: first the rest of the segment the cursor starts in,
        /// then one whole segment per call. The last, partly filled segment is left to <see cref="TryGetTailPartial"/>.
        /// </summary>
        /// <returns>False while the next block is not completely published yet.</returns>
        public bool TryMoveNext(out Span<T> span)
        {
            long head = Volatile.Read(ref owner._headIndex);
            long tail = Volatile.Read(ref owner._tailIndex);
            int available = tail > head ? (int)Math.Min(int.MaxValue, tail - head) : 0;

            if (!emittedHead)
            {
                if (available - startOffset < firstSegmentItems)
                {
                    span = default;
                    return false;
                }

                int firstSegment = (owner._headSegment + this.segmentOffset) & owner._mask;
                span = new Span<T>(owner._segments[firstSegment], firstSegmentOffset, firstSegmentItems);
                emittedHead = true;
                yielded += firstSegmentItems;
                return true;
            }

            int remaining = available - (startOffset + firstSegmentItems + emittedFullSegments * owner._segmentSize);
            if (remaining < owner._segmentSize)
            {
                span = default;
                return false;
            }

            int segRel = this.segmentOffset + (firstSegmentItems > 0 ? 1 : 0) + emittedFullSegments;
            int seg = (owner._headSegment + segRel) & owner._mask;
            span = new Span<T>(owner._segments[seg], 0, owner._segmentSize);
            emittedFullSegments++;
            yielded += owner._segmentSize;
            return true;
        }
    }
}

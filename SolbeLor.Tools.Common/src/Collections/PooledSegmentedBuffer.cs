/*
 * Keeps a growing queue of T values in fixed-size arrays rented from ArrayPool<T>.Shared, with
 * those arrays held in a power-of-two ring that is indexed through _mask and may itself be pooled.
 * A writer adds at the tail, either by Append or AppendRange, or by TryGetContiguousTailSpan
 * followed by AdvanceTail, and publishes the new end with a volatile write of _tailIndex. Readers
 * use the indexer, the span getters, the live cursor or ToArray, and FreeFront moves the head
 * forward and returns emptied segments to the pool. _headIndex and _tailIndex are running totals
 * whose difference is the element count, while the segment and offset pairs place each end inside
 * the ring. Ring growth, head-segment release, Clear and Dispose take _structureGate.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;

namespace SolbeLor.Tools.Common.Collections;

public sealed partial class PooledSegmentedBuffer<T> : IDisposable
{
    // -------- Segment sizing (fixed after ctor) --------
    public int SegmentSize => _segmentSize;

    // -------- Element count (lock-free) --------
    public int Count
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            // The count is tail minus head, clamped to 0..int.MaxValue; for example head 10 and
            // tail 25 give 15.
            long h = Volatile.Read(in _headIndex);
            long t = Volatile.Read(in _tailIndex);
            long c = t - h;
            if (c <= 0)
                return 0;
            if (c <= int.MaxValue)
                return (int)c;
            return int.MaxValue;
        }
    }

    /// <summary>
    /// segmentSize must be at least 1, and a negative power is treated as 0. The ring starts with 1
    /// &lt;&lt; power slots, so the default of 4 gives 16 slots. A power of two is needed because
    /// slot indices wrap with a bit mask.
    /// </summary>
    public PooledSegmentedBuffer(int segmentSize,
                                 int initialSegmentCapacityPowerOfTwo = 4,
                                 bool poolRing = true)
    {
        if (segmentSize <= 0) throw new ArgumentOutOfRangeException(nameof(segmentSize), "segmentSize must be >= 1.");
        _segmentSize = segmentSize;
        _poolRing = poolRing;
        _initialRingPow = Math.Max(0, initialSegmentCapacityPowerOfTwo);

        if (_poolRing)
            _ringPool = ArrayPool<T[]>.Shared;

        // When the ring comes from the pool, the rented array may be longer than asked; only the
        // first ringCapacity slots are used, because every index is masked.
        RentRingWithCapacity(1 << _initialRingPow);

        _headSegment = _tailSegment = 0;
        _headOffset = _tailOffset = 0;
        _headIndex = _tailIndex = 0;
    }

    // -------- Indexing (active window) --------
    public ref T this[int index]
    {
        get
        {
            // The unsigned compare also rejects negative indices. The result is a ref, so a caller
            // can overwrite the element in place.
            long h = Volatile.Read(ref _headIndex);
            long t = Volatile.Read(ref _tailIndex);
            int count = t > h ? (int)Math.Min(int.MaxValue, t - h) : 0;
            if ((uint)index >= (uint)count)
                throw new ArgumentOutOfRangeException(nameof(index), $"{index}/{count}");

            MapFromHead(index, out int segOff, out int off);
            int seg = (_headSegment + segOff) & _mask;
            return ref _segments[seg][off];
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void MapFromHead(int headRelativeIndex, out int segmentOffset, out int offset)
    {
        // Splits a head-relative index into segments past the head and a position inside that
        // segment. For example, with segmentSize 8, _headOffset 5 and index 6: shifted is 11,
        // segmentOffset is 1 and offset is 3.
        int shifted = _headOffset + headRelativeIndex;
        segmentOffset = shifted / _segmentSize;
        offset = shifted - (segmentOffset * _segmentSize);
    }

    // -------- APPEND (writer or single producer assumed) --------
    public void Append(T value)
    {
        // Must run before the write, so that the tail slot holds a rented segment and the ring has
        // room to step forward.
        EnsureTailSegment();
        _segments[_tailSegment][_tailOffset] = value;
        _tailOffset++;
        // Once a segment is full, the tail moves to the next ring slot at offset 0; that slot's
        // array is rented only on the next write, through EnsureTailSegment.
        if (_tailOffset == _segmentSize)
        {
            _tailOffset = 0;
            _tailSegment = (_tailSegment + 1) & _mask;
        }
        // publish
        Volatile.Write(ref _tailIndex, _tailIndex + 1);
    }

    /// <summary>
    /// Bulk append with minimal per-element cost.
    /// </summary>
    public void AppendRange(ReadOnlySpan<T> values)
    {
        int remaining = values.Length;
        int src = 0;

        // Copies in chunks that never pass the end of the current tail segment. For example, with
        // segmentSize 8, _tailOffset 6 and 5 values, 2 go into this segment and 3 into the next.
        // An empty span does nothing.
        while (remaining > 0)
        {
            EnsureTailSegment();
            // how much fits in the current tail segment
            int space = _segmentSize - _tailOffset;
            int take = Math.Min(remaining, space);

            // copy chunk
            values.Slice(src, take).CopyTo(_segments[_tailSegment].AsSpan(_tailOffset, take));
            _tailOffset += take;
            src += take;
            remaining -= take;

            if (_tailOffset == _segmentSize)
            {
                _tailOffset = 0;
                _tailSegment = (_tailSegment + 1) & _mask;
            }

            // publish count
            Volatile.Write(ref _tailIndex, _tailIndex + take);
            // SegmentFull is raised only here, when a chunk ends exactly on a segment boundary;
            // Append and AdvanceTail do not raise it.
            if (take > 0 && _tailOffset == 0)
                SegmentFull?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool TryGetContiguousTailSpan(out Span<T> span)
    {
        EnsureTailSegment();

        // Hands out the unused rest of the tail segment; for example, segmentSize 8 and
        // _tailOffset 3 give 5 slots. Nothing is published until AdvanceTail is called.
        int contiguous = _segmentSize - _tailOffset;
        if (contiguous <= 0)
        {
            span = default;
            return false;
        }

        // IMPORTANT: no publish here. Producer will AdvanceTail() later.
        span = _segments[_tailSegment].AsSpan(_tailOffset, contiguous);
        return true;
    }

    /// <summary>
    /// Publish 'written' elements after filling the span returned by TryGetContiguousTailSpan.
    /// </summary>
    public void AdvanceTail(int written)
    {
        // Bounds: Move forward
        if ((uint)written > (uint)(_segmentSize - _tailOffset))
            throw new ArgumentOutOfRangeException(nameof(written),
                $"AdvanceTail exceeds current tail segment space. [{written}>{_segmentSize}-{_tailOffset}]");

        // Zero returns without moving or publishing. The unsigned check above also rejects
        // negative values, which turn into large uint values. AdvanceTail relies on the tail
        // segment that TryGetContiguousTailSpan made sure of.
        if (written == 0)
            return;

        _tailOffset += written;
        if (_tailOffset == _segmentSize)
        {
            _tailOffset = 0;
            _tailSegment = (_tailSegment + 1) & _mask;
        }

        Volatile.Write(ref _tailIndex, _tailIndex + written);
    }

    private void EnsureTailSegment()
    {
        // Work is needed only at a segment boundary, where offset 0 means a new segment may have
        // to be rented.
        if (_tailOffset != 0)
            return;

        // The tail may never step onto the head segment, so one ring slot always separates them;
        // if the next slot is the head, the ring grows first.
        int nextTail = (_tailSegment + 1) & _mask;
        if (_segments[_tailSegment] == null)
        {
            if (nextTail == Volatile.Read(ref _headSegment)) GrowRing();

            // This is checked again because GrowRing repacks the ring and moves _tailSegment to a
            // new index.
            if (_segments[_tailSegment] == null)
                _segments[_tailSegment] = _segmentsPool.Rent(_segmentSize); // không clear: producer sẽ ghi đè
        }
        else if (nextTail == Volatile.Read(ref _headSegment))
        {
            GrowRing();
        }
    }

    private void GrowRing()
    {
        // The condition is checked again under the lock, so that only one caller doubles the ring.
        lock (_structureGate)
        {
            int nextTail = (_tailSegment + 1) & _mask;
            if (nextTail != _headSegment)
                return;
            T[][] old = _segments;
            int oldCap = ringCapacity;
            int oldMask = oldCap - 1;

            // count occupied segments
            int occupied = Distance(_headSegment, TailOccupiedEndPlusOne());

            // Doubling keeps the capacity a power of two, so the new _mask stays valid.
            int newCap = oldCap << 1;
            RentRingWithCapacity(newCap);

            // copy occupied back to base [0..occupied)
            int src = _headSegment;
            // Unwraps the occupied segments in head-to-tail order into slots 0..occupied-1 of the
            // new ring.
            for (int i = 0; i < occupied; i++)
            {
                _segments[i] = old[src];
                src = (src + 1) & oldMask;
            }

            _headSegment = 0;
            _tailSegment = occupied; // logical

            // The old ring is cleared on return, so the pool keeps no references to the live
            // segments.
            ReturnRingArray(old, clearArray: true);
        }
    }

    /// <summary>
    /// Peek a contiguous span starting at the head (read cursor).
    /// Returns false when no data available.
    /// Memory lifetime ends as soon as you call FreeFront(...) that crosses this span.
    /// </summary>
    public bool TryGetContiguousHeadSpan(out ReadOnlySpan<T> span)
    {
        // The counts are read first. The segment and offset are then taken together under the
        // lock, so that both come from the same ring state.
        long h = Volatile.Read(ref _headIndex);
        long t = Volatile.Read(ref _tailIndex);
        long available = t - h;
        if (available <= 0)
        {
            span = default;
            return false;
        }

        T[] seg;
        int offset;
        lock (_structureGate)
        {
            seg = _segments[_headSegment];
            offset = _headOffset;
        }
        // The span stops at the end of the head segment; for example, segmentSize 8, _headOffset 6
        // and 10 available give 2.
        int contiguous = (int)Math.Min(available, _segmentSize - offset);

        span = new ReadOnlySpan<T>(seg, offset, contiguous);
        return true;
    }

    public bool TryGetContiguousAt(int start, out ReadOnlySpan<T> span)
    {
        // start counts from the head. The span ends at the end of its segment or at the end of the
        // data, whichever comes first. For example, with size 8, _headOffset 5, 20 available and
        // start 6: the segment is 1 past the head, off is 3, and the length is min(5, 14) = 5.
        long h = Volatile.Read(ref _headIndex);
        long t = Volatile.Read(ref _tailIndex);
        long available = t - h;

        int availInt = available > 0 ? (int)Math.Min(int.MaxValue, available) : 0;
        if ((uint)start >= (uint)availInt)
        {
            span = default;
            return false;
        }

        MapFromHead(start, out int segRel, out int off);
        int seg = (_headSegment + segRel) & _mask;
        int segREnd = _segmentSize - off;
        int availREnd = availInt - start;
        int contiguous = Math.Min(segREnd, availREnd);

        span = new ReadOnlySpan<T>(_segments[seg], off, contiguous);
        return true;
    }

    public LiveWritableSpanCursor GetLiveCursor(int offset)
    {
        if (offset < 0)
            throw new ArgumentOutOfRangeException(nameof(offset));

        // first is the number of elements left in a head segment that starts mid-segment, or 0
        // when the head is aligned. For example, segmentSize 8 and _headOffset 5 give 3.
        int first = _headOffset == 0 ? 0 : _segmentSize - _headOffset;

        int segmentOffset;
        int remainingInFirst;
        int startInFirst;
        bool emittedHead;

        if (offset < first)
        {
            segmentOffset = 0;
            startInFirst = _headOffset + offset;
            remainingInFirst = first - offset;
            emittedHead = remainingInFirst == 0;
        }
        else
        {
            // Past the partial head segment, the offset is split into whole segments and a
            // position. With size 8, _headOffset 5 and offset 10: rest is 7, segmentOffset is 1,
            // inSeg is 7, startInFirst is 7 and remainingInFirst is 1. An offset of 3 lands on a
            // segment boundary and has no partial part.
            int rest = offset - first;

            segmentOffset = (first > 0 ? 1 : 0) + rest / _segmentSize;
            int inSeg = rest % _segmentSize;

            if (inSeg == 0)
            {
                startInFirst = 0;
                remainingInFirst = 0;
                emittedHead = true;
            }
            else
            {
                startInFirst = inSeg;
                remainingInFirst = _segmentSize - inSeg;
                emittedHead = false;
            }
        }

        // Arguments map in order to segmentOffset, firstSegmentItems, firstSegmentOffset,
        // emittedHead and startOffset. The offset is not checked against Count.
        return new LiveWritableSpanCursor(this, segmentOffset, remainingInFirst, startInFirst, emittedHead, offset);
    }

    public ref partial struct LiveWritableSpanCursor
    {
        /// <summary>
        /// The fields work as follows. firstSegmentItems and firstSegmentOffset describe the
        /// partial first segment, emittedHead records whether that part has been handed out,
        /// emittedFullSegments counts whole segments handed out, and yielded counts elements
        /// returned. Being a ref struct, the cursor cannot be boxed or kept in a heap field.
        /// </summary>
        private readonly PooledSegmentedBuffer<T> owner;
        private readonly int segmentOffset;
        private readonly int firstSegmentOffset;
        private readonly int firstSegmentItems;
        private readonly int startOffset;

        private bool emittedHead;
        private int emittedFullSegments;
        private int yielded;

        public int YieldedElements => this.yielded;

        public int StartOffset => this.startOffset;

        /// <summary>
        /// TotalAdvanced = Start + YieldedElements
        /// </summary>
        public int TotalAdvanced => this.startOffset + this.yielded;


        internal LiveWritableSpanCursor(
            PooledSegmentedBuffer<T> owner,
            int segmentOffset,
            int firstSegmentItems,
            int firstSegmentOffset,
            bool emittedHead,
            int startOffset)
        {
            this.owner = owner;
            this.segmentOffset = segmentOffset;
            this.firstSegmentItems = firstSegmentItems;
            this.firstSegmentOffset = firstSegmentOffset;
            this.emittedHead = emittedHead;
            this.startOffset = startOffset;
            this.emittedFullSegments = 0;
            this.yielded = 0;
        }

        /// <summary>
        /// Polls TryMoveNext with a SpinWait back-off and adds Thread.Yield once more than
        /// spinBeforeYield spins have passed. It returns false with a default span when the token
        /// is cancelled, including cancellation before the first attempt.
        /// </summary>
        public bool MoveNextBlocking(out Span<T> span, CancellationToken token = default, int spinBeforeYield = 1000)
        {
            SpinWait spin = new SpinWait();
            while (!token.IsCancellationRequested)
            {
                if (TryMoveNext(out span))
                    return true;

                spin.SpinOnce();
                if (spin.Count > spinBeforeYield)
                    Thread.Yield();
            }

            span = default;
            return false;
        }

        public bool TryGetTailPartial(out Span<T> span)
        {
            long head = Volatile.Read(ref owner._headIndex);
            long tail = Volatile.Read(ref owner._tailIndex);

            int available = tail > head ? (int)Math.Min(int.MaxValue, tail - head) : 0;

            int headOff = emittedHead ? firstSegmentItems : 0;
            int emittedFullElems = emittedFullSegments * owner._segmentSize;

            // Elements not yet handed out are found as available minus (start + emitted head items
            // + emitted whole segments). For example, with size 8, startOffset 3, nothing emitted
            // and 12 available, remaining is 9, which is then capped to one segment.
            int remaining = available - (startOffset + headOff + emittedFullElems);
            
            if (remaining <= 0)
            {
                span = default;
                return false;
            }

            // The ring slot is found from the head as the cursor's segment offset, plus one if the
            // partial head was emitted, plus the whole segments emitted.
            int segRel = this.segmentOffset
                         + (firstSegmentItems > 0 && emittedHead ? 1 : 0)
                         + emittedFullSegments;

            int seg = (owner._headSegment + segRel) & owner._mask;
            T[] tailSeg = owner._segments[seg];

            // Reading starts at the partial-segment offset only while nothing has been emitted
            // yet; otherwise it starts at segment position 0.
            int start = (!emittedHead && firstSegmentItems > 0 && emittedFullSegments == 0) ? firstSegmentOffset : 0;

            remaining = Math.Min(remaining, owner._segmentSize - start);
            span = new Span<T>(tailSeg, start, remaining);
            // Only yielded moves here. emittedHead and emittedFullSegments, which decide where the
            // next span starts, stay as they are.
            yielded += remaining;
            return true;
        }
    }

    public T[] ToArray()
    {
        T[][] currentSegments;
        int firstOffset;
        int total;

        // The count, the segment list and the head offset are captured together under the lock.
        // The copy then runs outside the lock from that snapshot.
        lock (_structureGate)
        {
            long h = Volatile.Read(ref _headIndex);
            long t = Volatile.Read(ref _tailIndex);
            total = t > h ? (int)Math.Min(int.MaxValue, t - h) : 0;
            if (total == 0) return Array.Empty<T>();

            currentSegments = CollectSegmentFromHead();
            firstOffset = _headOffset;
        }

        var result = new T[total];

        CopyFromSegments(currentSegments, firstOffset, total, _segmentSize, result);
        return result;
    }

    public T[] ToArray(int start, int length)
    {
        if (start < 0) throw new ArgumentOutOfRangeException(nameof(start));
        if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));

        T[][] currentSegments;
        int firstOffset;
        int total;

        lock (_structureGate)
        {
            long h = Volatile.Read(ref _headIndex);
            long t = Volatile.Read(ref _tailIndex);
            int available = t > h ? (int)Math.Min(int.MaxValue, t - h) : 0;
            // A start equal to the available count is accepted and gives an empty array, and
            // length is cut to what remains after start.
            if (start > available) throw new ArgumentOutOfRangeException(nameof(start), "Start beyond available data.");
            total = Math.Min(length, available - start);
            if (total == 0)
                return Array.Empty<T>();

            currentSegments = CollectSegmentFromHead();

            // Where does 'start' land inside the first segment of this snapshot?
            int absOfs = _headOffset + start;
            // For example, with size 8, _headOffset 5 and start 10: absOfs is 15, so the copy
            // begins at position 7 of the second snapshot segment, and segSkip is 1.
            firstOffset = absOfs % _segmentSize;

            // How many whole segments to skip from the head snapshot?
            int segSkip = absOfs / _segmentSize;
            if (segSkip > 0)
            {
                // create a trimmed view that begins at the segment that contains start
                T[][] trimmed = new T[currentSegments.Length - segSkip][];
                Array.Copy(currentSegments, segSkip, trimmed, 0, trimmed.Length);
                currentSegments = trimmed;
            }
        }

        var result = new T[total];

        CopyFromSegments(currentSegments, firstOffset, total, _segmentSize, result);
        return result;
    }

    private T[][] CollectSegmentFromHead()
    {
        // Callers hold _structureGate. The segment count rounds up; for example, _headOffset 5, 10
        // available and size 8 give spanEnd 15 and 2 segments.
        long h = _headIndex;
        long t = Volatile.Read(ref _tailIndex);
        int available = t > h ? (int)Math.Min(int.MaxValue, t - h) : 0;
        if (available == 0) return Array.Empty<T[]>();

        int spanEnd = _headOffset + available;
        int segCount = (spanEnd + _segmentSize - 1) / _segmentSize;

        var result = new T[segCount][];
        int logical = _headSegment;
        for (int i = 0; i < segCount; i++)
        {
            result[i] = _segments[logical];
            logical = (logical + 1) & _mask;
        }

        return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void CopyFromSegments(T[][] currentSegments, int firstOffset,
                                         int count, int segmentSize, Span<T> target)
    {
        // The first chunk runs from firstOffset to the end of its segment, and every later one
        // starts at 0. For example, with firstOffset 7, count 5 and size 8, chunks of 1 and 4 are
        // copied.
        int dst = 0;
        int remaining = count;
        int src = firstOffset;
        int seg = 0;

        while (remaining > 0)
        {
            T[] segSpan = currentSegments[seg];
            int take = Math.Min(remaining, segmentSize - src);
            segSpan.AsSpan(src, take).CopyTo(target.Slice(dst, take));
            dst += take;
            remaining -= take;
            src = 0;
            seg++;
        }
    }

    public int FreeFront(int elements)
    {
        // A non-positive request frees nothing. Otherwise at most the available count is freed;
        // for example, a request of 20 with 12 available frees 12.
        if (elements <= 0) return 0;

        long h = _headIndex;
        long t = Volatile.Read(ref _tailIndex);
        long available = t - h;
        if (available <= 0) return 0;

        int toFree = (int)Math.Min(elements, Math.Min(int.MaxValue, available));
        // Moves the head one segment at a time and publishes _headIndex after each step, so
        // readers see progress gradually.
        while (toFree > 0)
        {
            int freeInSeg = _segmentSize - _headOffset;
            int take = Math.Min(freeInSeg, toFree);

            _headOffset += take;
            h += take;
            Volatile.Write(ref _headIndex, h);
            toFree -= take;

            // A fully read head segment goes back to the pool, and the head moves to the next ring
            // slot.
            if (_headOffset == _segmentSize)
            {
                _headOffset = 0;
                DropHeadSegment();
            }
        }

        // NẾU đã trống hoàn toàn → giải phóng LIỀN segment hiện hành (không chỉ ở lần quay lại)
        if (Volatile.Read(ref _tailIndex) == Volatile.Read(ref _headIndex))
            ReturnIfSingleIdleSegment();

        return elements;
    }

    private void DropHeadSegment()
    {
        // The slot is nulled before the array is returned, so the ring never points at a pooled
        // array. _headSegment is written with Volatile because EnsureTailSegment reads it without
        // the lock.
        lock (_structureGate)
        {
            int h = _headSegment;
            var seg = _segments[h];
            if (seg != null)
            {
                _segments[h] = null!;
                _segmentsPool.Return(seg, clearArray: NeedsClear);
            }

            int nextHead = (h + 1) & _mask;
            Volatile.Write(ref _headSegment, nextHead);
        }
    }

    private void ReturnIfSingleIdleSegment()
    {
        // Checked once without the lock and again inside it. The segment is released only when the
        // head and tail share one segment.
        if (_headSegment != _tailSegment)
            return;
        lock (_structureGate)
        {
            if (_headSegment != _tailSegment)
                return;
            var s = _segments[_headSegment];
            if (s == null)
                return;
            _segments[_headSegment] = null!;
            // Both offsets go back to 0, so the next append takes the boundary path in
            // EnsureTailSegment and rents a fresh segment.
            _headOffset = _tailOffset = 0;
            _segmentsPool.Return(s, clearArray: NeedsClear);
        }
    }

    public void Clear()
    {
        // The head jumps to the tail, so Count is 0 at once. The running totals are kept rather
        // than reset to 0.
        Volatile.Write(ref _headIndex, Volatile.Read(ref _tailIndex));
        _headOffset = 0;
        _tailOffset = 0;
        lock (_structureGate)
        {
            for (int i = 0; i < ringCapacity; i++)
            {
                var seg = _segments[i];
                if (seg != null)
                {
                    _segments[i] = null!;
                    _segmentsPool.Return(seg, clearArray: NeedsClear);
                }
            }

            // The ring returns to its starting capacity: the pooled case returns the old ring and
            // rents a new one, while the unpooled case allocates a new one.
            if (_poolRing)
            {
                ReturnRingArray(_segments, clearArray: true);
                RentRingWithCapacity(1 << _initialRingPow);
            }
            else
            {
                ringCapacity = 1 << _initialRingPow;
                _segments = new T[ringCapacity][];
                _mask = ringCapacity - 1;
            }

            _headSegment = _tailSegment = 0;
        }
    }

    public void Dispose()
    {
        // After Dispose, the pooled case leaves the ring as an empty array, while the unpooled
        // case keeps the old array with capacity and mask set to 0.
        SegmentFull = null; // tránh retain listeners

        lock (_structureGate)
        {
            for (int i = 0; i < ringCapacity; i++)
            {
                var seg = _segments[i];
                if (seg != null)
                {
                    _segments[i] = null!;
                    _segmentsPool.Return(seg, clearArray: NeedsClear);
                }
            }

            if (_poolRing)
            {
                ReturnRingArray(_segments, clearArray: true);
                _segments = Array.Empty<T[]>();
            }

            _headSegment = _tailSegment = 0;
            _headOffset = _tailOffset = 0;
            _headIndex = _tailIndex = 0;
            ringCapacity = 0;
            _mask = 0;
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// True when T is, or contains, a reference type. For example, it is false for int and true for
    /// string. Pooled arrays of such types are cleared on return, so that they do not keep objects
    /// alive.
    /// </summary>
    private static readonly bool NeedsClear = RuntimeHelpers.IsReferenceOrContainsReferences<T>();

    /// <summary>
    /// A pooled ring may come back longer and holding old entries, so the requested range is
    /// cleared. capacity must be a power of two for _mask to work.
    /// </summary>
    private void RentRingWithCapacity(int capacity)
    {
        ringCapacity = capacity;
        _mask = ringCapacity - 1;
        if (_poolRing)
        {
            _segments = RentRingArray(ringCapacity);
            Array.Clear(_segments, 0, ringCapacity);
        }
        else
            _segments = new T[ringCapacity][];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private T[][] RentRingArray(int capacity) => _ringPool.Rent(capacity);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ReturnRingArray(T[][] ring, bool clearArray)
    {
        if (_poolRing)
            _ringPool.Return(ring, clearArray);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int Distance(int a, int b) => (b - a) & _mask;

    /// <summary>
    /// This is the exclusive end of the occupied segments: a partly filled tail segment counts as
    /// occupied.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int TailOccupiedEndPlusOne()
        => _tailOffset != 0 ? (_tailSegment + 1) & _mask : _tailSegment;

    // -------- ArrayPool fields & allocation point --------
    private readonly ArrayPool<T> _segmentsPool = ArrayPool<T>.Shared;
    /// <summary>
    /// Set only when the ring is pooled; every ring rent and return goes through checks of
    /// _poolRing.
    /// </summary>
    private readonly ArrayPool<T[]> _ringPool;
    private readonly object _structureGate = new object();
    private readonly bool _poolRing;

    // -------- Ring states --------
    private readonly int _segmentSize;
    private readonly int _initialRingPow;

    /// <summary>
    /// The ring of segment arrays. ringCapacity is a power of two, and _mask is ringCapacity - 1.
    /// </summary>
    private T[][] _segments = Array.Empty<T[]>();
    private int ringCapacity;
    private int _mask;

    private int _headSegment, _tailSegment; // logical segments
    private int _headOffset, _tailOffset; // offsets inside each segment
    /// <summary>
    /// Running totals; Count is _tailIndex minus _headIndex.
    /// </summary>
    private long _headIndex, _tailIndex; // atomic read/write via Volatile.*

    public event EventHandler? SegmentFull;
}

namespace Utilities.Device 
{
    using System.Collections.Generic;

    /// <summary>
    /// Holds collections of data of type T accessible by time stamp.
    /// </summary>
    public sealed class MemoryDataRing<T>
    {
        #region "Member variables"
        /// <summary>
        /// Array of timestamped data chunks.
        /// </summary>
        private RingElement<T>[] elements;

        /// <summary>
        /// Index of where to write next.
        /// </summary>
        private int nextWriteIndex;

        /// <summary>
        /// Determines if the ring has been filled up at any point and it wrapped around.
        /// </summary>
        private bool isWrappedAround;
        #endregion

        #region member variables
        /// <summary>
        /// Index into the data element array where the latest timestamp is located.
        /// </summary>
        private int latestTimestampIndex = -1;

        /// <summary>
        /// The latest timestamp in the ring.
        /// </summary>
        private long latestTimestamp = long.MinValue;

        /// <summary>
        /// Is there any data in the ring.
        /// </summary>
        private bool isEmpty = true;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryDataRing{T}"/> class.
        /// </summary>
        /// <param name="capacity">
        /// The amount of T elements the memory ring contains.
        /// </param>
        public MemoryDataRing(int capacity)
        {
            // The capacity is fixed once created. With capacity 0, as the internal constructor
            // uses, InsertData throws IndexOutOfRangeException.
            elements = new RingElement<T>[capacity];
            for (int i = 0; i < capacity; i++)
            {
                // Slots are filled ahead of time and reused in place when the ring wraps, so
                // inserting allocates no new elements.
                elements[i] = new RingElement<T>();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryDataRing{T}"/> class - default constructor only for deserialization.
        /// </summary>
        internal MemoryDataRing()
            : this(0)
        {
        }
        #endregion

        #region Methods
        /// <summary>
        /// Inserts timestamped data into the memory ring.
        /// </summary>
        /// <param name="timestamp">
        /// The time stamp.
        /// </param>
        /// <param name="data">
        /// Timestamped data.
        /// </param>
        public void InsertData(long timestamp, T data)
        {
            RingElement<T> elem = elements[nextWriteIndex];
            elem.TimeStamp = timestamp;
            elem.Data = data;

            // The latest element is tracked by timestamp, not by when it was written, so a late
            // insert with an older timestamp does not become the last data; of equal timestamps the
            // last written is the latest. Once the slot holding the latest timestamp is
            // overwritten, latestTimestampIndex points at the newer data in that slot while
            // latestTimestamp keeps the old value.
            if (latestTimestamp <= elem.TimeStamp)
            {
                latestTimestamp = elem.TimeStamp;
                latestTimestampIndex = nextWriteIndex;
            }

            nextWriteIndex++;
            if (nextWriteIndex >= elements.Length)
            {
                nextWriteIndex = 0;
                isWrappedAround = true;
            }

            isEmpty = false;
        }

        /// <summary>
        /// Retrieves timestamped data since given time stamp.
        /// </summary>
        /// <param name="timestamp">
        /// The time stamp.
        /// </param>
        /// <returns>
        /// Data that exists since the given time stamp until the current time.
        /// </returns>
        public T[] GetDataSince(long timestamp)
        {
            return this.GetDataFromInterval(timestamp, long.MaxValue);
        }

        /// <summary>
        /// Retrieves timestamped data in a given time interval.
        /// </summary>
        /// <param name="timestampBegin">
        /// The begin timestamp in the interval.
        /// </param>
        /// <param name="timestampEnd">
        /// The end timestamp in the interval.
        /// </param>
        /// <returns>
        /// The data that exists in the given time interval.
        /// </returns>
        public T[] GetDataFromInterval(long timestampBegin, long timestampEnd)
        {
            // Passing the bounds in either order gives the same result. The window is half-open:
            // tmin is included and tmax is not.
            long tmax = System.Math.Max(timestampBegin, timestampEnd);
            long tmin = System.Math.Min(timestampBegin, timestampEnd);

            List<T> retval = new List<T>();

            IndexRange[] ranges = this.GetBackwardScanRanges();
            bool stopLooping = false;

            // To treat corner cases arising from the fact that the actual memory ring stops generating elements
            // when the device is put in standby we need scan just a little outside the ranges [tmin..tmax]
            // (e.g. [ 7..10 ] instead of [8..10]  because tmax = 10 and tmin = 8).
            // We do this with a counter that set to, let's say, 10 and decrement for each elements with TimeStamp < tmin.
            // Once we're through 10  more elements we know the ring groped through all those [8..10] timstamps and is
            // outside the [8..10] range so we stop.
            int extraRounds = 10;
            // The newest segment, 0 to nextWriteIndex-1, is scanned first and the wrapped tail
            // after it; each segment is walked backwards.
            for (int i = 0; !stopLooping && i < ranges.Length; i++)
            {
                for (int itr = ranges[i].End; !stopLooping && itr >= ranges[i].Start; itr--)
                {
                    RingElement<T> elem = elements[itr];
                    if (elem.TimeStamp >= tmax)
                    {
                        continue;
                    }

                    if (elem.TimeStamp < tmin)
                    {
                        // After 10 elements older than tmin the scan stops, even if a qualifying
                        // element follows later in the ring.
                        if ((--extraRounds) == 0)
                        {
                            stopLooping = true;
                        }

                        continue;
                    }

                    // Inserting at the front turns the backward scan into oldest-first output, at
                    // O(n) per insert.
                    retval.Insert(0, elem.Data);
                }
            }

            return retval.ToArray();
        }

        /// <summary>
        /// Retrieves the latest added timestamped data.
        /// </summary>
        /// <returns>
        /// The latest added timestamped data.
        /// </returns>
        public T RetrieveLastData()
        {
            // The index is -1 until the first insert, so an empty ring returns default(T).
            if (latestTimestampIndex >= 0)
            {
                return elements[latestTimestampIndex].Data;
            }

            return default(T);
        }

        /// <summary>
        /// Calculates the ranges that the memory ring storage needs to be scanned for to retrieve the data.
        /// </summary>
        /// <remarks>
        /// When time goes forward (elements are added to the ring) it wraps around when it hits its capacity.
        ///
        /// To keep that simple the ring isn't kept in order and, thus we can't do a simple binary search. What we have
        /// to do is a linear scan.
        ///
        /// The goal of this method is to split the array in one or more linearly cronological orders subarrays.
        /// </remarks>
        /// <returns>
        /// Array containing the index ranges.
        /// </returns>
        private IndexRange[] GetBackwardScanRanges()
        {
            List<IndexRange> ranges = new List<IndexRange>();
            if (!isEmpty)
            {
                // After an exact wrap nextWriteIndex is 0, so this range is (0, -1) and the loop
                // skips it; the second range then covers the whole array.
                ranges.Add(new IndexRange(0, nextWriteIndex - 1));
                if (isWrappedAround)
                {
                    ranges.Add(new IndexRange(nextWriteIndex, elements.Length - 1));
                }
            }

            return ranges.ToArray();
        }
        #endregion

        #region "Internal structures"
        /// <summary>
        /// Represents an index range (inclusive) that needs to be searched i.e. a search will be done with indexes between
        /// <see cref="Start"/> and <see cref="End"/>, both inclusive.
        /// </summary>
        private struct IndexRange
        {
            /// <summary>
            /// The first index to include in the search.
            /// </summary>
            public int Start;

            /// <summary>
            /// The last index to include in the search.
            /// </summary>
            public int End;

            /// <summary>
            /// Initializes a new instance of the <see cref="IndexRange"/> struct.
            /// </summary>
            /// <param name="start">
            /// The first index to include in the search.
            /// </param>
            /// <param name="end">
            /// The last index to include in the search.
            /// </param>
            public IndexRange(int start, int end)
            {
                Start = start;
                End = end;
            }
        }

        /// <summary>
        /// Represents a timestamped data element in the ring.
        /// </summary>
        /// <typeparam name="U">
        /// The type of the stored data.
        /// </typeparam>
        private class RingElement<U>
        {
            /// <summary>
            /// Gets or sets the element timestamp.
            /// </summary>
            public long TimeStamp { get; set; }

            /// <summary>
            /// Gets or sets the data corresponding to the element timestamp.
            /// </summary>
            public U Data { get; set; }
        }
        #endregion
    }
}

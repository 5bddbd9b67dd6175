/*
 * Hands out sets of unmanaged buffers from Marshal.AllocHGlobal, each width*height bytes, and
 * records every fulfilled request on a static stack that is guarded by a lock on that stack. A
 * request is shared when its ID is negative and exclusive to its ID otherwise. RequestBuffers
 * finds the newest matching entry and returns it unchanged if it has enough buffers of enough
 * size. Otherwise it pushes a new entry that reuses the old buffers when they are large enough and
 * allocates the rest. IsMostRecent lets a holder check whether its entry is still the newest for
 * its ID or for the shared group.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace PellaRen.Common.Services
{
    internal static class FrameBufferService
    {
        public const int REQUESTID_SHARED = -1;

        /// <summary>
        /// Starting match when nothing in history fits: size 0 and no buffers, so on its own it
        /// satisfies only a zero-area request for zero buffers.
        /// </summary>
        private static readonly FulfilledRequest _emptyRequest = new FulfilledRequest(-1, 0, new IntPtr[0]);
        private static readonly Stack<FulfilledRequest> _requestHistory = new Stack<FulfilledRequest>();

        public static Requested RequestBuffers(int width, int height, int count, int requestID = REQUESTID_SHARED)
        {
            ValidateNotNegative(nameof(width), width);
            ValidateNotNegative(nameof(height), height);
            ValidateNotNegative(nameof(count), count);

            lock (_requestHistory)
            {
                var match = _emptyRequest;
                // A shared request (ID below 0) takes the newest shared entry; an exclusive
                // request takes only the newest entry with the same ID.
                foreach (var candidate in _requestHistory)
                {
                    if ((requestID >= 0) ? (requestID != candidate.ID) : candidate.IsExclusive) continue;
                    match = candidate;
                    break;
                }

                // Example: the newest shared entry has size 100 and 2 buffers; a 10x10 request for
                // 2 returns that entry as is, while the same request for 3 falls through.
                if (match.IsSafeForImage(width, height) && (match.Count >= count))
                    return match;

                var index = 0;
                var size = width * height;
                var buffers = new IntPtr[count];

                // Continuing the example, a 10x10 request for 3 copies the two old pointers and
                // allocates one 100-byte buffer; a 20x20 request fails the size check and
                // allocates three fresh 400-byte buffers, and the older entry stays on the stack.
                if (match.IsSafeForImage(width, height))
                    while (index < match.Count) buffers[index] = match[index++];
                while (index < buffers.Length) buffers[index++] = Marshal.AllocHGlobal(size);

                // The new entry records the requested area as its size, which can be smaller than
                // the reused buffers really are.
                _requestHistory.Push(new FulfilledRequest(requestID, size, buffers));
                return _requestHistory.Peek();
            }
        }

        internal static void ValidateNotNegative(string paramName, int actualValue)
        {
            if (actualValue < 0) throw new ArgumentOutOfRangeException(paramName, actualValue, "Less than zero.");
        }

        public abstract class Requested : IReadOnlyList<IntPtr>
        {
            protected Requested()
            {
            }

            public abstract int ID { get; }
            public abstract bool IsMostRecent { get; }
            public abstract int Count { get; }
            public abstract IntPtr this[int index] { get; }

            /// <summary>
            /// An ID of 0 or above is exclusive; -1 and any other negative ID is shared, which
            /// matches the requestID &gt;= 0 test in RequestBuffers.
            /// </summary>
            public bool IsExclusive => ID > -1;
            public bool IsShared => !IsExclusive;

            public abstract bool IsSafeForImage(int width, int height);
            public abstract IEnumerator<IntPtr> GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        private sealed class FulfilledRequest : Requested
        {
            private readonly int _size;
            private readonly int _requestID;
            private readonly IntPtr[] _buffers;

            public FulfilledRequest(int requestID, int size, IntPtr[] buffers)
            {
                _requestID = requestID;
                _size = size;
                _buffers = buffers;
            }

            public override int ID => _requestID;

            public override IntPtr this[int index] => _buffers[index];

            public override bool IsMostRecent
            {
                get
                {
                    lock (_requestHistory)
                    {
                        // Applies the same selection rule as RequestBuffers and compares by
                        // reference, so the result becomes false once a newer entry for the same
                        // ID, or a newer shared entry, is pushed.
                        return Equals(_requestHistory.FirstOrDefault(that => IsExclusive ? that.ID == ID : that.IsShared));
                    }
                }
            }

            public override int Count => _buffers.Length;

            public override bool IsSafeForImage(int width, int height)
            {
                return width * height <= _size;
            }

            public override IEnumerator<IntPtr> GetEnumerator()
            {
                for (int i = 0; i < _buffers.Length; i++) yield return _buffers[i];
            }
        }
    }
}

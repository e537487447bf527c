using System;

namespace TerroritySmellatory
{
    /// <summary>
    /// A copy of the territory list too big to be sent as one is sent as
    /// several packages, each holding its own <c>part-bytes</c>-sized
    /// piece of it.
    ///
    /// The pieces arrive in the order they went out, so the list is put
    /// back together on arrival and checked against a hash of the whole
    /// thing before anybody believes it.
    ///   A list that cannot be done properly is not done badly - a piece
    /// that does not fit where it says, or one that arrives without the
    /// ones it follows, and the list is dropped.
    /// </summary>
    internal static class SnapshotParts
    {
        // Refuse a claim of more than this before allocating it for it -
        // every declared total is something a client will try to fill,
        // so a number from the wire does not get to choose how much
        // memory that is without a limit.
        internal const int MaxTotalBytes = 64 * 1024 * 1024;

        /// <summary>
        /// Same bytes always give the same value; the sender puts it in every piece and the
        /// receiver recomputes it over the finished copy, so the two must stay identical.
        /// </summary>
        internal static int Hash(byte[] data)
        {
            // FNV-1a - not a security thing, just a checksum that the
            // pieces are the same thing, over and above "the stream
            // read to the end".
            uint h = 2166136261u;
            for (int i = 0; i < data.Length; i++)
                h = (h ^ data[i]) * 16777619u;
            // The cast keeps the bit pattern, so the value may be negative; both sides compare it
            // as an int.
            return (int)h;
        }

        internal static int PartCount(int total, int partBytes)
        {
            if (total <= 0) return 0;
            // Ceiling division done in long so that total plus the piece size cannot overflow; 10
            // bytes in pieces of 4 give (10 + 3) / 4 = 3, and a piece size of zero or less counts
            // as 1.
            return (int)(((long)total + Math.Max(partBytes, 1) - 1) / Math.Max(partBytes, 1));
        }

        /// <summary>The sending side: one whole copy becomes one of these.</summary>
        internal sealed class Sender
        {
            private readonly byte[] _data;
            public int Id { get; }
            public int Hash { get; }
            public int Total { get { return _data.Length; } }
            public int Offset { get; private set; }
            public bool Done { get { return Offset >= _data.Length; } }

            public Sender(int id, byte[] data)
            {
                // With no data, Done is already true and Next returns null at once, which matches
                // PartCount(0) = 0.
                _data = data ?? new byte[0];
                Id = id;
                // Hashed once over the whole copy and repeated in every piece, so the receiver can
                // tell whether all pieces claim the same list.
                Hash = SnapshotParts.Hash(_data);
            }

            public ZPackage Next(int partBytes)
            {
                if (Done) return null;
                // The last piece is whatever is left; 10 bytes at 4 go out as 4, 4 and 2.
                int n = Math.Min(Math.Max(partBytes, 1), _data.Length - Offset);
                var piece = new byte[n];
                Buffer.BlockCopy(_data, Offset, piece, 0, n);
                var p = new ZPackage();
                p.Write(Protocol.Version);
                p.Write(Id);
                p.Write(_data.Length);
                p.Write(Offset);
                p.Write(Hash);
                p.Write(piece);
                // Offset moves only after the package is built, so the next piece starts where
                // this one ended.
                Offset += n;
                return p;
            }
        }

        /// <summary>The receiving side: pieces in, one whole copy out when put together.</summary>
        internal sealed class Assembler
        {
            private int _id, _total, _hash, _received;
            private byte[] _buffer;
            private float _lastAt;

            public bool Pending { get { return _buffer != null; } }
            public int Parts { get; private set; }

            /// <summary>
            /// Parts is kept, so it can still be read once a finished copy has been handed out; the
            /// next first piece resets it.
            /// </summary>
            public void Clear()
            {
                _buffer = null;
                _received = 0;
                _total = 0;
            }

            /// <summary>
            /// null while there is more still to come, the finished package
            /// once every piece is in. <paramref name="problem"/> says what
            /// went wrong, when it did.
            /// </summary>
            public ZPackage Add(ZPackage part, float now, out string problem)
            {
                problem = null;
                int id, total, offset, hash;
                byte[] chunk;
                try
                {
                    // A bad marker is refused without dropping the list already being gathered.
                    if (part.ReadInt() < 1) { problem = "not a piece of a territory list"; return null; }
                    id = part.ReadInt();
                    total = part.ReadInt();
                    offset = part.ReadInt();
                    hash = part.ReadInt();
                    chunk = part.ReadByteArray();
                }
                catch (Exception e)
                {
                    problem = "a piece that cannot be read (" + e.GetType().Name + ")";
                    Clear();
                    return null;
                }
                // Checked before the buffer for the whole list is allocated further down.
                if (total <= 0 || total > MaxTotalBytes) { problem = string.Format("a list that claims to be {0} bytes", total); Clear(); return null; }
                // The sum is taken in long so that a large offset cannot wrap round and pass the
                // bound.
                if (offset < 0 || chunk == null || chunk.Length == 0 || (long)offset + chunk.Length > total) { problem = string.Format("a piece at {0} of {1} with {2} bytes", offset, total, chunk == null ? -1 : chunk.Length); Clear(); return null; }

                if (Pending && id != _id)
                {
                    // A stray middle piece of some other list is refused and the list being
                    // gathered is kept; only a first piece can replace it.
                    if (offset != 0) { problem = string.Format("a piece of list {0} at {1} while list {2} is being gathered", id, offset, _id); return null; }
                    Clear();
                }

                if (!Pending)
                {
                    if (offset != 0) { problem = string.Format("a piece of list {0} at {1}, and its start never came", id, offset); return null; }
                    _id = id;
                    _total = total;
                    _hash = hash;
                    _received = 0;
                    _buffer = new byte[total];
                    Parts = 0;
                }
                else if (total != _total || hash != _hash)
                {
                    problem = string.Format("a piece of list {0} that says {1} bytes / hash {2}, where it began with {3} / {4}", id, total, hash, _total, _hash);
                    Clear();
                    return null;
                }

                // Filling a gap in later would corrupt the copy - so a
                // piece out of place takes the list, not a patch of it.
                if (offset != _received) { problem = string.Format("a piece of list {0} at {1}, where {2} was next", id, offset, _received); Clear(); return null; }

                // Offset equals _received here, and the bound above keeps the copy inside the
                // buffer.
                Buffer.BlockCopy(chunk, 0, _buffer, _received, chunk.Length);
                _received += chunk.Length;
                _lastAt = now;
                Parts++;

                if (_received < _total) return null;

                // Done, as far as the pieces are concerned - the hash
                // says whether they are pieces of the same thing.
                var whole = _buffer;
                // Cleared before the hash check, so a copy that fails the check is dropped as well
                // and the next list has to start again at offset 0.
                Clear();
                if (SnapshotParts.Hash(whole) != hash)
                {
                    problem = string.Format("list {0} put together does not match its hash", id);
                    return null;
                }
                return new ZPackage(whole);
            }

            /// <summary>
            /// A list whose pieces stopped arriving is dropped rather than
            /// held forever.
            /// </summary>
            public bool Expire(float now, float seconds)
            {
                // _lastAt moves only when a piece is accepted, so the timeout counts from the last
                // good piece.
                if (!Pending || now - _lastAt <= seconds) return false;
                Clear();
                return true;
            }
        }
    }
}

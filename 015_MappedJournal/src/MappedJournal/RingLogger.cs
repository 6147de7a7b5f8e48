/*
 * Keeps a fixed-size log of recent messages in a memory-mapped file, so that writers and readers
 * opening the same path share one ring. The file holds an 8-byte header, made of a magic value and
 * a running sequence counter, followed by 2048 slots of 520 bytes. Each slot is an 8-byte
 * nanosecond timestamp and a 512-byte zero-terminated UTF-8 message. Append claims a slot by
 * atomically incrementing the counter in mapped memory and writes the timestamp last, which marks
 * the slot complete. WriteTo dumps every filled slot oldest first, and ReadSince returns only the
 * entries after a cursor that the caller keeps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;

namespace MappedJournal
{
    public class RingLogger
    {
        private readonly RingHeader header;
        private readonly string tag;
        private struct Timestamp
        {
            private long nanoseconds;

            public Timestamp(long value)
            {
                nanoseconds = value;
            }

            public bool IsEmpty()
            {
                return nanoseconds == 0L;
            }

            public static Timestamp Empty()
            {
                return new Timestamp(0L);
            }

            public static Timestamp Now()
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // Ticks since the epoch times 100 gives nanoseconds, and the remainder modulo 1e9
                // keeps only the part within the current second. For example, 12,345,678 ticks
                // give 1,234,567,800 ns and a fraction of 234,567,800, which is added to the whole
                // seconds scaled to nanoseconds.
                long fraction = now.Subtract(DateTimeOffset.FromUnixTimeSeconds(0L)).Ticks * 100L % 1000000000L;
                return new Timestamp(now.ToUnixTimeSeconds() * 1000000000L + fraction);
            }

            public long GetNanoseconds()
            {
                return nanoseconds;
            }

            public override string ToString()
            {
                // Shows local time to the second, then pads the sub-second nanoseconds to nine
                // digits and keeps the first six. A fraction of 234,567,800 prints as 234567 and
                // one of 5,000 prints as 000005.
                return DateTimeOffset.FromUnixTimeSeconds(nanoseconds / 1000000000L).LocalDateTime.ToString("yyyy'-'MM'-'dd HH':'mm':'ss'.'") + (nanoseconds % 1000000000L).ToString("D9").Substring(0, 6);
            }
        }

        /// <summary>
        /// Holds no data of its own, so every read and write goes straight to the mapped file.
        /// </summary>
        private struct LogSlot
        {
            private readonly MemoryMappedViewAccessor accessor;
            private readonly int offset;

            public LogSlot(MemoryMappedViewAccessor viewAccessor, uint index)
            {
                MemoryMappedViewAccessor memoryMappedViewAccessor = viewAccessor;
                // Slots follow the header, so slot 2 starts at 8 + 2 × 520 = 1048. GetSlot keeps
                // the index below 2048, so the largest offset, 1,064,448, fits in an int.
                int slotOffset = (int)(RingHeader.HeaderSize() + (long)(ulong)index * SlotSize());
                accessor = memoryMappedViewAccessor;
                offset = slotOffset;
            }

            public static int SlotSize()
            {
                return 520;
            }

            public Timestamp ReadStamp()
            {
                return new Timestamp(accessor.ReadInt64(offset));
            }

            public void WriteStamp(Timestamp stamp)
            {
                accessor.Write(offset, stamp.GetNanoseconds());
            }

            public string ReadMessage()
            {
                byte[] messageBytes = new byte[512];
                accessor.ReadArray<byte>(offset + 8, messageBytes, 0, messageBytes.Length);
                // The first zero byte ends the text. An empty message (index 0) or a field with no
                // zero (index -1) both yield null, which callers treat as no entry.
                int length = Array.IndexOf(messageBytes, (byte)0);
                if (length > 0)
                {
                    return Encoding.UTF8.GetString(messageBytes, 0, length);
                }
                return null;
            }

            public void WriteMessage(string message)
            {
                if (message == null)
                {
                    accessor.WriteArray<byte>(offset + 8, new byte[512], 0, 512);
                }
                else
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(message);
                    // At most 511 bytes are kept, so the terminator always lands inside the
                    // 512-byte field. A 600-byte message stores bytes 0 to 510 and a zero at 511.
                    int length = Math.Min(511, bytes.Length);
                    accessor.Write(offset + 8 + (long)length, (byte)0);
                    accessor.WriteArray<byte>(offset + 8, bytes, 0, length);
                }
            }

            public override string ToString()
            {
                Timestamp stamp = ReadStamp();
                if (stamp.IsEmpty())
                {
                    return null;
                }
                string message = ReadMessage();
                if (message == null)
                {
                    return null;
                }
                return $"{stamp}: {message}";
            }
        }

        private struct RingHeader
        {
            private readonly MemoryMappedViewAccessor accessor;

            public RingHeader(MemoryMappedViewAccessor viewAccessor)
            {
                accessor = viewAccessor;
            }

            public static int HeaderSize()
            {
                return 8;
            }

            public static int FileSize()
            {
                // 8 + 520 × 2048 = 1,064,968 bytes, the length the constructor gives both the file
                // and the view.
                return (int)(HeaderSize() + LogSlot.SlotSize() * 2048L);
            }

            public uint Magic()
            {
                return 195934910u;
            }

            public uint ReadMagic()
            {
                return accessor.ReadUInt32(0L);
            }

            public void WriteMagic(uint value)
            {
                accessor.Write(0L, value);
            }

            public uint ReadCursor()
            {
                return accessor.ReadUInt32(4L);
            }

            public void WriteCursor(uint value)
            {
                accessor.Write(4L, value);
            }

            public unsafe uint NextSequence()
            {
                byte* pointer = null;
                accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
                // The counter at offset 4 is incremented through a raw pointer with Interlocked,
                // so concurrent appenders mapping the file each get a distinct value. It wraps
                // from uint.MaxValue to 0, and because 2^32 is a multiple of 2048 the slot order
                // stays continuous.
                uint result = (uint)Interlocked.Increment(ref *(int*)(pointer + 4));
                accessor.SafeMemoryMappedViewHandle.ReleasePointer();
                return result;
            }

            public uint Capacity()
            {
                return 2048u;
            }

            /// <summary>
            /// Any sequence number is reduced modulo 2048, so callers can pass running counters
            /// directly.
            /// </summary>
            public LogSlot GetSlot(uint index)
            {
                return new LogSlot(accessor, index % 2048u);
            }

            public void ClearSlots()
            {
                accessor.WriteArray<byte>(0L, new byte[FileSize()], 0, FileSize());
            }
        }

        /// <summary>
        /// Passed to ReadSince to ask for the whole ring instead of the entries after a saved
        /// position.
        /// </summary>
        public static readonly uint UnsetIndex = uint.MaxValue;

        public RingLogger(string path, string name)
        {
            // Shared read, write and delete access lets other processes open the same file.
            // Setting the length grows or truncates the file to exactly the ring size.
            FileStream fileStream = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Delete | FileShare.ReadWrite);
            fileStream.SetLength(RingHeader.FileSize());
            MemoryMappedViewAccessor memoryMappedViewAccessor = MemoryMappedFile.CreateFromFile(fileStream, null, 0L, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, leaveOpen: false).CreateViewAccessor(0L, RingHeader.FileSize(), MemoryMappedFileAccess.ReadWrite);
            header = new RingHeader(memoryMappedViewAccessor);
            // A missing or different magic value means the file is new or has another layout, so
            // the whole file is zeroed before the magic is stamped. An existing ring is reused as
            // it is.
            if (header.ReadMagic() != header.Magic())
            {
                header.ClearSlots();
                header.WriteMagic(header.Magic());
            }
            tag = name;
        }

        public void Append(string message)
        {
            Timestamp stamp = Timestamp.Now();
            // NextSequence returns the incremented counter, so subtracting one gives the value
            // held before the increment, which is this entry's slot. The counter then names the
            // next slot to write, which is also the oldest slot once the ring is full.
            LogSlot slot = header.GetSlot(header.NextSequence() - 1u);
            // Clearing the timestamp first makes readers skip the slot while its text changes. The
            // null write zeroes the whole message field so that no bytes from an older, longer
            // message remain.
            slot.WriteStamp(Timestamp.Empty());
            slot.WriteMessage(null);
            slot.WriteMessage($"[{tag}] {message.Trim()}");
            // Stamping last publishes the entry.
            slot.WriteStamp(stamp);
        }

        public void WriteTo(TextWriter writer)
        {
            // The counter names the next slot to be overwritten, so walking all 2048 slots from
            // there prints the entries oldest first.
            uint start = header.ReadCursor();
            for (uint i = 0u; i < header.Capacity(); i++)
            {
                LogSlot slot = header.GetSlot(i + start);
                if (!slot.ReadStamp().IsEmpty())
                {
                    string line = slot.ToString();
                    if (line != null)
                    {
                        writer.WriteLine(line);
                    }
                }
            }
        }

        /// <summary>
        /// The cursor holds the slot just past the last entry returned. The scan stops on reaching
        /// the writer's counter or an empty slot. For example, cursor 5 with counter 8 reads slots
        /// 5, 6 and 7 and leaves the cursor at 8.
        /// </summary>
        public List<string> ReadSince(ref uint cursor)
        {
            List<string> result = new List<string>((int)header.Capacity());
            uint position = cursor;
            // With UnsetIndex the scan covers the whole ring from the oldest slot and skips empty
            // slots. The cursor stays UnsetIndex if nothing is found.
            bool fromStart = cursor == UnsetIndex;
            if (fromStart)
            {
                position = header.ReadCursor();
            }
            for (uint i = 0u; i < header.Capacity(); i++)
            {
                // The counter is read again on each pass, so entries appended during the scan are
                // also picked up.
                if (!fromStart && position % header.Capacity() == header.ReadCursor() % header.Capacity())
                {
                    break;
                }
                LogSlot slot = header.GetSlot(position);
                if (slot.ReadStamp().IsEmpty())
                {
                    if (!fromStart)
                    {
                        break;
                    }
                }
                else
                {
                    // Stored modulo capacity so that it stays a slot index and can be compared
                    // with the counter modulo capacity.
                    cursor = (position + 1) % header.Capacity();
                    string line = slot.ToString();
                    if (line != null)
                    {
                        result.Add(line);
                    }
                }
                position++;
            }
            return result;
        }
    }
}

/*
 * Reads a fixed-size log file through a memory-mapped view. The layout is an 8-byte header holding
 * a magic value, then 2048 records of 520 bytes. Each record is an 8-byte Unix timestamp in
 * nanoseconds followed by a 512-byte NUL-terminated UTF-8 text field. GetLogFilePaths returns
 * whichever of two candidate locations exist. The constructor maps one of them and wipes it when
 * the magic doesn't match, and ReadEntries formats every non-blank record. The private structs
 * hold no data of their own; they only compute offsets into the one shared accessor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;

namespace WireGuardLog
{
    public class WireGuardLogFile
    {
        readonly LogMemoryLayout log;

        public static List<string> GetLogFilePaths()
        {
            var paths = new List<string>();
            string systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // ProgramW6432 gives the 64-bit Program Files folder even to a 32-bit process. The
            // special folder is used only when the variable is unset.
            string programFiles = Environment.GetEnvironmentVariable("ProgramW6432");
            if (string.IsNullOrEmpty(programFiles))
            {
                programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
            paths.Add(systemFolder + "\\config\\systemprofile\\AppData\\Local\\WireGuard\\log.bin");
            paths.Add(programFiles + "\\WireGuard\\Data\\log.bin");
            // The result can hold zero, one or two paths.
            return paths.Where(path => File.Exists(path)).ToList();
        }

        public WireGuardLogFile(string filePath)
        {
            // Sharing read, write and delete lets another process keep the file open and writing.
            // OpenOrCreate makes an empty file when none exists.
            FileStream stream = File.Open(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete);
            // Forces the length to 8 + 520 × 2048 = 1,064,968 bytes, extending or truncating the
            // file as needed.
            stream.SetLength(LogMemoryLayout.TotalSize);
            MemoryMappedViewAccessor accessor = MemoryMappedFile
                .CreateFromFile(stream, null, 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false)
                .CreateViewAccessor(0, LogMemoryLayout.TotalSize, MemoryMappedFileAccess.ReadWrite);
            log = new LogMemoryLayout(accessor);
            // On a mismatch the whole view, header included, is zeroed before the magic is
            // rewritten, so any existing content is lost.
            if (log.ReadMagic() != log.Magic)
            {
                log.Clear();
                log.WriteMagic(log.Magic);
            }
        }

        public List<string> ReadEntries()
        {
            var entries = new List<string>();
            // Records come out in slot order 0 to 2047; nothing here sorts them by timestamp.
            for (uint i = 0; i < log.RecordCount; i++)
            {
                if (!string.IsNullOrWhiteSpace(log.GetRecord(i).Text))
                {
                    entries.Add(string.Format("{0} {1}", log.GetRecord(i).Timestamp, log.GetRecord(i).Text));
                }
            }
            return entries;
        }

        private struct LogTimestamp
        {
            private long nanoseconds;

            public LogTimestamp(long nanoseconds)
            {
                this.nanoseconds = nanoseconds;
            }

            public bool IsEmpty => nanoseconds == 0;

            public static LogTimestamp Empty => new LogTimestamp(0);

            public static LogTimestamp Now
            {
                get
                {
                    DateTimeOffset now = DateTimeOffset.UtcNow;
                    // Ticks are 100 ns, so Ticks × 100 is nanoseconds since the epoch. Modulo 10^9
                    // keeps only the sub-second part; for example, 1,234,567 leftover ticks become
                    // 123,456,700 ns.
                    long fraction = now.Subtract(DateTimeOffset.FromUnixTimeSeconds(0)).Ticks * 100 % 1000000000;
                    return new LogTimestamp(now.ToUnixTimeSeconds() * 1000000000 + fraction);
                }
            }

            public long ToNanoseconds()
            {
                return nanoseconds;
            }

            public override string ToString()
            {
                // Prints local time to the second, then the first six of nine fraction digits,
                // i.e. microseconds. For example, 1,500,000,000,123,456,789 ns gives that second
                // followed by "123456".
                return DateTimeOffset.FromUnixTimeSeconds(nanoseconds / 1000000000).LocalDateTime.ToString("yyyy'-'MM'-'dd HH':'mm':'ss'.'")
                    + (nanoseconds % 1000000000).ToString("D9").Substring(0, 6);
            }
        }

        private struct LogRecord
        {
            private readonly MemoryMappedViewAccessor accessor;
            private readonly int offset;

            public LogRecord(MemoryMappedViewAccessor accessor, uint index)
            {
                this.accessor = accessor;
                // The offset is the 8-byte header plus index × 520. Slot 2047 starts at 1,064,448
                // and ends exactly at TotalSize.
                offset = (int)(LogMemoryLayout.HeaderSize + index * RecordSize);
            }

            public static int RecordSize => 520;

            public LogTimestamp Timestamp => new LogTimestamp(accessor.ReadInt64(offset));

            public void WriteTimestamp(LogTimestamp timestamp)
            {
                accessor.Write(offset, timestamp.ToNanoseconds());
            }

            public string Text
            {
                get
                {
                    byte[] bytes = new byte[512];
                    accessor.ReadArray(offset + 8, bytes, 0, bytes.Length);
                    // No NUL within 512 bytes gives -1 and an empty text gives 0; both return
                    // null.
                    int end = Array.IndexOf(bytes, (byte)0);
                    if (end <= 0)
                    {
                        return null;
                    }
                    return Encoding.UTF8.GetString(bytes, 0, end);
                }
                set
                {
                    if (value == null)
                    {
                        // Null zeroes the whole 512-byte text field.
                        accessor.WriteArray(offset + 8, new byte[512], 0, 512);
                        return;
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(value);
                    // At most 511 bytes are kept so the NUL terminator still fits. Bytes after the
                    // terminator are left as they were, since readers stop at the first NUL.
                    int length = Math.Min(511, bytes.Length);
                    accessor.Write(offset + 8 + length, (byte)0);
                    accessor.WriteArray(offset + 8, bytes, 0, length);
                }
            }

            public override string ToString()
            {
                LogTimestamp timestamp = Timestamp;
                // A record with a zero timestamp or no text formats as null.
                if (timestamp.IsEmpty)
                {
                    return null;
                }
                string message = Text;
                if (message == null)
                {
                    return null;
                }
                return string.Format("{0}: {1}", timestamp, message);
            }
        }

        private struct LogMemoryLayout
        {
            private readonly MemoryMappedViewAccessor accessor;

            public LogMemoryLayout(MemoryMappedViewAccessor accessor)
            {
                this.accessor = accessor;
            }

            public static int HeaderSize => 8;

            public static int TotalSize => (int)(HeaderSize + LogRecord.RecordSize * 2048L);

            public uint Magic => 0xBADC0DE;

            public uint ReadMagic()
            {
                return accessor.ReadUInt32(0);
            }

            public void WriteMagic(uint magic)
            {
                accessor.Write(0, magic);
            }

            public uint RecordCount => 2048;

            public LogRecord GetRecord(uint index)
            {
                // The index wraps modulo 2048, so index 2050 reads slot 2.
                return new LogRecord(accessor, index % 2048);
            }

            public void Clear()
            {
                accessor.WriteArray(0, new byte[TotalSize], 0, TotalSize);
            }
        }
    }        
}

/*
 * Exposes a sequence of strings line by line to native callers. Advance moves to the next line and
 * throws SWG_S_END when none is left. WriteCurrent then copies the current line as ASCII into a
 * caller buffer. The shared Empty instance ends on its first Advance.
 */
using System;
using System.Collections.Generic;

namespace ResponseStreams
{
    public class StringLinesReader : ByteStreamBase
    {
        public static readonly StringLinesReader Empty;
        private readonly IEnumerator<string> lines;

        public StringLinesReader(IEnumerable<string> source)
        {
            // The enumerator starts before the first line, so Advance must be called before
            // WriteCurrent reads a line.
            lines = source.GetEnumerator();
        }

        ~StringLinesReader()
        {
        }

        public void WriteCurrent(ref uint size, nint buffer)
        {
            // ASCII encoding turns each non-ASCII character into '?', and no terminating zero is
            // written.
            var array = lines.Current != null ? System.Text.Encoding.ASCII.GetBytes(lines.Current) : System.Array.Empty<byte>();
            if (size < array.Length)
            {
                // The needed length goes back to the caller before the throw, so it can retry with
                // a larger buffer. For example, the line "abc" with size 2 sets size to 3 and
                // throws.
                size = (uint)array.Length;
                throw ErrorFactory.xAYPRSUR05(ResultCode.SWG_E_MEMORY_BLOCK_TOO_SMALL);
            }
            for (int i = 0; i < array.Length; i++)
            {
                System.Runtime.InteropServices.Marshal.WriteByte(buffer, i, array[i]);
            }
            size = (uint)array.Length;
        }

        public void Advance()
        {
            var hr = lines.MoveNext() ? ResultCode.SWG_S_OK : ResultCode.SWG_S_END;
            if (hr != ResultCode.SWG_S_OK)
            {
                // Reaching the end is reported by throwing SWG_S_END, never by a return value.
                throw ErrorFactory.xAYPRSUR05(hr);
            }
        }

        public void Rewind()
        {
            lines.Reset();
        }

        static StringLinesReader()
        {
            // Every user of Empty shares this one enumerator.
            Empty = new StringLinesReader(System.Linq.Enumerable.Empty<string>());
        }
    }
}

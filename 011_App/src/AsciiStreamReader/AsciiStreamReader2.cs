/*
 * Presents a sequence of strings as a cursor-style stream. Advance moves to the next string, Read
 * copies the current one as ASCII bytes into caller-owned unmanaged memory, and RewindStream
 * resets the cursor. Failures are thrown as exceptions built from SwgStatus codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NetworkStatusCodes;

namespace AsciiStreamReader
{
    public class AsciiStreamReader2 : IAsciiStream
    {
        /// <summary>
        /// Shared reader over an empty sequence, so its first Advance throws the no-more-items
        /// error.
        /// </summary>
        public static readonly AsciiStreamReader2 Empty = new AsciiStreamReader2(Enumerable.Empty<string>());

        private readonly IEnumerator<string> values;

        public AsciiStreamReader2(IEnumerable<string> initialValues)
        {
            values = initialValues.GetEnumerator();
        }

        ~AsciiStreamReader2()
        {
        }

        /// <summary>
        /// Writes the current item as ASCII bytes into the buffer and returns the number of bytes written.
        /// </summary>
        /// <param name="uFetchCount"></param>
        /// <param name="pElements"></param>
        public void Read(ref uint uFetchCount, nint pElements)
        {
            // A null current string is written as zero bytes instead of failing.
            byte[] headDoShadow = values.Current != null ? System.Text.Encoding.ASCII.GetBytes(values.Current) : Array.Empty<byte>();

            // check buffer size
            if (uFetchCount < headDoShadow.Length)
            {
                // The required size goes back through the ref argument before the throw, so the
                // caller can retry with a buffer that large. For example, "abc" with uFetchCount 2
                // sets it to 3.
                uFetchCount = (uint)headDoShadow.Length;
                throw SwgErrors.ToException(SwgStatus.SWG_E_MEMORY_BLOCK_TOO_SMALL);
            }

            // write elements into pointer
            for (var i = 0; i < headDoShadow.Length; i++)
            {
                Marshal.WriteByte(pElements, i, headDoShadow[i]);
            }

            // write number of elements fetched
            uFetchCount = (uint)headDoShadow.Length;
        }

        public void Advance()
        {
            SwgStatus status = values.MoveNext() ? SwgStatus.SWG_S_OK : SwgStatus.SWG_E_NO_MORE_ITEMS;
            if (status != SwgStatus.SWG_S_OK)
            {
                throw SwgErrors.ToException(status);
            }
        }

        public void RewindStream()
        {
            values.Reset();
        }
    }
}

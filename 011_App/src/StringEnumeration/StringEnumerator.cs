/*
 * Exposes a string sequence to native callers as a forward cursor over one IEnumerator. Advance
 * moves to the next string and throws a COM error with E_BOUNDS past the end, CopyCurrentTo writes
 * the current string as ASCII bytes into a caller buffer, and Rewind resets the enumerator. As
 * with any IEnumerator, Advance must succeed before the first copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using SwgEnums;
using SwgErrors;


namespace StringEnumeration
{
    public class StringEnumerator : IStringStream
    {
        public static readonly StringEnumerator Empty = new StringEnumerator(Enumerable.Empty<string>());

        private readonly IEnumerator<string> enumerator;

        public StringEnumerator(IEnumerable<string> values)
        {
            enumerator = values.GetEnumerator();
        }

        ~StringEnumerator()
        {
        }

        public void CopyCurrentTo(ref uint size, nint buffer)
        {
            byte[] bytes = ((enumerator.Current == null) ? Array.Empty<byte>() : Encoding.ASCII.GetBytes(enumerator.Current));
            // Size is in and out: on entry the buffer capacity, on exit the byte count. If it is
            // too small, size is set to the needed length before throwing so the caller can retry;
            // for "abc" with size 2, size becomes 3. No terminator is written, and a null current
            // string copies zero bytes.
            if ((ulong)size < (ulong)bytes.Length)
            {
                size = (uint)bytes.Length;
                throw SwgHResults.ToComException(SwgResultCode.SWG_E_MEMORY_BLOCK_TOO_SMALL);
            }
            for (int i = 0; i < bytes.Length; i++)
            {
                Marshal.WriteByte(buffer, i, bytes[i]);
            }
            size = (uint)bytes.Length;
        }

        public void Advance()
        {
            SwgResultCode hr = (enumerator.MoveNext() ? SwgResultCode.S_OK : SwgResultCode.E_BOUNDS);
            if (hr != 0)
            {
                throw SwgHResults.ToComException(hr);
            }
        }

        public void Rewind()
        {
            enumerator.Reset();
        }
    }
}

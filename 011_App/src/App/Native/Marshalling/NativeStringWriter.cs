/*
 * Serves a sequence of strings to native callers one item at a time through one forward-only
 * enumerator. ThrowIfNextFailed advances to the next string, CopyToBuffer writes the current one
 * as ASCII bytes into the caller's buffer, and Rewind resets the enumerator. Callers therefore
 * advance before each copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using DorlaTor.Core.Log;
using DorlaTor.Core.SwgAlwaysOn;
using static DorlaTor.Core.SwgAlwaysOn.SdpWindowsServiceWrapper;

namespace App.Native.Marshalling
{
    public class NativeStringWriter : INativeEnumerableString
    {
        public static readonly NativeStringWriter Empty = new NativeStringWriter(Enumerable.Empty<string>());

        private IEnumerator<string> _underlyingEnumerator;

        public NativeStringWriter(IEnumerable<string> underlyingEnumerable)
        {
            _underlyingEnumerator = underlyingEnumerable.GetEnumerator();
        }

        ~NativeStringWriter()
        {
        }

        public void CopyToBuffer(ref uint pdwNeeded, IntPtr buffer)
        {
            // A null current item copies nothing and reports a length of zero. No terminating byte
            // is written.
            var bytes = _underlyingEnumerator.Current != null ? Encoding.ASCII.GetBytes(_underlyingEnumerator.Current) : Array.Empty<byte>();

            // If the buffer is too small, the needed size goes back through pdwNeeded before the
            // throw, so the caller can retry. For example, "abc" with pdwNeeded 2 sets it to 3.
            if (pdwNeeded < bytes.Length)
            {
                pdwNeeded = (uint)bytes.Length;
                throw Marshal.ThrowExceptionForHR(Result.SWG_E_MEMORY_BLOCK_TOO_SMALL);
            }

            for (int i = 0; i < bytes.Length; ++i)
            {
                System.Runtime.InteropServices.Marshal.WriteByte(buffer, i, bytes[i]);
            }

            pdwNeeded = (uint)bytes.Length;
        }

        public void ThrowIfNextFailed()
        {
            // The end of the sequence is signalled by throwing with SWG_S_ENUM_NO_MORE, not by a
            // return value.
            var result = _underlyingEnumerator.MoveNext() ? Result.SWG_SUCCESS : Result.SWG_S_ENUM_NO_MORE;

            if (result != Result.SWG_SUCCESS)
            {
                throw Marshal.ThrowExceptionForHR(result);
            }
        }

        public void Rewind()
        {
            // Enumerators produced by C# iterator methods throw NotSupportedException on Reset.
            _underlyingEnumerator.Reset();
        }
    }
}

using System;

namespace DorlaTor.Core.SwgAlwaysOn
{
    /// <summary>
    /// A sequence of strings the SWG native module reads one at a time (App.Native.Marshalling.NativeStringWriter):
    /// advance, then copy the current string into the module's buffer.
    /// </summary>
    public interface INativeEnumerableString
    {
        void CopyToBuffer(ref uint pdwNeeded, IntPtr buffer);

        void ThrowIfNextFailed();

        void Rewind();
    }
}

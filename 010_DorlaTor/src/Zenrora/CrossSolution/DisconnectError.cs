/*
 * Copies managed values into blocks from Marshal.AllocHGlobal and reads such blocks back into byte
 * arrays. MarshallingHelper lays out arrays, single structs or byte arrays in a new
 * UnmanagedMemory. UnmanagedMemory owns one block, frees it on Dispose or finalization, and
 * converts to false when it holds no block. Empty input yields an empty UnmanagedMemory rather
 * than null, so callers test it with the bool conversion before using get().
 */
using System.Runtime.InteropServices;

namespace Zenrora.CrossSolution
{
    public static class MarshallingHelper
    {
        public static UnmanagedMemory ArrayToUnmanagedMemory<T>(T[] values) where T : struct
        {
            // Size comes from the marshalled layout, not the managed one; an empty array leaves it
            // at zero, so the check below returns early.
            var elemSize = values.Length > 0 ? Marshal.SizeOf(typeof(T)) : 0;
            int size = elemSize * values.Length;
            if (size == 0)
            {
                return new UnmanagedMemory();
            }

            var unmanagedMemory = new UnmanagedMemory(size);
            var pointer = unmanagedMemory.get();
            for (int index = 0; index < values.Length; ++index)
            {
                // Elements are written back to back: a 12-byte struct with three values fills
                // offsets 0, 12 and 24 of a 36-byte block.
                Marshal.StructureToPtr(values[index], pointer, false);
                pointer += elemSize;
            }

            return unmanagedMemory;
        }

        public static UnmanagedMemory StructureToUnmanagedMemory<T>(T value) where T : struct
        {
            var unmanagedMemory = new UnmanagedMemory(Marshal.SizeOf(typeof(T)));
            if (unmanagedMemory)
            {
                Marshal.StructureToPtr(value, unmanagedMemory.get(), false);
            }

            return unmanagedMemory;
        }

        public static byte[] ReadUnmanagedMemoryBlock(IntPtr unmanagedPointer, uint size)
        {
            if (size == 0)
            {
                // Zero size gives null, not an empty array, so callers must check for null.
                return null;
            }

            var buffer = new byte[size];
            for (int i = 0; i < size; i++)
            {
                buffer[i] = Marshal.ReadByte(unmanagedPointer, i);
            }

            return buffer;
        }

        public static UnmanagedMemory AllocateFromByteArray(byte[] sourceBytes)
        {
            if (sourceBytes == null || sourceBytes.Length == 0)
            {
                return new UnmanagedMemory();
            }

            var unmanagedMemory = new UnmanagedMemory(sourceBytes.Length);
            Marshal.Copy(sourceBytes, 0, unmanagedMemory.get(), sourceBytes.Length);

            return unmanagedMemory;
        }
    }

    public class UnmanagedMemory : IDisposable
    {
        private IntPtr _memory = IntPtr.Zero;

        public UnmanagedMemory()
        {
        }

        // Allocate memory of specified size
        public UnmanagedMemory(int size)
        {
            if (size > 0)
            {
                _memory = Marshal.AllocHGlobal(size);
            }
        }

        // Take ownership of already alloacted memory
        public UnmanagedMemory(IntPtr memory)
        {
            // The pointer is later released with FreeHGlobal, so it has to come from AllocHGlobal.
            _memory = memory;
        }

        ~UnmanagedMemory()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (_memory == IntPtr.Zero)
            {
                return;
            }

            Marshal.FreeHGlobal(_memory);
            // Resetting to zero turns a second Dispose, including the finalizer's call, into a
            // no-op.
            _memory = IntPtr.Zero;
        }

        public bool valid() => _memory != IntPtr.Zero;
        public IntPtr get() => _memory;

        // Use instance in boolean context as in 'if (!memory)...'
        public static implicit operator bool(UnmanagedMemory instance) => instance.valid();
    }
}

/*
 * Encodes and decodes type-length-value records: one type byte, one length byte, then that many
 * value bytes, so a value holds at most 255 bytes. Parse reads one record at an offset into a
 * buffer and ToBytes writes it back. Types 0 and 0xFF stand alone as a single byte.
 */
using System;
using System.IO;

namespace LengthPrefixed
{
    public class TypeLengthValue
    {
        private byte _tlvType;
        private byte _length;
        private byte[] _value;

        public byte GetTlvType() { return _tlvType; }
        public void SetTlvType(byte value) { _tlvType = value; }

        public byte GetLength() { return _length; }
        public void SetLength(byte value) { _length = value; }

        public byte[] GetValue() { return _value; }
        public void SetValue(byte[] value) { _value = value; }

        /// <summary>
        /// Counts the type and length bytes plus the value: a length of 3 gives 5.
        /// </summary>
        public int GetEncodedSize() => 2 + GetLength();

        public virtual byte[] ToBytes()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(GetTlvType());
                // Types 0 and 0xFF are single-byte records with no length or value.
                if (GetTlvType() == 0 || GetTlvType() == 0xFF) return stream.ToArray();
                writer.Write(GetLength());
                // Writes the whole value array, whatever the length field holds.
                writer.Write(GetValue());
                return stream.ToArray();
            }
        }

        public static TypeLengthValue Parse(byte[] data, int offset = 0)
        {
            if (data.Length < offset + 1)
            {
                throw new ArgumentException($"Not enough data in {nameof(data)}. Expected to have at least 1 byte at offset {offset}");
            }

            var vendor = new TypeLengthValue();
            vendor.SetTlvType(data[offset]);
            var type = vendor.GetTlvType();
            // For these types length stays 0 and value stays null.
            if (type == 0 || type == 0xFF) return vendor;

            if (data.Length < offset + 2)
            {
                throw new ArgumentException($"Not enough data in {nameof(data)}. Expected to have at least 2 bytes at offset {offset + 1}");
            }

            vendor.SetLength(data[offset + 1]);
            // Example: data {05 02 AA BB} at offset 0 gives 2 + 2 + 0 = 4, which fits, so the
            // value becomes {AA BB}.
            if (vendor.GetLength() + 2 + offset > data.Length)
            {
                throw new ArgumentException($"Not enough data in {nameof(data)}. " +
                                            $"Expected to have {vendor.GetLength() + 2} bytes at offset {offset + 2}, " +
                                            $"but there are only received only {data.Length - 2} bytes remaining");
            }

            // The value is copied into its own array, so later changes to data don't affect it.
            vendor.SetValue(new byte[vendor.GetLength()]);
            Array.Copy(data, offset + 2, vendor.GetValue(), 0, vendor.GetLength());
            return vendor;
        }
    }
}

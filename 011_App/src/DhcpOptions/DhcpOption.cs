/*
 * Models one option as a code byte, a length byte and a data block. Encode writes it out. Decode
 * reads it from a buffer at a given offset and checks the bounds before copying.
 */
using System;
using System.IO;

namespace DhcpOptions;

public class DhcpOption
{
    public byte Code { get; set; }

    public byte Length { get; set; }

    public byte[] Data { get; set; }

    public int TotalLength()
    {
        // Counts the code and length bytes plus the data, so Length 4 gives 6.
        return 2 + Length;
    }

    public virtual byte[] Encode()
    {
        using (var stream = new MemoryStream())
        {
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Code);
                writer.Write(Length);
                writer.Write(Data);
            }

            return stream.ToArray();
        }
    }

    public static DhcpOption Decode(byte[] data, int offset = 0)
    {
        if (data.Length < offset + 1)
            throw new ArgumentException($"Not enough data in {nameof(data)}. Expected to have at least 1 byte at offset {offset}");

        var result = new DhcpOption { Code = data[offset] };
        var optionId = result.Code;

        if (optionId == 0 || optionId == 255) // PAD (0) and END (255) — these options go without values
            return result;

        if (data.Length < offset + 2)
            throw new ArgumentException($"Not enough data in {nameof(data)}. Expected to have at least 2 bytes at offset {offset + 1}");

        result.Length = data[offset + 1];
        // The bounds check covers both header bytes and the data. With 5 bytes, offset 0 and
        // length 4, the total of 6 exceeds 5, so it throws.
        if (result.Length + 2 + offset > data.Length)
            throw new ArgumentException($"Not enough data in {nameof(data)}. "
                                      + $"Expected to have {result.Length + 2} bytes at offset {offset + 2}, "
                                      + $"but there are only received only {data.Length - 2} bytes remaining");

        // Data is copied into a new array, so later changes to the source buffer do not affect the
        // option.
        result.Data = new byte[result.Length];
        Array.Copy(data, offset + 2, result.Data, 0, result.Length);

        return result;
    }
}

/*
 * Holds an ordered list of DHCP-style code/length/data options, filling it from a byte buffer and
 * writing it back out. FromBytes creates an empty list and passes the buffer to ParseOptions,
 * which replaces the contents. ToBytes encodes each option through DhcpOption.Encode and closes
 * with the 255 end byte, while lookup and removal match on the option code.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DhcpOptionLists;

public class DhcpOptionList
{
    private readonly List<DhcpOptions.DhcpOption> options;

    /// <summary>
    /// Returns the live list, so additions or removals made by callers change what ToBytes writes.
    /// </summary>
    public List<DhcpOptions.DhcpOption> Options => options;

    public static DhcpOptionList FromBytes(byte[] data)
    {
        var result = new DhcpOptionList();
        result.ParseOptions(data);
        return result;
    }

    public byte[] ToBytes()
    {
        using (var stream = new MemoryStream())
        {
            using (var writer = new BinaryWriter(stream))
            {
                options.ForEach(option => writer.Write(option.Encode()));
                writer.Write((byte)255); // require to be in the end of the object
            }

            return stream.ToArray();
        }
    }

    public bool ContainsOption(byte optionId)
    {
        return options.Any((option) => option.Code == optionId);
    }

    public void RemoveOption(byte optionId)
    {
        options.RemoveAll(option => option.Code == optionId);
    }

    public override string ToString()
    {
        string result = string.Empty;
        // Lists only the codes in order, e.g. "[53][61]", or an empty string for an empty list.
        options.ForEach((option) => { result += $"[{option.Code}]"; });
        return result;
    }

    protected void ParseOptions(byte[] data)
    {
        // Options are gathered in a separate list, so a read that throws part-way leaves the
        // current options untouched. One example is BinaryReader running past a buffer that has no
        // 255 byte.
        var newOptions = new List<DhcpOptions.DhcpOption>();
        using (var stream = new MemoryStream(data))
        {
            using (var reader = new BinaryReader(stream))
            {
                bool endIsReached = false;
                while (endIsReached == false)
                {
                    var optionId = reader.ReadByte();
                    endIsReached = optionId == 255; // If end option has found then parsing process is completed.
                    if (endIsReached) break;
                    if (optionId == 0) continue; // if pad option. Empty option. That means that we need to continue cycle.

                    // Pad bytes are skipped rather than stored, so ToBytes does not reproduce
                    // them.
                    var option = new DhcpOptions.DhcpOption { Code = optionId };
                    option.Length = reader.ReadByte();
                    option.Data = reader.ReadBytes(option.Length);

                    newOptions.Add(option);
                }
            }
        }

        options.Clear();
        options.InsertRange(0, newOptions);
    }

    public DhcpOptionList()
    {
        options = [];
    }
}

/*
 * Turns a DnsMessage into DNS wire bytes, accepting only questions and A answers. SerializeMessage
 * rejects any other content up front. It then writes the header, questions and answers into one
 * in-memory body, checks its size and can prefix it with its two-byte length. Every multi-byte
 * field goes through the big-endian helpers, and names are written label by label without
 * compression.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using ARecordTypes;
using DnsMessaging;
using DnsNames;
using DnsQuestions;
using DnsRecordModel;

namespace DnsWire;

/// <summary>
/// Serializes an <see cref="DnsMessage"/> to DNS wire format per
/// RFC 1035 §4.1.
/// </summary>
internal static class DnsWireWriter
{
    public static void SerializeMessage(DnsMessage message, bool lengthPrefixed, out byte[] bytes)
    {
        if (message is null) throw new ArgumentNullException(nameof(message));
        // Authority and additional records are refused because the header always writes zero for
        // their counts.
        if (message.Authorities.Count != 0) throw new NotSupportedException($"DnsWireWriter does not serialize authority records; got {message.Authorities.Count}.");
        if (message.Additionals.Count != 0) throw new NotSupportedException($"DnsWireWriter does not serialize additional records; got {message.Additionals.Count}.");
        // This check must run before any writing, since WriteAnswers casts each answer to ARecord.
        foreach (var answer in message.Answers) if (answer is not ARecord) throw new NotSupportedException("DnsWireWriter only supports A answer records; got " + (answer?.GetType().Name ?? "null") + ".");
        using var body = new MemoryStream();
        WriteHeader(body, message);
        WriteQuestions(body, message.Questions);
        WriteAnswers(body, message.Answers);
        // The limit is the largest value the 16-bit prefix can hold. It applies to the body alone,
        // without the prefix.
        if (body.Length > 65535) throw new FormatException($"DNS message exceeds {65535} bytes ({body.Length}).");
        if (lengthPrefixed) { using var prefixed = new MemoryStream(); WriteUInt16(prefixed, (ushort)body.Length); body.WriteTo(prefixed); bytes = prefixed.ToArray(); return; }
        bytes = body.ToArray();
    }

    private static void WriteHeader(MemoryStream stream, DnsMessage msg)
    {
        // Keeps the top twelve bits of Flags and puts the response code in the low four, e.g.
        // Flags 0x8180 with code 3 gives 0x8183.
        ushort flagsWord = (ushort)((msg.Flags & 0xFFF0) | ((byte)msg.ResponseCode & 0x0F));
        WriteUInt16(stream, msg.Id);
        WriteUInt16(stream, flagsWord);
        WriteUInt16(stream, (ushort)msg.Questions.Count);
        WriteUInt16(stream, (ushort)msg.Answers.Count);
        WriteUInt16(stream, 0);
        WriteUInt16(stream, 0);
    }

    private static void WriteQuestions(MemoryStream stream, System.Collections.Generic.List<DnsQuestion> questions)
    {
        foreach (var question in questions)
        {
            WriteName(stream, question.Name);
            WriteUInt16(stream, (ushort)question.Type);
            WriteUInt16(stream, (ushort)question.Class);
        }
    }

    private static void WriteAnswers(MemoryStream stream, System.Collections.Generic.List<DnsResourceRecord> answers)
    {
        foreach (ARecord record in answers)
        {
            WriteName(stream, record.OwnerName);
            // Type is fixed at 1 for A, and the data length at 4, the size of an IPv4 address.
            WriteUInt16(stream, 1);
            WriteUInt16(stream, (ushort)record.RecordClass);
            WriteUInt32(stream, record.TimeToLive);
            WriteUInt16(stream, 4);
            var addressBytes = record.Address.GetAddressBytes();
            // This is checked after the fixed length was already written. A mismatch throws, and
            // the whole body is discarded.
            if (addressBytes.Length != 4) throw new FormatException($"ARecord address must be IPv4 ({4} bytes); got {addressBytes.Length} bytes.");
            stream.Write(addressBytes, 0, addressBytes.Length);
        }
    }

    private static void WriteName(MemoryStream stream, DnsName name)
    {
        if (name == null) throw new FormatException("DNS name cannot be null.");
        string formattedName = name.ToString(), nameText = formattedName;
        int nameLength = 0;
        if (nameText == ".") { stream.WriteByte(0); return; }
        var labels = nameText.Split('.');
        for (int i = 0; i < labels.Length - 1; i++)
        {
            string label = labels[i];
            if (label.Length == 0) throw new FormatException("DNS name contains an empty label.");
            // Non-ASCII is rejected because the ASCII encoder would otherwise replace such
            // characters with '?' without error.
            foreach (char c in label) if (c > 0x7F) throw new FormatException("DNS label contains non-ASCII character (apply IDNA/punycode upstream): " + label + ".");
            var labelBytes = System.Text.Encoding.ASCII.GetBytes(label);
            if (labelBytes.Length > 63) throw new FormatException($"DNS label exceeds {63} bytes: {label}.");
            stream.WriteByte((byte)labelBytes.Length); stream.Write(labelBytes, 0, labelBytes.Length); nameLength += 1 + labelBytes.Length;
            // nameLength counts length bytes and label bytes, and the extra 1 reserves the
            // terminating zero within the 255-byte limit.
            if (nameLength + 1 > 255) throw new FormatException($"DNS name exceeds {255} bytes.");
        }
        stream.WriteByte(0);
    }

    private static void WriteUInt16(MemoryStream stream, ushort value)
    { Span<byte> buffer = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(buffer, value); stream.Write(buffer); }

    private static void WriteUInt32(MemoryStream stream, uint value)
    { Span<byte> buffer = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(buffer, value); stream.Write(buffer); }
}

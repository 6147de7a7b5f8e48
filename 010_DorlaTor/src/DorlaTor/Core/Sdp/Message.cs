using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// One message on the SDP channel: its code, the type of its payload and the payload bytes.
    /// On the wire a message is three big-endian 32-bit integers (code, data type, payload length)
    /// followed by the payload.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Payload of UTF-8 text (JSON).
        /// </summary>
        public const int StringDataType = 16777216;

        public Message(ref SdpCode code, ref byte[] data, ref int dataType)
        {
            Code = code;
            Data = data ?? Array.Empty<byte>();
            DataType = dataType;
        }

        public Message(SdpCode code, string content)
        {
            Code = code;
            Data = Encoding.UTF8.GetBytes(content ?? string.Empty);
            DataType = StringDataType;
        }

        public SdpCode Code { get; }

        public int DataType { get; }

        public byte[] Data { get; }

        public string ContentString => Encoding.UTF8.GetString(Data);

        public T GetContent<T>()
        {
            return JsonConvert.DeserializeObject<T>(ContentString);
        }

        public static Message FromContent(SdpCode code, object content)
        {
            return new Message(code, JsonConvert.SerializeObject(content));
        }

        internal void WriteTo(Stream stream)
        {
            var header = new byte[12];
            WriteInt32(header, 0, (int)Code);
            WriteInt32(header, 4, DataType);
            WriteInt32(header, 8, Data.Length);
            stream.Write(header, 0, header.Length);
            stream.Write(Data, 0, Data.Length);
            stream.Flush();
        }

        /// <summary>
        /// Null when the stream ends before a whole message.
        /// </summary>
        internal static Message ReadFrom(Stream stream)
        {
            var header = ReadExactly(stream, 12);
            if (header == null)
            {
                return null;
            }

            var code = (SdpCode)ReadInt32(header, 0);
            var dataType = ReadInt32(header, 4);
            var length = ReadInt32(header, 8);
            if (length < 0)
            {
                throw new InvalidDataException($"SDP message {code} has a negative length");
            }

            var data = length == 0 ? Array.Empty<byte>() : ReadExactly(stream, length);
            if (data == null)
            {
                return null;
            }

            return new Message(ref code, ref data, ref dataType);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count)
            {
                var read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    return null;
                }

                offset += read;
            }

            return buffer;
        }

        private static void WriteInt32(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static int ReadInt32(byte[] buffer, int offset)
        {
            return (buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3];
        }

        public override string ToString()
        {
            return $"{Code} ({Data.Length} bytes)";
        }
    }
}

using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace DorlaTor.Core.NamedPipesIpc
{
    /// <summary>
    /// One end of a connected pipe. Each message is framed as a 4-byte little-endian length and
    /// that many bytes of UTF-8 JSON. Writes are serialised, reads come from one loop.
    /// </summary>
    internal sealed class IpcConnection : IDisposable
    {
        private readonly PipeStream stream;

        private readonly object writeLock = new object();

        public IpcConnection(PipeStream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// The next message, or null once the other end has closed the pipe.
        /// </summary>
        public async Task<IpcMessage> ReadAsync()
        {
            var header = new byte[4];
            int read = await stream.ReadAsync(header, 0, header.Length).ConfigureAwait(false);
            if (read == 0)
            {
                return null;
            }
            await stream.ReadExactlyAsync(header, read, header.Length - read).ConfigureAwait(false);
            int length = BinaryPrimitives.ReadInt32LittleEndian(header);
            if (length < 0)
            {
                throw new InvalidDataException($"Invalid IPC frame length {length}");
            }
            var body = new byte[length];
            await stream.ReadExactlyAsync(body, 0, length).ConfigureAwait(false);
            return IpcSerializer.DeserializeMessage(Encoding.UTF8.GetString(body));
        }

        public void Send(IpcMessage message)
        {
            byte[] body = Encoding.UTF8.GetBytes(IpcSerializer.SerializeMessage(message));
            var frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            lock (writeLock)
            {
                stream.Write(frame, 0, frame.Length);
                stream.Flush();
            }
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}

/*
 * Parses and builds DHCP packets as fixed-width byte fields followed by an option list. FromBytes
 * checks the input, creates a packet with default-sized fields, then Deserialize reads each field
 * in wire order with a BinaryReader and hands the remaining bytes to DhcpOptionList.FromBytes.
 * ToBytes runs Serialize, which writes the same fields in the same order and then appends the
 * option list's bytes, so the field order in both methods must stay matched. Parse failures are
 * logged through a shared static logger and rethrown.
 */
using System;
using System.IO;
using System.Linq;
using NLog;

namespace Dhcp
{
    public class DhcpPacket
    {
        private static readonly Logger _logger;
        /// <summary>
        /// The property has no setter, so only the constructor and Deserialize assign this list.
        /// </summary>
        private DhcpOptionLists.DhcpOptionList _options;

        private byte _operation;
        private byte _hardwareType;
        private byte _hardwareAddressLength;
        private byte _hopCount;
        private byte[] _transactionId;
        private byte[] _seconds;
        private byte[] _flags;
        private byte[] _clientAddress;
        private byte[] _yourAddress;
        private byte[] _serverAddress;
        private byte[] _gatewayAddress;
        private byte[] _clientHardwareAddress;
        private byte[] _padding;
        private byte[] _serverName;
        private byte[] _bootFileName;
        private byte[] _magicCookie;

        public byte Operation
        { get { return this._operation; } set { this._operation = value; } }
        public byte HardwareType
        { get { return this._hardwareType; } set { this._hardwareType = value; } }
        public byte HardwareAddressLength
        { get { return this._hardwareAddressLength; } set { this._hardwareAddressLength = value; } }
        public byte HopCount
        { get { return this._hopCount; } set { this._hopCount = value; } }
        public byte[] TransactionId
        { get { return this._transactionId; } set { this._transactionId = value; } }
        public byte[] Seconds
        { get { return this._seconds; } set { this._seconds = value; } }
        public byte[] Flags
        { get { return this._flags; } set { this._flags = value; } }
        public byte[] ClientAddress
        { get { return this._clientAddress; } set { this._clientAddress = value; } }
        public byte[] YourAddress
        { get { return this._yourAddress; } set { this._yourAddress = value; } }
        public byte[] ServerAddress
        { get { return this._serverAddress; } set { this._serverAddress = value; } }
        public byte[] GatewayAddress
        { get { return this._gatewayAddress; } set { this._gatewayAddress = value; } }
        public byte[] ClientHardwareAddress
        { get { return this._clientHardwareAddress; } set { this._clientHardwareAddress = value; } }
        public byte[] Padding
        { get { return this._padding; } set { this._padding = value; } }
        public byte[] ServerName
        { get { return this._serverName; } set { this._serverName = value; } }
        public byte[] BootFileName
        { get { return this._bootFileName; } set { this._bootFileName = value; } }
        public byte[] MagicCookie
        { get { return this._magicCookie; } set { this._magicCookie = value; } }
        public DhcpOptionLists.DhcpOptionList Options
        { get { return this._options; } }

        public bool IsReply()
        {
            // True only when Operation is 2; any other value, including 0 or 1, counts as not a
            // reply.
            return Operation == 0b10;
        }

        public override string ToString()
        {
            // IPAddress throws if YourAddress is not 4 or 16 bytes long, so a packet parsed from
            // truncated data can fail here.
            return $"[DHCP] op={Operation}, htype={HardwareType}, " +
                   $"xid={Convert.ToHexString(TransactionId).ToLowerInvariant()}, " +
                   $"yaddr={new System.Net.IPAddress(YourAddress)}, " +
                   $"options ={_options}";
        }

        public byte[] ToBytes()
        { 
            return Serialize();
        }

        public static DhcpPacket FromBytes(byte[] data)
        { 
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // Only empty input is rejected here; a non-empty array shorter than the fixed header
            // still reaches Deserialize.
            if (data.Count() == 0)
                throw new ArgumentOutOfRangeException(nameof(data));
        
            DhcpPacket packet = new DhcpPacket();

            packet.Deserialize(data);

            return packet;
        }

        protected virtual void Deserialize(byte[] data)
        { 
            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    using (BinaryReader reader = new BinaryReader(ms))
                    {
                        // Fields are read in wire order; with a full header the reader sits at
                        // offset 240 after the cookie (4 single bytes, 4+2+2, four 4-byte
                        // addresses, 16 for hardware address plus padding, 64, 128, 4).
                        Operation = reader.ReadByte();
                        HardwareType = reader.ReadByte();
                        HardwareAddressLength = reader.ReadByte();
                        HopCount = reader.ReadByte();
                        // ReadBytes returns fewer bytes than asked when the stream ends early, so
                        // on short input these arrays come back shorter instead of throwing.
                        TransactionId = reader.ReadBytes(4);
                        Seconds = reader.ReadBytes(2);
                        Flags = reader.ReadBytes(2);
                        ClientAddress = reader.ReadBytes(4);
                        YourAddress = reader.ReadBytes(4);
                        ServerAddress = reader.ReadBytes(4);
                        GatewayAddress = reader.ReadBytes(4);
                        // The length byte decides how many bytes belong to the hardware address,
                        // and Padding takes the rest of the 16-byte slot; for example, length 6
                        // gives 6 address bytes and 10 padding bytes.
                        ClientHardwareAddress = reader.ReadBytes(Convert.ToInt32(HardwareAddressLength));
                        // A length byte above 16 makes this count negative, and ReadBytes then
                        // throws, which the catch below logs and rethrows.
                        Padding = reader.ReadBytes(Convert.ToInt32(16 - ClientHardwareAddress.Length));
                        ServerName = reader.ReadBytes(64);
                        BootFileName = reader.ReadBytes(128);
                        MagicCookie = reader.ReadBytes(4);
                        // Everything after the current position goes to the option list; for
                        // example, a 300-byte packet read to offset 240 passes 60 bytes.
                        this._options = DhcpOptionLists.DhcpOptionList.FromBytes(reader.ReadBytes((data.Length) - Convert.ToInt32(reader.BaseStream.Position)));
                    }
                }
            }
            catch (Exception ex)
            {
                // Logging before the rethrow records the failure while FromBytes callers still
                // receive the original exception.
                _logger.Error(ex, "DhcpPacket: failed to parse data");
                throw;
            }
        }

        protected virtual byte[] Serialize()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter wr = new BinaryWriter(stream))
                {
                    // Each array is written at whatever length it currently holds, so assigning a
                    // differently sized array to a property shifts every later field in the
                    // output.
                    wr.Write(Operation);
                    wr.Write(HardwareType);
                    wr.Write(HardwareAddressLength);
                    wr.Write(HopCount);
                    wr.Write(TransactionId);
                    wr.Write(Seconds);
                    wr.Write(Flags);
                    wr.Write(ClientAddress);
                    wr.Write(YourAddress);
                    wr.Write(ServerAddress);
                    wr.Write(GatewayAddress);
                    wr.Write(ClientHardwareAddress);
                    wr.Write(Padding);
                    wr.Write(ServerName);
                    wr.Write(BootFileName);
                    wr.Write(MagicCookie);
                    wr.Write(this._options.ToBytes());
                }
                // ToArray is called after the writer's using block has flushed and disposed it;
                // MemoryStream.ToArray still works on the closed stream.
                return stream.ToArray();
            }
        }

        public DhcpPacket()
        {
            // Each array is sized to the width Deserialize reads (6 address bytes plus 10 padding
            // fill the 16-byte slot), giving a 240-byte header before the options;
            // HardwareAddressLength is left at 0 and is not derived from the 6-byte default.
            this._options = new DhcpOptionLists.DhcpOptionList();

            _transactionId = new byte[4];
            _seconds = new byte[2];
            _flags = new byte[2];
            _clientAddress = new byte[4];
            _yourAddress = new byte[4];
            _serverAddress = new byte[4];
            _gatewayAddress = new byte[4];
            _clientHardwareAddress = new byte[6];
            _padding = new byte[10];
            _serverName = new byte[64];
            _bootFileName = new byte[128];
            // These bytes are written unchanged between the boot file name and the options;
            // Deserialize overwrites them with whatever four bytes the input holds, without
            // checking them.
            _magicCookie = new byte[] { 99, 130, 83, 99 };
        }

        static DhcpPacket()
        {
            // The static constructor sets the logger before any instance exists, so the catch in
            // Deserialize always has it.
            _logger = LogManager.GetCurrentClassLogger();
        }
    }
}

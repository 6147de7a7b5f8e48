/*
 * Holds two DNS names and five unsigned 32-bit counters for bytes, packets and errors in a
 * settings object that gets its traffic counters kind in the constructor. Each value has a plain
 * getter and setter with no checks and no accumulation, so callers always replace whole values.
 */
namespace TrafficStatistics
{
    public sealed class TrafficCounters : SettingsBase
    {
        private DnsName m_firstAddress;
        private DnsName m_secondAddress;
        /// <summary>
        /// Each counter can range from 0 to 4,294,967,295.
        /// </summary>
        private uint m_bytesIn;
        private uint m_bytesOut;
        private uint m_packetsIn;
        private uint m_packetsOut;
        private uint m_errors;

        public TrafficCounters()
        {
            // The kind is set in the constructor, so every instance carries it from creation.
            SetKind(SettingKind.TrafficCounters);
        }

        public DnsName GetFirstAddress()
        {
            return m_firstAddress;
        }

        public void SetFirstAddress(DnsName address)
        {
            m_firstAddress = address;
        }

        public DnsName GetSecondAddress()
        {
            return m_secondAddress;
        }

        public void SetSecondAddress(DnsName address)
        {
            m_secondAddress = address;
        }

        public uint GetBytesIn()
        {
            return m_bytesIn;
        }

        public void SetBytesIn(uint value)
        {
            m_bytesIn = value;
        }

        public uint GetBytesOut()
        {
            return m_bytesOut;
        }

        public void SetBytesOut(uint value)
        {
            m_bytesOut = value;
        }

        public uint GetPacketsIn()
        {
            return m_packetsIn;
        }

        public void SetPacketsIn(uint value)
        {
            m_packetsIn = value;
        }

        public uint GetPacketsOut()
        {
            return m_packetsOut;
        }

        public void SetPacketsOut(uint value)
        {
            m_packetsOut = value;
        }

        public uint GetErrors()
        {
            return m_errors;
        }

        public void SetErrors(uint value)
        {
            m_errors = value;
        }
    }
}

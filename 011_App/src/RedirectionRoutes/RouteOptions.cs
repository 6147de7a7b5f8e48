/*
 * Holds route settings as a DNS resource record subclass. It has two DnsName values, source and
 * destination, and five unsigned numbers. All are exposed through plain getter and setter methods
 * that do no validation. The constructor sets the record type to SOA.
 */
namespace RedirectionRoutes
{
    public sealed class RouteOptions : DnsRecordModel.DnsResourceRecord
    {
        private DnsName source;
        public DnsName Source() { return source; }
        public void SetSource(DnsName value) { source = value; }
        private DnsName destination;
        public DnsName Destination() { return destination; }
        public void SetDestination(DnsName value) { destination = value; }
        private uint retryCount;
        public uint RetryCount() { return retryCount; }
        public void SetRetryCount(uint value) { retryCount = value; }
        private uint timeoutSeconds;
        public uint TimeoutSeconds() { return timeoutSeconds; }
        public void SetTimeoutSeconds(uint value) { timeoutSeconds = value; }
        private uint retryInterval;
        public uint RetryInterval() { return retryInterval; }
        public void SetRetryInterval(uint value) { retryInterval = value; }
        private uint expiry;
        public uint Expiry() { return expiry; }
        public void SetExpiry(uint value) { expiry = value; }
        private uint priority;
        public uint Priority() { return priority; }
        public void SetPriority(uint value) { priority = value; }
        /// <summary>
        /// A new instance starts with both names null and all numeric fields at zero.
        /// </summary>
        public RouteOptions()
        {
            RecordType = DnsRecordTypes.RecordType.SOA;
        }

    }
}

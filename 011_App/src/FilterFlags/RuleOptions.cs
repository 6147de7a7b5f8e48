/*
 * Holds inbound and outbound permissions as two bits where a set bit means blocked, so zero allows
 * both directions.
 */
namespace FilterFlags
{
    public struct RuleOptions
    {
        public readonly bool AllowInbound, AllowOutbound;

        public RuleOptions(bool allowInbound = true, bool allowOutbound = true)
        {
            AllowInbound = allowInbound;
            AllowOutbound = allowOutbound;
        }

        /// <summary>
        /// Example: value 2 gives AllowInbound true and AllowOutbound false, and ToBits turns that
        /// back into 2.
        /// </summary>
        public RuleOptions(uint value)
        {
            AllowInbound = (value & 1) == 0;
            AllowOutbound = (value & 2) == 0;
        }

        internal uint ToBits()
        {
            uint value = 0;
            if (!AllowInbound)
                value |= 1;
            if (!AllowOutbound)
                value |= 2;
            return value;
        }

        internal uint AllFlagsMask => 0x03;
    }
}

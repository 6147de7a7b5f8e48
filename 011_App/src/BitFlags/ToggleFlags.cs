/*
 * Packs two flags into the low two bits of a uint in inverted form, where a set bit means the flag
 * is false; the uint constructor and ToBits convert opposite ways, and Mask covers both bits.
 */
namespace BitFlags
{
    public struct ToggleFlags
    {
        public readonly bool Primary;
        public readonly bool Secondary;

        public ToggleFlags(bool primary = true, bool secondary = true)
        {
            Primary = primary;
            Secondary = secondary;
        }

        public ToggleFlags(uint bits)
        {
            // For example, bits 1 gives Primary false and Secondary true; any higher bits are
            // ignored.
            Primary = (bits & 1) == 0U;
            Secondary = (bits & 2) == 0U;
        }

        internal uint ToBits
        {
            get
            {
                uint bits = 0U;
                if (!Primary)
                {
                    bits |= 1U;
                }
                if (!Secondary)
                {
                    bits |= 2U;
                }
                return bits;
            }
        }

        internal uint Mask
        {
            get
            {
                return 3U;
            }
        }
    }
}

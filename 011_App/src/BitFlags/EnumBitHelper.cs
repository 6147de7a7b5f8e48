namespace BitFlags
{
    /// <summary>
    /// Flag tests on a packed int (ToggleModels/ToggleState.cs).
    /// </summary>
    internal static class EnumBitHelper
    {
        /// <summary>
        /// True when every bit of flag is set in value.
        /// </summary>
        internal static bool HasFlag(int value, int flag)
        {
            return (value & flag) == flag;
        }
    }
}

/*
 * Holds two booleans and converts them to a two-bit uint mask. PackedFlags stores its flags
 * inverted, so a set bit means false. RegistryRoot maps a set bit to true.
 */
using System;

// ReSharper disable once CheckNamespace
namespace Flags
{
    public struct PackedFlags
    {
        #region Public Read-Only Fields

        public readonly bool FirstFlag;
        public readonly bool SecondFlag;

        #endregion
        #region Constructors

        public PackedFlags(
            bool firstFlag = true, 
            bool secondFlag = true) 
        {
            FirstFlag = firstFlag;
            SecondFlag = secondFlag;
        }

        public PackedFlags(
            uint value)
        {
            // A clear bit yields true, so value 0 gives both flags true and value 3 gives both
            // false. Bits above the lowest two are ignored.
            FirstFlag = (value & 1) == 0;
            SecondFlag = (value & 2) == 0;
        }

        #endregion

        #region	Private

        internal uint ToUInt()
        {
            uint result = 0u;

            // Reverses the uint constructor: a false flag sets its bit, so both flags true packs
            // to 0.
            if (!FirstFlag) result |= 1u;
            if (!SecondFlag) result |= 2u;

            return result;
        }

        internal uint AllFlagsMask()
        {
            // Covers bits 1 and 2, the only bits ToUInt can set.
            return 3u;
        }

        #endregion
    }
}

namespace Options
{
    public class RegistryRoot
    {
        #region Public Read-Only Fields

        public readonly bool FirstOption;
        public readonly bool SecondOption;

        #endregion
        #region Constructors

        public RegistryRoot(
            bool firstOption = true,
            bool secondOption = false)
        {
            FirstOption = firstOption;
            SecondOption = secondOption;
        }

        #endregion

        #region	Private

        internal uint ToBits()
        {
            uint result = 0u;

            // Unlike PackedFlags, a true option sets its bit, so the constructor defaults pack to
            // 1.
            if (FirstOption) result |= 1u;
            if (SecondOption) result |= 2u;

            return result;
        }

        #endregion
    }
}

/*
 * Declares a flag store with an enabled getter and setter plus a handler for flag-change
 * arguments.
 */
using FlagStates;

namespace FlagStates
{
    public interface IFlagStore
    {
        bool GetEnabled();

        void SetEnabled(bool value);

        void ProcessFlagChange(FlagChangeArgs provider);
    }
}

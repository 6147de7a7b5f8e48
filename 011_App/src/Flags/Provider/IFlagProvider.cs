/*
 * A single parameterless check returning whether one flag is enabled.
 */
namespace Flags.Provider;

public interface IFlagProvider
{
    bool IsFlagEnabled();
}

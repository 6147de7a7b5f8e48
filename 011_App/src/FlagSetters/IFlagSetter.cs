/*
 * Declares one method that receives a boolean value.
 */
namespace FlagSetters;

public interface IFlagSetter
{
    void SetFlag(bool value);
}

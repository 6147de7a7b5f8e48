/*
 * Declares one parameterless method that returns a resolved name as a string.
 */
namespace NameAccessors
{
    public interface INameAccessor
    {
        string ResolveName();
    }
}

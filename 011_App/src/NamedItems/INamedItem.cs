/*
 * Declares a contract for objects that report a name through GetName.
 */
namespace NamedItems;

public interface INamedItem
{
    string GetName();
}

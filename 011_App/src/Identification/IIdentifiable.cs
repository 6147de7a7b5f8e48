/*
 * Declares a single method that returns an identifier as a string.
 */
namespace Identification
{
    public interface IIdentifiable
    {
        string GetIdentifier();
    }
}

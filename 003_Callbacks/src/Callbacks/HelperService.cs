/*
 * Defines a callback signature that receives all its values as one object array.
 */
namespace Callbacks
{
    /// <summary>
    /// Handlers read values by position, so caller and handler must agree on their order and types.
    /// </summary>
    public delegate void ArgumentsHandler(object[] args);
}

/*
 * Declares a callback type that receives its arguments as an untyped object array.
 */
namespace Callbacks
{
    public delegate void ServiceCallback(object[] args);
}

/*
 * Declares a callback contract with one parameterless, result-less Invoke method.
 */
namespace Callbacks;

public interface IActionCallback
{
    void Invoke();
}

/*
 * Exposes a callback of one type and raises an event when it changes.
 */
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;

namespace Callbacks
{
  public interface ICallbackHolder<TCallback>
  {
    TCallback Callback { get; }

    event System.EventHandler OnCallbackChanged;
  }
}

/*
 * Declares a generic value holder whose changes are signalled to added handlers.
 */
using System;

namespace App.Ipc
{
    public interface IHolder<T>
    {
        T GetValue();
        void AddChangedHandler(EventHandler handler);
        void RemoveChangedHandler(EventHandler handler);
    }
}

using System;

namespace ValueSources
{
    /// <summary>
    /// A readable value with change notification; handlers are added and removed explicitly.
    /// </summary>
    public interface IValueSource<T>
    {
        T Value { get; }
        void AddValueChanged(EventHandler handler);
        void RemoveValueChanged(EventHandler handler);
    }
}

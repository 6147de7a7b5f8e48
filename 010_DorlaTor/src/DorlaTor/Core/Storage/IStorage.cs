namespace DorlaTor.Core.Storage
{
    /// <summary>Keeps one item of a type: Load returns what Save stored.</summary>
    public interface IStorage<T>
    {
        T Load();

        void Save(T item);
    }
}

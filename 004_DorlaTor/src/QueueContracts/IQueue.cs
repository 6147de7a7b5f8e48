/*
 * Internal generic queue contract with try-style enqueue and dequeue.
 */
using DorlaTor.ViewModel.ExternalModulesWrappers;

namespace QueueContracts
{
    internal interface IQueue<T>
    {
        bool TryEnqueue2(T item);
        bool TryDequeue2(out T prop);
    }
}

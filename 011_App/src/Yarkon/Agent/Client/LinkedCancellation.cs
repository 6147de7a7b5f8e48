using System;
using System.Threading;

namespace Yarkon.Agent.Client
{
    /// <summary>
    /// A token that is cancelled when any of the given tokens is; disposing it releases the link.
    /// </summary>
    public sealed class LinkedCancellation : IDisposable
    {
        private readonly CancellationTokenSource _source;

        private LinkedCancellation(CancellationTokenSource source)
        {
            _source = source;
        }

        public static LinkedCancellation Create(params CancellationToken[] tokens)
        {
            return new LinkedCancellation(CancellationTokenSource.CreateLinkedTokenSource(tokens));
        }

        public static explicit operator CancellationToken(LinkedCancellation linked)
        {
            return linked._source.Token;
        }

        public void Dispose()
        {
            _source.Dispose();
        }
    }
}

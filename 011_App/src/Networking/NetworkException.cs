/*
 * Wraps a failed network call, reusing the inner exception's message, and carries two flags the
 * event sender reads to choose how long to wait before retrying.
 */
using System;

namespace Networking
{
    public class NetworkException : Exception
    {
        private readonly bool _isRateLimited;
        private readonly bool _isTemporary;
        public bool IsRateLimited() => _isRateLimited;
        public bool IsTemporary() => _isTemporary;

        public NetworkException(Exception innerException, bool isRateLimited, bool isTemporary)
            : base(innerException?.Message, innerException)
        {
            _isRateLimited = isRateLimited;
            _isTemporary = isTemporary;
        }
    }
}

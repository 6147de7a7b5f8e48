/*
 * Carries the outcome of an asynchronous connection attempt. It holds the error, cancellation and
 * user-state fields of AsyncCompletedEventArgs, plus the resulting TunnelHandle and two flags
 * marking a retry and a final attempt, all set once in the constructor.
 */
using System.ComponentModel;

namespace AsyncOperationArgs
{
    public class ConnectionCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly TunnelHandle _handle;
        private readonly bool _isRetry;
        private readonly bool _isFinal;

        public ConnectionCompletedEventArgs(TunnelHandle handle, System.Exception error, bool cancelled,
            bool isRetry, bool isFinal, object userState)
            : base(error, cancelled, userState)
        {
            _handle = handle;
            _isRetry = isRetry;
            _isFinal = isFinal;
        }

        public TunnelHandle Handle => _handle;

        public bool GetIsRetry() { return _isRetry; }

        public bool GetIsFinal() { return _isFinal; }
    }
}

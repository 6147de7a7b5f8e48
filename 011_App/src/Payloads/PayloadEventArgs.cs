using System;

namespace Payloads
{
    /// <summary>
    ///     Event Args that carry a result payload.
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class PayloadEventArgs : System.EventArgs
    {
        /// <summary>
        /// The payload reference is stored without a null check, so handlers must allow for a null
        /// result.
        /// </summary>
        private readonly ResultData payload;

        public PayloadEventArgs(ResultData payload)
        {
            this.payload = payload;
        }

        public ResultData GetPayload()
        {
            return payload;
        }
    }
}

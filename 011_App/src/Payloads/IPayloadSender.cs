/*
 * Declares a sender whose JObject argument is optional and defaults to null.
 */
using Newtonsoft.Json.Linq;

namespace Payloads
{
    public interface IPayloadSender
    {
        void SendPayload(JObject configurationMetaData = null);
    }
}

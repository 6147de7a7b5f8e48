using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace DorlaTor.Core.Security
{
    /// <summary>
    /// The root certificates bundled with the agent that the China probe endpoints must chain to,
    /// for the active environment.
    /// </summary>
    public interface IChinaProbeTrustAnchors
    {
        /// <summary>
        /// Empty when no root is bundled for the active environment; the probe then rejects every
        /// endpoint.
        /// </summary>
        IReadOnlyList<X509Certificate2> GetAnchors();
    }
}

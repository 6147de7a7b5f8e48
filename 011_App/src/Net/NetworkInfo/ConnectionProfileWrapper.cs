/*
 * Adapts a Windows connection profile to the listing-provider interface, exposing its network
 * names as the listed names and its adapter ID in braces as the source.
 */
using System;
using System.Collections.Generic;
using Windows.Networking.Connectivity;
using Listing.Providers;

namespace Net.NetworkInfo
{
    public class ConnectionProfileWrapper : IListingProvider
    {
        private readonly ConnectionProfile _profile;

        public ConnectionProfileWrapper(ConnectionProfile profile)
        {
            _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        }

        public IReadOnlyList<string> GetListedNames() => this._profile.GetNetworkNames();

        public string GetListingSource()
        {
            if (this._profile == null)
                return null;
            // A profile without a network adapter yields null rather than throwing.
            if (this._profile.NetworkAdapter == null)
                return null;
            // Wraps the ID in braces; if the text already had braces, the following checks drop
            // the doubled one at either end.
            string adapterId = "{" + this._profile.NetworkAdapter.NetworkAdapterId.ToString() + "}";
            if (adapterId.StartsWith("{{"))
                adapterId = adapterId.Substring(1);
            if (adapterId.EndsWith("}}"))
                adapterId = adapterId.Substring(0, adapterId.Length - 1);
            return adapterId;
        }
    }
}

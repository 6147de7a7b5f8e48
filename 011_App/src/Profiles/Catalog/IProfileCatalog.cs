using System;
using System.Collections.Generic;
using ProbeEndpoints;

namespace Profiles.Catalog;

public interface IProfileCatalog : IDisposable
{
    bool GetIsLoaded();

    string GetCatalogName();

    /// <summary>
    /// Load and Refresh return a bool result; check it before calling GetProfiles.
    /// </summary>
    bool LoadProfiles();

    bool RefreshProfiles();

    IReadOnlyList<ProbeEndpoint> GetProfiles();

    bool HasStateTransition();
}

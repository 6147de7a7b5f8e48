/*
 * Describes a product by its full name, its updater parameters and a read-only set of feature flag
 * strings.
 */
using DorlaTor.Core.Updater;
using System.Collections.Generic;

namespace ProductUpdates
{
    public interface IProductInfo
    {
        string ProductFullName { get; }

        UpdaterParams UpdaterParams();

        IReadOnlySet<string> FeatureFlags();
    }
}

/*
 * Supplies a read-only list of names plus a string naming their source.
 */
using System.Collections.Generic;

namespace Listing.Providers;

public interface IListingProvider
{
    IReadOnlyList<string> GetListedNames();

    string GetListingSource();
}

/*
 * Contract for getting the members of a named group as a read-only list of strings.
 */
using System.Collections.Generic;

namespace App.Lookup;

public interface IGroupLookup
{
    IReadOnlyList<string> GetMembers(string groupName);
}

/*
 * Declares a contract that maps one input string to read-only strings.
 */
using System.Collections.Generic;


namespace Lookup
{
    public interface ITagResolver
    {
        IReadOnlyList<string> ResolveTags(string input);
    }
}

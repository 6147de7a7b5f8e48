/*
 * Declares an empty internal class with no members or behavior.
 */
using System.Runtime.CompilerServices;

namespace Placeholders
{
    internal class ReservedPlaceholder
    {
    }
}

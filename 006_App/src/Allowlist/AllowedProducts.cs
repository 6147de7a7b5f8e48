/*
 * Holds a fixed list of product names and checks whether a given name is on it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Allowlist
{
	internal static class AllowedProducts
	{
		internal static readonly IReadOnlyList<string> ProductNames = new List<string>
		{
			"Perimeter 81",
			"Harmony SASE"
		};

		/// <summary>
		/// A null name returns false before the lookup, and matching is exact and case-sensitive.
		/// </summary>
		internal static bool IsAllowedProduct(string name) => name != null && ProductNames.Contains(name);
	}
}

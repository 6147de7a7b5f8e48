/*
 * Declares a single accessor that implementers use to expose a name.
 */
using System.Runtime.CompilerServices;

namespace Naming;

public interface INamed
{
	[SpecialName]
	string GetName();
}

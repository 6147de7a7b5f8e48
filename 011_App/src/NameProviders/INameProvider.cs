/*
 * Declares a single method that supplies a display name string.
 */
namespace NameProviders
{
	public interface INameProvider
	{
		string GetDisplayName();
	}
}

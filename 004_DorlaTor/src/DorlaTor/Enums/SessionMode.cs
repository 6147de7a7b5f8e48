/*
 * Session modes; the only member, Normal, has the explicit value 2.
 */
namespace DorlaTor.Enums
{
	public enum SessionMode
	{
		Normal = 2
	}
}

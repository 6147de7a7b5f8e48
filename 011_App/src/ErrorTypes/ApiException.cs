/*
 * Defines an API exception that passes an optional guid string to ApiExceptionBase.
 */
namespace ApiErrors
{
	public class ApiException : ApiExceptionBase
	{
		public ApiException(string guid = null)
			: base(guid)
		{
		}
	}
}

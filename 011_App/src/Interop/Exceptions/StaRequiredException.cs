/*
 * Exception reporting that the caller must run on a single-threaded apartment thread; it keeps the
 * underlying failure as its inner exception.
 */
namespace Interop.Exceptions
{
    public class StaRequiredException : System.Exception
    {
        public StaRequiredException(System.Exception innerException) 
            : base("This library requires use of a single-threaded apartment. Decorate your main method with the [STAThread] attribute. See http://msdn.microsoft.com/en-gb/library/windows/desktop/ms680112(v=vs.85).aspx for more documentation", innerException)
        {
        }
    }
}

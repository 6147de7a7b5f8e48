/*
 * A SwgErrorException subtype that only forwards its optional message to the base.
 */
using DorlaTor.Core.SwgAlwaysOn.Exceptions;

namespace App.Exceptions.Wrappers
{
    public class FailureException : SwgErrorException
    {
        public FailureException(string message = null) : base(message)
        {

        }
    }

}

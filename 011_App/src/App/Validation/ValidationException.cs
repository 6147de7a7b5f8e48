/*
 * A SwgInvalidInputException subtype that only forwards its optional message to the base.
 */
using DorlaTor.Core.SwgAlwaysOn.Exceptions;

namespace App.Validation
{
    public class ValidationException : SwgInvalidInputException
    {
        public ValidationException(string message = null) : base(message)
        {

        }
    }
}

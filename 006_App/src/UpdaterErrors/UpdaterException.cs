/*
 * Exception type carrying only a message, for update errors.
 */
using System;

namespace UpdaterErrors
{
    public class UpdaterException: Exception
    {
        public UpdaterException(string message): base(message)
        {
        }
    }
}

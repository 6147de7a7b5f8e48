/*
 * Declares a message-only exception type built on System.Exception.
 */
namespace Processing.Errors {

    public class ProcessingException : System.Exception {

        /// <summary>
        /// The message is passed unchanged to the base constructor.
        /// </summary>
        public ProcessingException(string message) : base(message) {
        }
    }
}

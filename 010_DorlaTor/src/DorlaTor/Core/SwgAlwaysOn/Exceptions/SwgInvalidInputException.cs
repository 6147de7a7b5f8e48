namespace DorlaTor.Core.SwgAlwaysOn.Exceptions
{
    /// <summary>
    /// The SWG module refused its input.
    /// </summary>
    public class SwgInvalidInputException : SwgStateException
    {
        public SwgInvalidInputException(string message = null) : base(message)
        {
        }
    }
}

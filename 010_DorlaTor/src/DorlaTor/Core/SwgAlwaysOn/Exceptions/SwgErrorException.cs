namespace DorlaTor.Core.SwgAlwaysOn.Exceptions
{
    /// <summary>
    /// An error state of the SWG module.
    /// </summary>
    public class SwgErrorException : SwgStateException
    {
        public SwgErrorException(string message = null) : base(message)
        {
        }
    }
}

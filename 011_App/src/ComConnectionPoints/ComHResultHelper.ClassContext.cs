namespace HResultHelpers
{
    public static partial class ComHResultHelper
    {
        /// <summary>
        /// CLSCTX values for CoCreateInstance; only the in-process server is asked for.
        /// </summary>
        public enum ClassContext : uint
        {
            CLSCTX_INPROC_SERVER = 0x1,
        }
    }
}

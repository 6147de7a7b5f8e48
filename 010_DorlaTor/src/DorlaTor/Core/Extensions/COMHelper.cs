namespace DorlaTor.Core.Extensions
{
    /// <summary>HRESULT arithmetic (the winerror.h macros) and interface queries on COM objects.</summary>
    public static class COMHelper
    {
        private const int SEVERITY_SUCCESS = 0;
        private const int SEVERITY_ERROR = 1;

        public static bool SUCCEEDED(int hresult)
        {
            return hresult >= 0;
        }

        public static int HRESULT_FACILITY(int hresult)
        {
            return (hresult >> 16) & 0x1FFF;
        }

        public static int Make_S_HRESULT(int facility, int code)
        {
            return MAKE_HRESULT(SEVERITY_SUCCESS, facility, code);
        }

        public static int Make_E_HRESULT(int facility, int code)
        {
            return MAKE_HRESULT(SEVERITY_ERROR, facility, code);
        }

        /// <summary>
        /// The object as the interface, or default when it does not implement it; for a COM
        /// object the runtime asks it through QueryInterface.
        /// </summary>
        public static T QueryInterface<T>(object comObject)
        {
            return comObject is T result ? result : default;
        }

        private static int MAKE_HRESULT(int severity, int facility, int code)
        {
            return (severity << 31) | (facility << 16) | (code & 0xFFFF);
        }
    }
}

using System.Runtime.InteropServices;

namespace pm.api.constants
{
    /// <summary>
    /// Provides a set of static methods and constants for working with Windows HRESULT values.
    /// </summary>
    /// <remarks>
    /// The HRESULT class includes methods for combining, parsing, and evaluating HRESULT values according
    /// to Windows error and status reporting conventions. It also defines commonly used HRESULT codes, such as PM_S_OK
    /// and PM_E_FAIL, for use in COM and Windows API interop scenarios.
    /// </remarks>
    public static class HRESULT
    {
        private const int SEVERITY_BIT = 31;
        private const int FACILITY_BIT = 16;
        private const int SEVERITY_MASK = 0x1;
        private const int FACILITY_MASK = 0x1FFF;
        private const int SEVERITY_SUCCESS = 0;
        private const int SEVERITY_FAILURE = 1;
        public static readonly int PM_S_OK = 0;
        /// <summary>
        /// S_FALSE has severity 0, so PM_HR_FAILURE treats it as success.
        /// </summary>
        public static readonly int S_FALSE = 1;
        public static readonly int PM_E_FAIL = PM_E_HRESULT(1);
        public static readonly int PM_E_INVALID_PARAM = PM_E_HRESULT(2);
        public static readonly int PM_E_ALREADY_INITIALIZED = PM_E_HRESULT(3);
        public static readonly int PM_E_NOT_INITIALIZED = PM_E_HRESULT(4);
        public static readonly int PM_E_ALREADY_ACTIVE = PM_E_HRESULT(5);
        public static readonly int PM_E_NOT_ACTIVE = PM_E_HRESULT(6);
        public static readonly int PM_E_BUFFER_TOO_SMALL = PM_E_HRESULT(7);
        public static readonly int PM_E_NO_DATA = PM_E_HRESULT(8);
        public static readonly int PM_E_CANCELLED = PM_E_HRESULT(9);


        public const int PM_FACILITY = 842;

        // Make an HRESULT value. Similar to Windows MAKE_HRESULT macro
        private static int MAKE_HRESULT([In] int severity, [In] int facility, [In] int code)
        {
            // Severity goes in bit 31, the facility in bits 16 to 28 and the code in the low bits.
            // For example, PM_E_FAIL is (1<<31)|(842<<16)|1.
            return (severity << SEVERITY_BIT) | (facility << FACILITY_BIT) | code;
        }

        // Extract the severity value from an HRESULT value.
        private static int HRESULT_SEVERITY([In] int value)
        {
            // The mask strips the sign extension from the arithmetic shift, so negative HRESULTs
            // give 1.
            return ((value) >> SEVERITY_BIT) & SEVERITY_MASK;
        }

        // Extract the facility value from an HRESULT value.
        private static int HRESULT_FACILITY([In] int value)
        {
            return ((value) >> FACILITY_BIT) & FACILITY_MASK;
        }

        // Check if the given HRESULT is a success code.
        private static bool HRESULT_SUCCESS([In] int value)
        {
            return HRESULT_SEVERITY(value) == SEVERITY_SUCCESS;
        }

        // Check if the given HRESULT is a failure code.
        private static bool HRESULT_FAILURE([In] int value)
        {
            return HRESULT_SEVERITY(value) == SEVERITY_FAILURE;
        }

        // Check if the given HRESULT is from our facility.
        public static bool IsPmHResult([In] int value)
        {
            return HRESULT_FACILITY(value) == PM_FACILITY;
        }

        // Generate an HRESULT value for the given code and severity.
        public static int PM_HRESULT([In] int code, [In] int severity)
        {
            return MAKE_HRESULT(severity, PM_FACILITY, code);
        }

        // Generate successful HRESULT value for the given code.
        public static int PM_S_HRESULT([In] int code)
        {
            return PM_HRESULT(code, SEVERITY_SUCCESS);
        }

        // Generate failure HRESULT value for the given code.
        public static int PM_E_HRESULT([In] int code)
        {
            return PM_HRESULT(code, SEVERITY_FAILURE);
        }

        /// Check if the given HRESULT is a success code.
        public static bool PM_HR_SUCCESS([In] int value)
        {
            return HRESULT_SUCCESS(value);
        }

        // Check if the given HRESULT is a failure code.
        public static bool PM_HR_FAILURE([In] int value)
        {
            return HRESULT_FAILURE(value);
        }
    }

}

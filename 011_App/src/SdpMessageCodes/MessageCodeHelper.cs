/*
 * Packs and unpacks 32-bit message codes. Bit 31 holds a direction (0 for request, 1 for
 * response), bits 16 and up hold a kind that is read back through a 13-bit mask, and the low bits
 * hold a code number. Every code built here uses the fixed service kind 826. The public predicates
 * decode an incoming code's kind and direction to classify it. The named accessors return prebuilt
 * codes for requests 1–2 and responses 1–9.
 */
namespace SdpMessageCodes
{
    public static class MessageCodeHelper
    {
        private static int ComposeCode([System.Runtime.InteropServices.In] int direction, [System.Runtime.InteropServices.In] int kind, [System.Runtime.InteropServices.In] int code)
        {
            // The fields are OR'd without masking, so the code must stay below 65536 to keep it
            // out of the kind bits. For direction 1, kind 826 and code 3: 1 << 31 is int.MinValue,
            // and 826 << 16 is 54132736, so the result is -2093350909.
            return direction << 31 | kind << 16 | code;
        }

        [System.Runtime.CompilerServices.SpecialName]
        private static int RequestDirection()
        {
            return 0;
        }

        [System.Runtime.CompilerServices.SpecialName]
        private static int ResponseDirection()
        {
            return 1;
        }

        private static int GetDirection([System.Runtime.InteropServices.In] int messageCode)
        {
            // Casting to uint makes the shift logical, so a set sign bit reads back as 1 rather
            // than -1.
            return (int) ((uint) messageCode >> 31 & 1U);
        }

        private static int GetKind([System.Runtime.InteropServices.In] int messageCode)
        {
            // The 8191 mask keeps 13 bits (16–28), so bits 29 and 30 are ignored when reading the
            // kind; 826 fits within this range.
            return (int) ((uint) messageCode >> 16 & 8191U);
        }

        private static bool IsRequest([System.Runtime.InteropServices.In] int messageCode)
        {
            return MessageCodeHelper.GetDirection(messageCode) == MessageCodeHelper.RequestDirection();
        }

        private static bool IsResponse([System.Runtime.InteropServices.In] int messageCode)
        {
            // Direction is a single bit, so every code is either a request or a response.
            return MessageCodeHelper.GetDirection(messageCode) == MessageCodeHelper.ResponseDirection();
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static int ServiceKind()
        {
            return 826;
        }

        public static bool IsServiceKind([System.Runtime.InteropServices.In] int messageCode)
        {
            // Only the kind bits are compared; the direction and code number do not affect the
            // result.
            return MessageCodeHelper.GetKind(messageCode) == MessageCodeHelper.ServiceKind();
        }

        public static int BuildCode([System.Runtime.InteropServices.In] int code, [System.Runtime.InteropServices.In] int direction)
        {
            // The argument order is code then direction, the reverse of ComposeCode, which takes
            // direction, kind, code.
            return MessageCodeHelper.ComposeCode(direction, MessageCodeHelper.ServiceKind(), code);
        }

        public static int BuildRequestCode([System.Runtime.InteropServices.In] int code)
        {
            return MessageCodeHelper.BuildCode(code, MessageCodeHelper.RequestDirection());
        }

        public static int BuildResponseCode([System.Runtime.InteropServices.In] int code)
        {
            return MessageCodeHelper.BuildCode(code, MessageCodeHelper.ResponseDirection());
        }

        public static bool IsServiceRequest([System.Runtime.InteropServices.In] int messageCode)
        {
            // A code must match both the service kind and the request direction, so a response
            // with kind 826 returns false.
            return MessageCodeHelper.IsServiceKind(messageCode) && MessageCodeHelper.IsRequest(messageCode);
        }

        public static bool IsServiceResponse([System.Runtime.InteropServices.In] int messageCode)
        {
            return MessageCodeHelper.IsServiceKind(messageCode) && MessageCodeHelper.IsResponse(messageCode);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static int NoneValue()
        {
            // Zero decodes as request direction with kind 0, so IsServiceRequest and
            // IsServiceResponse both return false for it.
            return 0;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static int RequestCodeOne()
        {
            // Evaluates to 826 << 16 | 1, which is 54132737.
            return MessageCodeHelper.BuildRequestCode(1);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static int RequestCodeTwo()
        {
            return MessageCodeHelper.BuildRequestCode(2);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static int ResponseCodeOne()
        {
            // The direction bit is the sign bit, so every response code is a negative int; this
            // one is -2093350911.
            return MessageCodeHelper.BuildResponseCode(1);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static int ResponseCodeTwo()
        {
            return MessageCodeHelper.BuildResponseCode(2);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static int ResponseCodeThree()
        {
            return MessageCodeHelper.BuildResponseCode(3);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static int ResponseCodeFour()
        {
            return MessageCodeHelper.BuildResponseCode(4);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static int ResponseCodeFive()
        {
            return MessageCodeHelper.BuildResponseCode(5);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static int ResponseCodeSix()
        {
            return MessageCodeHelper.BuildResponseCode(6);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static int ResponseCodeSeven()
        {
            return MessageCodeHelper.BuildResponseCode(7);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static int ResponseCodeEight()
        {
            return MessageCodeHelper.BuildResponseCode(8);
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static int ResponseCodeNine()
        {
            return MessageCodeHelper.BuildResponseCode(9);
        }
    }
}

/*
 * Declares an exception that carries an ErrorCode, defaulting to ERROR_GENERIC, and a static list
 * of product names with an exact-match lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorlaTor.Core.Updater;

namespace Exceptions
{
    public class ErrorCodeException : Exception
    {
        private readonly ErrorCode _errorCode;
        public ErrorCode GetErrorCode() => _errorCode;

        public ErrorCodeException(string message, ErrorCode errorCode = ErrorCode.ERROR_GENERIC) : base(message)
        {
            _errorCode = errorCode;
        }
    }
}

namespace ProductCatalog
{
    static class KnownProducts
    {
        internal static readonly IReadOnlyList<string> ProductNames =
        [
            "Perimeter 81",
            "Harmony SASE"
        ];

        internal static readonly IReadOnlyList<string> ProductKeyword =
        [
            "Zenrora"
        ];

        internal static bool IsKnownProduct(string name)
        {
            // Contains uses default string equality, which is ordinal and case-sensitive, so a
            // name differing only in case is not known; null returns false.
            return name != null && ProductNames.Contains(name);
        }
    }
}

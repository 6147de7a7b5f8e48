using System;

namespace Errors
{
    /// <summary>
    /// Exception that also carries a detail text, read and written through GetDetail and SetDetail.
    /// </summary>
    public class DpcException : Exception
    {
        private string? detail;

        public DpcException()
        {
        }

        /// <summary>
        /// The device posture check's message, kept as the detail the sign-in error shows.
        /// </summary>
        public DpcException(string detail) : base(detail)
        {
            this.detail = detail;
        }

        public string GetDetail()
        {
            return detail;
        }

        public void SetDetail(string value)
        {
            detail = value;
        }
    }
}

namespace DorlaTor.Core.API
{
    /// <summary>
    /// One support phone number and the country it serves.
    /// </summary>
    public class SupportPhoneEntry
    {
        public string Country { get; set; }

        public string Phone { get; set; }
    }
}

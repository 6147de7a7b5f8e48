namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// The web API's answer to the locations request.
    /// </summary>
    public class LocationResponse
    {
        public Location[] Locations { get; set; }
    }
}

namespace CategoryResolution
{
    /// <summary>
    /// The "cats resolver" object of the web-filtering profile (ProfileData.UserProfile); the agent
    /// reads none of its values.
    /// </summary>
    public class CatsResolverSettings
    {
    }
}

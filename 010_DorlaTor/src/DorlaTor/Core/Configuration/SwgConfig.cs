namespace DorlaTor.Core.Configuration
{
    /// <summary>
    /// The user's secure web gateway state: whether it is on and the last rules the backend gave.
    /// </summary>
    public class SwgConfig : ConfigBase
    {
        public bool IsEnabled { get; set; }

        public string Rules { get; set; }
    }
}

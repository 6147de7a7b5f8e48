namespace FireflyConfiguration
{
    /// <summary>
    /// Places the engine settings under a top-level "firefly" key in the config JSON.
    /// </summary>
    public class FireflyRoot
    {
        private fsgC2YwT582qjln1HrH.xdVQbTwCKe2NH8dtFGq firefly;

        [Newtonsoft.Json.JsonPropertyAttribute("firefly")]
        public fsgC2YwT582qjln1HrH.xdVQbTwCKe2NH8dtFGq Firefly
        {
            get
            {
                return this.firefly;
            }
            set
            {
                this.firefly = value;
            }
        }
    }
}

/*
 * Wraps one FireflyOptions object under the JSON key "firefly", the root shape that
 * UrlFilteringService serializes in BuildConfigJson.
 */
namespace FireflyConfiguration
{
    public class FireflyRoot
    {
        private FireflyLibrary.FireflyOptions firefly;

        [Newtonsoft.Json.JsonPropertyAttribute("firefly")]
        public FireflyLibrary.FireflyOptions Firefly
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

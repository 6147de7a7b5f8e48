/*
 * A JSON wrapper that carries one smart widget payload under the "smartNotification" property,
 * read and written by Newtonsoft.Json through the public property.
 */
using Newtonsoft.Json;

using DorlaTor.Core.WebApiInterface;

namespace SmartNotification
{
    public class SmartNotificationModel
    {
        private SmartWidgetData smartNotification;

        [JsonProperty("smartNotification")]
        public SmartWidgetData SmartNotification
        {
            get
            {
                return smartNotification;
            }
            set
            {
                smartNotification = value;
            }
        }
    }
}

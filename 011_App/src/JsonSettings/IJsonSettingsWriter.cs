using Newtonsoft.Json.Linq;

namespace JsonSettings
{
    /// <summary>
    /// A channel-state handler as the state machine sees it: it is handed the state's JSON data
    /// (StateHandlers.Base.StateHandlerBase implements it; StateHandlers.Registry.StateHandlerRegistry returns it).
    /// </summary>
    public interface IJsonSettingsWriter
    {
        void Write(JObject data = null);
    }
}

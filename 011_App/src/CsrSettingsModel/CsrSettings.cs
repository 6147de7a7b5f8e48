/*
 * Wraps a CsrParameters object so it reads and writes under the JSON key "csr params".
 */
using CsrParametersModel;
using Newtonsoft.Json;

namespace CsrSettingsModel
{
    public class CsrSettings
    {
        private CsrParameters csrParams;
        [JsonProperty("csr params")]
        public CsrParameters CsrParams { 
            get => csrParams; 
            set => csrParams = value; 
        }
    }
}

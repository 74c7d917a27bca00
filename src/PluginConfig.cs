/*
 * Holds the four settings read from param.json; Worker trims them, strips trailing slashes from
 * the base URL and rejects any that are blank.
 */
using Newtonsoft.Json;

namespace EvmeRia
{
    public class PluginConfig
    {
        [JsonProperty("BaseUrlzoomrad")]
        public string? BaseUrlzoomrad { get; set; }

        [JsonProperty("ApiKey")]
        public string? ApiKey { get; set; }

        [JsonProperty("SecretKey")]
        public string? SecretKey { get; set; }

        [JsonProperty("MerchantId")]
        public string? MerchantId { get; set; }
    }
}

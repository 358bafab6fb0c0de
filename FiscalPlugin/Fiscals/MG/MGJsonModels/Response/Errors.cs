/*
 * Model of a device error reply shaped {"err":{"e":...}}; SendRequest deserializes it when
 * IsErrorAnswer matches and passes it to MGErrors for a description.
 */
using Newtonsoft.Json;

namespace FiscalPlugin.Fiscals.MG.MGJsonModels.Response
{

    public class ErrorRoot
    {
        [JsonProperty("err", NullValueHandling = NullValueHandling.Ignore)]
        public Error Error { get; set; }
    }

    public class Error
    {
        [JsonProperty("e")]
        public string ErrorCode { get; set; }

        /// <summary>
        /// Stays 0 when the reply has no line key.
        /// </summary>
        [JsonProperty("line", NullValueHandling = NullValueHandling.Ignore)]
        public int LineNumber { get; set; }

        [JsonProperty("f", NullValueHandling = NullValueHandling.Ignore)]
        public object ErrorObject { get; set; }

        [JsonProperty("p", NullValueHandling = NullValueHandling.Ignore)]
        public int[] ErorParam { get; set; }
    }
}

/*
 * Model of the state reply: GetCashRegisterResult reads Serial, CurrZ, CurrDi and ChkId,
 * GetCashRegisterStatus reads BegSmen, and GetSerialNumber reads Serial. Each property maps to the
 * device's key in that key's own case.
 */
using Newtonsoft.Json;

namespace FiscalPlugin.Fiscals.MG.MGJsonModels.Response
{
    public class State
    {

        [JsonProperty("model")]
        public string Model { get; set; }


        [JsonProperty("name")]
        public string Name { get; set; }


        [JsonProperty("serial")]
        public string Serial { get; set; }


        [JsonProperty("FN")]
        public string Fn { get; set; }


        [JsonProperty("time")]
        public long Time { get; set; }


        [JsonProperty("chkId")]
        public int ChkId { get; set; }


        [JsonProperty("JrnTime")]
        public long JrnTime { get; set; }


        [JsonProperty("currZ")]
        public int CurrZ { get; set; }


        [JsonProperty("IsWrk")]
        public long IsWrk { get; set; }


        /// <summary>
        /// GetCashRegisterStatus passes this unchanged as SessionStatus.
        /// </summary>
        [JsonProperty("BegSmen")]
        public int BegSmen { get; set; }


        [JsonProperty("Fiscalization")]
        public long Fiscalization { get; set; }


        [JsonProperty("FskMode")]
        public long FskMode { get; set; }


        [JsonProperty("CurrDI")]
        public int CurrDi { get; set; }


        [JsonProperty("ID_SAM")]
        public long IdSam { get; set; }


        [JsonProperty("ID_DEV")]
        public long IdDev { get; set; }


        [JsonProperty("OstWrkTime")]
        public long OstWrkTime { get; set; }


        [JsonProperty("NPrLin")]
        public long NPrLin { get; set; }


        [JsonProperty("voltage_acc")]
        public long VoltageAcc { get; set; }


        [JsonProperty("voltage_ext")]
        public long VoltageExt { get; set; }


        /// <summary>
        /// Entries stay untyped objects; their shape is not modelled.
        /// </summary>
        [JsonProperty("err")]
        public object[] Err { get; set; }
    }


}

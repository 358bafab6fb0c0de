/*
 * Holds a decoded configuration answer. The base constructor slices the raw text into the five
 * string properties, in reflection order, by their widths of 10, 10, 36, 8 and 6 characters, so
 * the properties use the first 70 characters.
 */
namespace FiscalPlugin.Fiscals.Maria.Answer
{
    [global::FiscalPlugin.PacketAttributes.FullRawClassLength((148))]
    public class CONF : MariaBaseDataPiece
    {
        [PacketAttributes.ParameterRawLength(10)]
        public string ZN { get; set; }

        [PacketAttributes.ParameterRawLength(10)]
        public string RN { get; set; }

        [PacketAttributes.ParameterRawLength(36)]
        public string CompanyName { get; set; }

        [PacketAttributes.ParameterRawLength(8)]
        public string CurrentDate { get; set; }

        [PacketAttributes.ParameterRawLength(6)]
        public string CurrentTime { get; set; }

        public CONF(string rawData) : base(rawData) { }
        /// <summary>
        /// Returns ZN as sliced, with any padding inside its 10 characters kept.
        /// </summary>
        public string GetFactoryNumber()
        {
            return this.ZN;
        }
    }
}

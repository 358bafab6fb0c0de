/*
 * Describes a 51-character device answer with a one-character session-closed flag and a
 * four-character session number.
 */
using FiscalPlugin.PacketAttributes;

namespace FiscalPlugin.Fiscals.Maria.Answer
{
    [FullRawClassLengthAttribute(51)]
    public class ZSTA : MariaBaseDataPiece
    {
        public ZSTA(string rawData) : base(rawData) { }

        [ParameterRawLength(1)]
        public int SessionClosed { get; set; }
        [ParameterRawLength(4)]
        public int SessionNumber { get; set; }
    }
}

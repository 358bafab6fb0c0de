/*
 * Describes a device answer carrying a table of eight tax records, each a fixed 14-character piece
 * with a date, tax number, tax type and fee percent.
 */
using FiscalPlugin.PacketAttributes;
using System;
using System.Collections.Generic;

namespace FiscalPlugin.Fiscals.Maria.Answer
{
    [FullRawClassLengthAttribute(112)]
    public class CNAL : MariaBaseDataPiece
    {
        /// <summary>
        /// Eight records of 14 characters give the 112 characters declared for the whole answer.
        /// </summary>
        [ListRawParametersAttribute(8)]
        public List<TaxRecord> taxRecords { get; set; } = new List<TaxRecord>(8);
        public CNAL(string rawData) : base(rawData)
        {

        }

        [FullRawClassLengthAttribute(14)]
        public class TaxRecord : MariaBaseDataPiece
        {
            public TaxRecord(string rawData) : base(rawData)
            {

            }
            /// <summary>
            /// The field widths 8 + 1 + 1 + 4 add up to 14, the declared length of one record.
            /// </summary>
            [ParameterRawLength(8)]
            public DateTime createdDate { get; set; }
            [ParameterRawLength(1)]
            public byte taxNumber { get; set; }
            [ParameterRawLength(1)]
            public byte taxType { get; set; }
            [ParameterRawLength(4)]
            public decimal taxFeePercent { get; set; }

        }
    }
}

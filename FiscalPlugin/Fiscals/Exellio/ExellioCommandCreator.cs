/*
 * Builds the request packets for an Exellio fiscal register, one method per operation, each
 * returning a new ExellioSimplePacket tagged with a command identifier and the current number from
 * the shared sequencer. Text and amounts go into the data area as Windows-1251 bytes, with numbers
 * formatted in en-US style so the decimal separator is a dot. SetSequencer must run before any
 * packet builder is called, because each builder reads sequencer.Sequence; ExellioCommandHandler
 * does this in its constructor and advances the number after each reply. These methods only
 * assemble bytes, and sending, reading and error handling happen in the handler's SendRequest.
 */
using FiscalPlugin.HandlersProperties;
using FiscalPlugin.PacketInfo;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FiscalPlugin.Fiscals.Exellio
{
    public class ExellioCommandCreator : CommandCreatorBase, ISequenable
    {
        /// <summary>
        /// Maps a numeric tax id from 1 to 7 to the letter written into an article definition;
        /// AddPluSimple looks it up with Convert.ToInt32(sale.TaxId), so an id with no entry throws
        /// KeyNotFoundException.
        /// </summary>
        public static Dictionary<int, string> taxes = new Dictionary<int, string>()
        {
            { 1, "А" },
            { 2, "Б" },
            { 3, "В" },
            { 4, "Г" },
            { 5, "Д" },
            { 6, "М" },
            { 7, "Н" }
        };

        /// <summary>
        /// Shared with ExellioCommandHandler, which advances it after each exchange; it stays null
        /// until SetSequencer runs, so building a packet earlier fails with NullReferenceException.
        /// </summary>
        private ExellioPacketSequencer sequencer;
        /// <summary>
        /// The cast means that any IPacketSequencer other than ExellioPacketSequencer throws
        /// InvalidCastException.
        /// </summary>
        public void SetSequencer(IPacketSequencer sequencer) => 
            this.sequencer = (ExellioPacketSequencer) sequencer;

        /// <summary>
        /// Builds the programArticle packet that defines an article (tax letter, code, price and
        /// name) so that SalePluSimple can later sell it by code.
        /// </summary>
        public override ISimplePacket AddPluSimple(ChequeSale sale)
        {
            // Rejects excise-stamped lines whose quantity is fractional or above 6: 2.5 or 7 throw
            // DeviceException while 6 passes. SalePluSimple attaches the stamp only within the
            // same limits.
            if (sale.CommodityMark.IsExciseStamp() && (sale.Amount.Value % decimal.One != decimal.Zero || sale.Amount.Value > 6M))
                throw new DeviceException("Дана модель РРО має такі обмеження для позицій з доданою акцизною маркою:\r\n- дозволено тільки цілу кількість одиниць\r\n- в одному рядку не більше 6 одиниць");
            ExellioSimplePacket sendData = new ExellioSimplePacket(ExellioCmdPacketIdentifier.programArticle, sequencer.Sequence);
            sendData.AddDataArgument(80);
            sendData.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(ExellioCommandCreator.taxes[Convert.ToInt32(sale.TaxId)]));
            sendData.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(sale.Code));
            sendData.AddDataArgument(44);
            sendData.AddDataArgument(49);
            sendData.AddDataArgument(44);
            // When IsCodeInName reports a code in TaricCode, the value from FindCodeInString is
            // added after marker byte 94 as an extra field ahead of the price.
            if (sale.TaricCode.IsCodeInName())
            {
                sendData.AddDataArgument(94);
                sendData.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(sale.TaricCode.FindCodeInString()));
                sendData.AddDataArgument(44);
            }
            // Adding 0.00M forces at least two decimal places and Math.Round (banker's rounding by
            // default) keeps at most two, so 5 is sent as "5.00" and 3.125 as "3.12".
            sendData.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(Math.Round(sale.Price.Value + 0.00M, 2).ToString(CultureInfo.GetCultureInfo("en-US"))));
            sendData.AddDataArgument(44);
            sendData.AddDataArguments(new byte[4] {48, 48, 48, 48});
            sendData.AddDataArgument(44);
            // Long names are split by inserting byte 9 before the 25th character and, above 48
            // characters, again at byte index 49, which is the 49th original character after the
            // first shift. The result is cut to 70 bytes, so an 80-character name sends 68 of its
            // characters.
            if (sale.Name.Length > 24)
            {
                List<byte> bytes = new List<byte>(Encoding.GetEncoding(1251).GetBytes(sale.Name));
                bytes.Insert(24, 9);
                if (sale.Name.Length > 48)
                    bytes.Insert(49, 9);
                sendData.AddDataArguments(bytes.Take(70).ToArray());
            }
            else
                sendData.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(sale.Name));
            return sendData;
        }

        /// <summary>
        /// The cashier name is encoded as-is in Windows-1251, with no length check here.
        /// </summary>
        public override ISimplePacket ChangeCashierName(string cashierName)
        {
            ExellioSimplePacket exellioSimplePacket = new ExellioSimplePacket(ExellioCmdPacketIdentifier.setCashierName, sequencer.Sequence);
            exellioSimplePacket.AddDataArgument(49);
            exellioSimplePacket.AddDataArgument(44);
            exellioSimplePacket.AddDataArguments(new byte[4] { 48, 48, 48, 48 });
            exellioSimplePacket.AddDataArgument(44);
            exellioSimplePacket.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(cashierName));
            return exellioSimplePacket;
        }

        public override ISimplePacket CutPaper() => 
            new ExellioSimplePacket(ExellioCmdPacketIdentifier.cutPaper, sequencer.Sequence);

        /// <summary>
        /// simple selects the short or the full period report command; both dates are written in
        /// ddMMyy form, so their time parts are dropped.
        /// </summary>
        public override ISimplePacket GetPeriodReport(DateTime from, DateTime to, bool simple = false)
        {
            ExellioSimplePacket sendData = new ExellioSimplePacket(simple ? ExellioCmdPacketIdentifier.periodReportSimple : ExellioCmdPacketIdentifier.periodReportFull, sequencer.Sequence);
            sendData.AddDataArguments(new byte[4] { 48, 48, 48, 48 });
            sendData.AddDataArgument(44);
            sendData.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(from.ToString("ddMMyy")));
            sendData.AddDataArgument(44);
            sendData.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(to.ToString("ddMMyy")));
            return sendData;
        }

        public override ISimplePacket GetRTC() => 
            new ExellioSimplePacket(ExellioCmdPacketIdentifier.getTime, sequencer.Sequence);

        /// <summary>
        /// The handler reads the serial number from field 6 of the reply to this request.
        /// </summary>
        public override ISimplePacket GetSerialNumber()
        {
            ExellioSimplePacket exellioSimplePacket = new ExellioSimplePacket(ExellioCmdPacketIdentifier.getSerial, sequencer.Sequence);
            exellioSimplePacket.AddDataArgument(48);
            return exellioSimplePacket;
        }

        public override ISimplePacket GetStatus() => 
            new ExellioSimplePacket(ExellioCmdPacketIdentifier.getStatus, sequencer.Sequence);

        public ISimplePacket GetVersion() => 
            new ExellioSimplePacket(ExellioCmdPacketIdentifier.getVersion, sequencer.Sequence);

        /// <summary>
        /// refund selects the return-receipt command instead of the fiscal one, and the fixed
        /// 18-byte payload is the same for both.
        /// </summary>
        public override ISimplePacket OpenReceipt(bool refund = false)
        {
            ExellioSimplePacket sendData = new ExellioSimplePacket(refund ? ExellioCmdPacketIdentifier.openReturnReceipt : ExellioCmdPacketIdentifier.openFiscalReceipt, sequencer.Sequence);
            sendData.AddDataArguments(new byte[18]
            {
        48,
        48,
        48,
        48,
        49,
        44,
        48,
        48,
        48,
        48,
        44,
        48,
        48,
        48,
        48,
        49,
        44,
        73
            });
            return sendData;
        }

        /// <summary>
        /// Zero sends the command with no data, and GetCashRegisterResult uses that form to read
        /// the drawer sum. A non-zero sum is formatted like prices, so 150 becomes "150.00" and a
        /// negative sum keeps its minus sign.
        /// </summary>
        public override ISimplePacket PayIO(Decimal sum)
        {
            ExellioSimplePacket data = new ExellioSimplePacket(ExellioCmdPacketIdentifier.payInOut, sequencer.Sequence);
            if (sum != Decimal.Zero)
            {
                string sumText = Math.Round(sum + 0.00M, 2).ToString(CultureInfo.GetCultureInfo("en-US"));
                data.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(sumText));
            }
            return data;
        }

        /// <summary>
        /// Adds the payment inside a subTotal command: after byte 9 comes byte 80 for cash or 68
        /// otherwise, followed by the amount.
        /// </summary>
        public override ISimplePacket PaySimple(ChequePayment payment, bool isCash)
        {
            ExellioSimplePacket data = new ExellioSimplePacket(ExellioCmdPacketIdentifier.subTotal, this.sequencer.Sequence);
            data.AddDataArgument(9);
            data.AddDataArgument(isCash ? (byte)80 : (byte)68);
            // Cash amounts are raised to the next 0.1: for 12.34 the remainder is 0.04, so 0.06 is
            // added and "12.40" is sent. The new value is written back into payment.Sum. Non-cash
            // amounts, and amounts whose remainder is not positive, are sent unchanged.
            if (isCash && payment.Sum % 0.1M > Decimal.Zero)
                payment.Sum += 0.1M - payment.Sum % 0.1M;
            string sumText = Math.Round(payment.Sum + 0.00M, 2).ToString(CultureInfo.GetCultureInfo("en-US"));
            data.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(sumText));
            return data;
        }

        /// <summary>
        /// Builds the closeFiscalReceipt packet with no data; ExellioCommandHandler.CloseCheque is
        /// the method that sends it.
        /// </summary>
        public ISimplePacket CloseCheque(bool nonFiscal = false) => 
            new ExellioSimplePacket(ExellioCmdPacketIdentifier.closeFiscalReceipt, sequencer.Sequence);

        /// <summary>
        /// Requests the article report with a fixed byte payload.
        /// </summary>
        public override ISimplePacket PrintArticulReport(bool likeZreport = false)
        {
            ExellioSimplePacket exellioSimplePacket = new ExellioSimplePacket(ExellioCmdPacketIdentifier.articleReport, sequencer.Sequence);
            exellioSimplePacket.AddDataArguments(new byte[6] { 48, 48, 48, 48, 48, 48 });
            exellioSimplePacket.AddDataArgument(83);
            exellioSimplePacket.AddDataArguments(new byte[9]
            {
        49,
        44,
        57,
        57,
        57,
        57,
        57,
        57,
        57
            });
            return exellioSimplePacket;
        }

        /// <summary>
        /// Comments of 42 or more characters are rejected with DeviceException, so 41 characters is
        /// the longest that prints; the check counts characters before Windows-1251 encoding.
        /// </summary>
        public override ISimplePacket PrintComment(string comment)
        {
            ExellioSimplePacket exellioSimplePacket = new ExellioSimplePacket(ExellioCmdPacketIdentifier.printTextLine, sequencer.Sequence);
            if (comment.Length >= 42)
                throw new DeviceException("Задовгий коментар: \"" + comment + "\" для фіскального чеку");
            exellioSimplePacket.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(comment));
            return exellioSimplePacket;
        }

        /// <summary>
        /// Sells an article already defined by AddPluSimple, referencing it by sale.Code. Optional
        /// parts follow the code in a fixed order: quantity, then a discount or a surcharge, then
        /// the excise stamp.
        /// </summary>
        public override ISimplePacket SalePluSimple(ChequeSale sale)
        {
            ExellioSimplePacket data = new ExellioSimplePacket(ExellioCmdPacketIdentifier.saleProduct, sequencer.Sequence);
            data.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(sale.Code));
            // A null Amount counts as 1. The quantity is rounded to three decimals, and with
            // 0.000M added a quantity of 2 is sent as "*2.000"; a quantity of exactly 1 is
            // omitted.
            var value = Math.Round(Convert.ToDecimal(sale.Amount.GetValueOrDefault(Decimal.One) + 0.000M), 3);
            if(value != decimal.One)
                data.AddDataArguments(Encoding.GetEncoding(1251).GetBytes("*" + value.ToString(CultureInfo.GetCultureInfo("en-US"))));
            // Discount takes precedence: when both DiscountSum and IncreaseSum are non-zero, only
            // the discount is sent, and 1.5 becomes ";-1.50".
            if (sale.DiscountSum.HasValue && sale.DiscountSum.Value != Decimal.Zero)
            {
                Decimal discount = Math.Round(sale.DiscountSum.Value + 0.00M, 2);
                data.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(";-" + discount.ToString(CultureInfo.GetCultureInfo("en-US"))));
            }
            else if (sale.IncreaseSum.HasValue && sale.IncreaseSum.Value != Decimal.Zero)
            {
                Decimal increase = Math.Round(sale.IncreaseSum.Value + 0.00M, 2);
                data.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(";+" + increase.ToString(CultureInfo.GetCultureInfo("en-US"))));
            }
            // The stamp from FindExciseStamp is appended after "!" only for whole quantities up to
            // 6, which are the limits AddPluSimple enforces; any other line is sold without it.
            if (sale.CommodityMark.IsExciseStamp())
            {
                if (sale.Amount.Value % Decimal.One == Decimal.Zero)
                {
                    if (sale.Amount.Value <= 6M)
                        data.AddDataArguments(Encoding.GetEncoding(1251).GetBytes("!" + sale.CommodityMark.FindExciseStamp()));
                }
            }
            return data;
        }

        public override ISimplePacket TryCancelOpenedCheque() => 
            new ExellioSimplePacket(ExellioCmdPacketIdentifier.cancellationOpenedReceipt, sequencer.Sequence);

        /// <summary>
        /// Sends the taxExchange command with a fixed two-byte payload.
        /// </summary>
        public override ISimplePacket TrySendDataAndPersonalize(bool personalize = false)
        {
            ExellioSimplePacket exellioSimplePacket = new ExellioSimplePacket(ExellioCmdPacketIdentifier.taxExchange, sequencer.Sequence);
            exellioSimplePacket.AddDataArguments(new byte[2] {78, 44 });
            return exellioSimplePacket;
        }

        /// <summary>
        /// X and Z reports share the dayReports command and differ only in their last byte, which
        /// is 50 here and 48 in ZReport.
        /// </summary>
        public override ISimplePacket Xreport(string cashier)
        {
            ExellioSimplePacket exellioSimplePacket = new ExellioSimplePacket(ExellioCmdPacketIdentifier.dayReports, sequencer.Sequence);
            exellioSimplePacket.AddDataArguments(new byte[4] { 48, 48, 48, 48 });
            exellioSimplePacket.AddDataArgument(44);
            exellioSimplePacket.AddDataArgument(50);
            return exellioSimplePacket;
        }

        public override ISimplePacket ZReport()
        {
            ExellioSimplePacket exellioSimplePacket = new ExellioSimplePacket(ExellioCmdPacketIdentifier.dayReports, sequencer.Sequence);
            exellioSimplePacket.AddDataArguments(new byte[4] { 48, 48, 48, 48 });
            exellioSimplePacket.AddDataArgument(44);
            exellioSimplePacket.AddDataArgument(48);
            return exellioSimplePacket;
        }

        /// <summary>
        /// GetCashRegisterResult reads the session number from field 9 of the reply and the income
        /// sum from field 3.
        /// </summary>
        public ISimplePacket GetSumInMemory() => 
            new ExellioSimplePacket(ExellioCmdPacketIdentifier.getCurrentSums, sequencer.Sequence);

        public ISimplePacket OpenTextDocument() => 
            new ExellioSimplePacket(ExellioCmdPacketIdentifier.openTextDocument, sequencer.Sequence);

        /// <summary>
        /// Frequency and period are each written as the four bytes from BitConverter.GetBytes, in
        /// the host's byte order, with byte 44 between them. The handler's PlayMelody passes 200
        /// and 1000 in place of these defaults.
        /// </summary>
        public ISimplePacket PlayMelody(int freq = 2000, int period = 300)
        {
            ExellioSimplePacket exellioSimplePacket = new ExellioSimplePacket(ExellioCmdPacketIdentifier.playMelody, sequencer.Sequence);
            exellioSimplePacket.AddDataArguments(BitConverter.GetBytes(freq));
            exellioSimplePacket.AddDataArgument(44);
            exellioSimplePacket.AddDataArguments(BitConverter.GetBytes(period));
            return exellioSimplePacket;
        }

        /// <summary>
        /// Reuses the programArticle command with a fixed payload;
        /// ExellioCommandHandler.ManualClearArticles sends it.
        /// </summary>
        public ISimplePacket ClearAllArticle()
        {
            ExellioSimplePacket exellioSimplePacket = new ExellioSimplePacket(ExellioCmdPacketIdentifier.programArticle, sequencer.Sequence);
            exellioSimplePacket.AddDataArguments(new byte[7]
            {
        68,
        65,
        44,
        48,
        48,
        48,
        48
            });
            return exellioSimplePacket;
        }

        /// <summary>
        /// This method and each override after it has no Exellio packet and throws
        /// NotSupportedException; discounts, surcharges and excise stamps travel inside the
        /// SalePluSimple line instead.
        /// </summary>
        public override ISimplePacket DiscountSimple(decimal sum)
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket GetReport()
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket IncreaseSimple(decimal sum)
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket OpenCashbox()
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket RegistrationCashier()
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket SetExciseStamp(string mark)
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket getDefaultSum()
        {
            throw new NotSupportedException();
        }
    }
}

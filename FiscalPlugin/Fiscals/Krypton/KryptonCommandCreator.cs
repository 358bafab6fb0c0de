/*
 * Builds the request packets for a Krypton fiscal register. Every method that builds a packet
 * creates a KryptonSimplePacket from one command identifier and the current sequence number, then
 * appends arguments. Those arguments are Windows-1251 text, single ASCII digit flags or fixed
 * filler bytes. Amounts and quantities use en-US formatting, so the decimal separator is a dot.
 * Nothing here talks to the device: KryptonCommandHandler passes each returned packet to its
 * SendRequest and advances the shared sequencer after each exchange. SetSequencer must therefore
 * run before any builder is called.
 */
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;
using StringExtensions;
using StringExtensions.PaymentTransaction;
using System;
using System.Globalization;
using System.Text;

namespace FiscalPlugin.Fiscals.Krypton
{
    public class KryptonCommandCreator : CommandCreatorBase, HandlersProperties.ISequenable, ICanPrintZReportCopy
    {
        /// <summary>
        /// Holds the sequencer that the handler injects. It stays null until SetSequencer runs, so
        /// reading Sequence in any builder before then throws NullReferenceException.
        /// </summary>
        private KryptonPacketSequencer sequencer;

        public void SetSequencer(HandlersProperties.IPacketSequencer sequencer)
        {
            // The cast means that passing any IPacketSequencer other than a KryptonPacketSequencer
            // throws InvalidCastException.
            this.sequencer = (KryptonPacketSequencer)sequencer;
        }

        #region Override methods

        /// <summary>
        /// Packet order is code, name, tax group, fixed code flags and a space filler. Then come
        /// the UKTZED and barcode fields, each appended only when its helper detects a value in the
        /// sale.
        /// </summary>
        public override PacketInfo.ISimplePacket AddPluSimple(ChequeSale sale)
        {
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.programArticle, sequencer.Sequence);

            packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(sale.Code));
            packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(sale.Name));
            // Only the first byte of TaxId is used, and it is lowered by one: "1" (0x31) goes out
            // as '0' (0x30) and "2" as '1'. An empty TaxId throws IndexOutOfRangeException on the
            // [0] index.
            var taxByteValue = Encoding.GetEncoding(1251).GetBytes(sale.TaxId)[0];
            packet.AddDataArgument((byte)(taxByteValue - 1)); //tax id in pto  = 1, in krypton = 0
            packet.AddDataArgument((byte)'1');//count code
            packet.AddDataArguments(new byte[] { (byte)'0', (byte)'1' });//codes

            // Five ASCII spaces (32) fill a fixed-width slot between the code flags and the
            // optional tail fields.
            packet.AddDataArguments(new byte[] { 32, 32, 32, 32, 32 });

            if (sale.TaricCode.IsCodeInName())
            {
                packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(sale.TaricCode.FindCodeInString()));
            }
            if (sale.CommodityCode.IsBarCode())
            {
                packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(sale.CommodityCode.FindBarCode()));
            }
            return packet;

        }
        public override PacketInfo.ISimplePacket ChangeCashierName(string cashierName)
        {
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.setCashierParams, sequencer.Sequence);
            ushort serNo = 0;
            // The serial number zero is sent as a two-byte ushort in machine byte order. It is
            // followed by a six-character password of '0' digits and then the name.
            packet.AddDataArguments(BitConverter.GetBytes(serNo));
            var operPas = new byte[] { (byte)'0', (byte)'0', (byte)'0', (byte)'0', (byte)'0', (byte)'0' };
            packet.AddDataArguments(operPas);
            packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(cashierName));
            return packet;
        }
        public override PacketInfo.ISimplePacket DiscountSimple(decimal sum)
        {
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.payFiscalReceipt, sequencer.Sequence);
            // Discounts reuse the cash payment command with a negated amount. Adding 0.00M forces
            // at least two decimals before rounding, so sum 5 becomes "-5.00" and 1.255 becomes
            // "-1.26" under banker's rounding.
            var formSum = Math.Round(-sum + 0.00M, 2).ToString(CultureInfo.GetCultureInfo("en-US"));
            packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(formSum));
            return packet;
        }
        public override PacketInfo.ISimplePacket GetPeriodReport(DateTime from, DateTime to, bool simple)
        {
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.periodReport, sequencer.Sequence);

            // Each date is sent as six characters: day, month, two-digit year. The trailing flag
            // is '0' for a simple report and '1' otherwise.
            packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(from.ToString("ddMMyy")));
            packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(to.ToString("ddMMyy")));
            packet.AddDataArgument(simple == true ? (byte)'0' : (byte)'1');

            return packet;
        }
        public override PacketInfo.ISimplePacket GetRTC() => new KryptonSimplePacket(KryptonCmdPacketIdentifier.getTime, sequencer.Sequence);
        public override PacketInfo.ISimplePacket GetSerialNumber() => new KryptonSimplePacket(KryptonCmdPacketIdentifier.getSerial, sequencer.Sequence);

        public override PacketInfo.ISimplePacket GetStatus() => new KryptonSimplePacket(KryptonCmdPacketIdentifier.getStatus, sequencer.Sequence);
        public PacketInfo.ISimplePacket GetVersion() => new KryptonSimplePacket(KryptonCmdPacketIdentifier.getVersion, sequencer.Sequence);
        public override PacketInfo.ISimplePacket IncreaseSimple(decimal sum)
        {
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.payFiscalReceipt, sequencer.Sequence);
            // Same formatting as DiscountSimple but positive: 5 gives "5.00", and 2.345 gives
            // "2.34" because Math.Round rounds a midpoint to even.
            var formSum = Math.Round(sum + 0.00M, 2).ToString(CultureInfo.GetCultureInfo("en-US"));
            packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(formSum));
            return packet;
        }


        public override PacketInfo.ISimplePacket OpenReceipt(bool refund = false)
        {
            // Two fixed '1' flags are followed by '1' for a refund or '0' for a sale.
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.openFiscalReceipt, sequencer.Sequence);
            packet.AddDataArgument((byte)'1');
            packet.AddDataArgument((byte)'1');
            if (refund)
            {
                packet.AddDataArgument((byte)'1');
            }
            else
            {
                packet.AddDataArgument((byte)'0');
            }
            return packet;
        }
        public override PacketInfo.ISimplePacket PayIO(decimal sum)
        {
            // Sends the flag '1' and then the amount, formatted as in IncreaseSimple.
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.payInOut, sequencer.Sequence);
            packet.AddDataArgument((byte)'1');
            var formSum = Math.Round(sum + 0.00M, 2).ToString(CultureInfo.GetCultureInfo("en-US"));
            packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(formSum));
            return packet;
        }
        
        public PacketInfo.ISimplePacket Subtotal(ChequePayment payment, bool isCash)
        {
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.subTotal, sequencer.Sequence);
            // The flag depends on the hundredths digit. A cash payment of 12.35 gives 12.35 % 0.1
            // = 0.05, so '1' is sent. A cash payment of 12.30, or any non-cash payment, sends '3'.
            packet.AddDataArgument(isCash && payment.Sum % 0.1m != 0 ? (byte)'1' : (byte)'3'); // отображать на дисплее сумму к оплате
            return packet;
        }
        /// <summary>
        /// Same rule as the overload above, applied to a raw amount instead of a ChequePayment.
        /// </summary>
        public PacketInfo.ISimplePacket Subtotal(decimal payment, bool isCash)
        {
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.subTotal, sequencer.Sequence);
            packet.AddDataArgument(isCash && payment % 0.1m != 0 ? (byte)'1' : (byte)'3'); // отображать на дисплее сумму к оплате
            return packet;
        }

        public override PacketInfo.ISimplePacket PaySimple(ChequePayment payment, bool isCash)
        {
            // Cash uses payFiscalReceipt with payment type '0' (0x30). Card uses
            // payCardFiscalReceipt with type '2' (0x32).
            var packet = new KryptonSimplePacket(isCash ? KryptonCmdPacketIdentifier.payFiscalReceipt : KryptonCmdPacketIdentifier.payCardFiscalReceipt, sequencer.Sequence);
            packet.AddDataArgument(isCash ? (byte)(0x30) : (byte)(0x32));
            var formSum = Math.Round(payment.Sum + 0.00M, 2).ToString(CultureInfo.GetCultureInfo("en-US"));
            packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(formSum));

            // A card payment whose comment contains an RRN carries that RRN. Every other payment,
            // cash included, gets an empty argument in that place instead.
            if (!isCash && payment.Comment.ContainRRN())
            {
                packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(payment.Comment.GetRRN()));
            }
            else
            {
                packet.AddEmptyDataArgument();
            }

            return packet;
        }
        public PacketInfo.ISimplePacket CloseCheque(bool nonFiscal = false)
        {
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.closeFiscalReceipt, sequencer.Sequence);
            // nonFiscal true sends '0' and the default sends '1'. The handler's ParseError uses
            // the true form for one of its recovery steps.
            packet.AddDataArgument(nonFiscal == true ? (byte)'0' : (byte)'1');
            return packet;
        }
        public override PacketInfo.ISimplePacket PrintArticulReport(bool likeZreport = false)
        {
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.articleReport, sequencer.Sequence);
            packet.AddDataArgument((byte)'0'); //0 - по кодам, 1 - по коду, 2 - по артикулу
            packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes("999999"));
            return packet;
        }
        public override PacketInfo.ISimplePacket PrintComment(string comment)
        {
            // Comments of 75 characters or more are rejected before any packet is built, so the
            // longest accepted comment is 74 characters. A null comment throws
            // NullReferenceException at this length check.
            if (comment.Length >= 75)
            {
                throw new DeviceException(string.Format("Задовгий коментар: \"{0}\" для фіскального чеку", comment));
            }
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.printComment, sequencer.Sequence);
            packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(comment));
            return packet;
        }
        /// <summary>
        /// Excise-stamped sales with a whole quantity of at most six use the alcohol command and
        /// carry six stamp slots. All other sales use the plain sale command with only code,
        /// quantity and price.
        /// </summary>
        public override PacketInfo.ISimplePacket SalePluSimple(ChequeSale sale)
        {
            var isBeer = false;
            KryptonSimplePacket packet;


            if (sale.CommodityMark.IsExciseStamp())
            {
                // Quantity 3 qualifies (3 % 1 == 0 and 3 ≤ 6), while 2.5 or 7 fall back to
                // saleProduct. Quantity 0 also qualifies, and then all six slots go out empty.
                if (sale.Amount.Value % 1 == 0 && sale.Amount <= 6)
                {
                    isBeer = true;
                    packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.saleProductAlcohol, sequencer.Sequence);
                }
                else
                {
                    packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.saleProduct, sequencer.Sequence);
                }
            }
            else
            {
                packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.saleProduct, sequencer.Sequence);
            }            

            var code = Encoding.GetEncoding(1251).GetBytes(sale.Code);
            packet.AddDataArguments(code);
            // The quantity is padded to three decimals by the 0.000M term, so 1.5 is sent as
            // "1.500".
            var sum = Math.Round(Convert.ToDecimal(sale.Amount.Value + 0.000M), 3);
            packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(sum.ToString(CultureInfo.GetCultureInfo("en-US"))));
            // The price is padded to two decimals the same way, so 10 is sent as "10.00".
            var price = Math.Round(Convert.ToDecimal(sale.Price.Value + 0.00M), 2);
            packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(price.ToString(CultureInfo.GetCultureInfo("en-US"))));
            if (isBeer)
            {
                // The same stamp string fills one slot per unit, and the rest are sent empty so
                // the total stays six. Quantity 4 gives four stamps followed by two empty
                // arguments.
                var count = 6;
                for (int i = 0; i < Convert.ToInt32(sale.Amount.Value); i++)
                {
                    //наличии марки
                    packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(sale.CommodityMark.FindExciseStamp().ToString(CultureInfo.GetCultureInfo("en-US"))));
                    count--;
                }

                for (int i = 0; i < count; i++)
                {
                    //нет марки
                    packet.AddEmptyDataArgument();
                }
            }
           
            return packet;
        }
        public override PacketInfo.ISimplePacket TryCancelOpenedCheque()
        {
            // The handler also sends this packet by itself when a reply reports that a receipt is
            // still open.
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.cancellationOpenedReceipt, sequencer.Sequence);
            packet.AddDataArgument((byte)'0');
            return packet;
        }
        public override PacketInfo.ISimplePacket Xreport(string cashier)
        {
            // X and Z reports share the dayReports command. The only difference is the mode byte:
            // '1' here and '0' in ZReport.
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.dayReports, sequencer.Sequence);
            packet.AddDataArgument((byte)'1');
            return packet;
        }
        public override PacketInfo.ISimplePacket ZReport()
        {
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.dayReports, sequencer.Sequence);
            packet.AddDataArgument((byte)'0');
            return packet;
        }

        #endregion

        #region Only Krypton
        public PacketInfo.ISimplePacket GetSumInMemory()
        {
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.getCurrentSums, sequencer.Sequence);
            // The handler reads the reply to this request as text and parses everything before the
            // first ';' as the total.
            packet.AddDataArgument((byte)'3');  // blockSumWo
            packet.AddDataArgument((byte)'0');  // plu code
            packet.AddDataArgument((byte)'0');  // payment code
            return packet;
        }
        public PacketInfo.ISimplePacket GetBankSumInMemory(int numberPayment)
        {
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.getCurrentSums, sequencer.Sequence);
            packet.AddDataArgument((byte)'2');  // blockSumPay
            // Only the low byte of numberPayment becomes decimal text, and only the first
            // character of that text is sent. So 2 goes out as '2' but 12 goes out as '1'. Codes
            // therefore arrive unchanged only for 0 to 9.
            packet.AddDataArgument(Encoding.GetEncoding(1251).GetBytes(BitConverter.GetBytes(numberPayment)[0].ToString())[0]);  // payment code
            packet.AddDataArgument((byte)'0');  // zero
            return packet;
        }
        public PacketInfo.ISimplePacket GetZReportNumber()
        {
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.dayInfoCounters, sequencer.Sequence);
            // The handler reads the counter from the reply as an int starting at offset 1.
            packet.AddDataArgument((byte)'0');  // report count
            return packet;
        }

        public PacketInfo.ISimplePacket OpenTextDocument() => new KryptonSimplePacket(KryptonCmdPacketIdentifier.openTextDocument, sequencer.Sequence); // без параметров;
        public PacketInfo.ISimplePacket ZReportCopy(int number)
        {
            var packet = new KryptonSimplePacket(KryptonCmdPacketIdentifier.zReportCopy, sequencer.Sequence);
            // The same number is sent twice as decimal text and then the flag '0' follows, so 15
            // yields "15", "15", '0'.
            packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(number.ToString()));
            packet.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(number.ToString()));
            packet.AddDataArgument((byte)'0');
            return packet;
        }
        #endregion

        /// <summary>
        /// This and every method below it throw NotSupportedException instead of building a packet,
        /// so callers must not route these operations to Krypton.
        /// </summary>
        public override PacketInfo.ISimplePacket CutPaper()
        {
            throw new NotSupportedException();
        }

        public override PacketInfo.ISimplePacket GetReport()
        {
            throw new NotSupportedException();
        }

        public override PacketInfo.ISimplePacket OpenCashbox()
        {
            throw new NotSupportedException();
        }

        public override PacketInfo.ISimplePacket RegistrationCashier()
        {
            throw new NotSupportedException();
        }

        public override PacketInfo.ISimplePacket SetExciseStamp(string mark)
        {
            throw new NotSupportedException();
        }

        public override PacketInfo.ISimplePacket TrySendDataAndPersonalize(bool personalize = false)
        {
            throw new NotSupportedException();
        }

        public override PacketInfo.ISimplePacket getDefaultSum()
        {
            throw new NotSupportedException();
        }
    }
}

/*
 * Builds outgoing command packets for a fiscal printer. Each method creates a MariaSimplePacket
 * tagged with a command identifier and appends its argument bytes, mostly text encoded in code
 * page 866. Building a packet sends nothing and changes no state in this class. SalePluSimple is
 * the only method that reads instance state: it takes tax percentages from the mariaTaxes field,
 * so that field must be filled before any sale packet is built. GroupPay and SetTranzactionData
 * map the first card payment's register id to a device payment register in the same way, and
 * operations the device commands here do not cover throw NotSupportedException.
 */
namespace FiscalPlugin.Fiscals.Maria
{
    using global::FiscalPlugin.Fiscals;
    using global::FiscalPlugin.Fiscals.Maria.Answer;
    using global::FiscalPlugin.Fiscals.Mini;
    using global::FiscalPlugin.PacketInfo;
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.Exceptions;
    using StringExtensions.PaymentTransaction;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public class MariaCommandCreator : CommandCreatorBase, ICanPrintZReportCopy
    {
        /// <summary>
        /// Static, so every instance of this class shares one CRC-16 calculator in Kermit mode.
        /// </summary>
        public static Crc16 hashCalculator = new Crc16(Crc16Mode.CcittKermit);
        /// <summary>
        /// Maps tax indexes 1 through 8 to the Cyrillic letters written into packets. SalePluSimple
        /// and SetTaxSchemeBeforeSale look digits up here, so an index outside 1–8 either matches
        /// no slot or throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<int, string> taxesLettersToIdList = new Dictionary<int, string>
        {
            {
                1,
                "А"
            },
            {
                2,
                "Б"
            },
            {
                3,
                "В"
            },
            {
                4,
                "Г"
            },
            {
                5,
                "Д"
            },
            {
                6,
                "Е"
            },
            {
                7,
                "Ж"
            },
            {
                8,
                "З"
            }
        };
        /// <summary>
        /// Tax table as a CNAL object (the identifier GetTaxes requests). SalePluSimple reads
        /// taxRecords[i - 1] for each tax index a sale uses, so a null value fails there.
        /// </summary>
        public CNAL mariaTaxes;

        /// <summary>
        /// Layout: converted item code, one zero byte, a fixed eight-position tax mask, and the
        /// name cut to 24 characters. The sale's own TaxId is not consulted, and the name is not
        /// passed through ToEncoding866ukr as in SalePluSimple.
        /// </summary>
        public override ISimplePacket AddPluSimple(ChequeSale sale)
        {
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.PRAP);
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Code.ConvertCodeToHalfHexFormat()));
            mariaSimplePacket.AddDataArgument(0);
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("А-В-----"));
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Name.TruncateStringToLength(24)));
            return mariaSimplePacket;
        }

        /// <summary>
        /// The argument is a fixed ten-digit password followed by the name. An empty or null name
        /// becomes a single space, and a name of exactly 10 characters gets one trailing space, so
        /// "Ivanenko12" is sent as 11 characters. Longer names are sent whole.
        /// </summary>
        public override ISimplePacket ChangeCashierName(string cashierName)
        {
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.UPAS);
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("1111111111"));
            if (string.IsNullOrEmpty(cashierName))
            {
                cashierName = " ";
            }
            else if (cashierName.Length == 10)
            {
                cashierName += " ";
            }
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(cashierName));
            return mariaSimplePacket;
        }

        /// <summary>
        /// simple selects DOSZ, otherwise DOPZ. Both bounds go out as eight-digit year-month-day
        /// text, "from" before "to".
        /// </summary>
        public override ISimplePacket GetPeriodReport(DateTime from, DateTime to, bool simple)
        {
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(simple ? MariaCmdPacketIdentifier.DOSZ : MariaCmdPacketIdentifier.DOPZ);
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(from.ToString("yyyyMMdd")));
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(to.ToString("yyyyMMdd")));
            return mariaSimplePacket;
        }

        public override ISimplePacket GetReport()
        {
            return new MariaSimplePacket(MariaCmdPacketIdentifier.CCAS);
        }

        public override ISimplePacket GetSerialNumber()
        {
            return new MariaSimplePacket(MariaCmdPacketIdentifier.CONF);
        }

        public override ISimplePacket GetStatus()
        {
            return new MariaSimplePacket(MariaCmdPacketIdentifier.ZSTA);
        }

        public override ISimplePacket OpenCashbox()
        {
            return new MariaSimplePacket(MariaCmdPacketIdentifier.KASS);
        }

        /// <summary>
        /// The refund flag does not change the packet. Refund handling is carried by the identifier
        /// SalePluSimple picks and by the two sum fields in GroupPay.
        /// </summary>
        public override ISimplePacket OpenReceipt(bool refund = false)
        {
            return new MariaSimplePacket(MariaCmdPacketIdentifier.PREP);
        }

        /// <summary>
        /// One direction byte comes first: the first value when sum is positive, the second for
        /// zero or negative. The magnitude follows in hundredths, padded to 10 digits. Math.Round
        /// rounds halves to even, so 12.345 gives 1234.5 → 1234 → "0000001234", and -50 gives
        /// "0000005000".
        /// </summary>
        public override ISimplePacket PayIO(decimal sum)
        {
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.CAIO);
            mariaSimplePacket.AddDataArgument((byte)((sum > 0m) ? 73 : 79));
            string text = Math.Round(Math.Abs(sum) * 100m).ToString();
            text = text.PadLeft(10, '0');
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(text));
            return mariaSimplePacket;
        }

        /// <summary>
        /// Writes the cheque total into the sale or the refund field, with the other field zero,
        /// then four payment fields from slot 4 down to slot 1, and an optional RRN. Slot 1 always
        /// carries cash, and all card payments are summed into one slot.
        /// </summary>
        public ISimplePacket GroupPay(ChequeTask cheque)
        {
            decimal chequeSum = cheque.ResultSum;
            decimal cashSum = cheque.CashPayment;
            decimal cardSum = (cheque.CardPayments.Count == 0) ? 0.00m : cheque.CardPayments.Select(p => p.Sum).Sum();
            // A non-zero RoundSum makes the total the sum of the sales' own Sum values instead of
            // ResultSum. A sale with a null Sum would throw at .Value.
            if (cheque.RoundSum.HasValue)
            {
                if (cheque.RoundSum != 0m)
                {
                    chequeSum = cheque.Sales.Select(x => x.Sum.Value).Sum();
                }
            }
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.COMP);
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes((cheque.IsRefund ? 0.00m : chequeSum).DecimalToFixedLengthStringWithoutPoint(10)));
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes((cheque.IsRefund ? chequeSum : 0.00m).DecimalToFixedLengthStringWithoutPoint(10)));
            // Only the first card payment's register id is used. Id "0" gives register 1 and id
            // "1" gives register 2, while any id of 2 or more is capped at 3. A non-numeric id
            // throws FormatException from Convert.ToInt32.
            bool hasPaymentRegister = !string.IsNullOrEmpty(cheque.CardPayments.FirstOrDefault()?.PaymentRegisterId);
            int paymentRegister = 3;
            if (hasPaymentRegister)
            {
                paymentRegister = Convert.ToInt32(cheque.CardPayments.FirstOrDefault().PaymentRegisterId) + 1;
                if (paymentRegister > 3)
                {
                    paymentRegister = 3;
                }
            }
            // Slots are written in descending order. Without a register id the card total goes to
            // slot 4. With one, it goes to slot register + 1, so id "0" puts it in slot 2, and
            // every other slot is written as zero.
            for (int i = 4; i >= 1; i--)
            {
                decimal paymentSum = 0.00m;
                if (i == 1)
                {
                    paymentSum = cashSum;
                }
                if (i == 4 && !hasPaymentRegister)
                {
                    paymentSum = cardSum;
                }
                if (hasPaymentRegister && paymentRegister + 1 == i)
                {
                    paymentSum = cardSum;
                }
                mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(paymentSum.DecimalToFixedLengthStringWithoutPoint(10)));
            }
            // The RRN is appended only when the text after the cheque is non-empty and ContainRRN
            // reports one.
            if (!string.IsNullOrEmpty(cheque.TextAfterCheque) && cheque.TextAfterCheque.ContainRRN())
            {
                mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(cheque.TextAfterCheque.GetRRN()));
            }
            return mariaSimplePacket;
        }

        /// <summary>
        /// likeZreport is not read, so both forms send ARTZ.
        /// </summary>
        public override ISimplePacket PrintArticulReport(bool likeZreport = false)
        {
            return new MariaSimplePacket(MariaCmdPacketIdentifier.ARTZ);
        }

        public override ISimplePacket PrintComment(string comment)
        {
            // Comments of 43 characters or more are rejected with a DeviceException, so at most 42
            // go out. A null comment throws before any packet is made.
            if (comment.Length >= 43)
            {
                throw new DeviceException("Задовгий коментар: \"" + comment + "\" для фіскального чеку");
            }
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.TEXT);
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("110"));
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(comment));
            return mariaSimplePacket;
        }

        /// <summary>
        /// Sends the same bytes as ChangeCashierName with an empty name: the ten-digit password
        /// followed by a single space.
        /// </summary>
        public override ISimplePacket RegistrationCashier()
        {
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.UPAS);
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("1111111111 "));
            return mariaSimplePacket;
        }

        public ISimplePacket RegistrationServiceMan()
        {
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.SPAS);
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("2222222222"));
            return mariaSimplePacket;
        }

        /// <summary>
        /// Argument order: the first 12 name characters, the line total (Price × Amount), the unit
        /// price, the quantity, a quantity-type byte, a zero byte, eight tax slots, the item code,
        /// an optional adjustment block, and then the rest of the name. isRefund switches the
        /// identifier from FISC to BFIS.
        /// </summary>
        public ISimplePacket SalePluSimple(ChequeSale sale, bool isRefund = false)
        {
            // The length test uses the raw name, while the text written later comes from the
            // ToEncoding866ukr form.
            bool itemNameIsLongerThanMaximum = sale.Name.Length > 12;
            MariaSimplePacket mariaSimplePacket = isRefund ? new MariaSimplePacket(MariaCmdPacketIdentifier.BFIS) : new MariaSimplePacket(MariaCmdPacketIdentifier.FISC);
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Name.ToEncoding866ukr().TruncateStringToLength(12)));
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes((sale.Price.Value * sale.Amount.Value).DecimalToFixedLengthStringWithoutPoint(9)));
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Price.Value.DecimalToFixedLengthStringWithoutPoint(9)));
            // A whole amount such as 3 is written without a fraction and flagged with the second
            // type byte. A fractional amount such as 2.5 uses the quantity formatter, except when
            // it is 100 or more, where "00000" is written.
            bool fractionalAmount = sale.Amount % 1 != 0m;
            if (fractionalAmount)
            {
                if (sale.Amount < 100m)
                {
                    mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Amount.Value.DecimalToFixedLengthStringWithoutPointForQuantity(5)));
                }
                if (sale.Amount >= 100m)
                {
                    mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("00000"));
                }
            }
            else
            {
                mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Amount.Value.DecimalToFixedLengthStringWithoutFraction(5)));
            }
            if (fractionalAmount)
            {
                mariaSimplePacket.AddDataArgument(Convert.ToByte('0'));
            }
            else
            {
                mariaSimplePacket.AddDataArgument(Convert.ToByte('1'));
            }
            mariaSimplePacket.AddDataArgument(Convert.ToByte('0'));
            byte taxIndex1 = 0;
            byte taxIndex2 = 0;
            // TaxId holds the first tax index in its first character and an optional second index
            // in the rest. For "12", slots 1 and 2 are filled. For "3", taxIndex1 stays 0, which
            // matches no slot in the 1–8 loop. An empty TaxId throws at Substring.
            if (sale.TaxId.Length > 1)
            {
                taxIndex1 = Convert.ToByte(sale.TaxId.Substring(1));
            }
            taxIndex2 = Convert.ToByte(sale.TaxId.Substring(0, 1));
            // Each used slot gets its letter, a zero byte and the rate from mariaTaxes formatted
            // to width 4. Every unused slot gets "000000".
            for (byte i = 1; i <= 8; i++)
            {
                if (i == taxIndex2 || i == taxIndex1)
                {
                    mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(taxesLettersToIdList[i]));
                    mariaSimplePacket.AddDataArgument(Convert.ToByte('0'));
                    mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(mariaTaxes.taxRecords[i - 1].taxFeePercent.DecimalToFixedLengthStringWithoutPoint(4)));
                }
                else
                {
                    mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("000000"));
                }
            }
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Code.ConvertCodeToHalfHexFormat()));
            // A discount takes precedence over a markup. Each is written as a sign byte, a run of
            // spaces and the amount formatted to width 9.
            if (sale.DiscountSum != null && sale.DiscountSum != 0m)
            {
                mariaSimplePacket.AddDataArgument(45);
                mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("             "));
                mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.DiscountSum.Value.DecimalToFixedLengthStringWithoutPoint(9)));
            }
            else if (sale.IncreaseSum != null && sale.IncreaseSum != 0m)
            {
                mariaSimplePacket.AddDataArgument(43);
                mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("             "));
                mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.IncreaseSum.Value.DecimalToFixedLengthStringWithoutPoint(9)));
            }
            else if (itemNameIsLongerThanMaximum)
            {
                mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("00000000000000000000000"));
            }
            // The name's tail beyond 12 characters is appended whole, with no length limit.
            if (itemNameIsLongerThanMaximum)
            {
                mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Name.ToEncoding866ukr().Substring(12)));
            }
            return mariaSimplePacket;
        }

        public override ISimplePacket SalePluSimple(ChequeSale sale)
        {
            return this.SalePluSimple(sale, false);
        }

        /// <summary>
        /// The mark text follows two fixed prefix bytes.
        /// </summary>
        public override ISimplePacket SetExciseStamp(string mark)
        {
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.ACLD);
            mariaSimplePacket.AddDataArguments(new byte[]
            {
                49,
                48
            });
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(mark));
            return mariaSimplePacket;
        }

        public override ISimplePacket TryCancelOpenedCheque()
        {
            return new MariaSimplePacket(MariaCmdPacketIdentifier.CANC);
        }

        /// <summary>
        /// The cashier argument is not read. This X report sends ZREP with the argument "1", while
        /// ZReport sends NREP with no arguments.
        /// </summary>
        public override ISimplePacket Xreport(string cashier)
        {
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.ZREP);
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("1"));
            return mariaSimplePacket;
        }

        public override ISimplePacket ZReport()
        {
            return new MariaSimplePacket(MariaCmdPacketIdentifier.NREP);
        }

        /// <summary>
        /// SZKR with a single fixed argument byte.
        /// </summary>
        public ISimplePacket ActivateRounding()
        {
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.SZKR);
            mariaSimplePacket.AddDataArgument(49);
            return mariaSimplePacket;
        }

        public ISimplePacket GetTaxes()
        {
            return new MariaSimplePacket(MariaCmdPacketIdentifier.CNAL);
        }

        /// <summary>
        /// chequeTask is not read, and the PZKR arguments are always the same three bytes.
        /// </summary>
        public ISimplePacket SetChequeSumsRounding(ChequeTask chequeTask)
        {
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.PZKR);
            mariaSimplePacket.AddDataArguments(new byte[]
            {
                48,
                49,
                48
            });
            return mariaSimplePacket;
        }

        /// <summary>
        /// Needs at least two characters, each a digit from 1 to 8. For "13", the letters for index
        /// 1 and index 3 are sent together. A shorter string throws IndexOutOfRangeException, a
        /// non-digit throws FormatException, and 0 or 9 throws KeyNotFoundException.
        /// </summary>
        public ISimplePacket SetTaxSchemeBeforeSale(string taxId)
        {
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.NLPR);
            int firstTaxSchemeId = int.Parse(taxId[0].ToString());
            int secondTaxSchemeId = int.Parse(taxId[1].ToString());
            string firstTaxLetter = taxesLettersToIdList[firstTaxSchemeId];
            string secondTaxLetter = taxesLettersToIdList[secondTaxSchemeId];
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(firstTaxLetter + secondTaxLetter));
            return mariaSimplePacket;
        }

        /// <summary>
        /// The single argument byte is the second value when enable is true and the first when it
        /// is false.
        /// </summary>
        public ISimplePacket SetCrcMode(bool enable)
        {
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.CSIN);
            mariaSimplePacket.AddDataArgument(enable ? (byte)49 : (byte)48);
            return mariaSimplePacket;
        }

        public ISimplePacket GetArticleMode()
        {
            return new MariaSimplePacket(MariaCmdPacketIdentifier.GLCN);
        }

        /// <summary>
        /// The enum's numeric value is sent as decimal digits, so a mode with value 2 sends "2".
        /// Code page 1251 encodes digits the same way 866 does.
        /// </summary>
        public ISimplePacket SetArticleMode(MariaArticleMode articleMode)
        {
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.ARMO);
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(1251).GetBytes(((byte)articleMode).ToString()));
            return mariaSimplePacket;
        }

        /// <summary>
        /// The report number is padded to 10 digits, so 57 becomes "0000000057", followed by one
        /// fixed byte.
        /// </summary>
        public ISimplePacket ZReportCopy(int number)
        {
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.PCNS);
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(number.ToString().PadLeft(10, '0')));
            mariaSimplePacket.AddDataArgument(50);
            return mariaSimplePacket;
        }

        /// <summary>
        /// Uses the lowercase nrep identifier, which is separate from the NREP that ZReport sends.
        /// </summary>
        public ISimplePacket OpenSessionWuthReportIncrement()
        {
            return new MariaSimplePacket(MariaCmdPacketIdentifier.nrep);
        }

        /// <summary>
        /// The register is chosen as in GroupPay and written as two digits, so id "1" gives "02"
        /// and no id gives "03". Seven length-prefixed rows parsed from TextAfterCheque follow,
        /// then fixed trailing fields. The first four rows never have length zero, while the last
        /// three may.
        /// </summary>
        public ISimplePacket SetTranzactionData(ChequeTask chequeTask)
        {
            MariaSimplePacket mariaSimplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.PSDt);
            int paymentRegister = 3;
            if (!string.IsNullOrEmpty(chequeTask.CardPayments.FirstOrDefault()?.PaymentRegisterId))
            {
                paymentRegister = Convert.ToInt32(chequeTask.CardPayments.FirstOrDefault().PaymentRegisterId) + 1;
                if (paymentRegister > 3)
                {
                    paymentRegister = 3;
                }
            }
            mariaSimplePacket.AddDataArgument(49);
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(paymentRegister.ToString().PadLeft(2, '0')));
            string row = chequeTask.TextAfterCheque.BankId();
            this.AddTransactionRow(ref mariaSimplePacket, row, 1);
            this.AddTransactionRow(ref mariaSimplePacket, chequeTask.TextAfterCheque.PaymentTerminalId(), 1);
            this.AddTransactionRow(ref mariaSimplePacket, chequeTask.IsRefund ? "Повернення" : "Оплата", 1);
            this.AddTransactionRow(ref mariaSimplePacket, chequeTask.TextAfterCheque.CreditCardNUmber(), 1);
            this.AddTransactionRow(ref mariaSimplePacket, chequeTask.TextAfterCheque.ConfirmationCode(), 0);
            this.AddTransactionRow(ref mariaSimplePacket, chequeTask.TextAfterCheque.PaymentSystemName(), 0);
            this.AddTransactionRow(ref mariaSimplePacket, chequeTask.TextAfterCheque.GetRRN(), 0);
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("0000000000"));
            mariaSimplePacket.AddDataArgument(48);
            mariaSimplePacket.AddDataArgument(48);
            return mariaSimplePacket;
        }

        /// <summary>
        /// Writes a two-digit length and then the text. Because code page 866 uses one byte per
        /// character, the length equals the byte count. An empty row with minimalLength 1 becomes
        /// "01" plus a space. With 0 it becomes "00" and no text, and "ABC" gives "03ABC".
        /// </summary>
        private void AddTransactionRow(ref MariaSimplePacket mariaSimplePacket, string row, int minimalLength = 1)
        {
            int length = minimalLength;
            if (!string.IsNullOrEmpty(row))
            {
                length = row.Length;
            }
            else
            {
                row = " ";
            }
            mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(length.ToString().PadLeft(2, '0')));
            if (length != 0)
            {
                mariaSimplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(row));
            }
        }

        /// <summary>
        /// These operations have no packet here and throw NotSupportedException. Callers must not
        /// route them to this creator; payments, for example, go through GroupPay as one packet.
        /// </summary>
        public override ISimplePacket CutPaper()
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket DiscountSimple(decimal sum)
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket IncreaseSimple(decimal sum)
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket GetRTC()
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket PaySimple(ChequePayment payment, bool isCash)
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket TrySendDataAndPersonalize(bool personalize = false)
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket getDefaultSum()
        {
            throw new NotSupportedException();
        }
    }
}

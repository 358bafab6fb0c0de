using FiscalPlugin.Fiscals.Maria.Answer;
using FiscalPlugin.Fiscals.Maria;
using Resto.Front.Api.Data.Device.Tasks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using FiscalPlugin.PacketInfo;
using FiscalPlugin.Fiscals.Exellio;

namespace FiscalPlugin.Fiscals.Emulator
{
    /// <summary>
    /// This is a Maria packet builder for the emulator. Several commands return null or a fixed
    /// packet instead of real content.
    /// </summary>
    public class EmulatorCommandCreator : MariaCommandCreator
    {
        public override ISimplePacket OpenReceipt(bool refund = false)
        {
            return new MariaSimplePacket(MariaCmdPacketIdentifier.PREP);
        }

        /// <summary>
        /// GroupPay writes six 10-digit fields in code page 866, in this order: sale total, refund
        /// total, card total, two zero fields, cash. Only one of the first two is non-zero.
        /// </summary>
        public ISimplePacket GroupPay(ChequeTask cheque)
        {
            MariaSimplePacket simplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.COMP);


            simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(
            cheque.IsRefund ?
            0.00m.DecimalToFixedLengthStringWithoutPoint(10) :
            cheque.ResultSum.DecimalToFixedLengthStringWithoutPoint(10)));

            simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(
            cheque.IsRefund ?
            cheque.ResultSum.DecimalToFixedLengthStringWithoutPoint(10) :
            0.00m.DecimalToFixedLengthStringWithoutPoint(10)));

            // The card field is the sum of all card payments, or zero when there are none.
            simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(
            cheque.CardPayments.Count == 0 ?
            0.00m.DecimalToFixedLengthStringWithoutPoint(10) :
            cheque.CardPayments.Select(p => p.Sum).Sum().DecimalToFixedLengthStringWithoutPoint(10)));

            simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(
            0.00m.DecimalToFixedLengthStringWithoutPoint(10)));

            simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(
            0.00m.DecimalToFixedLengthStringWithoutPoint(10)));

            simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(
            cheque.CashPayment.DecimalToFixedLengthStringWithoutPoint(10)));
            return simplePacket;
        }
        public override ISimplePacket PayIO(decimal sum)
        {
            MariaSimplePacket simplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.CAIO);
            // Only a strictly positive sum is an 'I'. Zero is sent as 'O'.
            simplePacket.AddDataArgument(sum > 0 ?
                                (byte)'I' : (byte)'O');
            // Math.Round on a decimal rounds half to even. For -12.5 this gives 'O' and
            // "0000001250". PadLeft never truncates, so more than 10 digits passes through
            // unchanged.
            string sumStr = Math.Round(Math.Abs(sum) * 100).ToString();
            sumStr = sumStr.PadLeft(10, '0');
            simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sumStr));
            Logger.GetLogger().Info(Encoding.GetEncoding(866).GetString(simplePacket.GetBytes()));
            return simplePacket;
        }

        public override ISimplePacket PaySimple(ChequePayment payment, bool isCash)
        {
            return null;
        }

        public override ISimplePacket PrintArticulReport(bool likeZreport = false)
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket PrintComment(string comment)
        {
            return new MariaSimplePacket(MariaCmdPacketIdentifier.CAIO);
        }

        public override ISimplePacket RegistrationCashier()
        {
            return null;
        }

        public ISimplePacket SalePluSimple(ChequeSale sale, bool isRefund = false)
        {

            int quantityDevider = 1; //делить количество товара на число _, перед отправкой в ККТ 
                                     // Может быть разумно для чеков с очень малым целым или очень большим кол-вом товаров
                                     // Для обычных чеков не нужно - т.к. для большинства товаров может быть нужно как целое кол-во, так и десятые доли

            Type type = new StackTrace().GetFrame(1).GetMethod().ReflectedType;

            if (type.GetInterface(nameof(ICanSaleWithoutArticleProgramming)) != null)
            {
                bool needArticleProgramming = (type as ICanSaleWithoutArticleProgramming).NeedArticleProgramming;
            }

            // Longer names are split: 12 characters go in the name field, and the rest is appended
            // at the end only when there is neither a discount nor an increase.
            bool itemNameIsLongerThanMaximum = sale.Name.Length > 12;

            // Refunds use BFIS, sales use FISC.
            MariaSimplePacket simplePacket = isRefund ? new MariaSimplePacket(MariaCmdPacketIdentifier.BFIS) :
                                                        new MariaSimplePacket(MariaCmdPacketIdentifier.FISC);

            simplePacket.AddDataArguments(Encoding.GetEncoding(866)
                                    .GetBytes(sale.Name.TruncateStringToLength(12)));  //Наименование 
            simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Sum.Value.DecimalToFixedLengthStringWithoutPoint(9)));//Сумма
            simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Price.Value.DecimalToFixedLengthStringWithoutPoint(9)));//Цена

            // With a divider of 1, this only tests for a fractional quantity. 1.5 takes the first
            // branch with flag '0', and 2 takes the second with flag '1'. A null Amount also takes
            // the first branch, where .Value throws.
            if (sale.Amount % quantityDevider != 0)
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Amount.Value.DecimalToFixedLengthStringWithoutPoint(5)));//Количество
            else
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Amount.Value.DecimalToFixedLengthStringWithoutFraction(5)));//Количество

            //Цифра, отсчитываемая справа, означает количество знаков после запятой в параметрах «Цена» и «Количество»:
            //0 – Цена и Сумма – без десятичных знаков, Количество – с тремя десятичными знаками (так поддерживает ККТ Maria)
            //1 – Цена – с двумя десятичными знаками, Количество с тремя десятичными (так поддерживает ККТ Maria на текущий момент)
            //2 – Цена – с тремя десятичными знаками, Количество с тремя десятичными (так поддерживает ККТ Maria)
            if (sale.Amount % quantityDevider != 0)
                simplePacket.AddDataArgument(Convert.ToByte('0')); //точность разрядов
            else
                simplePacket.AddDataArgument(Convert.ToByte('1')); //с дробными единицами

            simplePacket.AddDataArgument(Convert.ToByte('0'));  // 0 - без изменений, 1 - уменьшить на процент 


            byte taxIndex1 = 0;
            byte taxIndex2 = 0;

            // TaxId holds one or two digit characters, each 1 to 8. An empty TaxId throws on index
            // 0, and a non-digit throws FormatException. "12" selects slots 1 and 2.
            if (sale.TaxId.Length > 1)
                taxIndex1 = Convert.ToByte(sale.TaxId[1].ToString());

            taxIndex2 = Convert.ToByte(sale.TaxId[0].ToString());

            // Slots run from 1 to 8, the same keys as taxesLettersToIdList. taxRecords is indexed
            // from zero, hence i - 1.
            for (byte i = 1; i <= 8; i++)
            {
                if (i == taxIndex2 || i == taxIndex1)
                {
                    simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(taxesLettersToIdList[i])); // буква налоговой ставки
                    simplePacket.AddDataArgument(Convert.ToByte('0')); //0 - выбор ставки, 1 - установление размера ставки
                    simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(mariaTaxes.taxRecords[i - 1].taxFeePercent.DecimalToFixedLengthStringWithoutPoint(4))); // процент налоговой ставки
                    continue;
                }
                // An unused slot is six characters long, the same as letter, flag and four-digit
                // percent together, so field positions stay fixed.
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("000000")); //Параметры остальных налоговых ставок, если они должны быть неизменными
            }
            simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Code.ConvertCodeToHalfHexFormat()));
            // At most one tail is sent. Discount wins over increase, and either one wins over the
            // remainder of a long name.
            if (sale.DiscountSum != null && sale.DiscountSum != 0m)
            {
                simplePacket.AddDataArgument((byte)'-');
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("             "));
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.DiscountSum.Value.DecimalToFixedLengthStringWithoutPoint(9)));
            }
            else if (sale.IncreaseSum != null && sale.IncreaseSum != 0m)
            {
                simplePacket.AddDataArgument((byte)'+');
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("             "));
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.IncreaseSum.Value.DecimalToFixedLengthStringWithoutPoint(9)));
            }
            else if (itemNameIsLongerThanMaximum)
            {
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("00000000000000000000000"));
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Name.Substring(12)));    //Часть наименования товара, не влезшая в первый параметр
            }

            return simplePacket;
        }

        /// <summary>
        /// Same layout as the overload above, but always uses FISC and logs the finished packet.
        /// </summary>
        public override ISimplePacket SalePluSimple(ChequeSale sale)
        {

            int quantityDevider = 1; //делить количество товара на число _, перед отправкой в ККТ 
                                     // Может быть разумно для чеков с очень малым целым или очень большим кол-вом товаров
                                     // Для обычных чеков не нужно - т.к. для большинства товаров может быть нужно как целое кол-во, так и десятые доли

            Type type = new StackTrace().GetFrame(1).GetMethod().ReflectedType;

            if (type.GetInterface(nameof(ICanSaleWithoutArticleProgramming)) != null)
            {
                bool needArticleProgramming = (type as ICanSaleWithoutArticleProgramming).NeedArticleProgramming;
            }

            bool itemNameIsLongerThanMaximum = sale.Name.Length > 12;

            MariaSimplePacket simplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.FISC);

            simplePacket.AddDataArguments(Encoding.GetEncoding(866)
                                    .GetBytes(sale.Name.TruncateStringToLength(12)));  //Наименование 
            simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Sum.Value.DecimalToFixedLengthStringWithoutPoint(9)));//Сумма
            simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Price.Value.DecimalToFixedLengthStringWithoutPoint(9)));//Цена

            if (sale.Amount % quantityDevider != 0)
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Amount.Value.DecimalToFixedLengthStringWithoutPoint(5)));//Количество
            else
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Amount.Value.DecimalToFixedLengthStringWithoutFraction(5)));//Количество

            //Цифра, отсчитываемая справа, означает количество знаков после запятой в параметрах «Цена» и «Количество»:
            //0 – Цена и Сумма – без десятичных знаков, Количество – с тремя десятичными знаками (так поддерживает ККТ Maria)
            //1 – Цена – с двумя десятичными знаками, Количество с тремя десятичными (так поддерживает ККТ Maria на текущий момент)
            //2 – Цена – с тремя десятичными знаками, Количество с тремя десятичными (так поддерживает ККТ Maria)
            if (sale.Amount % quantityDevider != 0)
                simplePacket.AddDataArgument(Convert.ToByte('0')); //точность разрядов
            else
                simplePacket.AddDataArgument(Convert.ToByte('1')); //с дробными единицами

            simplePacket.AddDataArgument(Convert.ToByte('0'));  // 0 - без изменений, 1 - уменьшить на процент 


            byte taxIndex1 = 0;
            byte taxIndex2 = 0;

            if (sale.TaxId.Length > 1)
                taxIndex1 = Convert.ToByte(sale.TaxId[1].ToString());

            taxIndex2 = Convert.ToByte(sale.TaxId[0].ToString());

            for (byte i = 1; i <= 8; i++)
            {
                if (i == taxIndex2 || i == taxIndex1)
                {
                    simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(taxesLettersToIdList[i])); // буква налоговой ставки
                    simplePacket.AddDataArgument(Convert.ToByte('0')); //0 - выбор ставки, 1 - установление размера ставки
                    simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(mariaTaxes.taxRecords[i - 1].taxFeePercent.DecimalToFixedLengthStringWithoutPoint(4))); // процент налоговой ставки
                    continue;
                }
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("000000")); //Параметры остальных налоговых ставок, если они должны быть неизменными
            }
            simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Code.ConvertCodeToHalfHexFormat()));
            if (sale.DiscountSum != null && sale.DiscountSum != 0m)
            {
                simplePacket.AddDataArgument((byte)'-');
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("             "));
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.DiscountSum.Value.DecimalToFixedLengthStringWithoutPoint(9)));
            }
            else if (sale.IncreaseSum != null && sale.IncreaseSum != 0m)
            {
                simplePacket.AddDataArgument((byte)'+');
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("             "));
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.IncreaseSum.Value.DecimalToFixedLengthStringWithoutPoint(9)));
            }
            else if (itemNameIsLongerThanMaximum)
            {
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes("00000000000000000000000"));
                simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(sale.Name.Substring(12)));    //Часть наименования товара, не влезшая в первый параметр
            }

            Logger.GetLogger().Info(Encoding.GetEncoding(866).GetString(simplePacket.GetBytes()));
            return simplePacket;
        }

        public override ISimplePacket SetExciseStamp(string mark)
        {
            /// Установить акцизную марку(и) для следующей позиции или команды PLU.
            /// Если потребуется установить несколько марок, повторить команду несколько раз
            /// Узнать требуется ли марка можно с помощью команды NEDM .
            MariaSimplePacket simplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.ACLD);
            simplePacket.AddDataArguments(new byte[2] { 0x31, 0x30 });
            simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(mark));
            return simplePacket;
        }

        /// <summary>
        /// Отменить открытый чек. В случае не открытого чека ошибки не будет. 
        /// </summary>
        public override ISimplePacket TryCancelOpenedCheque()
        {
            return new MariaSimplePacket(MariaCmdPacketIdentifier.CANC);
        }
        public override ISimplePacket TrySendDataAndPersonalize(bool personalize = false)
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket Xreport(string cashier)
        {
            return null;
        }

        public override ISimplePacket ZReport()
        {
            return null;
        }
        public ISimplePacket SetChequeSumsRounding()
        {
            /// разрешить округление в нижнюю/верхнюю сторону определенного разряда и команду итога чека 
            /// Программирование округления PZKR 
            /// (t) - флаг требования округления для общей суммы чека: 
            /// 0 - не округлять 
            /// 1 - округлять 
            /// (o) - флаг округления при округлении общей суммы чека: 
            /// 0 - округлять в ближайшую сторону ( 
            /// 1 - округлять в нижнюю сторону(в меньшую) 
            /// 2 - округлять в верхнюю сторону(в большую) 
            /// (n) - количество разрядов округления, с которых начинается округление
            MariaSimplePacket simplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.PZKR);
            simplePacket.AddDataArguments(new byte[3] { 0x30, //t
                                                          0x31, //o - округлять в нижнюю сторону
                                                          0x30  // n - округлять десятые доли рубля
            });

            return simplePacket;
        }
        /// <summary>
        /// taxId needs at least two digit characters, each 1 to 8. Otherwise parsing, indexing or
        /// the dictionary lookup throws. "12" sends "АБ".
        /// </summary>
        public ISimplePacket SetTaxSchemeBeforeSale(string taxId)
        {
            /// Задать налоговые ставки для последующей позиции в активном чеке
            /// Первая цифра – буква (А, Б, В, Г, Д, Е, Ж или З) условной налоговой ставки Система налогообложения 1;
            /// Вторая цифра – буква (А, Б, В, Г, Д, Е, Ж или З) условной налоговой ставки Система налогообложения 2
            MariaSimplePacket simplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.NLPR);
            int firstTaxSchemeId = int.Parse(taxId[0].ToString());
            int secondTaxSchemeId = int.Parse(taxId[1].ToString());
            var value1 = taxesLettersToIdList[firstTaxSchemeId];
            var value2 = taxesLettersToIdList[secondTaxSchemeId];
            simplePacket.AddDataArguments(Encoding.GetEncoding(866).GetBytes(value1 + value2));
            return simplePacket;
        }

        /// <summary>
        /// Tax rates are parsed once per creator from a fixed string. SalePluSimple reads
        /// taxRecords at indices 0 to 7.
        /// </summary>
        public Maria.Answer.CNAL mariaTaxes = new CNAL("2019122610000020191226200500202110013000002021100140000020211001500000202110016000002021100170050020191022800000");
        
        public ISimplePacket ActivateRounding()
        {
            MariaSimplePacket simplePacket = new MariaSimplePacket(MariaCmdPacketIdentifier.SZKR);
            simplePacket.AddDataArgument(0x31);
            return simplePacket;
        }
        /// <summary>
        /// Keys 1 to 8 map to the eight tax letters in the device's order. The dictionary is static
        /// and shared by every creator.
        /// </summary>
        public static Dictionary<int, string> taxesLettersToIdList = new Dictionary<int, string>
            {
                {1,"А"},
                {2,"Б"},
                {3,"В"},
                {4,"Г"},
                {5,"Д"},
                {6,"Е"},
                {7,"Ж"},
                {8,"З"},
            };
    }
}

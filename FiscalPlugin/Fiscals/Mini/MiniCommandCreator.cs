/*
 * Builds request packets for the Mini device without sending anything. Most methods take a code
 * from Mini.Commmand and append payload bytes to a new MiniSimplePacket's data list. Framing,
 * length and CRC are added later by MiniSimplePacket.GetBytes or SetSizeAndCRC. Integers are
 * written with BitConverter, so they follow machine byte order, which is little-endian on x86/x64.
 * Text is encoded in Windows-1251, and money in payment, discount and cash in/out packets goes
 * through ConverToULongWithoutPennies and TrimBytesTo(5). No call order is enforced here, so the
 * receipt sequence is up to the caller.
 */
using FiscalPlugin.PacketInfo;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;
using StringExtensions.PaymentTransaction;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using StringExtensions;

namespace FiscalPlugin.Fiscals.Mini
{
    public class MiniCommandCreator : CommandCreatorBase, ICanPrintZReportCopy
    {
        private int chequeNumber = 0;

        /// <summary>
        /// Shared CRC-16 in Kermit mode, used by MiniSimplePacket.GetBytes for every outgoing
        /// frame; CalculateCRC uses the per-instance crcCalculator of the same mode.
        /// </summary>
        public static Crc16 hashCalculator = new Crc16(Crc16Mode.CcittKermit);

        Crc16 crcCalculator = new Crc16(Crc16Mode.CcittKermit);

        public MiniCommandCreator()
        {
        }
        /// <summary>
        /// Регистрация товарной позиции
        /// </summary>
        /// <param name="sale"></param>
        public override ISimplePacket AddPluSimple(ChequeSale sale)
        {

            // Serves only as the divisor that detects a fractional quantity below.
            int id = 1;
            MiniSimplePacket simplePacket = new MiniSimplePacket() { commmand = Mini.Commmand.PA };
            // Code must convert to an int, otherwise Convert.ToInt32 throws; it fills the first 4
            // payload bytes.
            int code = Convert.ToInt32(sale.Code);
            simplePacket.data.AddRange(BitConverter.GetBytes(code));
            byte flagPLU = 0x00;
            // The low bits carry TaxId minus one, so tax group 1 is sent as 0.
            flagPLU = ByteExt.SetBits(flagPLU, 0, Convert.ToInt32(sale.TaxId) - 1);
            var prod = Resto.Front.Api.PluginContext.Operations.TryGetProductById(sale.ProductId);

            // Bit 3 marks a fractional quantity: Amount 1.5 % 1 leaves 0.5 and sets it, while 2 %
            // 1 leaves 0 and clears it.
            flagPLU = ByteExt.SetBit(flagPLU, 3, (sale.Amount % id) != 0);

            flagPLU = ByteExt.SetBit(flagPLU, 4, false); //второй бит
            flagPLU = ByteExt.SetBit(flagPLU, 5, true); //третий бит
            flagPLU = ByteExt.SetBit(flagPLU, 6, true); //четвертый бит
            simplePacket.data.Add(flagPLU);
            simplePacket.data.Add(0x00); //отдел/группа
            simplePacket.data.AddRange(new byte[4]); //пара налог, фискализация

            // The barcode field is 8 bytes and stays all zeros unless CommodityCode is non-empty
            // and passes IsBarCode.
            byte[] priceArr = new byte[8];
            if (!string.IsNullOrEmpty(sale.CommodityCode) && StringExtension.IsBarCode(sale.CommodityCode))
            {
                // The whole code is parsed as one ulong, so a value beyond ulong range throws
                // OverflowException.
                priceArr = BitConverter.GetBytes(Convert.ToUInt64(sale.CommodityCode));
            }
            simplePacket.data.AddRange(priceArr); //штрих-код
            if (StringExtension.IsCodeInName(sale.TaricCode))
            {
                string codeInName = StringExtension.FindCodeInString(sale.TaricCode);
            }
            // Characters Windows-1251 cannot encode become '?'.
            byte[] arr = Encoding.GetEncoding(1251).GetBytes(sale.Name);
            byte[] arr48 = new byte[48];
            // The name field is always exactly 48 bytes: a 10-byte name is followed by 38 zeros,
            // and a 60-byte name loses its last 12.
            if (arr.Length <= 48)
                Buffer.BlockCopy(arr, 0, arr48, 0, arr.Length);
            else
                Buffer.BlockCopy(arr, 0, arr48, 0, 48);
            simplePacket.data.AddRange(arr48); //наименование
            simplePacket.data.AddRange(new byte[4]); //алкогольные поля

            // Payload is 70 bytes in all: 4 code, 1 flag, 1 group, 4 zero, 8 barcode, 48 name, 4
            // zero.
            return simplePacket;
        }

        public override ISimplePacket GetReport()
        {
            return new MiniSimplePacket() { commmand = Mini.Commmand.RP, data = { 0x01 } };
        }

        public override ISimplePacket GetStatus()
        {
            return new MiniSimplePacket() { commmand = Mini.Commmand.GS, data = { 0x00 } };
        }

        public override ISimplePacket OpenReceipt(bool refund = false)
        {
            MiniSimplePacket op = new MiniSimplePacket();
            op.commmand = Mini.Commmand.O8;
            // The single data byte is 0x01 for a refund receipt and 0x00 for a sale.
            if (refund)
                op.data.Add(0x01);
            else
                op.data.Add(0x00);
            return op;
        }

        public override ISimplePacket PaySimple(ChequePayment payment, bool isCash)
        {
            MiniSimplePacket op = new MiniSimplePacket();
            op.commmand = Mini.Commmand.O2;
            byte payFlag = 0;
            // A set PaymentRegisterId wins and must parse as an int; without it, cash goes to
            // register 0 and anything else to register 2.
            var paymentRegister = !string.IsNullOrEmpty(payment.PaymentRegisterId) ? Convert.ToInt32(payment.PaymentRegisterId) : (isCash ? 0 : 2);
            Logger.GetLogger().Info($"Mini set payment register {paymentRegister}, register from Talrodex: {payment.PaymentRegisterId}");
            payFlag = ByteExt.SetBits(payFlag, 0, paymentRegister);
            payFlag = ByteExt.SetBit(payFlag, 6, false);
            // Bit 7 announces the 8-byte RRN appended after the sum, so this check and the one
            // below must agree.
            if (payment.Comment.ContainRRN())
                payFlag = ByteExt.SetBit(payFlag, 7, true);
            else
                payFlag = ByteExt.SetBit(payFlag, 7, false);
            op.data.Add(payFlag);
            // The sum follows the flag byte as the value trimmed to 5 bytes.
            op.data.AddRange(BitConverter.GetBytes(payment.Sum.ConverToULongWithoutPennies()).TrimBytesTo(5));
            if (payment.Comment.ContainRRN())
                op.data.AddRange(BitConverter.GetBytes(ulong.Parse(payment.Comment.GetRRN())));
            return op;
        }

        public override ISimplePacket PrintComment(string comment)
        {
            // Comments of 240 characters or more are rejected before any packet is built.
            if (comment.Length >= 240)
            {
                throw new DeviceException($"Задовгий коментар: \"{comment}\" для фіскального чеку");
            }
            // The length byte counts characters, which equals the byte count in single-byte
            // Windows-1251; "Hi" gives 2, 0x80, 'H', 'i'.
            MiniSimplePacket op = new MiniSimplePacket() { commmand = Mini.Commmand.O5, data = { (byte)comment.Length } };
            byte commentattrib = 128;
            op.data.Add(commentattrib);
            op.data.AddRange(Encoding.GetEncoding(1251).GetBytes(comment));
            return op;
        }

        public override ISimplePacket RegistrationCashier()
        {
            MiniSimplePacket op = new MiniSimplePacket() { commmand = Mini.Commmand.OB, data = { 0x01 } };
            // Appends the same 4-byte constant that Xreport, ZReport, PrintArticulReport and
            // ZReportCopy send.
            op.data.AddRange(BitConverter.GetBytes(12321));
            return op;
        }

        public override ISimplePacket SalePluSimple(ChequeSale sale)
        {
            MiniSimplePacket op = new MiniSimplePacket() { commmand = Mini.Commmand.O1, data = { 0x04 } };
            // Quantity goes in thousandths and price in hundredths: 1.5 becomes 1500 and 12.34
            // becomes 1234. Convert.ToInt32 rounds half to even, and results beyond int range
            // throw.
            int amount = Convert.ToInt32(Convert.ToInt32(sale.Amount.Value * 1000));
            op.data.AddRange(BitConverter.GetBytes(amount));
            op.data.AddRange(BitConverter.GetBytes(Convert.ToInt32(sale.Code)));
            int price = Convert.ToInt32(Convert.ToInt32(sale.Price.Value * 100));
            op.data.AddRange(BitConverter.GetBytes(price));
            return op;
        }

        public override ISimplePacket DiscountSimple(decimal sum)
        {
            MiniSimplePacket op = new MiniSimplePacket();
            op.commmand = Mini.Commmand.O3;
            byte discInfo = 0;
            ByteExt.SetBits(discInfo, 0, new[] { true, false });
            ByteExt.SetBits(discInfo, 6, new[] { false, false });
            // The first data byte, 0x80, separates this packet from IncreaseSimple's, which uses
            // the same command with 0.
            op.data.Add(0x80);
            op.data.AddRange(BitConverter.GetBytes(sum.ConverToULongWithoutPennies()).TrimBytesTo(5));
            return op;
        }

        public override ISimplePacket IncreaseSimple(decimal sum)
        {
            MiniSimplePacket op = new MiniSimplePacket();
            op.commmand = Mini.Commmand.O3;
            byte discInfo = 0;
            ByteExt.SetBits(discInfo, 0, new[] { false, false });
            ByteExt.SetBits(discInfo, 6, new[] { false, false });
            // The byte added here is 0, the counterpart of DiscountSimple's 0x80.
            op.data.Add(discInfo);
            op.data.AddRange(BitConverter.GetBytes(sum.ConverToULongWithoutPennies()).TrimBytesTo(5));
            return op;
        }

        public override ISimplePacket Xreport(string cashier)
        {
            // X and Z reports share one command; only this first byte differs, 0x00 here versus
            // 0x01 in ZReport.
            MiniSimplePacket simplePacket = new MiniSimplePacket() { commmand = Mini.Commmand.OC, data = { 0x00 } };
            simplePacket.data.AddRange(BitConverter.GetBytes(12321));
            return simplePacket;
        }

        public override ISimplePacket ZReport()
        {
            MiniSimplePacket simplePacket = new MiniSimplePacket() { commmand = Mini.Commmand.OC, data = { 0x01 } };
            simplePacket.data.AddRange(BitConverter.GetBytes(12321));
            return simplePacket;
        }

        public byte[] CalculateCRC(byte[] inputData)
        {
            return crcCalculator.ComputeChecksumBytes(inputData);
        }

        public override ISimplePacket PayIO(decimal sum)
        {
            MiniSimplePacket op = new MiniSimplePacket() { commmand = Mini.Commmand.O6 };
            // 0x00 marks a positive sum, and zero or negative sums get 0x80.
            op.data.Add((byte)(sum > 0 ? 0x00 : 0x80));
            op.data.AddRange(BitConverter.GetBytes(sum.ConverToULongWithoutPennies()).TrimBytesTo(5));
            return op;
        }

        public override ISimplePacket GetRTC()
        {
            return new MiniSimplePacket() { commmand = Mini.Commmand.RTC };
        }

        public void SetSizeAndCRC(ref List<byte> dataBytes)
        {
            // The size counts everything after the first byte, taken before insertion: the list
            // [id, c1, c2, d1] gets size 3 at index 1, then a CRC over all 6 bytes.
            dataBytes.InsertRange(1, BitConverter.GetBytes((UInt16)(dataBytes.Count - 1)));
            dataBytes.AddRange(CalculateCRC(dataBytes.ToArray()));
        }

        public override ISimplePacket GetSerialNumber()
        {
            MiniSimplePacket packet = new MiniSimplePacket() { commmand = Mini.Commmand.RFP };
            // Payload is 8 zero bytes.
            packet.data.AddRange(new byte[8]);
            return packet;
        }

        public ISimplePacket GetOrResetLastError(bool reset = false)
        {
            // 0x01 asks to reset the last error, 0x00 only to read it.
            return new MiniSimplePacket() { commmand = Mini.Commmand.ERR, data = { (byte)(reset ? 0x01 : 0x00) } };
        }

        public override ISimplePacket SetExciseStamp(string mark)
        {
            MiniSimplePacket simplePacket = new MiniSimplePacket() { commmand = Mini.Commmand.ACZ };
            byte length = 0;
            byte[] arr = Encoding.GetEncoding(1251).GetBytes(mark);
            // The length byte comes from ByteExt.SetBits on the encoded mark's byte count,
            // followed by a 0 byte and the mark bytes.
            simplePacket.data.Add(ByteExt.SetBits(length, 0, arr.Length));
            simplePacket.data.Add(0);
            simplePacket.data.AddRange(arr);
            return simplePacket;
        }

        public ISimplePacket SetSettings(int table_number, int row_number, byte[] value)
        {
            MiniSimplePacket simplePacket = new MiniSimplePacket() { commmand = Mini.Commmand.WSETT };
            // Layout is table number and row number, 4 bytes each, then the value bytes; the
            // overload below differs only in taking a single value byte.
            simplePacket.data.AddRange(BitConverter.GetBytes(table_number));
            simplePacket.data.AddRange(BitConverter.GetBytes(row_number));
            simplePacket.data.AddRange(value);
            return simplePacket;
        }

        public ISimplePacket SetSettings(int table_number, int row_number, byte value)
        {
            MiniSimplePacket simplePacket = new MiniSimplePacket() { commmand = Mini.Commmand.WSETT };
            simplePacket.data.AddRange(BitConverter.GetBytes(table_number));
            simplePacket.data.AddRange(BitConverter.GetBytes(row_number));
            simplePacket.data.Add(value);
            return simplePacket;
        }

        public override ISimplePacket GetPeriodReport(DateTime from, DateTime to, bool simple)
        {
            MiniSimplePacket simplePacket = new MiniSimplePacket() { commmand = Mini.Commmand.OC };
            byte fct1 = 0;
            // 0x11 selects the short period report and 0x10 the full one. The payload is 9 bytes:
            // this byte, a 4-byte constant unlike the other reports', and two 2-byte dates.
            if (simple)
                fct1 = 0x11;
            else
                fct1 = 0x10;
            simplePacket.data.Add(fct1);
            simplePacket.data.AddRange(BitConverter.GetBytes(36963)); //пароль
            simplePacket.data.AddRange(GetDateBytes(from));
            simplePacket.data.AddRange(GetDateBytes(to));
            return simplePacket;
        }

        public override ISimplePacket PrintArticulReport(bool likeZreport = false)
        {
            MiniSimplePacket simplePacket = new MiniSimplePacket() { commmand = Mini.Commmand.OC };
            byte fct1 = 0;
            // 0x0B is the Z-report-like variant and 0x0A the plain one.
            if (likeZreport)
                fct1 = ByteExt.SetBits(fct1, 0, 0x0B);
            else
                fct1 = ByteExt.SetBits(fct1, 0, 0x0A);
            simplePacket.data.Add(fct1);
            simplePacket.data.AddRange(BitConverter.GetBytes(12321)); //пароль
            // The item range 1 to 999999 is sent as two 4-byte ints.
            simplePacket.data.AddRange(BitConverter.GetBytes(0x01)); //начальный товар
            simplePacket.data.AddRange(BitConverter.GetBytes(999999)); //конечный товар
            return simplePacket;
        }

        public override ISimplePacket TrySendDataAndPersonalize(bool personalize = false)
        {
            // The data byte is 0x02 whatever personalize says.
            return new MiniSimplePacket() { commmand = Mini.Commmand.SM, data = { 0x02 } };
        }

        public override ISimplePacket TryCancelOpenedCheque()
        {
            // The packet has a command only, with no payload.
            return new MiniSimplePacket()
            {
                commmand = Mini.Commmand.O4
            };
        }

        private byte[] GetDateBytes(DateTime dt)
        {
            // Day index = ((year-2000)*12 + month-1)*31 + day-1, sent as 2 bytes. Year offset 1,
            // month 1, day 1 gives (12+0)*31+0 = 372. Years before 2000 go negative and
            // Convert.ToUInt16 throws, as does any offset past 176.
            int year = dt.Year - 2000;
            int month = dt.Month - 1;
            int day = dt.Day - 1;
            return BitConverter.GetBytes(Convert.ToUInt16(((year * 12) + month) * 31 + day));
        }

        public ISimplePacket ZReportCopy(int number)
        {
            MiniSimplePacket simplePacket = new MiniSimplePacket() { commmand = Mini.Commmand.OC };
            byte fct1 = 0;
            fct1 = 0x13;
            simplePacket.data.Add(fct1);
            simplePacket.data.AddRange(BitConverter.GetBytes(12321)); //пароль
            // Start and end are both number, so the copy covers exactly one session.
            simplePacket.data.AddRange(BitConverter.GetBytes(number)); //с номера сессии
            simplePacket.data.AddRange(BitConverter.GetBytes(number)); //по номер сессии
            return simplePacket;
        }

        public override ISimplePacket ChangeCashierName(string cashierName)
        {
            // ChangeCashierName, CutPaper, OpenCashbox and getDefaultSum all throw
            // NotSupportedException, so callers must not use them with this creator.
            throw new NotSupportedException();
        }

        public override ISimplePacket CutPaper()
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket OpenCashbox()
        {
            throw new NotSupportedException();
        }

        public override ISimplePacket getDefaultSum()
        {
            throw new NotSupportedException();
        }
    }
}

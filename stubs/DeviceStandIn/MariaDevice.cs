// Maria 304T / Maria TCP/IP stand-in. A request is 0xFD, a four-letter command, its data, a size
// byte and 0xFE (code page 866); each is answered by the data packet the plug-in reads for that
// command (CONF, CCAS, GLCN, CNAL, ZSTA), then DONE and READY. On COM a lone 'U' is answered by READY.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DeviceStandIn
{
    public class MariaDevice
    {
        static readonly Encoding Cp866 = Encoding.GetEncoding(866);
        static readonly string[] TaxLetters = { "А", "Б", "В", "Г", "Д", "Е", "Ж", "З" };
        static readonly decimal[] TaxRates = { 20m, 7m, 0m };

        public string SerialNumber { get; set; } = "MR00012345";
        public TextWriter Log { get; set; } = Console.Out;

        // Shift counters, in hryvnias.
        decimal startSum, payIn, payOut, income, outcome, nonCash, nonCashRefund;
        int lastCheque, lastDocument, zNumber;
        bool sessionOpen, zeroed;
        char articleMode = '1';

        // The receipt being printed.
        decimal receiptTotal;

        decimal EndSum => startSum + payIn - payOut + income - outcome;

        public void Serve(Stream input, Stream output, bool answerWakeUp)
        {
            var packet = new List<byte>();
            var lastWakeUp = DateTime.MinValue;
            int b;
            while ((b = input.ReadByte()) != -1)
            {
                if (packet.Count == 0 && b != 0xFD)
                {
                    if (answerWakeUp && b == 'U' && (DateTime.Now - lastWakeUp).TotalMilliseconds > 300)
                    {
                        Log.WriteLine("MARIA <- U (wake-up)");
                        Write(output, Packet("READY"));
                        lastWakeUp = DateTime.Now;
                    }
                    continue;
                }
                packet.Add((byte)b);
                if (b != 0xFE)
                    continue;
                var command = Cp866.GetString(packet.ToArray(), 1, 4);
                var data = Cp866.GetString(packet.ToArray(), 5, packet.Count - 7);
                packet.Clear();
                Write(output, Answer(command, data));
            }
        }

        static void Write(Stream output, byte[] bytes)
        {
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }

        /// <summary>The bytes answering one request.</summary>
        public byte[] Answer(string command, string data)
        {
            Log.WriteLine("MARIA <- " + command + " " + Describe(command, data));
            var reply = Execute(command, data);
            var answer = new List<byte>();
            if (reply != null)
                answer.AddRange(Packet(command + reply));
            answer.AddRange(Packet("DONE"));
            answer.AddRange(Packet("READY"));
            return answer.ToArray();
        }

        static byte[] Packet(string body)
        {
            var bytes = new List<byte> { 0xFD };
            bytes.AddRange(Cp866.GetBytes(body));
            bytes.Add((byte)(1 + body.Length));
            bytes.Add(0xFE);
            return bytes.ToArray();
        }

        /// <summary>Changes the state for a command; the data of its answer packet, or null.</summary>
        string Execute(string command, string data)
        {
            switch (command)
            {
                case "CONF":
                    // Only the serial number and the clock vary here, and the tax number and name
                    // are fixed text; a real device reports the values programmed into it.
                    return (SerialNumber.PadRight(10).Substring(0, 10) + "4000012345" + "ТОВ ДЕМО РЕСТОРАН".PadRight(36) +
                            DateTime.Now.ToString("yyyyMMdd") + DateTime.Now.ToString("HHmmss")).PadRight(148, '0');
                case "CCAS":
                    return string.Concat(new[] { startSum, payIn, payOut, income, outcome, EndSum, nonCash, nonCashRefund }
                        .Select(sum => Kopecks(sum, 11)));
                case "GLCN":
                    return lastCheque.ToString("D10") + lastDocument.ToString("D10") + lastDocument.ToString("D10") +
                           articleMode + "0" + (zeroed ? "1" : "0") + zNumber.ToString("D4");
                case "CNAL":
                    // The three rates and their date are always the same in this stub; a real
                    // device reports the rates stored in it.
                    return string.Concat(Enumerable.Range(0, 8).Select(i => i < TaxRates.Length
                        ? "20200101" + (i + 1) + "0" + Kopecks(TaxRates[i], 4)
                        : "00000000" + "00" + "0000"));
                case "ZSTA":
                    return ((sessionOpen ? "0" : "1") + (zNumber + 1).ToString("D4")).PadRight(51, '0');
                case "ARMO":
                    articleMode = data[0];
                    return null;
                case "PREP":
                    receiptTotal = 0;
                    return null;
                case "CANC":
                    return null;
                case "FISC":
                case "BFIS":
                    var line = Sale.Parse(data);
                    receiptTotal += line.Total;
                    return null;
                case "COMP":
                    var sale = Hryvnias(data.Substring(0, 10));
                    var refund = Hryvnias(data.Substring(10, 10));
                    var cash = Hryvnias(data.Substring(50, 10));
                    var card = Hryvnias(data.Substring(20, 10)) + Hryvnias(data.Substring(30, 10)) + Hryvnias(data.Substring(40, 10));
                    if (sale > 0)
                    {
                        income += sale - card;
                        nonCash += card;
                    }
                    else
                    {
                        outcome += refund - card;
                        nonCashRefund += card;
                    }
                    lastCheque++;
                    Document();
                    return null;
                case "CAIO":
                    if (data[0] == 'I') payIn += Hryvnias(data.Substring(1)); else payOut += Hryvnias(data.Substring(1));
                    Document();
                    return null;
                case "ZREP":
                    Log.WriteLine($"MARIA    X-report: cash {EndSum:0.00}, sales {income:0.00}, refunds {outcome:0.00}, card {nonCash:0.00}/{nonCashRefund:0.00}");
                    lastDocument++;
                    return null;
                case "NREP":
                    zNumber++;
                    Log.WriteLine($"MARIA    Z-report {zNumber}: cash {EndSum:0.00}, sales {income:0.00}, refunds {outcome:0.00}, card {nonCash:0.00}/{nonCashRefund:0.00}");
                    lastDocument++;
                    startSum = EndSum;
                    payIn = payOut = income = outcome = nonCash = nonCashRefund = 0;
                    sessionOpen = false;
                    zeroed = true;
                    return null;
                case "nrep":
                    zeroed = false;
                    return null;
                default:
                    return null;
            }
        }

        void Document()
        {
            lastDocument++;
            sessionOpen = true;
            zeroed = false;
        }

        static string Kopecks(decimal sum, int length) =>
            Math.Round(sum * 100).ToString("0", CultureInfo.InvariantCulture).PadLeft(length, '0');

        static decimal Hryvnias(string digits) => decimal.Parse(digits, CultureInfo.InvariantCulture) / 100m;

        string Describe(string command, string data)
        {
            switch (command)
            {
                case "FISC":
                case "BFIS":
                    return Sale.Parse(data).ToString();
                case "COMP":
                    return $"sale {Hryvnias(data.Substring(0, 10)):0.00}, refund {Hryvnias(data.Substring(10, 10)):0.00}, " +
                           $"payment 4: {Hryvnias(data.Substring(20, 10)):0.00}, 3: {Hryvnias(data.Substring(30, 10)):0.00}, " +
                           $"2: {Hryvnias(data.Substring(40, 10)):0.00}, cash: {Hryvnias(data.Substring(50, 10)):0.00}" +
                           (data.Length > 60 ? ", RRN " + data.Substring(60) : "") + $" (receipt lines {receiptTotal:0.00})";
                case "CAIO":
                    return (data[0] == 'I' ? "pay-in " : "pay-out ") + Hryvnias(data.Substring(1)).ToString("0.00");
                case "TEXT":
                    return "comment '" + data.Substring(3) + "'";
                case "ACLD":
                    return "excise stamp " + data.Substring(2);
                default:
                    return data.Length == 0 ? "" : "'" + data + "'";
            }
        }

        /// <summary>A FISC/BFIS line: name(12) sum(9) price(9) quantity(5) whole(1) 0(1), eight taxes of
        /// letter+0+rate(4), code(4), then a discount (-) or increase (+) of 13 spaces and 9 digits, then the rest of the name.</summary>
        class Sale
        {
            public string Name, Taxes, Code;
            public decimal Sum, Price, Quantity, Discount;
            public decimal Total => Sum - Discount;

            public static Sale Parse(string data)
            {
                var sale = new Sale
                {
                    Name = data.Substring(0, 12),
                    Sum = Hryvnias(data.Substring(12, 9)),
                    Price = Hryvnias(data.Substring(21, 9)),
                };
                var whole = data[35] == '1';
                sale.Quantity = decimal.Parse(data.Substring(30, 5), CultureInfo.InvariantCulture) / (whole ? 1 : 1000);
                var taxes = new List<string>();
                for (var i = 0; i < 8; i++)
                {
                    var tax = data.Substring(37 + i * 6, 6);
                    if (tax != "000000")
                        taxes.Add($"{tax[0]} {Hryvnias(tax.Substring(2)):0.00}%");
                }
                sale.Taxes = string.Join(" + ", taxes);
                sale.Code = data.Substring(85, 4);
                var rest = data.Substring(89);
                if (rest.StartsWith("-") || rest.StartsWith("+"))
                {
                    sale.Discount = (rest[0] == '-' ? 1 : -1) * Hryvnias(rest.Substring(14, 9));
                    rest = rest.Substring(23);
                }
                else if (rest.StartsWith("00000000000000000000000"))
                    rest = rest.Substring(23);
                sale.Name = (sale.Name + rest).TrimEnd();
                return sale;
            }

            public override string ToString() =>
                $"'{Name}' {Quantity} x {Price:0.00} = {Sum:0.00}" +
                (Discount > 0 ? $", discount {Discount:0.00}" : Discount < 0 ? $", increase {-Discount:0.00}" : "") +
                $", tax {Taxes}, code {Code}";
        }
    }
}

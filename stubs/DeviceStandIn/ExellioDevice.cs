// Exellio stand-in. A request is SOH, length+0x20, sequence, command, its data (fields separated
// by commas), ENQ, four check digits and ETX; the answer is SOH, length, sequence, command, the answer
// fields each followed by a comma, 0x04, six status bytes (byte 0 bit 5: general error; byte 2 bit 3:
// receipt open), ENQ, check digits and ETX. A refused article or cash in/out answers 'F' first.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DeviceStandIn
{
    public class ExellioDevice
    {
        static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);

        public string SerialNumber { get; set; } = "EX00012345";
        public TextWriter Log { get; set; } = Console.Out;

        readonly Dictionary<string, (string name, decimal price, char tax)> articles = new Dictionary<string, (string, decimal, char)>();
        long cash, nonCash; // kopecks
        int zNumber;
        bool shiftOpen, receiptOpen, refund, commandError;
        decimal receiptTotal, receiptPaid, receiptNonCash;

        public void Serve(Stream input, Stream output) => Program.ServeFrames(input, output, 0x01, KryptonDevice.FrameEnds, request =>
            Answer(request[2], request[3], Cp1251.GetString(request, 4, request.Length - 10)));

        byte[] Answer(byte sequence, byte command, string data)
        {
            Log.WriteLine($"EXELLIO <- {(char)command} {Describe((char)command, data)}".TrimEnd());
            commandError = false;
            var fields = Execute((char)command, data);
            if (commandError)
                Log.WriteLine("EXELLIO -> refused: " + fields);
            var body = new List<byte> { 0, sequence, command };
            body.AddRange(Cp1251.GetBytes(fields));
            body.Add(0x04);
            body.AddRange(new byte[] { 0x80, 0x80, (byte)(0x80 | (receiptOpen ? 0x08 : 0)), 0x80, 0x80, 0x80 });
            body.Add(0x05);
            body[0] = (byte)(body.Count + 0x20);
            body.AddRange(KryptonDevice.CheckDigits(body));
            body.Add(0x03);
            body.Insert(0, 0x01);
            return body.ToArray();
        }

        static string Kopecks(long sum) => sum.ToString(CultureInfo.InvariantCulture);
        static decimal Number(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);

        string Refuse(string fields)
        {
            commandError = true;
            return fields;
        }

        string Execute(char command, string data)
        {
            switch (command)
            {
                case 'Z': // diagnostic information; the serial number is the sixth field
                    // The model, version and remaining diagnostic fields never change here, and
                    // only the serial number can be set; a real device reports its own model and
                    // firmware.
                    return $"EXELLIO FMP-55,1.0,0,0,0,{SerialNumber},";
                case 'J':
                    return (shiftOpen ? "P" : "Z") + ",";
                case 'n': // current sums: the third field is the non-cash sum, the ninth the Z-report number
                    return $"P,{Kopecks(cash)},{Kopecks(nonCash)},0,0,0,0,0,{zNumber + 1},";
                case 'F':
                    var sum = data.Length == 0 ? 0 : (long)Math.Round(Number(data) * 100);
                    if (cash + sum < 0)
                        return Refuse($"F,{Kopecks(cash)},0,0,");
                    cash += sum;
                    if (sum != 0) shiftOpen = true;
                    return $"P,{Kopecks(cash)},0,0,";
                case 'k':
                    if (data.StartsWith("DA"))
                        articles.Clear();
                    else
                        articles[Article(data).code] = Article(data).article;
                    return "P,";
                case '0':
                case 'U':
                    receiptOpen = shiftOpen = true;
                    refund = command == 'U';
                    receiptTotal = receiptPaid = receiptNonCash = 0;
                    return "P,";
                case ':':
                    var sale = Sale.Parse(data);
                    receiptTotal += Math.Round(articles[sale.Code].price * sale.Quantity, 2) - sale.Discount;
                    return "P,";
                case '5':
                    var payment = Number(data.Substring(2));
                    receiptPaid += payment;
                    if (data[1] != 'P') receiptNonCash += payment;
                    return "P,";
                case '8':
                    var cashPart = (long)Math.Round((receiptTotal - receiptNonCash) * 100);
                    var nonCashPart = (long)Math.Round(receiptNonCash * 100);
                    cash += refund ? -cashPart : cashPart;
                    nonCash += refund ? -nonCashPart : nonCashPart;
                    Log.WriteLine($"EXELLIO    receipt closed: {(refund ? "refund" : "sale")} {receiptTotal:0.00}, cash {cashPart / 100m:0.00}, card {receiptNonCash:0.00}");
                    receiptOpen = false;
                    return "P,";
                case '9':
                    receiptOpen = false;
                    return "P,";
                case 'E':
                    if (data.EndsWith(",0"))
                    {
                        zNumber++;
                        Log.WriteLine($"EXELLIO    Z-report {zNumber}: cash {cash / 100m:0.00}, card {nonCash / 100m:0.00}");
                        nonCash = 0;
                        shiftOpen = false;
                    }
                    return "P,";
                default:
                    return "P,";
            }
        }

        /// <summary>A 'k' line: P, tax letter, code, ",1,", [^UKTZED,] price, ",0000,", name.</summary>
        static (string code, (string name, decimal price, char tax) article) Article(string data)
        {
            var fields = data.Substring(2, data.IndexOf(",0000,") - 2).Split(',');
            var name = data.Substring(data.IndexOf(",0000,") + 6).Replace("\t", "");
            return (fields[0], (name, Number(fields.Last()), data[1]));
        }

        string Describe(char command, string data)
        {
            switch (command)
            {
                case 'k':
                    if (data.StartsWith("DA"))
                        return "delete all articles";
                    var (code, article) = Article(data);
                    return $"program article {code} '{article.name}' {article.price:0.00} tax {article.tax}";
                case ':':
                    var sale = Sale.Parse(data);
                    return $"sale article {sale.Code}" + (articles.TryGetValue(sale.Code, out var a) ? $" '{a.name}' tax {a.tax}: {sale.Quantity:0.###} x {a.price:0.00}" : $": {sale.Quantity:0.###}") + (sale.Discount != 0 ? $", {(sale.Discount > 0 ? "discount" : "increase")} {Math.Abs(sale.Discount):0.00}" : "") +
                           (sale.Stamp != null ? ", excise stamp " + sale.Stamp : "");
                case '5':
                    return (data[1] == 'P' ? "cash " : "card ") + data.Substring(2);
                case '6':
                    return "comment '" + data + "'";
                case '0':
                    return "open receipt";
                case 'U':
                    return "open refund receipt";
                case '8':
                    return "close receipt";
                case 'F':
                    return "pay in/out " + data;
                case 'E':
                    return data.EndsWith(",0") ? "Z-report" : "X-report";
                default:
                    return data;
            }
        }

        /// <summary>A ':' line: code, then *quantity, ;-discount or ;+increase, !stamp.</summary>
        class Sale
        {
            public string Code, Stamp;
            public decimal Quantity = 1, Discount;

            public static Sale Parse(string data)
            {
                var sale = new Sale();
                var parts = data.Split(new[] { '*', ';', '!' });
                sale.Code = parts[0];
                var rest = data.Substring(parts[0].Length);
                foreach (var part in System.Text.RegularExpressions.Regex.Matches(rest, @"[*;!][^*;!]*").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value))
                {
                    if (part[0] == '*') sale.Quantity = Number(part.Substring(1));
                    else if (part[0] == ';') sale.Discount = -Number(part.Substring(1));
                    else sale.Stamp = part.Substring(1);
                }
                return sale;
            }
        }
    }
}

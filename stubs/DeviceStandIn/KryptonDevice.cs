// Krypton stand-in. A request is SOH, length+0x20, sequence, command, password, ';', its fields each
// ended by ';', ENQ, four check digits and ETX; the answer is SOH, length, the sequence and command,
// a four-character error code (0000 or one of the plug-in's KryptonErrors), 0x04, the answer fields,
// 0x04, six status bytes, ENQ, check digits and ETX.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DeviceStandIn
{
    public class KryptonDevice
    {
        static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);
        const string DocumentState = "000B", NotEnoughCash = "080B";

        public string SerialNumber { get; set; } = "KR00012345";
        public TextWriter Log { get; set; } = Console.Out;

        readonly Dictionary<string, (string name, int tax)> articles = new Dictionary<string, (string, int)>();
        decimal cash, bank;
        int zNumber;
        bool receiptOpen, refund;
        decimal receiptTotal, receiptPaid, receiptBank;

        /// <summary>Leaves a receipt open, as a device does when the till stopped in the middle of one.</summary>
        public void LeaveReceiptOpen() => receiptOpen = true;

        public void Serve(Stream input, Stream output) => Program.ServeFrames(input, output, 0x01, FrameEnds, request =>
        {
            var fields = Cp1251.GetString(request, 11, request.Length - 17).Split(';').ToList();
            fields.RemoveAt(fields.Count - 1);
            return Answer(request[2], request[3], fields);
        });

        /// <summary>An SOH ... ETX frame ends at the ETX its length byte (0x20 more than the bytes from it to ENQ) points to; Exellio frames the same way.</summary>
        internal static bool FrameEnds(List<byte> frame) =>
            frame[frame.Count - 1] == 0x03 && frame.Count >= 4 && frame.Count == frame[1] - 0x20 + 6;

        byte[] Answer(byte sequence, byte command, List<string> fields)
        {
            Log.WriteLine($"KRYPTON <- {Describe(command, fields)}");
            string error = "0000";
            byte[] data;
            try
            {
                data = Execute(command, fields);
            }
            catch (Refused refused)
            {
                error = refused.Code;
                data = new byte[0];
                Log.WriteLine("KRYPTON -> error " + error);
            }
            var body = new List<byte> { (byte)(data.Length + 48), sequence, command };
            body.AddRange(Encoding.ASCII.GetBytes(error));
            body.Add(0x04);
            body.AddRange(data);
            body.Add(0x04);
            body.AddRange(new byte[6]);
            body.Add(0x05);
            body.AddRange(CheckDigits(body));
            body.Add(0x03);
            body.Insert(0, 0x01);
            return body.ToArray();
        }

        class Refused : Exception
        {
            public readonly string Code;
            public Refused(string code) { Code = code; }
        }

        static byte[] Fields(params string[] fields) => Cp1251.GetBytes(string.Concat(fields.Select(f => f + ";")));

        static decimal Number(string field) => decimal.Parse(field, CultureInfo.InvariantCulture);

        byte[] Execute(byte command, List<string> fields)
        {
            switch ((char)command)
            {
                case 'B': return Fields(SerialNumber);
                // The model and version strings are fixed in this stub, where a real device
                // reports its own.
                case '\x80': return Fields("SK2-11-02", "1.5.0");
                case '\xE2': return BitConverter.GetBytes(zNumber).Concat(new byte[] { 0x30, 0x3B }).ToArray();
                case '\xE0': return Fields((fields[0] == "3" ? cash : bank).ToString("0.00", CultureInfo.InvariantCulture));
                case '$':
                    articles[fields[0]] = (fields[1], fields[2][0] - '0' + 1);
                    return new byte[0];
                case 'c':
                    if (receiptOpen) throw new Refused(DocumentState);
                    receiptOpen = true;
                    refund = fields[2] == "1";
                    receiptTotal = receiptPaid = receiptBank = 0;
                    return new byte[0];
                case 'd':
                case '|':
                    if (!receiptOpen) throw new Refused(DocumentState);
                    receiptTotal += Math.Round(Number(fields[1]) * Number(fields[2]), 2);
                    return new byte[0];
                case 'g':
                case 'x':
                    if (!receiptOpen) throw new Refused(DocumentState);
                    if (fields.Count == 1)
                        receiptTotal += Number(fields[0]);
                    else
                    {
                        receiptPaid += Number(fields[1]);
                        if (command == 'x') receiptBank += Number(fields[1]);
                    }
                    return new byte[0];
                case 'e':
                    if (fields[0] == "1")
                    {
                        if (!receiptOpen || receiptPaid < receiptTotal) throw new Refused(DocumentState);
                        var cashPart = receiptTotal - receiptBank;
                        cash += refund ? -cashPart : cashPart;
                        bank += refund ? -receiptBank : receiptBank;
                        Log.WriteLine($"KRYPTON    receipt closed: {(refund ? "refund" : "sale")} {receiptTotal:0.00}, cash {cashPart:0.00}, card {receiptBank:0.00}");
                        receiptOpen = false;
                    }
                    return new byte[0];
                case 'k':
                    receiptOpen = false;
                    return new byte[0];
                case '`':
                    return new byte[0];
                case 'n':
                    var sum = Number(fields[1]);
                    if (cash + sum < 0) throw new Refused(NotEnoughCash);
                    cash += sum;
                    return new byte[0];
                case '\xA1':
                    if (fields[0] == "0")
                    {
                        zNumber++;
                        Log.WriteLine($"KRYPTON    Z-report {zNumber}: cash {cash:0.00}, card {bank:0.00}");
                        bank = 0;
                    }
                    return new byte[0];
                default:
                    return new byte[0];
            }
        }

        /// <summary>Sum of the bytes after SOH, its low 16 bits as four hexadecimal digits offset from '0'.</summary>
        internal static byte[] CheckDigits(List<byte> bytes)
        {
            var sum = (ushort)bytes.Sum(b => b);
            return Enumerable.Range(0, 4).Select(i => (byte)(((sum >> (12 - 4 * i)) & 0xF) + 0x30)).ToArray();
        }

        string Describe(byte command, List<string> fields)
        {
            var names = new Dictionary<char, string>
            {
                { 'B', "serial number" }, { '\x80', "version" }, { '\xE2', "counters" }, { '\xE0', "sums" }, { '\xA0', "status" }, { '!', "clock" },
                { '$', "program article" }, { 'c', "open receipt" }, { 'd', "sale" }, { '|', "sale with stamps" }, { 'g', "pay / discount" },
                { 'x', "card payment" }, { 'm', "subtotal" }, { 'e', "close receipt" }, { 'k', "cancel receipt" }, { '`', "open text document" },
                { 'n', "pay in/out" }, { '\xA1', "day report" }, { '\xA2', "period report" }, { '\xA4', "article report" }, { '\xEF', "Z-report copy" },
                { 'a', "comment" }, { '/', "cashier" },
            };
            var name = names.TryGetValue((char)command, out var n) ? n : "command " + command.ToString("X2");
            if (command == 'd' || command == '|')
                return $"{name} article {fields[0]}" + (articles.TryGetValue(fields[0], out var a) ? $" '{a.name}' tax {a.tax}" : "") +
                       $": {fields[1]} x {fields[2]}" + (fields.Count > 3 ? " stamps " + string.Join(",", fields.Skip(3)) : "");
            return name + (fields.Count > 0 ? " " + string.Join(";", fields) : "");
        }
    }
}

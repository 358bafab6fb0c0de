// Mini stand-in. A request is REQ (27), a two-byte length of command and data, a two-letter command,
// its data and a CRC-16/KERMIT; the answer is ACK0 (6) with the same frame and the data the plug-in
// reads, or NAC1 (4) with a two-byte error code of the plug-in's MiniErrors table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DeviceStandIn
{
    public class MiniDevice
    {
        static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);
        const ushort CommandForbidden = 0x0E, CashierNotRegistered = 0x0F, NegativeSum = 0x10, UnknownCode = 0x1B;

        public string SerialNumber { get; set; } = "MN0000012345";
        public TextWriter Log { get; set; } = Console.Out;

        readonly Dictionary<int, (string name, int tax)> articles = new Dictionary<int, (string, int)>();
        long cash, nonCash, income; // kopecks
        int lastCheque, session = 1;
        bool sessionOpen, cashierRegistered;

        // The receipt being printed.
        bool receiptOpen, refund;
        long receiptTotal, receiptPaid, receiptNonCash;

        /// <summary>Leaves a receipt open, as a device does when the till stopped in the middle of one.</summary>
        public void LeaveReceiptOpen() => receiptOpen = cashierRegistered = true;

        /// <summary>Answers the next count requests with this first byte in place of ACK0, as a device out of step does (21 is NAC0).</summary>
        public void AnswerNextWith(byte first, int count) => (outOfStepFirst, outOfStepLeft) = (first, count);
        byte outOfStepFirst;
        int outOfStepLeft;

        public void Serve(Stream input, Stream output) => Program.ServeFrames(input, output, 27,
            frame => frame.Count >= 3 && frame.Count >= BitConverter.ToUInt16(frame.ToArray(), 1) + 5,
            request => outOfStepLeft-- > 0
                ? OutOfStep(Encoding.ASCII.GetString(request, 3, 2))
                : Crc(request.Take(request.Length - 2).ToArray()).SequenceEqual(request.Skip(request.Length - 2))
                ? Answer(Encoding.ASCII.GetString(request, 3, 2), request.Skip(5).Take(request.Length - 7).ToArray())
                : Frame(21, "00", new byte[] { 1, 0 }));

        byte[] OutOfStep(string command)
        {
            Log.WriteLine($"MINI <- {command}, answered with first byte {outOfStepFirst}");
            return Frame(outOfStepFirst, command, new byte[] { 1, 0 });
        }

        byte[] Answer(string command, byte[] data)
        {
            Log.WriteLine("MINI <- " + command + " " + Describe(command, data));
            try
            {
                return Frame(6, command, Execute(command, data) ?? new byte[0]);
            }
            catch (Refused refused)
            {
                Log.WriteLine($"MINI -> NAC1 error {refused.Code}");
                return Frame(4, command, BitConverter.GetBytes(refused.Code));
            }
        }

        class Refused : Exception
        {
            public readonly ushort Code;
            public Refused(ushort code) { Code = code; }
        }

        byte[] Execute(string command, byte[] data)
        {
            switch (command)
            {
                case "04": // serial number, bytes 8-19
                    return new byte[8].Concat(Cp1251.GetBytes(SerialNumber.PadRight(12).Substring(0, 12))).ToArray();
                case "70": // report sums: T0 (cash), T1, other taxes (non-cash), eight bytes each
                    return BitConverter.GetBytes(cash).Concat(new byte[8]).Concat(BitConverter.GetBytes(nonCash)).ToArray();
                case "GS":
                    return Status();
                case "91": // clock: -, s, m, h, day, month, year (2 bytes)
                    var now = DateTime.Now;
                    return new byte[] { 0, (byte)now.Second, (byte)now.Minute, (byte)now.Hour, (byte)now.Day, (byte)now.Month }
                        .Concat(BitConverter.GetBytes((ushort)now.Year)).ToArray();
                case "OB":
                    cashierRegistered = true;
                    return null;
                case "30": // program an article
                    articles[BitConverter.ToInt32(data, 0)] = (Cp1251.GetString(data, 18, 48).TrimEnd('\0'), (data[4] & 7) + 1);
                    return null;
                case "O8":
                    Fiscal();
                    if (receiptOpen) throw new Refused(CommandForbidden);
                    receiptOpen = true;
                    refund = data[0] == 1;
                    receiptTotal = receiptPaid = receiptNonCash = 0;
                    return null;
                case "O1":
                    if (!receiptOpen) throw new Refused(CommandForbidden);
                    if (!articles.ContainsKey(BitConverter.ToInt32(data, 5))) throw new Refused(UnknownCode);
                    receiptTotal += (long)Math.Round(BitConverter.ToInt32(data, 1) / 1000m * BitConverter.ToInt32(data, 9));
                    return null;
                case "O3":
                    if (!receiptOpen) throw new Refused(CommandForbidden);
                    receiptTotal += (data[0] & 0x80) != 0 ? -Sum5(data, 1) : Sum5(data, 1);
                    return null;
                case "O5":
                case "E5":
                    if (!receiptOpen) throw new Refused(CommandForbidden);
                    return null;
                case "O2":
                    if (!receiptOpen) throw new Refused(CommandForbidden);
                    var sum = Sum5(data, 1);
                    if ((data[0] & 0x3F) != 0)
                    {
                        if (receiptNonCash + sum > receiptTotal) throw new Refused(NegativeSum);
                        receiptNonCash += sum;
                    }
                    receiptPaid += sum;
                    if (receiptPaid >= receiptTotal)
                        Close();
                    return null;
                case "O4":
                    receiptOpen = false;
                    return null;
                case "O6":
                    Fiscal();
                    var amount = (data[0] & 0x80) != 0 ? -Sum5(data, 1) : Sum5(data, 1);
                    if (cash + amount < 0) throw new Refused(NegativeSum);
                    cash += amount;
                    sessionOpen = true;
                    return null;
                case "OC":
                    if (data[0] == 0x01)
                    {
                        Log.WriteLine($"MINI    Z-report {session}: cash {cash / 100m:0.00}, sales {income / 100m:0.00}, non-cash {nonCash / 100m:0.00}");
                        session++;
                        income = nonCash = 0;
                        sessionOpen = false;
                    }
                    return null;
                // Commands not handled above are acknowledged with no data and change nothing
                // here; this includes the 00 settings-table command that Describe logs, which a
                // real register applies.
                default:
                    return null;
            }
        }

        void Fiscal()
        {
            if (!cashierRegistered) throw new Refused(CashierNotRegistered);
        }

        void Close()
        {
            var cashPart = receiptTotal - receiptNonCash;
            cash += refund ? -cashPart : cashPart;
            nonCash += refund ? -receiptNonCash : receiptNonCash;
            income += refund ? -receiptTotal : receiptTotal;
            receiptOpen = false;
            sessionOpen = true;
            lastCheque++;
            Log.WriteLine($"MINI    receipt {lastCheque} closed: {(refund ? "refund" : "sale")} {receiptTotal / 100m:0.00}, cash {cashPart / 100m:0.00}, non-cash {receiptNonCash / 100m:0.00}");
        }

        /// <summary>Status: flags (bit 5 receipt open, bit 7 shift open), clock, session, last receipt, and the rest of its 51 bytes.</summary>
        byte[] Status()
        {
            var status = new byte[51];
            status[0] = (byte)((receiptOpen ? 0x20 : 0) | (sessionOpen ? 0x80 : 0));
            BitConverter.GetBytes(session).CopyTo(status, 6);
            BitConverter.GetBytes(lastCheque).CopyTo(status, 12);
            return status;
        }

        static long Sum5(byte[] data, int offset) => BitConverter.ToInt64(data.Skip(offset).Take(5).Concat(new byte[3]).ToArray(), 0);

        static byte[] Frame(byte id, string command, byte[] data)
        {
            var frame = new List<byte> { id };
            frame.AddRange(BitConverter.GetBytes((ushort)(2 + data.Length)));
            frame.AddRange(Encoding.ASCII.GetBytes(command));
            frame.AddRange(data);
            frame.AddRange(Crc(frame.ToArray()));
            return frame.ToArray();
        }

        /// <summary>CRC-16/KERMIT (reflected 0x1021, initial 0), low byte first.</summary>
        static byte[] Crc(byte[] bytes)
        {
            ushort crc = 0;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (var i = 0; i < 8; i++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
            }
            return BitConverter.GetBytes(crc);
        }

        string Describe(string command, byte[] data)
        {
            switch (command)
            {
                case "30":
                    return $"program article {BitConverter.ToInt32(data, 0)} '{Cp1251.GetString(data, 18, 48).TrimEnd('\0')}' tax {(data[4] & 7) + 1}";
                case "O8":
                    return data[0] == 1 ? "open refund receipt" : "open receipt";
                case "O1":
                    var code = BitConverter.ToInt32(data, 5);
                    return $"sale article {code}" + (articles.TryGetValue(code, out var article) ? $" '{article.name}' tax {article.tax}" : "") +
                           $": {BitConverter.ToInt32(data, 1) / 1000m:0.000} x {BitConverter.ToInt32(data, 9) / 100m:0.00}";
                case "O3":
                    return ((data[0] & 0x80) != 0 ? "discount " : "increase ") + (Sum5(data, 1) / 100m).ToString("0.00");
                case "O2":
                    return $"payment register {data[0] & 0x3F}: {Sum5(data, 1) / 100m:0.00}" + ((data[0] & 0x80) != 0 ? $", RRN {BitConverter.ToUInt64(data, 6)}" : "");
                case "O5":
                    return "comment '" + Cp1251.GetString(data, 2, data[0]) + "'";
                case "E5":
                    return "excise stamp " + Cp1251.GetString(data, 2, data[0]);
                case "O6":
                    return ((data[0] & 0x80) != 0 ? "pay-out " : "pay-in ") + (Sum5(data, 1) / 100m).ToString("0.00");
                case "O4":
                    return "cancel receipt";
                case "OC":
                    var reports = new Dictionary<byte, string> { { 0, "X" }, { 1, "Z" }, { 0x10, "period full" }, { 0x11, "period short" }, { 0x0A, "articles" }, { 0x0B, "articles with zeroing" }, { 0x13, "Z copy" } };
                    return "report " + (reports.TryGetValue(data[0], out var report) ? report : data[0].ToString("X2")) + " " + BitConverter.ToString(data, 1);
                case "00":
                    return $"settings table {BitConverter.ToInt32(data, 0)} row {BitConverter.ToInt32(data, 4)}: {BitConverter.ToString(data, 8)}";
                default:
                    return BitConverter.ToString(data);
            }
        }
    }
}

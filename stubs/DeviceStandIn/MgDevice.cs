// MG N707TS stand-in: JSON over HTTP on a loopback port, the paths of the plug-in's RequestData.
// /cgi/chk takes a receipt (F), refund (R) or cash in/out (IO) document and checks it as the device
// would; a refused one is answered {"err":{"e":"x.."}} with a code from the plug-in's MGErrors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DeviceStandIn
{
    public class MgDevice
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public string SerialNumber { get; set; } = "MG00012345";
        public TextWriter Log { get; set; } = Console.Out;

        // Sums per payment type (1 cash, 2-4 non-cash) since the last Z-report, and counters.
        readonly SortedDictionary<int, decimal> payments = new SortedDictionary<int, decimal> { { 1, 0m }, { 2, 0m }, { 4, 0m } };
        int receiptId, documentNumber, zNumber;
        bool shiftOpen;

        public HttpListener Listen(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    Handle(context);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        void Handle(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var path = context.Request.Url.AbsolutePath.TrimEnd('/');
            var query = context.Request.Url.Query.TrimStart('?');
            Log.WriteLine($"MG <- {context.Request.HttpMethod} {path}{(query.Length > 0 ? "?" + query : "")} {body}".TrimEnd());
            string answer;
            lock (this)
                answer = Answer(path, query, body);
            Log.WriteLine("MG -> " + answer);
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        string Answer(string path, string query, string body)
        {
            switch (path)
            {
                case "/cgi/state":
                    // Model, fiscal number and the IsWrk, Fiscalization and FskMode flags are
                    // fixed here, whereas a real register reports its own.
                    return Json.Serialize(new Dictionary<string, object>
                    {
                        { "model", "MG N707TS" }, { "name", "MG N707TS stand-in" }, { "serial", SerialNumber }, { "FN", "4000054321" },
                        { "time", DateTimeOffset.Now.ToUnixTimeSeconds() }, { "chkId", receiptId }, { "currZ", zNumber },
                        { "IsWrk", 1 }, { "BegSmen", shiftOpen ? 1 : 0 }, { "Fiscalization", 1 }, { "FskMode", 1 },
                        { "CurrDI", documentNumber }, { "err", new object[0] },
                    });
                case "/cgi/rep/pay":
                    return Json.Serialize(payments.Select(p => new Dictionary<string, object> { { "no", p.Key }, { "sum", p.Value } }));
                case "/cgi/chk":
                    return Document((Dictionary<string, object>)Json.DeserializeObject(body));
                case "/cgi/proc/printreport":
                    if (query == "0")
                    {
                        zNumber++;
                        Log.WriteLine($"MG    Z-report {zNumber}: " + string.Join(", ", payments.Select(p => $"payment {p.Key}: {p.Value:0.00}")));
                        foreach (var no in payments.Keys.ToList())
                            payments[no] = 0m;
                        shiftOpen = false;
                    }
                    documentNumber++;
                    return "{}";
                case "/cgi/proc/printfmreport":
                case "/cgi/proc/printmmcjrn":
                    documentNumber++;
                    return "{}";
                default:
                    return Error("x3E");
            }
        }

        /// <summary>A receipt, refund or cash in/out: checked, then counted.</summary>
        string Document(Dictionary<string, object> document)
        {
            if (document.TryGetValue("IO", out var io))
            {
                var sum = Number(((Dictionary<string, object>)((Dictionary<string, object>)((object[])io)[0])["IO"])["sum"]);
                if (payments[1] + sum < 0)
                    return Error("xF3");
                payments[1] += sum;
                return Counted(false);
            }
            var refund = document.ContainsKey("R");
            var lines = ((object[])(refund ? document["R"] : document["F"])).Cast<Dictionary<string, object>>().ToList();
            decimal total = 0, paid = 0, card = 0;
            var paidBy = new List<(int no, decimal sum)>();
            foreach (var line in lines)
            {
                if (line.TryGetValue("S", out var s))
                {
                    var sale = (Dictionary<string, object>)s;
                    if (!sale.ContainsKey("price")) return Error("x01");
                    if (!int.TryParse(sale["tax"] as string, out var tax) || tax < 1 || tax > 8) return Error("xC1");
                    total += Math.Round(Number(sale["price"]) * Number(sale["qty"]), 2);
                }
                else if (line.TryGetValue("D", out var d))
                    total += Number(((Dictionary<string, object>)d)["sum"]);
                else if (line.TryGetValue("P", out var p))
                {
                    var payment = (Dictionary<string, object>)p;
                    var no = Convert.ToInt32(payment["no"]);
                    var sum = Number(payment["sum"]);
                    paid += sum;
                    if (no != 1) card += sum;
                    paidBy.Add((no, sum));
                }
            }
            if (total <= 0) return Error("xDD");
            if (paid < total || card > total) return Error("xDF");
            foreach (var (no, sum) in paidBy)
            {
                if (!payments.ContainsKey(no)) payments[no] = 0m;
                var counted = no == 1 ? sum - (paid - total) : sum;
                payments[no] += refund ? -counted : counted;
            }
            return Counted(true);
        }

        string Counted(bool receipt)
        {
            documentNumber++;
            if (receipt) receiptId++;
            shiftOpen = true;
            return Json.Serialize(new Dictionary<string, object> { { "id", documentNumber } });
        }

        static string Error(string code) => "{\"err\":{\"e\":\"" + code + "\"}}";

        static decimal Number(object value) => Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    }
}

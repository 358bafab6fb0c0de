using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace FiscalPlugin.Tests
{
    /// <summary>The host's side for device tests. iikoFront starts a plug-in once per process, so one
    /// in-memory host with one plug-in and its data folder serve the whole run; its configuration
    /// turns the excise-stamp scanning and the order-screen button on.</summary>
    public class DeviceHarness : IDisposable
    {
        /// <summary>
        /// A fresh folder per run, so runs never see each other's databases or config.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "fiscal-" + Guid.NewGuid().ToString("N"));
        public static readonly InMemoryHost Host = new InMemoryHost { DataFolder = Folder };
        public static readonly FiscalPlugin Plugin;
        public static readonly ICashRegisterFactory Factory;
        public readonly StringWriter DeviceLog = new StringWriter();
        /// <summary>A serial number of this test's own, so that its device database starts empty.</summary>
        public readonly string Serial = "MR" + new Random().Next(10000000, 99999999);

        static DeviceHarness()
        {
            Directory.CreateDirectory(Folder);
            // This is written before Install and LoadPlugin, so the plug-in starts with both
            // options already on.
            File.WriteAllText(Path.Combine(Folder, "fiscal_config.json"), "{\"StampScanningIsEnable\": true, \"StampsButtonInOrderIsEnable\": true}");
            Host.Install();
            Plugin = (FiscalPlugin)Example.Program.LoadPlugin(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FiscalPlugin.dll"));
            // Single throws unless the plug-in registered exactly one factory.
            Factory = Host.CashRegisterFactories.Single();
        }

        /// <summary>The registered factory's default settings with the model and connection chosen, as the example sets them.</summary>
        public CashRegisterSettings Settings(string model, string connection, string address = "127.0.0.1", int port = 0, int com = 1, int? defaultTax = null)
        {
            var settings = Example.Program.DeviceSettings(Factory, model, connection, address, port, com);
            // A null defaultTax leaves the DefaultTax setting with no value.
            Example.Program.Setting<DeviceNumberSetting>(settings, "DefaultTax").Value = defaultTax;
            return settings;
        }

        /// <summary>The fiscal model built and started from settings, as the cash register does in Start.</summary>
        public AbstractFiscal StartFiscal(CashRegisterSettings settings)
        {
            var all = new FiscalCashRegisterSettings(settings);
            var fiscal = new FiscalBuilder().CreateFiscal(all);
            fiscal.StartFiscal(new FiscalConfig(all));
            return fiscal;
        }

        /// <summary>The message of the DeviceException that starting the model ends with; fails if the start still waits after 30 seconds.</summary>
        public string StartFailure(CashRegisterSettings settings) => Failure(() => StartFiscal(settings));

        /// <summary>The message of the DeviceException that the call ends with; fails if it still waits after 30 seconds.</summary>
        public string Failure(Action call)
        {
            // The call runs on a task so that a plug-in waiting on a device that never answers
            // cannot hang the test. After 30 seconds the assert fails, but the task may keep
            // running.
            var run = System.Threading.Tasks.Task.Run(call);
            Xunit.Assert.True(((IAsyncResult)run).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)), "the plug-in still waits for an answer");
            // A faulted task holds an AggregateException; its InnerException is what the call
            // itself threw.
            return Xunit.Assert.IsType<Resto.Front.Api.Exceptions.DeviceException>(run.Exception.InnerException).Message;
        }

        public string[] DeviceCommands(string prefix) =>
            DeviceLog.ToString().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith(prefix)).ToArray();

        public void Dispose()
        {
            // Only files named after this test's serial are deleted; the shared folder and the
            // other tests' databases stay.
            foreach (var db in Directory.GetFiles(Folder, Serial + "*"))
                File.Delete(db);
        }

        /// <summary>A loopback port that no one listens on.</summary>
        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. Once Stop runs nothing listens there,
            // though another process could take the port before it is used.
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        /// <summary>Two dishes of different taxes, one discounted, paid part cash and part card with slip data.</summary>
        public static ChequeTask TwoDishCheque(bool refund = false) => new ChequeTask
        {
            OrderId = Guid.NewGuid(),
            OrderNumber = 17,
            IsRefund = refund,
            ResultSum = 205.50m,
            CashPayment = 100m,
            CashPayments = { new ChequePayment { Sum = 100m } },
            CardPayments = { new ChequePayment { Sum = 105.50m } },
            TextAfterCheque = "ПРИВАТБАНК\nТЕРМІНАЛ: S1A2B3C4\nЕПЗ: 5168XXXXXXXX1234\nПЛАТІЖНА СИСТЕМА: MASTERCARD\nКОД АВТ.: 123456\nRRN: 123456789012",
            Sales =
            {
                new ChequeSale { ProductId = Guid.NewGuid(), Name = "Борщ з пампушками", TaxId = "1", Amount = 2, Price = 85m, DiscountSum = 10m, IncreaseSum = 0m, Sum = 160m },
                new ChequeSale { ProductId = Guid.NewGuid(), Name = "Кава", TaxId = "2", Amount = 1, Price = 45.50m, DiscountSum = 0m, IncreaseSum = 0m, Sum = 45.50m },
            }
        };
    }

    /// <summary>The cashier's answers: every yes/no popup gets Answer; what was shown is kept.</summary>
    public class Cashier : IViewManager
    {
        public bool Answer = true;
        /// <summary>
        /// ShowChooserPopup returns this, -1 unless a test sets it. ShowKeyboard likewise returns
        /// Typed, null unless set.
        /// </summary>
        public int Choice = -1;
        public string Typed;
        public readonly List<string> Shown = new List<string>();

        public void ShowOkPopup(string title, string message) => Shown.Add(message);
        /// <summary>
        /// Only this popup keeps its title as well, joined to the message by a space.
        /// </summary>
        public void ShowClosePopup(string title, string message) => Shown.Add(title + " " + message);
        public void ShowErrorPopup(string message) => Shown.Add(message);
        public bool ShowYesNoPopup(string title, string message) { Shown.Add(message); return Answer; }
        public int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex, ButtonWidth buttonWidth) { Shown.Add(title); return Choice; }
        public string ShowKeyboard(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword) { Shown.Add(title); return Typed; }
    }
}

namespace FiscalPlugin.Tests
{
    /// <summary>Keeps what the plug-in logs, for the models that print their packets to the log.</summary>
    public class RecordingLog : Resto.Front.Api.ILog
    {
        public readonly List<string> Lines = new List<string>();
        public void Info(string message) => Lines.Add(message);
        public void InfoFormat(string format, params object[] args) => Lines.Add(string.Format(format, args));
        public void Warn(string message) => Lines.Add(message);
        public void WarnFormat(string format, params object[] args) => Lines.Add(string.Format(format, args));
        public void Error(string message) => Lines.Add(message);

        /// <summary>What the plug-in logs during the call.</summary>
        public static RecordingLog During(Action call)
        {
            // The finally restores the host log even if the call throws; in that case nothing is
            // returned and the exception goes on.
            var hostLog = Resto.Front.Api.PluginContext.Log;
            var log = new RecordingLog();
            Resto.Front.Api.PluginContext.Log = log;
            try
            {
                call();
            }
            finally
            {
                Resto.Front.Api.PluginContext.Log = hostLog;
            }
            return log;
        }
    }
}

namespace FiscalPlugin.Tests
{
    /// <summary>A COM port on a pseudo-terminal pair (socat): the plug-in opens COM&lt;n&gt; in the working folder, the stand-in serves DEV&lt;n&gt;.</summary>
    public class PseudoTerminal : IDisposable
    {
        readonly int com;
        readonly System.Diagnostics.Process socat;

        public PseudoTerminal(int com, Action<Stream, Stream> serve)
        {
            this.com = com;
            // socat is still null here, so this only removes COM and DEV links left from an
            // earlier run.
            Dispose();
            socat = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("socat", $"pty,rawer,link=COM{com} pty,rawer,link=DEV{com}") { UseShellExecute = false });
            // This waits at most 50 × 100 ms = 5 s for socat to create the device end. It goes on
            // whether or not the link appeared.
            for (var i = 0; i < 50 && !File.Exists("DEV" + com); i++)
                System.Threading.Thread.Sleep(100);
            DeviceStandIn.Program.ServeTty("DEV" + com, serve);
        }

        public void Dispose()
        {
            if (socat != null && !socat.HasExited)
                socat.Kill();
            File.Delete("COM" + com);
            File.Delete("DEV" + com);
        }
    }
}

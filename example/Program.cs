// A short example that does iikoFront's part and no more: it fills the stand-in host, loads the
// plug-in from its file, takes the cash register factory the plug-in registered, creates and starts
// the device from settings, and makes one ICashRegister call for each command line it reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Example
{
    /// <summary>
    /// Main runs the whole session once. It reads the options, fills the in-memory host and order,
    /// loads the plug-in, and builds and starts one device. It then hands each input line to
    /// Execute until quit or end of input. The static host and order fields are shared with Execute
    /// for the scan, stamp and order commands.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed to standard error, with exit code 2, when too few positional arguments remain
        /// after --data and --version are taken out.
        /// </summary>
        const string Usage =
            "usage: Example.exe <model> COM <com number> [--data <folder>] [--version <iikoFront version>]\n" +
            "       Example.exe <model> IP <address> <port> [--data <folder>] [--version <iikoFront version>]\n" +
            "models: Mini Krypton Exellio Maria MariaTcp MG Emulator";

        /// <summary>
        /// Printed once after the device starts and again for any unknown command.
        /// </summary>
        const string Commands =
            "commands: open | cheque <json file> | payin <sum> | payout <sum> | x | z | data | status |\n" +
            "          io <command> <parameters...> | info | driver | query | stop | start |\n" +
            "          scan <barcode> | stamp | order | quit";

        /// <summary>
        /// Set by Main before any command runs. Execute reads both for scan, stamp and order, so
        /// those commands fail if Execute is called before Main has set them.
        /// </summary>
        static InMemoryHost host;
        static Order order;

        public static int Main(string[] args)
        {
            // A list copy, so that TakeOption can remove each option with its value and leave only
            // positional arguments; for example, Mini COM 3 --data d becomes Mini, COM, 3.
            var options = args.ToList();
            // A relative folder named data is resolved against the current working directory, not
            // the executable's folder.
            var data = TakeOption(options, "--data") ?? Path.GetFullPath("data");
            var version = TakeOption(options, "--version") ?? "8.0.0.0";
            // COM needs three items (model, connection and port number); IP needs four, adding a
            // port. Any connection word other than IP is handled as COM below, so its third item
            // must parse as an integer.
            if (options.Count < 3 || (options[1] == "IP" && options.Count < 4))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            Directory.CreateDirectory(data);
            host = new InMemoryHost { DataFolder = data, ApplicationVersion = version };
            // Installed before the plug-in is created, so that whatever the plug-in does through
            // PluginContext while it is being constructed reaches this host.
            host.Install();
            // order.json is read from the executable's folder. The order is added before the
            // plug-in loads so that its id and products can be looked up from the start.
            order = LoadOrder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "order.json"));
            host.AddOrder(order);
            var plugin = LoadPlugin(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FiscalPlugin.dll"));
            // Single throws unless the plug-in registered exactly one cash register factory by
            // this point.
            var factory = host.CashRegisterFactories.Single();
            Console.WriteLine($"Factory registered: {factory.CodeName}");

            var isIp = options[1] == "IP";
            var settings = DeviceSettings(factory, options[0], options[1],
                isIp ? options[2] : null, isIp ? int.Parse(options[3]) : 0, isIp ? 0 : int.Parse(options[2]));
            // A fresh Guid on each run, so the device id differs from run to run.
            var device = factory.Create(Guid.NewGuid(), settings);
            device.Start();
            var info = device.GetDeviceInfo();
            Console.WriteLine($"Device {device.DeviceId}: {info.State}, {info.Comment}");
            Console.WriteLine(Commands);

            var viewManager = new ConsoleViewManager();
            string line;
            // Popups raised during a command also read from the console, so their answers take
            // lines from the same input as the commands.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0)
                    continue;
                try
                {
                    Console.WriteLine(Execute(device, line, viewManager));
                }
                catch (Exception e)
                {
                    // Only one level of InnerException is unwrapped, and after any error the loop
                    // carries on with the next line.
                    Console.WriteLine("Error: " + (e.InnerException ?? e).Message);
                }
            }
            plugin.Dispose();
            return 0;
        }

        /// <summary>
        /// Removes the first occurrence of name together with the value after it, and returns that
        /// value. If the name is missing, or is the last item with nothing after it, null is
        /// returned and the list is left untouched. A trailing --data therefore stays and counts as
        /// a positional argument.
        /// </summary>
        static string TakeOption(List<string> options, string name)
        {
            var i = options.IndexOf(name);
            if (i < 0 || i + 1 >= options.Count)
                return null;
            var value = options[i + 1];
            options.RemoveRange(i, 2);
            return value;
        }

        /// <summary>Loads the plug-in assembly and creates its IFrontPlugin, as the host does.</summary>
        public static IFrontPlugin LoadPlugin(string path)
        {
            // Takes the one non-abstract type in the assembly that implements IFrontPlugin; none
            // or several make Single throw. Creating it needs a public parameterless constructor.
            var type = Assembly.LoadFrom(path).GetTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            return (IFrontPlugin)Activator.CreateInstance(type);
        }

        /// <summary>The factory's default settings with the model and connection chosen, as the cashier sets them up.</summary>
        public static CashRegisterSettings DeviceSettings(ICashRegisterFactory factory, string model, string connection, string address, int port, int com)
        {
            // Throws InvalidCastException if the factory's default settings are not
            // CashRegisterSettings.
            var settings = (CashRegisterSettings)factory.DefaultDeviceSettings;
            Choose(settings, "FiscalType", model);
            Choose(settings, "ConnectionType", connection);
            // The baud rate is set to 115200 whatever the connection type.
            Choose(settings, "BaudRate", "115200");
            Setting<DeviceStringSetting>(settings, "ipAddress").Value = address ?? "127.0.0.1";
            Setting<DeviceNumberSetting>(settings, "ipPort").Value = port;
            Setting<DeviceNumberSetting>(settings, "COM").Value = com;
            return settings;
        }

        /// <summary>
        /// Finds the setting by exact name. Single throws if the name is missing or appears twice,
        /// and the cast throws if the setting is of another type.
        /// </summary>
        public static T Setting<T>(CashRegisterSettings settings, string name) where T : DeviceSetting =>
            (T)settings.Settings.Single(s => s.Name == name);

        /// <summary>
        /// Makes value the only default of an enum setting, adding it with its name as label when
        /// the list lacks it. For example, with values Mini and MG, choosing Emulator appends
        /// Emulator and leaves only it marked default. Names compare case-sensitively.
        /// </summary>
        static void Choose(CashRegisterSettings settings, string name, string value)
        {
            var values = Setting<DeviceCustomEnumSetting>(settings, name).Values;
            if (values.All(v => v.Name != value))
                values.Add(new DeviceCustomEnumSettingValue { Name = value, Label = value });
            foreach (var v in values)
                v.IsDefault = v.Name == value;
        }

        /// <summary>Makes the ICashRegister call for one command line and says what came back.</summary>
        public static string Execute(ICashRegister device, string line, IViewManager viewManager)
        {
            // Splitting drops repeated spaces. An empty or all-space line would make words[0]
            // throw, which is why Main skips blank lines. A missing argument, as in payin with no
            // sum, throws IndexOutOfRangeException, which Main's catch reports.
            var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var cashier = new User { Name = "Касир" };
            switch (words[0])
            {
                case "open":
                    device.DoOpenSession(cashier, viewManager);
                    return "Shift opened";
                case "cheque":
                    // The file path is relative to the working directory, and the JSON must match
                    // ChequeTask's property names.
                    var cheque = new JavaScriptSerializer().Deserialize<ChequeTask>(File.ReadAllText(words[1]));
                    return Print(device.DoCheque(cheque, viewManager));
                case "payin":
                    // decimal.Parse follows the current culture, so whether 12.50 or 12,50 is
                    // accepted depends on the system settings.
                    return Print(device.DoPayIn(decimal.Parse(words[1]), cashier, viewManager));
                case "payout":
                    return Print(device.DoPayOut(decimal.Parse(words[1]), cashier, viewManager));
                case "x":
                    return Print(device.DoXReport(cashier, viewManager));
                case "z":
                    return Print(device.DoZReport(null, cashier, false, viewManager));
                case "data":
                    return Print(device.GetCashRegisterData());
                case "status":
                    return device.GetCashRegisterStatus(new List<CashRegisterStatusField>()).ToString();
                case "io":
                    // Looks the command up among those the device reports; an unsupported name
                    // makes Single throw. Parameter values are taken by position from the words
                    // after the name, so io cmd a b fills a two-parameter command with a and b.
                    // Fewer words throw, and extra words are ignored.
                    var command = device.GetQueryInfo().SupportedCommands.Single(c => c.Name == words[1]);
                    var execute = new CommandExecute { Name = command.Name };
                    for (var i = 0; i < command.Parameters.Count; i++)
                        execute.Parameters.Add(new CommandParameter { Name = command.Parameters[i].Name, Value = words[2 + i] });
                    return device.DirectIo(execute).Message;
                case "info":
                    var info = device.GetDeviceInfo();
                    return $"{device.DeviceName} {device.DeviceId}: {info.State}, {info.Comment}";
                case "driver":
                    return new JavaScriptSerializer().Serialize(device.GetCashRegisterDriverParameters());
                case "query":
                    return string.Join("\n", device.GetQueryInfo().SupportedCommands.Select(c =>
                        $"{c.Name} ({c.Label}) " + string.Join(" ", c.Parameters.Select(p => $"<{p.Name}:{p.Type}>"))));
                case "scan":
                    // Uses the order loaded at start. The result is true when any plug-in
                    // subscriber reported the barcode as handled.
                    return host.ScanBarcode(words[1], order, viewManager) ? "Scan handled by the plug-in" : "Scan left to the host";
                case "stamp":
                    // OrderEditButtons holds value tuples, so with no button FirstOrDefault gives
                    // a tuple with a null callback rather than null, hence the check on callback.
                    // Only the first registered button is used.
                    var button = host.OrderEditButtons.FirstOrDefault();
                    if (button.callback == null)
                        return "No order-screen button (StampsButtonInOrderIsEnable is off in fiscal_config.json)";
                    button.callback((order, host, viewManager));
                    return "Button " + button.caption + " done";
                case "order":
                    return $"Order {order.Number}:\n" + string.Join("\n", order.Items.Select((item, i) =>
                    {
                        // Each item must be a product item or a compound item, and any other kind
                        // fails the cast. A compound item is shown by its primary component.
                        var product = item as IOrderProductItem ?? ((IOrderCompoundItem)item).PrimaryComponent;
                        // The custom name, when set, is shown instead of the product name.
                        return $"{i + 1}. {product.Amount} x {product.ProductCustomName ?? product.Product.Name} [{product.Status}] {product.Comment}";
                    }));
                case "stop":
                    device.Stop();
                    return "Stopped";
                case "start":
                    device.Start();
                    // Starts the device again after stop and shows what it reports once restarted.
                    return "Started: " + device.GetDeviceInfo().Comment;
                default:
                    return "Unknown command. " + Commands;
            }
        }

        static string Print(CashRegisterResult result) => result.ToString();

        /// <summary>The order the cashier edits: its number and items (name, amount, printed, compound).</summary>
        static Order LoadOrder(string path)
        {
            // JavaScriptSerializer turns JSON objects into Dictionary<string, object> and arrays
            // into ArrayList, and the casts below rely on that. Number, Items, and each item's
            // Name and Amount are required. Printed and Compound are optional and count as false
            // when absent.
            var file = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            var loaded = new Order { Number = Convert.ToInt32(file["Number"]) };
            foreach (Dictionary<string, object> line in (System.Collections.ArrayList)file["Items"])
            {
                // Printed true gives PrintedNotCooking, while a missing or false Printed gives
                // Added; for example, {"Name":"Soup","Amount":2,"Printed":true} becomes two Soup
                // already printed.
                var item = new OrderProductItem
                {
                    Product = new Product { Name = (string)line["Name"] },
                    Amount = Convert.ToDecimal(line["Amount"]),
                    Status = line.ContainsKey("Printed") && (bool)line["Printed"] ? OrderItemStatus.PrintedNotCooking : OrderItemStatus.Added,
                };
                // With Compound true, the product item becomes the primary component of a new
                // compound item, which is added as the root item instead.
                loaded.RootItems.Add(line.ContainsKey("Compound") && (bool)line["Compound"] ? new OrderCompoundItem { PrimaryComponent = item } : (IOrderRootItem)item);
            }
            return loaded;
        }

        /// <summary>
        /// Only the name is set; one such cashier is created per command and passed to the device
        /// calls in Execute.
        /// </summary>
        class User : IUser
        {
            public string Name { get; set; }
        }
    }

    /// <summary>iikoFront's popups on the console: shown as text, answered on the next input line.</summary>
    public class ConsoleViewManager : IViewManager
    {
        public void ShowOkPopup(string title, string message) => Console.WriteLine($"[{title}] {message}");
        public void ShowClosePopup(string title, string message) => Console.WriteLine($"[{title}] {message}");
        public void ShowErrorPopup(string message) => Console.WriteLine($"[Error] {message}");

        /// <summary>
        /// Only an answer starting with y or Y counts as yes; anything else, or end of input, is
        /// no.
        /// </summary>
        public bool ShowYesNoPopup(string title, string message)
        {
            Console.WriteLine($"[{title}] {message} (yes/no)");
            return (Console.ReadLine() ?? "").Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);
        }

        public int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex, ButtonWidth buttonWidth)
        {
            Console.WriteLine($"[{title}] " + string.Join(" | ", items.Select((item, i) => $"{i}: {item}")) + " (number, or empty to cancel)");
            // Any integer typed is returned as it is, for example 5 for a three-item list.
            // Anything else, an empty line included, gives -1. selectedIndex and buttonWidth are
            // not used.
            return int.TryParse(Console.ReadLine(), out var choice) ? choice : -1;
        }

        public string ShowKeyboard(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword)
        {
            Console.WriteLine($"[{title}] (type, or empty to cancel)");
            var text = Console.ReadLine();
            // Both an empty line and end of input give null; initialText, maxLength and the other
            // options are not applied.
            return string.IsNullOrEmpty(text) ? null : text;
        }
    }
}

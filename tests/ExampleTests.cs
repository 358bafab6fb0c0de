using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DeviceStandIn;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace FiscalPlugin.Tests
{
    /// <summary>Jobs 1, 2 and 10: the plug-in as the example starts it, the cash register it registers, the licence check.</summary>
    public class ExampleTests : IDisposable
    {
        readonly DeviceHarness harness = new DeviceHarness();
        readonly TcpListener listener;
        readonly int port;

        public ExampleTests()
        {
            var maria = new MariaDevice { Log = harness.DeviceLog, SerialNumber = harness.Serial };
            // Port 0 makes the system choose a free port, which is read back from the listener for
            // the settings. The same network stream is passed as both input and output because a
            // TCP stream both reads and writes.
            listener = Program.ServeTcp(0, stream => maria.Serve(stream, stream, false));
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            listener.Stop();
            harness.Dispose();
        }

        [Fact]
        public void ExampleRegistersTheFactoryStartsTheDeviceAndQuitsCleanly()
        {
            // Each run gets its own data folder, named by port under the shared test folder. The
            // check that fiscal_config.json was written there therefore cannot pass on another
            // test's file.
            var data = Path.Combine(DeviceHarness.Folder, "example-" + port);
            var run = Process.Start(new ProcessStartInfo("mono", $"Example.exe MariaTcp IP 127.0.0.1 {port} --data {data}")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // Commands reach the example's standard input in order, and the stream is then closed.
            // Reading all output before WaitForExit keeps the child from blocking on a full output
            // pipe.
            run.StandardInput.Write("status\nz\nio GetPeriodReport 2026-12-01 2026-12-10 true\nquit\n");
            run.StandardInput.Close();
            var output = run.StandardOutput.ReadToEnd();
            Assert.True(run.WaitForExit(60000));

            Assert.Contains("Factory registered: Ralvenor РРО", output);
            Assert.Matches(@"Device [0-9a-f-]{36}: Ready, Запущено", output);
            // The device must be listed under the id it was created with, not Guid.Empty.
            Assert.DoesNotContain("Device 00000000-0000-0000-0000-000000000000", output);
            Assert.Contains("SessionStatus=0", output);
            Assert.Contains("Готово", output);
            Assert.Contains("Dispose registration", output);
            Assert.True(File.Exists(Path.Combine(data, "fiscal_config.json")));
            Assert.Single(harness.DeviceCommands("MARIA <- NREP"));
            Assert.Single(harness.DeviceCommands("MARIA <- DOSZ '2026120120261210'"));
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void WithoutLicenceShiftReceiptsAndCashOperationsAreRefused()
        {
            var device = StartDevice();
            var cashier = new Cashier();
            // Five operations are each expected to throw. The message may be either the
            // missing-licence text with this test's serial or the licence-request-in-progress
            // text, since the check may still be running.
            var refusals = new Action[]
            {
                () => device.DoOpenSession("Касир", null, cashier),
                () => device.DoCheque(DeviceHarness.TwoDishCheque(), cashier),
                () => device.DoPayIn(100m, null, cashier),
                () => device.DoPayOut(100m, null, cashier),
                () => device.DoXReport("Касир", null, cashier),
            };

            foreach (var refused in refusals)
            {
                var error = Assert.Throws<DeviceException>(refused);
                Assert.Matches($"Немає ліцензії для фіскалу з серійним номером: {harness.Serial}|Запит ліцензії у процесі", error.Message);
            }
            Assert.Empty(harness.DeviceCommands("MARIA <- PREP").Concat(harness.DeviceCommands("MARIA <- CAIO")).Concat(harness.DeviceCommands("MARIA <- ZREP")));
            Assert.Equal(0, device.GetCashRegisterStatus(null).SessionStatus);
        }

        [Fact]
        public void AfterAFailedLicenceCheckRegisterDataStartsTheDeviceAgain()
        {
            var device = StartDevice();
            // Waits up to about 30 seconds for the licence check to move the device into Failed.
            for (var i = 0; i < 300 && device.GetDeviceInfo().State != State.Failed; i++)
                Thread.Sleep(100);
            Assert.Equal(State.Failed, device.GetDeviceInfo().State);
            // The CSIN count taken before the call lets the test show that GetCashRegisterData
            // sends exactly one more, starting the device again. It must still return the serial
            // and leave the income sum null.
            var starts = harness.DeviceCommands("MARIA <- CSIN").Length;

            var data = device.GetCashRegisterData();

            Assert.Equal(harness.Serial, data.SerialNumber);
            Assert.Null(data.TotalIncomeSum);
            Assert.Equal(starts + 1, harness.DeviceCommands("MARIA <- CSIN").Length);
        }

        [Fact]
        public void DeviceSetUpAgainReportsItsNewSettings()
        {
            var device = StartDevice();
            // Only Code differs from the running settings. Assert.Same then requires Setup to keep
            // this very object, not a copy.
            var changed = new CashRegisterSettings { Code = "changed", Settings = harness.Settings("MariaTcp", "IP", port: port).Settings };

            device.Setup(changed);

            Assert.Same(changed, device.GetDeviceInfo().Settings);
        }

        [Fact]
        public void DeviceWithNoModelChosenFailsToStartYetListsItsCommandsAndStops()
        {
            // Settings hold a FiscalType enum that lists only Maria, with no model chosen. Start
            // ends in State.Error, yet the query info still lists three commands and Stop still
            // sets the stopped comment.
            var noModel = new CashRegisterSettings { Settings = { new DeviceCustomEnumSetting { Name = "FiscalType", Values = { new DeviceCustomEnumSettingValue { Name = "Maria" } } } } };
            var device = DeviceHarness.Factory.Create(Guid.NewGuid(), noModel);
            device.Start();
            Assert.Equal(State.Error, device.GetDeviceInfo().State);

            Assert.Equal(3, device.GetQueryInfo().SupportedCommands.Count);
            device.Stop();
            Assert.Equal("Зупинено", device.GetDeviceInfo().Comment);
        }

        /// <summary>
        /// Start must leave the device Ready at once; a failed licence shows up only later, as the
        /// failed-licence test waits for.
        /// </summary>
        ICashRegister StartDevice()
        {
            var device = DeviceHarness.Factory.Create(Guid.NewGuid(), harness.Settings("MariaTcp", "IP", port: port));
            device.Start();
            Assert.Equal(State.Ready, device.GetDeviceInfo().State);
            return device;
        }
    }
}

/*
 * Runs the Emulator model, which has no device and writes its packets to the plug-in log, then
 * checks what it wrote. The constructor swaps PluginContext.Log for a RecordingLog. Dispose puts
 * the host's log back before the harness deletes this test's device database, so each test sees
 * only its own lines.
 */
using System;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Devices;
using Xunit;

namespace FiscalPlugin.Tests
{
    /// <summary>The Emulator model: Maria's packets printed to the log, no device.</summary>
    public class EmulatorTests : IDisposable
    {
        readonly DeviceHarness harness = new DeviceHarness();
        readonly ILog hostLog = PluginContext.Log;
        readonly RecordingLog log = new RecordingLog();

        public EmulatorTests() => PluginContext.Log = log;

        public void Dispose()
        {
            PluginContext.Log = hostLog;
            harness.Dispose();
        }

        [Fact]
        public void FiscPacketCarriesEachDishTaxLetterAndRate()
        {
            var fiscal = harness.StartFiscal(harness.Settings("Emulator", "COM"));
            var cheque = DeviceHarness.TwoDishCheque();
            // With TaxId "72", the borshch packet must carry a second tax letter and rate after
            // the first. In the coffee packet, whose TaxId is "2", that place holds zeros.
            cheque.Sales[0].TaxId = "72";

            fiscal.DoCheque(cheque, new Cashier());

            var borshch = log.Lines.Single(l => l.StartsWith("Борщ з пампу000016000000008500000021"));
            Assert.Contains("0000210" + "000000Б00500000000000000000000000000Ж00500000000", borshch);
            var coffee = log.Lines.Single(l => l.StartsWith("Кава        000004550000004550000011"));
            Assert.Contains("0000110" + "000000Б00500000000000000000000000000000000000000", coffee);
        }

        [Fact]
        public void DeviceStopsWithNoPortToClose()
        {
            var device = DeviceHarness.Factory.Create(Guid.NewGuid(), harness.Settings("Emulator", "COM"));
            device.Start();
            // Polls up to 300 times, 100 ms apart (about 30 seconds), until the start ends in
            // Failed. Stop must still set the stopped comment even though there is no port to
            // close.
            for (var i = 0; i < 300 && device.GetDeviceInfo().State != State.Failed; i++)
                System.Threading.Thread.Sleep(100);

            device.Stop();

            Assert.Equal("Зупинено", device.GetDeviceInfo().Comment);
        }
    }
}

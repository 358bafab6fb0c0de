using System;
using DeviceStandIn;
using Xunit;

namespace FiscalPlugin.Tests
{
    /// <summary>Maria 304T on a COM port: the plug-in's SerialPort on one end of a pseudo-terminal pair, the stand-in on the other.</summary>
    public class MariaComTests : IDisposable
    {
        const int Com = 41;
        readonly DeviceHarness harness = new DeviceHarness();
        readonly PseudoTerminal port;

        public MariaComTests()
        {
            var maria = new MariaDevice { Log = harness.DeviceLog, SerialNumber = harness.Serial };
            port = new PseudoTerminal(Com, (input, output) => maria.Serve(input, output, true));
        }

        public void Dispose()
        {
            port.Dispose();
            harness.Dispose();
        }

        [Fact]
        public void SaleOfTwoDishesOverTheSerialPort()
        {
            // The fiscal is started inside the test. It is disposed in finally so that COM41
            // closes before the pseudo-terminal is removed.
            var fiscal = harness.StartFiscal(harness.Settings("Maria", "COM", com: Com));
            try
            {
                fiscal.DoOpenShift("Касир", new Cashier());
                var result = fiscal.DoCheque(DeviceHarness.TwoDishCheque(), new Cashier());

                Assert.Contains("MARIA <- U (wake-up)", harness.DeviceCommands("MARIA <- U"));
                Assert.Equal(harness.Serial, fiscal.serialNumber);
                Assert.Equal(new[]
                {
                    "MARIA <- FISC 'Борщ з пампушками' 2 x 85.00 = 170.00, discount 10.00, tax А 20.00%, code 0001",
                    "MARIA <- FISC 'Кава' 1 x 45.50 = 45.50, tax Б 7.00%, code 0002",
                }, harness.DeviceCommands("MARIA <- FISC"));
                // DeviceCommands matches by prefix, so this requires exactly one COMP line
                // starting with these sums and leaves any text after them unchecked.
                Assert.Single(harness.DeviceCommands("MARIA <- COMP sale 205.50, refund 0.00, payment 4: 105.50, 3: 0.00, 2: 0.00, cash: 100.00"));
                Assert.Equal(100m, result.CashSum);
            }
            finally
            {
                fiscal.Dispose();
            }
        }

        [Fact]
        public void DeviceSilentAfterTheWakeUpIsReportedAsNoAnswer()
        {
            var ready = new byte[] { 0xFD, (byte)'R', (byte)'E', (byte)'A', (byte)'D', (byte)'Y', 6, 0xFE };
            using (new PseudoTerminal(45, (input, output) =>
            {
                int b;
                // Discards bytes until the wake-up U or end of stream, sends the fixed ready frame
                // once, then drains input without replying. Every later command therefore goes
                // unanswered.
                while ((b = input.ReadByte()) != 'U' && b != -1) { }
                output.Write(ready, 0, ready.Length);
                output.Flush();
                while (input.ReadByte() != -1) { }
            }))
            {
                // The start must fail with the timed-out no-answer message within the harness's 30
                // seconds.
                Assert.Equal("Немає відповіді від фіскалу за відведений час", harness.StartFailure(harness.Settings("Maria", "COM", com: 45)));
            }
        }
    }
}

/*
 * Tests string extension methods that pull card-payment fields out of slip text. The fields are
 * the RRN, the authorisation code, the masked card number, the terminal, the payment system, the
 * bank and the commission. One slip uses Ukrainian labels and CRLF line ends, the other uses short
 * English labels and LF only. Texts with no slip data, including null and empty strings, must give
 * false or null for every field and not throw.
 */
using StringExtensions.PaymentTransaction;
using Xunit;

namespace FiscalPlugin.Tests
{
    public class PaymentSlipTests
    {
        /// <summary>
        /// Every line ends in CRLF, so the values must come out without a trailing carriage return.
        /// </summary>
        const string PrivatSlip =
            "ПРИВАТБАНК\r\n" +
            "ТЕРМІНАЛ: S1A2B3C4\r\n" +
            "ЕПЗ: 5168XXXXXXXX1234\r\n" +
            "ПЛАТІЖНА СИСТЕМА: MASTERCARD\r\n" +
            "КОД АВТ.: 123456\r\n" +
            "RRN: 123456789012\r\n" +
            "КОМІСІЯ: 1.50 грн\r\n";

        /// <summary>
        /// Uses short labels (AC, R) and LF line ends, and has no commission or terminal field in
        /// Ukrainian form.
        /// </summary>
        const string EnglishSlip =
            "Universal Bank\n" +
            "TERMINAL ID 00012345\n" +
            "VISA **** **** **** 4321\n" +
            "AC: 654321\n" +
            "R: 987654321098\n";

        [Fact]
        public void ParsesEverySlipFieldFromAUkrainianSlip()
        {
            Assert.True(PrivatSlip.ContainRRN());
            Assert.Equal("123456789012", PrivatSlip.GetRRN());
            Assert.Equal("123456", PrivatSlip.ConfirmationCode());
            Assert.Equal("5168XXXXXXXX1234", PrivatSlip.CreditCardNUmber());
            Assert.Equal("S1A2B3C4", PrivatSlip.PaymentTerminalId());
            Assert.Equal("MASTERCARD", PrivatSlip.PaymentSystemName());
            Assert.Equal("ПРИВАТБАНК", PrivatSlip.BankId());
            // Only the number is returned; the currency word after it is dropped.
            Assert.Equal("1.50", PrivatSlip.Commission());
        }

        [Fact]
        public void FallsBackToShortFormsOfAnotherBanksSlip()
        {
            Assert.True(EnglishSlip.ContainRRN());
            Assert.Equal("987654321098", EnglishSlip.GetRRN());
            Assert.Equal("654321", EnglishSlip.ConfirmationCode());
            // The mask stays in the card number, and the brand word before it comes back
            // separately as the payment system.
            Assert.Equal("**** **** **** 4321", EnglishSlip.CreditCardNUmber());
            Assert.Equal("VISA", EnglishSlip.PaymentSystemName());
            Assert.Equal("Universal Bank", EnglishSlip.BankId());
            // When no commission line is present, Commission gives null and not an empty string.
            Assert.Null(EnglishSlip.Commission());
        }

        [Fact]
        public void TransactionCodeInUkrainianStandsForRrn()
        {
            // The Ukrainian label for transaction code counts as an RRN label, and the
            // authorisation code is found after its own label.
            var slip = "Код транз. 000111222333\nКод авторизації: 7788";
            Assert.True(slip.ContainRRN());
            Assert.Equal("000111222333", slip.GetRRN());
            Assert.Equal("7788", slip.ConfirmationCode());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("Дякуємо за покупку!\nСтіл 5, гостей 2")]
        public void TextWithoutSlipDataGivesNothing(string text)
        {
            // A null receiver is accepted by these extension methods, and every field then comes
            // back false or null.
            Assert.False(text.ContainRRN());
            Assert.Null(text.GetRRN());
            Assert.Null(text.ConfirmationCode());
            Assert.Null(text.CreditCardNUmber());
            Assert.Null(text.PaymentSystemName());
            Assert.Null(text.BankId());
            Assert.Null(text.Commission());
        }
    }
}

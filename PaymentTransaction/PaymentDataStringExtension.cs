/*
 * Extension methods that pull payment fields (a reference number, an authorization code, the
 * payment system, the terminal, a masked card number, the bank and a commission) out of free-form
 * receipt text, whose labels are largely Ukrainian. The methods are static and independent, share
 * no state and need no call order. Each one returns null (or false) for null or whitespace input,
 * then tries its patterns in a fixed order, and the first successful match wins. The returned
 * value is the match's last group: the capture when the pattern has one, and the whole match
 * (group 0) when it has none.
 */
using System;
using System.Text.RegularExpressions;

namespace StringExtensions.PaymentTransaction
{
    public static class PaymentDataStringExtension
    {
        public static bool ContainRRN(this string inputString)
        {
            if (string.IsNullOrWhiteSpace(inputString))
            {
                return false;
            }

            // The literal checks here are case-sensitive; only the regex fallback ignores case. A
            // text with "RRN" but no 12-character code after it still returns true, while GetRRN
            // returns null for it.
            var isMatch = inputString.Contains("RRN");
            if (!isMatch)
            {
                isMatch = inputString.Contains("Код транз");
            }

            var isMatch2 = false;
            if (!isMatch)
            {
                isMatch2 = Regex.Match(inputString, @"R:?\s?(\d{12})", RegexOptions.IgnoreCase).Success;
            }

            return isMatch || isMatch2;
        }

        public static string GetRRN(this string inputString)
        {
            if (string.IsNullOrWhiteSpace(inputString))
            {
                return null;
            }

            // Unlike ContainRRN, the code may hold any 12 word characters, not just digits. The
            // lookbehind skips a label preceded by "EXTERNAL ". For example, "RRN: 123456789012"
            // yields "123456789012".
            var match = Regex.Match(inputString, @"(?<!EXTERNAL\s)(?:КОД ТРАНЗ\.?(?:АКЦІЇ)?|RRN|R):?\s?(\w{12})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (!match.Success)
            {
                return null;
            }

            return match.Groups[match.Groups.Count - 1].Value;
        }

        public static string ConfirmationCode(this string inputString)
        {
            if (string.IsNullOrWhiteSpace(inputString))
            {
                return null;
            }

            // The digit run is greedy but has no boundary, so a longer number yields its first 8
            // digits. For example, "КОД АВТ: 1234" yields "1234".
            var match = Regex.Match(inputString, @"КОД\s*_?(?:АВТОРИЗАЦІЇ|АВТ\.?):?\s?(\d{3,8})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (!match.Success)
            {
                // This fallback is case-sensitive.
                match = Regex.Match(inputString, @"AC:\s?(\d{3,8})");
            }

            if (!match.Success)
            {
                // Takes the 6 digits that follow a 12-digit RRN. For example, "RRN:123456789012
                // 654321" yields "654321".
                match = Regex.Match(inputString, @"(?:RRN:\d{12})\s+(\d{6})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            if (!match.Success)
            {
                return null;
            }

            return match.Groups[match.Groups.Count - 1].Value;
        }

        public static string PaymentSystemName(this string inputString)
        {
            if (string.IsNullOrWhiteSpace(inputString))
            {
                return null;
            }

            // Case-sensitive; it captures only the single word after the label.
            var match = Regex.Match(inputString, @"(?:Платіжна система|ПЛАТІЖНА СИСТЕМА|ПС):?\s*(\w+)");

            if (!match.Success)
            {
                // Among names that could start at the same spot, the first listed one wins, so
                // MASTERCARD is listed before MASTER to avoid returning the shorter word.
                // Otherwise the leftmost match in the text wins whatever the list order, and the
                // text is returned with its own casing.
                match = Regex.Match(inputString, @"(DEBIT\sMASTERCARD|MASTERCARD|Masterсard|MASTER\sCARD|MASTER|VISA\sCREDIT|Visa|VISA|American\sExpress|Diners\sClub\sInternational|UnionPay|JCB|Простір|SWIFT|LiqPay|LIQPAY|Liqpay|EasyPay|Portmone|4bill)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            if (!match.Success)
            {
                return null;
            }

            return match.Groups[match.Groups.Count - 1].Value;
        }

        public static string PaymentTerminalId(this string inputString)
        {
            if (string.IsNullOrWhiteSpace(inputString))
            {
                return null;
            }

            var match = Regex.Match(inputString, @"ТЕРМ(?:I|І)?(?:НАЛ)?:?\s?№?\#?\s*(\w+)\s*", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace);

            if (!match.Success && inputString.Contains("МТБ"))
            {
                // Used only for texts containing "МТБ"; it returns the 8 digits that precede a
                // 15-digit number.
                match = Regex.Match(inputString, @"(\d{8})\s\d{15}", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace);
            }

            if (!match.Success)
            {
                return null;
            }

            return match.Groups[match.Groups.Count - 1].Value;
        }

        public static string CreditCardNUmber(this string inputString)
        {
            if (string.IsNullOrWhiteSpace(inputString))
            {
                return null;
            }

            // Accepts Х, X or * as mask characters. For example, "5168XXXXXXXX1234" is returned
            // whole.
            var match = Regex.Match(inputString, @"(?:ЕПЗ)?:?(\d*(?:Х|X|\*)+\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace);

            if (!match.Success)
            {
                // Catches spaced masks such as "**** **** **** 1234", where the first pattern
                // fails because a space follows the asterisks. This pattern has no group, so the
                // whole match is returned.
                match = Regex.Match(inputString, @"\*{4}\s?\*{4}\s?\*{4}\s?\d{4}");
            }

            if (!match.Success)
            {
                return null;
            }

            return match.Groups[match.Groups.Count - 1].Value;
        }

        public static string BankId(this string inputString)
        {
            if (string.IsNullOrWhiteSpace(inputString))
            {
                return null;
            }

            // The captured word must be followed by whitespace or the end of the text.
            var match = Regex.Match(inputString, @"(?:ЕКВАЙЕР|БАНК):?\s*(\w+)(?:\s|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace);

            if (!match.Success)
            {
                // These literal fallbacks have no groups, so the bank name itself is returned.
                // They are case-sensitive.
                match = Regex.Match(inputString, @"ПРИВАТБАНК");
            }

            if (!match.Success)
            {
                match = Regex.Match(inputString, @"МТБ");
            }

            if (!match.Success)
            {
                match = Regex.Match(inputString, @"Universal\sBank");
            }

            if (!match.Success)
            {
                return null;
            }

            return match.Groups[match.Groups.Count - 1].Value;
        }

        public static string Commission(this string inputString)
        {
            if (string.IsNullOrWhiteSpace(inputString))
            {
                return null;
            }

            var match = Regex.Match(inputString, @"КОМІСІЯ:?\s*(\d+(?:\.|,)?\d*)\s*(?:грн|ГРН)?", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace);

            if (!match.Success)
            {
                return null;
            }

            // Parsing uses the current culture, so whether "12,50" or "12.50" passes depends on
            // it. The raw matched text is returned, not the parsed decimal.
            if (!decimal.TryParse(match.Groups[match.Groups.Count - 1].Value, out _))
            {
                return null;
            }

            return match.Groups[match.Groups.Count - 1].Value;
        }
    }
}

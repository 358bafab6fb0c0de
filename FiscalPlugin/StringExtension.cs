/*
 * Regex helpers that recognise, extract or strip a leading ten-digit UKTZED code, an excise stamp
 * and a trailing barcode in product names. They also pad or cut text to a fixed width and
 * percent-encode characters with codes of 1000 and above. The search helpers treat null or
 * whitespace input as absent, returning null or false, and build a new Regex on each call.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FiscalPlugin
{
    public static class StringExtension
    {
        /// <summary>
        /// All three UKTZED patterns require ten digits at the very start, each digit optionally
        /// followed by whitespace. The delete pattern also takes an optional '#' and one whitespace
        /// after it, so the separator is removed along with the code.
        /// </summary>
        const string REGEX_UKT = @"^\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*";
        const string REGEX_UKT_DELETE = @"^\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*#?\s?";
        const string REGEX_UKT_CHECK = @"^\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*\d\s*#?";
        /// <summary>
        /// The pattern is not anchored, so it finds four letters (а-я, А-Я, І, і, Є, є or Latin),
        /// an optional space and six digits anywhere in the text. "Beer ABCD 123456" therefore
        /// yields "ABCD123456".
        /// </summary>
        const string REGEX_EXCISE = @"\d*\d*\s*([а-яА-ЯІіЄєa-zA-Z]){4}\s?(\d){6}";
        /// <summary>
        /// Matches 8 to 14 digits at the end of the string together with any slashes just before
        /// them; a longer run of digits yields only its last 14.
        /// </summary>
        const string REGEX_BARCODE = @"/*\d{8,14}$";

        /// <summary>
        /// Поиск кода УКТЗЕД в строке
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        public static string FindCodeInString(this string inputString)
        {
            if (String.IsNullOrWhiteSpace(inputString))
                return null;

            Regex textPattern = new Regex(REGEX_UKT);

            // No match gives an empty string rather than null. Only spaces are removed, so "1234
            // 567 890 Tea" gives "1234567890".
            return textPattern.Match(inputString).Value.Replace(" ", "");
        }
        
        /// <summary>
        /// Удаление кода УКТЗЕД из строки
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        public static string DeleteCodeFromName(this string inputString)
        {
            if (String.IsNullOrWhiteSpace(inputString))
                return null;

            Regex textPattern = new Regex(REGEX_UKT_DELETE);
            Match res = textPattern.Match(inputString);
            if (!res.Success)
                return inputString;

            // Replace removes every occurrence of the matched text in the string, not only the
            // leading one.
            return inputString.Replace(res.Value, String.Empty);
        }

        /// <summary>
        /// Подходит ли код УКТЗЕД, найденный в строке
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        public static bool IsCodeInName(this string inputString)
        {
            if (String.IsNullOrWhiteSpace(inputString))
                return false;

            Regex textPattern = new Regex(REGEX_UKT_CHECK);

            return textPattern.Match(inputString).Success;
        }

        /// <summary>
        /// Подходит ли формат марки акциза
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        public static bool IsExciseStamp(this string inputString)
        {
            if (String.IsNullOrWhiteSpace(inputString))
                return false;

            Regex textPattern = new Regex(REGEX_EXCISE);

            return textPattern.Match(inputString).Success;
        }

        /// <summary>
        /// Поиск кода акцизной марки в строке
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        public static string FindExciseStamp(this string inputString)
        {
            if (String.IsNullOrWhiteSpace(inputString))
                return null;

            Regex textPattern = new Regex(REGEX_EXCISE);

            return textPattern.Match(inputString).Value.Replace(" ", "");
        }

        /// <summary>
        /// Подходит ли формат BarCode
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        public static bool IsBarCode(this string inputString)
        {
            // Inputs shorter than four characters are rejected before matching; the pattern itself
            // still needs at least eight digits.
            if ( String.IsNullOrWhiteSpace(inputString) || inputString.Length < 4)
                return false;

            Regex textPattern = new Regex(REGEX_BARCODE);

            return textPattern.Match(inputString).Success;
        }

        /// <summary>
        /// Поиск BarCode в строке
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        public static string FindBarCode(this string inputString)
        {
            if (String.IsNullOrWhiteSpace(inputString))
                return null;

            Regex textPattern = new Regex(REGEX_BARCODE);

            // Slashes are stripped, so "Milk/4820000000000" gives "4820000000000"; no match gives
            // an empty string.
            return textPattern.Match(inputString).Value.Replace("/", "");
        }

        /// <summary>
        /// Обрезка строки
        /// </summary>
        /// <param name="inputString"></param>
        /// <param name="maxChars"></param>
        /// <returns></returns>
        public static string TruncateStringToLength(this string inputString, int maxChars)
        { 
            // The result always has exactly maxChars characters: "Coffee" with 10 becomes "Coffee"
            // plus four spaces, and longer text is cut. A null input throws on Length.
            if (maxChars <= 0) {
                throw new ArgumentOutOfRangeException("Пустий рядок");
            }
            if (inputString.Length < maxChars)
            {
                return inputString.PadRight(maxChars, ' ');
            }

            return inputString.Substring(0, maxChars);
        }

        /// <summary>
        /// Кодирование
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        public static string GetUrlEncodedString(this string inputString)
        {
            if (inputString == null)
                return null;

            var urlEncodedString = "";

            for (var i = 0; i != inputString.Count(); i++)
            {
                // Characters with codes below 1000, including ASCII spaces and '%', pass through
                // unencoded. Characters from 1000 up, which covers Cyrillic, become their UTF-8
                // bytes in uppercase hex, so 'К' becomes "%D0%9A".
                if (inputString[i] < 1000)
                {
                    urlEncodedString += inputString[i];
                    continue;
                }

                var bytes = Encoding.UTF8.GetBytes(inputString.Substring(i, 1));

                urlEncodedString += String.Join("", bytes.Select(x => {
                    return "%" + x.ToString("X2");
                }));
            }

            return urlEncodedString;
        }


    }
}

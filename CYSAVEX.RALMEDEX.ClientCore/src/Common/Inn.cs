/*
 * Validates Russian organisation identifiers held as strings. The taxpayer number is checked by
 * its check digits, the registration reason code by a pattern, and the state registration number
 * by a modulus check. The methods are independent and return false for malformed input, except
 * that a null code makes the regex in CheckKpp throw.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CYSAVEX.RALMEDEX.ClientCore.Class.Common
{
    /// <summary>
    /// Проверка ИНН, КПП, ОГРН
    /// </summary>
    public static class Inn
    {
        #region Public Methods

        /// <summary>
        /// Проверка ИНН
        /// </summary>
        /// <param name="innString">ИНН</param>
        /// <returns></returns>
        public static bool CheckInn(string innString)
        {
            /* 
             * Вдруг чтото левое. Проверка на числовое знечение
             */

            long testInn;
            // NumberStyles.None admits digits only, so signs, spaces and separators fail here;
            // null or empty input also returns false.
            if (!long.TryParse(innString, NumberStyles.None, CultureInfo.InvariantCulture, out testInn))
            {
                return false;
            }

            // Только 10 или 12 знаков
            if (innString.Length != 10 && innString.Length != 12)
            {
                return false;
            }

            // A 12-digit value that begins with 00 is cut to its last 10 digits and checked as a
            // 10-digit number; for example, 001234567894 is tested as 1234567894.
            if (innString.Length == 12 && innString.IndexOf("00", StringComparison.Ordinal) == 0)
            {
                innString = innString.Substring(2);
            }

            if (innString.Length == 10)
            {
                // Это было ДО изменения с 1 июля 2004

                int check10;
                try
                {
                    // This is a weighted sum of the first nine digits, taken mod 11 and then mod
                    // 10 so that a remainder of 10 becomes 0. For example, 1234567894 gives
                    // 2+8+30+12+25+54+28+48+72 = 279, and 279 % 11 = 4, so the last digit must be
                    // 4.
                    check10 = (2*int.Parse(innString.Substring(0, 1)) +
                               4*int.Parse(innString.Substring(1, 1)) +
                               10*int.Parse(innString.Substring(2, 1)) +
                               3*int.Parse(innString.Substring(3, 1)) +
                               5*int.Parse(innString.Substring(4, 1)) +
                               9*int.Parse(innString.Substring(5, 1)) +
                               4*int.Parse(innString.Substring(6, 1)) +
                               6*int.Parse(innString.Substring(7, 1)) +
                               8*int.Parse(innString.Substring(8, 1)))%11%10;
                }
                catch
                {
                    return false;
                }
                return int.Parse(innString.Substring(9, 1)) == check10;
            }

            /*
             * 12 Знаков
             */

            int check11;
            int check12;
            try
            {
                // Check digit 11 comes from the first ten digits and check digit 12 from the first
                // eleven, so digit 11 also takes part in the second sum; both must match.
                check11 = (7*int.Parse(innString.Substring(0, 1)) +
                           2*int.Parse(innString.Substring(1, 1)) +
                           4*int.Parse(innString.Substring(2, 1)) +
                           10*int.Parse(innString.Substring(3, 1)) +
                           3*int.Parse(innString.Substring(4, 1)) +
                           5*int.Parse(innString.Substring(5, 1)) +
                           9*int.Parse(innString.Substring(6, 1)) +
                           4*int.Parse(innString.Substring(7, 1)) +
                           6*int.Parse(innString.Substring(8, 1)) +
                           8*int.Parse(innString.Substring(9, 1)))%11%10;
                check12 = (3*int.Parse(innString.Substring(0, 1)) +
                           7*int.Parse(innString.Substring(1, 1)) +
                           2*int.Parse(innString.Substring(2, 1)) +
                           4*int.Parse(innString.Substring(3, 1)) +
                           10*int.Parse(innString.Substring(4, 1)) +
                           3*int.Parse(innString.Substring(5, 1)) +
                           5*int.Parse(innString.Substring(6, 1)) +
                           9*int.Parse(innString.Substring(7, 1)) +
                           4*int.Parse(innString.Substring(8, 1)) +
                           6*int.Parse(innString.Substring(9, 1)) +
                           8*int.Parse(innString.Substring(10, 1)))%11%10;
            }
            catch
            {
                return false;
            }
            return int.Parse(innString.Substring(10, 1)) == check11 &&
                   int.Parse(innString.Substring(11, 1)) == check12;
        }

        /// <summary>
        /// проверка КПП
        /// </summary>
        /// <param name="kppString"></param>
        /// <returns></returns>
        public static bool CheckKpp(string kppString)
        {
            // Accepts exactly nine characters: four digits, then two characters that are each a
            // digit or an uppercase Latin letter, then three digits; lowercase letters fail.
            var reg = new Regex(@"^\d{4}[\dA-Z][\dA-Z]\d{3}$");

            return reg.IsMatch(kppString);
        }

        /// <summary>
        /// Проверка контрольной строки ОГРН
        /// </summary>
        /// <param name="ogrnString">ОГРН</param>
        /// <returns></returns>
        public static bool CheckOgrn(string ogrnString)
        {
            /* 
             * Вдруг чтото левое. Проверка на числовое значение
             */

            long testOgrn;
            if (!long.TryParse(ogrnString, NumberStyles.None, CultureInfo.InvariantCulture, out testOgrn))
            {
                return false;
            }

            // Только 13 или 15 знаков
            if (ogrnString.Length != 13 && ogrnString.Length != 15)
            {
                return false;
            }


            // Dividing by 10.0 leaves the last digit as a fraction below 1, so flooring the
            // remainder mod 11 gives the first 12 digits mod 11. For example, 1234567890127 gives
            // 123456789012 % 11 = 7, which matches the last digit 7.
            if (ogrnString.Length == 13)
            {
                // 13 ОГРН
                var remainder = (int) Math.Floor(testOgrn/10.0%11.0);

                var checkDigit = -1;

                // A remainder of 10 cannot be written as one digit, so it maps to check digit 0.
                if (remainder == 10)
                {
                    checkDigit = 0;
                }
                else
                {
                    checkDigit = remainder;
                }
                return int.Parse(ogrnString.Substring(12, 1)) == checkDigit;
            }
            else
            {
                // 15 ОГРН

                var checkDigit = (int) Math.Floor(testOgrn/10.0%13.0)%10;
                // For 15 digits, the first 14 are taken mod 13 and only the last decimal digit of
                // that remainder is kept; for example, a remainder of 12 requires check digit 2.
                return int.Parse(ogrnString.Substring(14, 1)) == checkDigit;
            }
        }

        #endregion
    }
}

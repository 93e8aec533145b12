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
        /// <param name="inNstring">ИНН</param>
        /// <returns></returns>
        public static bool CheckInn(string inNstring)
        {
            /* 
             * Вдруг чтото левое. Проверка на числовое знечение
             */

            long testInn;
            if (!long.TryParse(inNstring, NumberStyles.None, CultureInfo.InvariantCulture, out testInn))
            {
                return false;
            }

            // Только 10 или 12 знаков
            if (inNstring.Length != 10 && inNstring.Length != 12)
            {
                return false;
            }

            if (inNstring.Length == 12 && inNstring.IndexOf("00", StringComparison.Ordinal) == 0)
            {
                inNstring = inNstring.Substring(2);
            }

            if (inNstring.Length == 10)
            {
                // Это было ДО изменения с 1 июля 2004

                int check10;
                try
                {
                    check10 = (2*int.Parse(inNstring.Substring(0, 1)) +
                               4*int.Parse(inNstring.Substring(1, 1)) +
                               10*int.Parse(inNstring.Substring(2, 1)) +
                               3*int.Parse(inNstring.Substring(3, 1)) +
                               5*int.Parse(inNstring.Substring(4, 1)) +
                               9*int.Parse(inNstring.Substring(5, 1)) +
                               4*int.Parse(inNstring.Substring(6, 1)) +
                               6*int.Parse(inNstring.Substring(7, 1)) +
                               8*int.Parse(inNstring.Substring(8, 1)))%11%10;
                }
                catch
                {
                    return false;
                }
                return int.Parse(inNstring.Substring(9, 1)) == check10;
            }

            /*
             * 12 Знаков
             */

            int check11;
            int check12;
            try
            {
                check11 = (7*int.Parse(inNstring.Substring(0, 1)) +
                           2*int.Parse(inNstring.Substring(1, 1)) +
                           4*int.Parse(inNstring.Substring(2, 1)) +
                           10*int.Parse(inNstring.Substring(3, 1)) +
                           3*int.Parse(inNstring.Substring(4, 1)) +
                           5*int.Parse(inNstring.Substring(5, 1)) +
                           9*int.Parse(inNstring.Substring(6, 1)) +
                           4*int.Parse(inNstring.Substring(7, 1)) +
                           6*int.Parse(inNstring.Substring(8, 1)) +
                           8*int.Parse(inNstring.Substring(9, 1)))%11%10;
                check12 = (3*int.Parse(inNstring.Substring(0, 1)) +
                           7*int.Parse(inNstring.Substring(1, 1)) +
                           2*int.Parse(inNstring.Substring(2, 1)) +
                           4*int.Parse(inNstring.Substring(3, 1)) +
                           10*int.Parse(inNstring.Substring(4, 1)) +
                           3*int.Parse(inNstring.Substring(5, 1)) +
                           5*int.Parse(inNstring.Substring(6, 1)) +
                           9*int.Parse(inNstring.Substring(7, 1)) +
                           4*int.Parse(inNstring.Substring(8, 1)) +
                           6*int.Parse(inNstring.Substring(9, 1)) +
                           8*int.Parse(inNstring.Substring(10, 1)))%11%10;
            }
            catch
            {
                return false;
            }
            return int.Parse(inNstring.Substring(10, 1)) == check11 &&
                   int.Parse(inNstring.Substring(11, 1)) == check12;
        }

        /// <summary>
        /// проверка КПП
        /// </summary>
        /// <param name="kpPstring"></param>
        /// <returns></returns>
        public static bool CheckKpp(string kpPstring)
        {
            var reg = new Regex(@"^\d{4}[\dA-Z][\dA-Z]\d{3}$");

            return reg.IsMatch(kpPstring);
        }

        /// <summary>
        /// Проверка контрольной строки ОГРН
        /// </summary>
        /// <param name="ogrNstring">ОГРН</param>
        /// <returns></returns>
        public static bool CheckOgrn(string ogrNstring)
        {
            /* 
             * Вдруг чтото левое. Проверка на числовое значение
             */

            long testOgrn;
            if (!long.TryParse(ogrNstring, NumberStyles.None, CultureInfo.InvariantCulture, out testOgrn))
            {
                return false;
            }

            // Только 13 или 15 знаков
            if (ogrNstring.Length != 13 && ogrNstring.Length != 15)
            {
                return false;
            }


            if (ogrNstring.Length == 13)
            {
                // 13 ОГРН
                var result = (int) Math.Floor(testOgrn/10.0%11.0);

                var hA = -1;

                if (result == 10)
                {
                    hA = 0;
                }
                else
                {
                    hA = result;
                }
                return int.Parse(ogrNstring.Substring(12, 1)) == hA;
            }
            else
            {
                // 15 ОГРН

                var ffa = (int) Math.Floor(testOgrn/10.0%13.0)%10;
                return int.Parse(ogrNstring.Substring(14, 1)) == ffa;
            }
        }

        #endregion
    }
}

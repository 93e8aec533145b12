/*
 * Lists the installed cryptographic providers through the CryptoAPI enumeration call and maps each
 * provider name to its type. Each index is queried twice: first with a null buffer to learn the
 * name length, then with a buffer of that size. The loop ends when the length query fails.
 */
using System.Collections.Generic;
using System.Text;
using Gost28147;

namespace CYSAVEX.RALMEDEX.ClientCore.Class.Common
{
    /// <summary>
    /// Endine Crypto API
    /// </summary>
    public class EngineCapi
    {
        /// <summary>
        /// Чтение криптопровайдеров из реестра
        /// </summary>
        public static Dictionary<string, uint> ReadAllProviders()
        {
            var dictProviders = new Dictionary<string, uint>();
            var dwIndex = 0u;
            var pdwProviderType = 1u;
            var pcbProvName = 0u;

            while (Capi.CryptEnumProviders(dwIndex, System.IntPtr.Zero, 0, ref pdwProviderType, null, ref pcbProvName))
            {
                var pszProviderNames = new StringBuilder((int) pcbProvName);
                // The index advances even if this second call fails, so the loop cannot get stuck
                // on one entry.
                if (Capi.CryptEnumProviders(dwIndex++, System.IntPtr.Zero, 0, ref pdwProviderType,
                                            pszProviderNames, ref pcbProvName))
                {
                    dictProviders.Add(pszProviderNames.ToString(), pdwProviderType);
                }
            }
            return dictProviders;
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// УПС
        /// </summary>
        public partial struct RevokeStatusInfo : IDisposable
        {
            /// <summary>
            /// Статус разбора действия сервера, если равен 0 - успешно, 1 – произошли ошибки
            /// </summary>
            public int status;

            /// <summary>
            /// Количество элементов массива statusString
            /// </summary>
            public int statusStringCount;

            /// <summary>
            /// Массив с расшифровкой ошибок действия сервера или дополнительная информация
            /// </summary>
            public IntPtr statusString;

            /// <summary>
            /// Ошибка уничтожения сертификата
            /// </summary>
            public int failInfo;

            /// <summary>
            /// Frees only the statusString block, and only when that block was allocated with
            /// AllocHGlobal. The elements of the array it points to are not freed.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != this.statusString)
                    Marshal.FreeHGlobal(this.statusString);
            }
        }
    }
}

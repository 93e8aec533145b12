using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// Захват памяти для поля structValue расширения StbKeyParamInfo
        /// </summary>
        public struct StbKeyParamInfoStruct : IDisposable
        {
            /// <summary>
            /// Количество объектных идентификаторов
            /// </summary>
            public Int32 oidCount;

            /// <summary>
            /// Указатель на массив объектных идентификаторов
            /// </summary>
            public IntPtr oids;

            /// <summary>
            /// Frees the oids block. This is valid only if that block was allocated with
            /// AllocHGlobal and is not freed anywhere else.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != this.oids)
                    Marshal.FreeHGlobal(this.oids);
            }
        }
    }
}

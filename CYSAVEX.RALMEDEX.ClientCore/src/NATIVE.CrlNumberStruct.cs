using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// Расширение CrlNumber
        /// </summary>
        public struct CrlNumberStruct
        {
            /// <summary>
            /// Порядковый номер списка отозванных сертификатов
            /// </summary>
            public uint crlNumber;

            /// <summary>
            /// Признак критичности расширения
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool fCritical;

            /// <summary>
            /// Plain value holder with no native memory involved, so it has no Dispose method.
            /// </summary>
            public CrlNumberStruct(uint number, bool critical) : this()
            {
                this.crlNumber = number;
                this.fCritical = critical;
            }
        }
    }
}

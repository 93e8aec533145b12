using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// Нативная структура DeltaCrlIndicatorStruct
        /// </summary>
        public struct DeltaCrlIndicatorStruct
        {
            /// <summary>
            /// Порядковый номер полного списка отозванных сертификатов
            /// </summary>
            public uint fullCrlNumber;

            /// <summary>
            /// Признак критичности расширения
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool fCritical;

            /// <summary>
            /// Plain value holder, like CrlNumberStruct. It owns no native memory and has nothing
            /// to release.
            /// </summary>
            public DeltaCrlIndicatorStruct(uint number, bool critical) : this()
            {
                this.fullCrlNumber = number;
                this.fCritical = critical;
            }
        }
    }
}

using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using System;

namespace CYSAVEX.RALMEDEX.ClientCore.Class {
    public partial class NATIVE {
        /// <summary>
        /// Класс SignTool
        /// </summary>
        public class SubjectSignToolClass {
            /// <summary>
            /// Copies the signing tool string and criticality flag out of the native structure. A
            /// null pointer leaves SignTool as null rather than an empty string.
            /// </summary>
            public SubjectSignToolClass(NATIVE.SubjectSignTool signToolStruct) {
                if (IntPtr.Zero != signToolStruct.signTool)
                    this.SignTool = CORE_Static.PtrToStringAuto(signToolStruct.signTool);
                // The flag is copied even when there is no string, so criticality is always set.
                this.Critical = signToolStruct.critical;
            }

            /// <summary>
            /// OID объектного идентификатора ключа проверки подписи выпускаемых сертификатов
            /// </summary>
            public string SignTool { get; private set; }

            /// <summary>
            /// Признак критичности расширения
            /// </summary>
            public bool Critical { get; private set; }
        }
    }
}

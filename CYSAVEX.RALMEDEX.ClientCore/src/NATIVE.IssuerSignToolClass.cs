using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using System;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// Расширение сертификата IssuerSignTool внутренний класс
        /// </summary>
        public class IssuerSignToolClass
        {
            /// <summary>
            /// Создаем объект
            /// </summary>
            /// <param name="issuerSugnToolStruct"></param>
            public IssuerSignToolClass(IssuerSignTool issuerSugnToolStruct)
            {
                // Each of the four strings is read only when its pointer is non-zero. Any one
                // missing string stays null and does not stop the others from being read.
                if (IntPtr.Zero != issuerSugnToolStruct.signTool)
                    this.SignTool = CORE_Static.PtrToStringAuto(issuerSugnToolStruct.signTool);

                if (IntPtr.Zero != issuerSugnToolStruct.cATool)
                    this.CaTool = CORE_Static.PtrToStringAuto(issuerSugnToolStruct.cATool);

                if (IntPtr.Zero != issuerSugnToolStruct.signToolCert)
                    this.SignToolCert = CORE_Static.PtrToStringAuto(issuerSugnToolStruct.signToolCert);

                if (IntPtr.Zero != issuerSugnToolStruct.cAToolCert)
                    this.CaToolCert = CORE_Static.PtrToStringAuto(issuerSugnToolStruct.cAToolCert);

                // Criticality is copied from the structure whether or not any strings were
                // present.
                this.Critical = issuerSugnToolStruct.critical;
            }

            /// <summary>
            /// OID объектного идентификатора ключа проверки подписи выпускаемых сертификатов
            /// </summary>
            public string SignTool { get; private set; }

            /// <summary>
            /// OID объектного идентификатора ключа проверки подписи списков отозванных сертификатов (CRL)
            /// </summary>
            public string CaTool { get; private set; }

            /// <summary>
            /// OID объектного идентификатора сертификата, содержащего ключ проверки подписи выпускаемых сертификатов
            /// </summary>
            public string SignToolCert { get; private set; }

            /// <summary>
            /// OID объектного идентификатора  сертификата, содержащего ключ проверки подписи  списков отозванных сертификатов (CRL)
            /// </summary>
            public string CaToolCert { get; private set; }

            /// <summary>
            /// Признак критичности расширения
            /// </summary>
            public bool Critical { get; private set; }
        }
    }
}

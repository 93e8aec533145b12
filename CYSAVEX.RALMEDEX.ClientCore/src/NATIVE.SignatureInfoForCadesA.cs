using System;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// Информация о подписи для синхронизации отображения подписей в пользовательском интерфейсе ActiveX с подписями в CAdES-A
        /// </summary>
        public class SignatureInfoForCadesA
        {
            /// <summary>
            /// Текущий индекс подписи в TSignatures
            /// </summary>
            public int Index;

            /// <summary>
            /// Результат проверки подписи
            /// </summary>
            public bool VerifyResult;

            /// <summary>
            /// Тип подписи
            /// 0 - CADES-BES
            /// 1 - CADES-A
            /// </summary>
            public int Type;

            /// <summary>
            /// Дата проверка подписи - дата когда она будет признана нерабочей
            /// </summary>
            public DateTime DeathTime;

            /// <summary>
            /// Возникшая при проверке ошибка
            /// </summary>
            public EdsException SignatureException;

            /// <summary>
            /// VerifyResult is true only when both the signature check and the certificate check
            /// passed. Type is set to 1 for an advanced signature and 0 otherwise.
            /// </summary>
            public SignatureInfoForCadesA(NATIVE.SignInfo info, DateTime deathTime)
            {
                this.Index = (int)info.signatureIndex;
                this.VerifyResult = info.verifyResult && info.verifyCertificateResult;
                this.Type = info.isAdvanced ? 1 : 0;
                this.DeathTime = deathTime;

                // A successful check returns early, leaving SignatureException null. An exception
                // object is created only for a failure.
                if (this.VerifyResult)
                    return;

                this.SignatureException = new EdsException();

                this.SignatureException.SetBhError();
            }
        }
    }
}

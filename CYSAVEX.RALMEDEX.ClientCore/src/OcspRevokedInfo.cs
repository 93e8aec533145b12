/*
 * Turns a native OCSP revocation record into a UTC revocation date and a Russian-language reason
 * label. The numeric reason is cast to `RevReason` and matched against ten named reasons. Any
 * value without a case, including values outside the enum, falls to the default label.
 * `OcspVerifyCertStatus` creates this type when its revoked-info pointer is set. The reason table
 * is identical to the one in `RevokedCertificate`, so a change to a label is needed in both
 * places.
 */
using System;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class OcspRevokedInfo
        {
            public OcspRevokedInfo(OCSPRevokedInfoStruct ocspRevokedInfoStruct)
            {
                // The date is rebuilt from the two FILETIME halves, with the high half shifted up
                // 32 bits, and is read as UTC.
                var fileTimeTicks = ((long)ocspRevokedInfoStruct.revokationDate.HighDateTime << 32) + ocspRevokedInfoStruct.revokationDate.LowDateTime;
                RevokationDate = DateTime.FromFileTimeUtc(fileTimeTicks);
                // Casting an integer to an enum never fails in C#. An unnamed value such as 99
                // simply reaches the default branch.
                var revokeReason = (RevReason)ocspRevokedInfoStruct.revokeReason;
                switch (revokeReason)
                {
                    case RevReason.CrlReasonUnspecified:
                        RevokeReason = "Не задано";
                        break;
                    case RevReason.CrlReasonKeyCompromise:
                        RevokeReason = "Компрометация ключа";
                        break;
                    case RevReason.CrlReasonCaCompromise:
                        RevokeReason = "Компрометация центра сертификации";
                        break;
                    case RevReason.CrlReasonAffiliationChanged:
                        RevokeReason = "Изменение принадлежности";
                        break;
                    case RevReason.CrlReasonSuperseded:
                        RevokeReason = "Заменен";
                        break;
                    case RevReason.CrlReasonCessationOfOperation:
                        RevokeReason = "Прекращение операций";
                        break;
                    case RevReason.CrlReasonCertificateHold:
                        RevokeReason = "Сертификат на удержании";
                        break;
                    case RevReason.CrlReasonRemoveFromCrl:
                        RevokeReason = "Сертификат был в списке отзывов, но сейчас действителен";
                        break;
                    case RevReason.CrlReasonPrivilegeWithdrawn:
                        RevokeReason = "Изъяты привилегии";
                        break;
                    case RevReason.CrlReasonAaCompromise:
                        RevokeReason = "Компрометация центра атрибутов";
                        break;
                    // The default label is separate from the one for `CrlReasonUnspecified`. A
                    // stated "unspecified" reason and an unrecognised number stay distinguishable
                    // in the text.
                    default:
                        RevokeReason = "Не определено";
                        break;
                }
            }

            public DateTime RevokationDate { get; private set; }
            /// <summary>
            /// The reason is kept only as display text. The numeric code is not stored, so callers
            /// cannot compare reasons by value.
            /// </summary>
            public string RevokeReason { get; private set; }
        }
    }
}

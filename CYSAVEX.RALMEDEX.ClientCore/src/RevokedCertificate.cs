using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// One CRL entry; serial is separator-free hex and stays null when the length or pointer is
        /// zero.
        /// </summary>
        public class RevokedCertificate
        {
            public RevokedCertificate(RevokedCertificateStruct revokedCertStruct)
            {
                if (revokedCertStruct.cbSerialNumber != 0 && revokedCertStruct.pbSerialNumber != IntPtr.Zero)
                {
                    var serial = new byte[revokedCertStruct.cbSerialNumber];
                    Marshal.Copy(revokedCertStruct.pbSerialNumber, serial, 0, revokedCertStruct.cbSerialNumber);
                    CertSeriaNumber = BitConverter.ToString(serial).Replace("-", string.Empty);
                }
                // Revocation time is UTC, built from the two FILETIME halves.
                var fileTimeTicks = ((long)revokedCertStruct.revokationDate.HighDateTime << 32) + revokedCertStruct.revokationDate.LowDateTime;
                RevokationDate = DateTime.FromFileTimeUtc(fileTimeTicks);
                // Same reason mapping as OcspRevokedInfo; unmapped values fall to the default
                // text. Keep the two switches in step when editing a text.
                var revokeReason = (RevReason)revokedCertStruct.revokeReason;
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
                    default:
                        RevokeReason = "Не определено";
                        break;
                }
            }

            public string CertSeriaNumber { get; private set; }
            public DateTime RevokationDate { get; private set; }
            public string RevokeReason { get; private set; }
        }
    }
}

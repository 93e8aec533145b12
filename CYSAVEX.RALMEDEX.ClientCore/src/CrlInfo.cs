/*
 * Copies a native revocation-list record: version, issuer name, the two validity dates, and a list
 * of revoked-certificate entries. The dates use the same high/low FILETIME combination as the
 * other token types. Each revoked entry is reached through an array of pointers and turned into a
 * `RevokedCertificate`. `CertEtcToken` creates this type for tag 5.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class CrlInfo
        {
            public CrlInfo(CrlInfoStruct crlInfoStruct)
            {
                Version = crlInfoStruct.version;
                if (crlInfoStruct.issuerInfo != IntPtr.Zero)
                {
                    var certRdnStruct = (CertRdnStruct)Marshal.PtrToStructure(crlInfoStruct.issuerInfo, typeof(CertRdnStruct));
                    // An absent issuer pointer leaves the issuer-info property null.
                    IsuerInfo = new CertRdn(certRdnStruct);
                }
                var fileTimeTicks = ((long)crlInfoStruct.effectiveDate.HighDateTime << 32) + crlInfoStruct.effectiveDate.LowDateTime;
                EffectiveDate = DateTime.FromFileTimeUtc(fileTimeTicks);
                fileTimeTicks = ((long)crlInfoStruct.expiryDate.HighDateTime << 32) + crlInfoStruct.expiryDate.LowDateTime;
                ExpiryDate = DateTime.FromFileTimeUtc(fileTimeTicks);
                // `RevokedCertificateList` stays null, not empty, when the count or the pointer is
                // zero. Callers must null-check before enumerating.
                if (crlInfoStruct.revokedCertificateCount != 0 && crlInfoStruct.revokedCertificate != IntPtr.Zero)
                {
                    RevokedCertificateList = new List<RevokedCertificate>();
                    // The count sizes the pointer array, bounds the copy and limits the loop. For
                    // a count of 2, two pointers are read and two entries are added in native
                    // order.
                    var ptrs = new IntPtr[crlInfoStruct.revokedCertificateCount];
                    Marshal.Copy(crlInfoStruct.revokedCertificate, ptrs, 0, crlInfoStruct.revokedCertificateCount);
                    for (int i = 0; i < crlInfoStruct.revokedCertificateCount; i++)
                    {
                        var revokedCertStruct = (RevokedCertificateStruct)Marshal.PtrToStructure(ptrs[i], typeof(RevokedCertificateStruct));
                        RevokedCertificateList.Add(new RevokedCertificate(revokedCertStruct));
                    }
                    
                }
            }

            public int Version { get; private set; }
            public CertRdn IsuerInfo { get; private set; }
            public DateTime EffectiveDate { get; private set; }
            public DateTime ExpiryDate { get; private set; }
            /// <summary>
            /// The list has no setter. It is assigned only inside the constructor, though its
            /// contents can still be changed through the reference.
            /// </summary>
            public List<RevokedCertificate> RevokedCertificateList { get;}

           
        }
    }
}

/*
 * Copies a native certificate description into managed values. It hex-encodes the serial number,
 * reads the two algorithm OIDs as ANSI strings, and wraps the issuer and subject name records in
 * `CertRdn`. It also converts the validity dates from FILETIME halves and copies the public key
 * and the encoded certificate into byte arrays. `CertEtcToken` builds one for tag 1, and
 * `OcspInfo` builds one for the responder certificate. Every pointer is dereferenced only during
 * the constructor.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class CertificateExtendedInfo
        {
            public CertificateExtendedInfo(CertificateExtendedInfoStruct certificateExtendedInfoStruct)
            {
                Version = certificateExtendedInfoStruct.version;
                // Zero length or zero pointer both mean "no serial", and `SerialNumber` then stays
                // null. The byte order from native memory is kept as is.
                if (certificateExtendedInfoStruct.pbSerialNumber != IntPtr.Zero && certificateExtendedInfoStruct.cbSerialNumber != 0)
                {
                    var serial = new byte[certificateExtendedInfoStruct.cbSerialNumber];
                    Marshal.Copy(certificateExtendedInfoStruct.pbSerialNumber, serial, 0, certificateExtendedInfoStruct.cbSerialNumber);
                    // `BitConverter` writes pairs of uppercase hex digits joined by dashes, and
                    // the dashes are stripped. For example, bytes 0x0A, 0x1B, 0x2C become
                    // "0A1B2C".
                    SerialNumber = BitConverter.ToString(serial).Replace("-", string.Empty);
                }
                if (certificateExtendedInfoStruct.certSignAlgOid != IntPtr.Zero)
                {
                    CertSignAlgOid = Marshal.PtrToStringAnsi(certificateExtendedInfoStruct.certSignAlgOid);
                }
                if (certificateExtendedInfoStruct.issuerInfo != IntPtr.Zero)
                {
                    // Issuer and subject are each behind their own pointer. Either may be absent,
                    // which leaves the matching property null.
                    var certRdnStruct = (CertRdnStruct)Marshal.PtrToStructure(certificateExtendedInfoStruct.issuerInfo, typeof(CertRdnStruct));
                    IssuerInfo = new CertRdn(certRdnStruct);
                }
                if (certificateExtendedInfoStruct.subjectInfo != IntPtr.Zero)
                {
                    var certRdnStruct = (CertRdnStruct)Marshal.PtrToStructure(certificateExtendedInfoStruct.subjectInfo, typeof(CertRdnStruct));
                    SubjectInfo = new CertRdn(certRdnStruct);
                }
                // A FILETIME splits a 64-bit count of 100-nanosecond ticks into two 32-bit halves.
                // The high half is widened to `long` before shifting so that it is not lost. For
                // example, high 1 and low 16 give 4294967312 ticks. `FromFileTimeUtc` returns a
                // UTC `DateTime` and throws on values outside its range.
                var fileTimeTicks = ((long)certificateExtendedInfoStruct.effectiveDate.HighDateTime << 32) + certificateExtendedInfoStruct.effectiveDate.LowDateTime;
                EffectiveDate = DateTime.FromFileTimeUtc(fileTimeTicks);
                fileTimeTicks = ((long)certificateExtendedInfoStruct.expiryDate.HighDateTime << 32) + certificateExtendedInfoStruct.expiryDate.LowDateTime;
                ExpiryDate = DateTime.FromFileTimeUtc(fileTimeTicks);
                if (certificateExtendedInfoStruct.keyAlgOid != IntPtr.Zero)
                {
                    KeyAlgOid = Marshal.PtrToStringAnsi(certificateExtendedInfoStruct.keyAlgOid);
                }
                if (certificateExtendedInfoStruct.pbPublicKey != IntPtr.Zero && certificateExtendedInfoStruct.cbPublicKey != 0)
                {
                    // The public key and the encoded certificate are each copied in full into new
                    // arrays, so they remain valid once the native buffers are released.
                    PublicKey = new byte[certificateExtendedInfoStruct.cbPublicKey];
                    Marshal.Copy(certificateExtendedInfoStruct.pbPublicKey, PublicKey, 0, certificateExtendedInfoStruct.cbPublicKey);
                }
                if (certificateExtendedInfoStruct.pbCertEncode != IntPtr.Zero && certificateExtendedInfoStruct.cbCertEncode != 0)
                {
                    CertEncode = new byte[certificateExtendedInfoStruct.cbCertEncode];
                    Marshal.Copy(certificateExtendedInfoStruct.pbCertEncode, CertEncode, 0, certificateExtendedInfoStruct.cbCertEncode);                   
                }
                
                
            }

            /// <summary>
            /// `Version` is the native value copied unchanged. The other properties are get-only
            /// and set once in the constructor.
            /// </summary>
            public int Version { get; private set; }
            public string SerialNumber { get;}
            public string CertSignAlgOid { get; }
            public CertRdn IssuerInfo { get; }
            public CertRdn SubjectInfo { get; }
            public DateTime EffectiveDate { get;  }
            public DateTime ExpiryDate { get; }
            public string KeyAlgOid { get; }
            public byte[] PublicKey { get; }
            public byte[] CertEncode { get; }
        }
    }
}

/*
 * Copies a native OCSP response record: version, response time, responder name, the checked
 * certificate's serial number, its status, and the responder's own certificate. The responder
 * certificate arrives as raw encoded bytes. It is passed back to the native
 * `GetCertificateExtendedInfo` to be parsed, and the returned structure is released with
 * `FreeCertExtInfo` once it has been copied. `CertEtcToken` builds this type for tag 8.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class OcspInfo
        {
            public OcspInfo(OCSPInfoStruct ocspInfoStruct)
            {
                Version = ocspInfoStruct.version;
                // The response time is rebuilt from the FILETIME halves as a 64-bit tick count and
                // read as UTC.
                var fileTimeTicks = ((long)ocspInfoStruct.ocspTime.HighDateTime << 32) + ocspInfoStruct.ocspTime.LowDateTime;
                OcspTime = DateTime.FromFileTimeUtc(fileTimeTicks);
                if (ocspInfoStruct.responderInfo != IntPtr.Zero)
                {
                    var certRdnStruct = (CertRdnStruct)Marshal.PtrToStructure(ocspInfoStruct.responderInfo, typeof(CertRdnStruct));
                    ResponderInfo = new CertRdn(certRdnStruct);
                }
                if (ocspInfoStruct.cbVerifyCertSerialNumber != 0 && ocspInfoStruct.pbVerifyCertSerialNumber != IntPtr.Zero)
                {
                    var serial = new byte[ocspInfoStruct.cbVerifyCertSerialNumber];
                    Marshal.Copy(ocspInfoStruct.pbVerifyCertSerialNumber, serial, 0, ocspInfoStruct.cbVerifyCertSerialNumber);
                    // The serial number is hex-encoded without separators, in the same way as
                    // `CertificateExtendedInfo` and `RevokedCertificate` do it. It stays null when
                    // either the length or the pointer is zero.
                    VerifyCertSerialNumber = BitConverter.ToString(serial).Replace("-", string.Empty);
                }
                if (ocspInfoStruct.certStatus != IntPtr.Zero)
                {
                    var ocspVerifyCertStatusStruct = (OCSPVerifyCertStatusStruct)Marshal.PtrToStructure(ocspInfoStruct.certStatus, typeof(OCSPVerifyCertStatusStruct));
                    // A zero status pointer leaves `CertStatus` null.
                    CertStatus = new OcspVerifyCertStatus(ocspVerifyCertStatusStruct);
                }
                if (ocspInfoStruct.cbOCSPCert != 0 && ocspInfoStruct.pbOCSPCert != IntPtr.Zero)
                {
                    // The encoded certificate is copied into managed memory first. The parse step
                    // below then works from that copy rather than from the response's native
                    // buffer.
                    var certByte = new byte[ocspInfoStruct.cbOCSPCert];
                    Marshal.Copy(ocspInfoStruct.pbOCSPCert, certByte, 0, ocspInfoStruct.cbOCSPCert);
                    CertificateExtInfo = FormatOcspCertInfo(certByte, (uint)ocspInfoStruct.cbOCSPCert);
                }
            }

            /// <summary>
            /// Returns null when the native parse reports failure, and also when it succeeds but
            /// leaves the pointer at zero.
            /// </summary>
            private static CertificateExtendedInfo FormatOcspCertInfo(byte[] pbCert, uint cbCert)
            {
                CertificateExtendedInfo certificateExtendedInfo = null;
                IntPtr certificateExtendedInfoStructPtr = IntPtr.Zero;
                if (!GetCertificateExtendedInfo(pbCert, cbCert, ref certificateExtendedInfoStructPtr))
                    return null;
                if (certificateExtendedInfoStructPtr != IntPtr.Zero)
                {
                    // The structure is marshalled and wrapped before `FreeCertExtInfo` runs. The
                    // `CertificateExtendedInfo` constructor dereferences the pointers inside the
                    // structure, so freeing first would leave it reading released memory.
                    var certificateExtendedInfoStruct = (CertificateExtendedInfoStruct)Marshal.PtrToStructure(certificateExtendedInfoStructPtr, typeof(CertificateExtendedInfoStruct));
                    certificateExtendedInfo = new CertificateExtendedInfo(certificateExtendedInfoStruct);
                    // The buffer is released only on the path where a pointer came back. The `ref`
                    // parameter lets the free call update the local pointer.
                    FreeCertExtInfo(ref certificateExtendedInfoStructPtr);
                }
                return certificateExtendedInfo;
                
            }

            public int Version { get; private set; }
            public DateTime OcspTime { get; private set; }
            public CertRdn ResponderInfo { get; private set; }
            public string VerifyCertSerialNumber { get; private set; }
            public OcspVerifyCertStatus CertStatus { get; private set; }
            public CertificateExtendedInfo CertificateExtInfo { get;private set; }
        }
    }
}

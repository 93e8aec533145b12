/*
 * Prepares one certificate revocation entry for native code: the issuer name as a block holding a
 * CertRdnStruct, and the serial number as a byte block with its length. Each part is allocated
 * only when supplied, and Dispose frees the non-zero blocks. RevokeResponseInfo copies this struct
 * by value, so the inner pointers can be reached through both values.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// Информация об отзыве сертификата
        /// </summary>
        public struct RevokedCertificateInfo : IDisposable
        {
            /// <summary>
            /// Уникальное имя отзываемого сертификата
            /// </summary>
            public IntPtr certIssuerInfo;

            /// <summary>
            /// Указатель на номер сертификата
            /// </summary>
            public IntPtr pbCertSerialNumber;

            /// <summary>
            /// Размер номера сертификата
            /// </summary>
            public uint cbCertSerialNumber;
            
            public void Dispose()
            {
                if (IntPtr.Zero != this.certIssuerInfo)
                    Marshal.FreeHGlobal(this.certIssuerInfo);
                if (IntPtr.Zero != this.pbCertSerialNumber)
                    Marshal.FreeHGlobal(this.pbCertSerialNumber);
            }

            public RevokedCertificateInfo(CertRdn issuerInfo, byte[] revokeCertSerialNumber) : this()
            {
                if (null != issuerInfo)
                {
                    // The managed CertRdn is first converted into its native struct and then
                    // copied into a new block. Dispose frees only this block.
                    var issuerInfoStruct = new NATIVE.CertRdnStruct(issuerInfo);
                    this.certIssuerInfo = Marshal.AllocHGlobal(Marshal.SizeOf(issuerInfoStruct));
                    Marshal.StructureToPtr(issuerInfoStruct, this.certIssuerInfo, false);
                }
                if (null != revokeCertSerialNumber)
                {
                    this.cbCertSerialNumber = (uint)revokeCertSerialNumber.Length;
                    // SizeOf(Byte) is 1, so a 16-byte serial allocates 16 bytes and sets
                    // cbCertSerialNumber to 16. An empty array records 0 and allocates a zero-byte
                    // block, and null leaves both fields at zero.
                    this.pbCertSerialNumber = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Byte)) * revokeCertSerialNumber.Length);
                    Marshal.Copy(revokeCertSerialNumber, 0, this.pbCertSerialNumber, revokeCertSerialNumber.Length);
                }
            }
        }
    }
}

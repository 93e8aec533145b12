/*
 * Builds a managed snapshot of a native authority key identifier structure. The constructor copies
 * the key identifier and the serial bytes into new managed arrays. It copies the structure behind
 * the issuer pointer into a CertRdnStruct and wraps it in a CertRdn, and it takes the critical
 * flag as is. Native memory is only read here and never freed.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// расширения сертификата Идентификатор ключа центра сертификации
        /// </summary>
        public class AuthKeyIdentifierClass
        {
            public byte[] KeyIdentifier
            {
                get;
            }

            public NATIVE.CertRdn IssuerInfo
            {
                get;
                private set;
            }

            public byte[] AuhtCertSerial
            {
                get;
            }            

            public bool Critical
            {
                get;
                private set;
            }

            public AuthKeyIdentifierClass(NATIVE.AuthKeyIdentifier authKeyIdentifier)
            {
                // A zero pointer or a zero size leaves KeyIdentifier null rather than an empty
                // array. Otherwise exactly keyIdSize bytes are copied, so a 20-byte identifier
                // yields a 20-element array.
                if (IntPtr.Zero != authKeyIdentifier.keyIdentifier && 0 != authKeyIdentifier.keyIdSize)
                {
                    this.KeyIdentifier = new byte[(int)authKeyIdentifier.keyIdSize];
                    Marshal.Copy(authKeyIdentifier.keyIdentifier, this.KeyIdentifier, 0, (int)authKeyIdentifier.keyIdSize);
                }

                if (IntPtr.Zero != authKeyIdentifier.issuerInfo)
                {
                    // PtrToStructure copies the native issuer structure into a managed value
                    // before it is wrapped; a zero pointer leaves IssuerInfo null.
                    var certRdn = (NATIVE.CertRdnStruct)Marshal.PtrToStructure(authKeyIdentifier.issuerInfo, typeof(NATIVE.CertRdnStruct));
                    this.IssuerInfo = new NATIVE.CertRdn(certRdn);
                }

                // The same rule as for the key identifier applies: AuhtCertSerial stays null when
                // either the pointer or the size is zero.
                if (IntPtr.Zero != authKeyIdentifier.auhtCertSerial && 0 != authKeyIdentifier.auhtCertSerialSize)
                {
                    this.AuhtCertSerial = new byte[(int)authKeyIdentifier.auhtCertSerialSize];
                    Marshal.Copy(authKeyIdentifier.auhtCertSerial, this.AuhtCertSerial, 0, (int)authKeyIdentifier.auhtCertSerialSize);
                }

                this.Critical = authKeyIdentifier.fCritical;
            }
        }
    }
}

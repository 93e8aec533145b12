/*
 * Wraps a native OCSP certificate-status record. It copies the integer status as is and, when
 * revocation details are present, marshals them into an `OcspRevokedInfo`. `OcspInfo` builds one
 * from its status pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class OcspVerifyCertStatus
        {
            public OcspVerifyCertStatus(OCSPVerifyCertStatusStruct ocspVerifyCertStatusStruct)
            {
                // The status integer is not interpreted here. Callers decide what each value
                // means.
                CertStatus = ocspVerifyCertStatusStruct.certStatus;
                // A zero pointer leaves `RevokedInfo` null.
                if (ocspVerifyCertStatusStruct.revokedInfo != IntPtr.Zero)
                {
                    var ocspRevokedInfoStruct = (OCSPRevokedInfoStruct)Marshal.PtrToStructure(ocspVerifyCertStatusStruct.revokedInfo, typeof(OCSPRevokedInfoStruct));
                    RevokedInfo = new OcspRevokedInfo(ocspRevokedInfoStruct);
                }                
            }

            public int CertStatus { get; private set; }
            public OcspRevokedInfo RevokedInfo { get; private set; }
        }
    }
}

/*
 * Plain serializable holder for the outcome of checking one signature. It has no logic, and every
 * field is public and set by whoever creates it.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        [Serializable]
        public partial class SignatureInfo
        {
            public int Index;
            public bool VerifyResult;
            public bool VerifyCertificateResult;
            public X509Certificate Certificate;
            public DateTime SignatureDate;
            public byte[] RawSignature;
            public string Comment;
            public EdsException SignatureException;
            public bool IsAdvanced;
            public bool IsTimeStampIncluded;
        }
    }
}

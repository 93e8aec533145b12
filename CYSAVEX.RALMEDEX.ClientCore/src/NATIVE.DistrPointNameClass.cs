/*
 * Wraps the two forms of a distribution point name. Each form is reached through its own pointer
 * and copied into its native structure with PtrToStructure. It is then handed to the matching
 * wrapper: DistrPointFullNameClass for the full name and CertRdnOtherData for the name relative to
 * the CRL issuer.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class DistrPointNameClass
        {
            public NATIVE.DistrPointFullNameClass FullName
            {
                get;
                private set;
            }

            public NATIVE.CertRdnOtherData NameRelativeToCrlIssuer
            {
                get;
                private set;
            }

            public DistrPointNameClass(NATIVE.DistrPointName distrPointName)
            {
                if (IntPtr.Zero != distrPointName.fullName)
                {
                    var fullName = (NATIVE.DistrPointFullName)Marshal.PtrToStructure(distrPointName.fullName, typeof(NATIVE.DistrPointFullName));
                    this.FullName = new NATIVE.DistrPointFullNameClass(fullName);
                }

                // This check is independent of the one above, so when both pointers are set both
                // properties are filled, and when neither is set both stay null.
                if (IntPtr.Zero != distrPointName.nameRelativeToCRLIssuer)
                {
                    var certRdnOtherData = (NATIVE.CertRdnOtherDataStruct)Marshal.PtrToStructure(distrPointName.nameRelativeToCRLIssuer, typeof(NATIVE.CertRdnOtherDataStruct));
                    this.NameRelativeToCrlIssuer = new NATIVE.CertRdnOtherData(certRdnOtherData);
                }
            }
        }
    }
}

/*
 * Reads one policy mapping pair, the issuer and subject domain policy strings, from native
 * pointers as ANSI strings. PolicyMappingsClass builds one of these for each entry of its pointer
 * array.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class MappingComponentClass
        {
            public string IssuerDomainPolicy
            {
                get;
                private set;
            }

            public string SubjectDomainPolicy
            {
                get;
                private set;
            }

            public MappingComponentClass(NATIVE.MappingComponent mappingComponent)
            {
                // Each string is read up to its terminating NUL, so a non-zero pointer must
                // reference a terminated string; a zero pointer leaves the property null.
                if (IntPtr.Zero != mappingComponent.issuerDomainPolicy)
                    this.IssuerDomainPolicy = Marshal.PtrToStringAnsi(mappingComponent.issuerDomainPolicy);

                if (IntPtr.Zero != mappingComponent.subjectDomainPolicy)
                    this.SubjectDomainPolicy = Marshal.PtrToStringAnsi(mappingComponent.subjectDomainPolicy);
            }
        }
    }
}

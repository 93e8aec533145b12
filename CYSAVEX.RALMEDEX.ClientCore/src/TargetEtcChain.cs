/*
 * Copies a native signed-target record: the target token, an optional chain of further tokens, a
 * signing time and a comment. Each token is marshalled from its own pointer and classified by
 * `CertEtcToken`. Unlike the other types, the signing time sits behind a pointer, so its absence
 * can be detected.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class TargetEtcChain
        {
            public TargetEtcChain(DvcsTargetEtcChainStruct targetEtcChainStruct)
            {
                // A zero target pointer leaves `Target` null.
                if (targetEtcChainStruct.target != IntPtr.Zero)
                {
                    var dvcsCertEtcTokenStruct = (DvcsCertEtcTokenStruct)Marshal.PtrToStructure(targetEtcChainStruct.target, typeof(DvcsCertEtcTokenStruct));
                    Target = new CertEtcToken(dvcsCertEtcTokenStruct);
                }
                var countChain = targetEtcChainStruct.chainCount;
                // `Chain` stays null, not empty, when the count or the pointer is zero. For a
                // count of 3, three pointers are copied and three tokens are added in native
                // order.
                if (countChain != 0 && targetEtcChainStruct.chain != IntPtr.Zero)
                {
                    Chain = new List<CertEtcToken>();
                    var ptrs = new IntPtr[countChain];
                    Marshal.Copy(targetEtcChainStruct.chain, ptrs, 0, countChain);
                    for (int i = 0; i < countChain; i++)
                    {
                        var dvcsCertEtcTokenStruct = (DvcsCertEtcTokenStruct)Marshal.PtrToStructure(ptrs[i], typeof(DvcsCertEtcTokenStruct));
                        Chain.Add(new CertEtcToken(dvcsCertEtcTokenStruct));
                    }
                    
                }
                // With no signing-time pointer, `SignTime` keeps `default(DateTime)`. Callers
                // cannot tell that apart from a real timestamp except by that default value.
                if (targetEtcChainStruct.signTime != IntPtr.Zero)
                {
                    var filetime = (Filetime)Marshal.PtrToStructure(targetEtcChainStruct.signTime, typeof(Filetime));
                    // The FILETIME halves are combined with the high half shifted 32 bits, as in
                    // the other types, and read as UTC.
                    var fileTimeTicks = ((long) filetime.HighDateTime << 32) + filetime.LowDateTime;
                    SignTime = DateTime.FromFileTimeUtc(fileTimeTicks);
                }
                if (targetEtcChainStruct.signComment != IntPtr.Zero)
                {
                    // A zero comment pointer leaves `SignComment` null.
                    SignComment = CORE_Static.PtrToStringAuto(targetEtcChainStruct.signComment);
                }
                
                
                
            }
            public CertEtcToken Target { get; private set; }
            public List<CertEtcToken> Chain { get;  }
            public DateTime SignTime { get; private set; }
            public string SignComment { get; private set; }
        }
    }
}

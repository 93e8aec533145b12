/*
 * Turns one native token record into a managed object by reading its numeric type tag and
 * marshalling the structure that `tokenStruct` points at. Tags 1, 3, 4, 5 and 8 become
 * `CertificateExtendedInfo`, `PkiStatusInfo`, `TspInfo`, `CrlInfo` and `OcspInfo`.
 * `TargetEtcChain` builds one of these for its target and one for each chain entry. Callers read
 * `TagNo` to learn which type `Object` holds.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public class CertEtcToken
        {
            /// <summary>
            /// Each constant is a value of the native `type` field that the switch below matches.
            /// Tag 2, 6, 7 and all other values have no constant and no case.
            /// </summary>
            public const int Certificate = 1;
            public const int Pkistatus = 3;
            public const int Assertion = 4;
            public const int Crl = 5;
            public const int Oscpresponse = 8;

            /// <summary>
            /// The constructor does all the work. Both properties are fixed once it returns,
            /// because `Object` has a private setter and `TagNo` is get-only.
            /// </summary>
            public CertEtcToken(DvcsCertEtcTokenStruct certEtcTokenStruct)
            {
                // `TagNo` is assigned before the switch. It therefore holds the raw tag even when
                // no case matches.
                TagNo = certEtcTokenStruct.type;//1 - сертификат, 5  - реестр сертификатов, 8 - ответ OCSP, 3 – status,4 – timestamp
                // A tag with no case falls through the switch without touching `Object`, which
                // then stays null. For example, a token with type 2 gives `TagNo == 2` and `Object
                // == null`.
                switch (TagNo)
                {
                    case Certificate:
                        {
                            // `tokenStruct` is read as a different structure layout in each case.
                            // The tag must agree with what the native side actually wrote there.
                            var certificateExtendedInfoStruct = (CertificateExtendedInfoStruct)Marshal.PtrToStructure(certEtcTokenStruct.tokenStruct, typeof(CertificateExtendedInfoStruct));
                            Object = new CertificateExtendedInfo(certificateExtendedInfoStruct);
                        }
                        break;
                    case Pkistatus:
                        {
                            var dvcspkiStatusInfoStruct = (DvcspkiStatusInfoStruct)Marshal.PtrToStructure(certEtcTokenStruct.tokenStruct, typeof(DvcspkiStatusInfoStruct));
                            Object = new PkiStatusInfo(dvcspkiStatusInfoStruct);
                        }
                        break;
                    case Assertion:
                        {
                            var tspInfoStruct = (TspInfoStruct)Marshal.PtrToStructure(certEtcTokenStruct.tokenStruct, typeof(TspInfoStruct));
                            Object = new TspInfo(tspInfoStruct);
                        }
                        break;
                    case Crl:
                        {
                            var crlInfoStruct = (CrlInfoStruct)Marshal.PtrToStructure(certEtcTokenStruct.tokenStruct, typeof(CrlInfoStruct));
                            Object = new CrlInfo(crlInfoStruct);
                        }
                        break;
                    case Oscpresponse:
                        {
                            var ocspInfoStruct = (OCSPInfoStruct)Marshal.PtrToStructure(certEtcTokenStruct.tokenStruct, typeof(OCSPInfoStruct));
                            Object = new OcspInfo(ocspInfoStruct);
                        }

                        break;
                }

            }

            /// <summary>
            /// `Object` is typed as `object`, so consumers must switch on `TagNo` and cast. Tag 3
            /// gives `PkiStatusInfo`, tag 4 gives `TspInfo`, and so on as in the switch.
            /// </summary>
            public object Object { get;private set; }
            public int TagNo { get;  }
        }
    }
}

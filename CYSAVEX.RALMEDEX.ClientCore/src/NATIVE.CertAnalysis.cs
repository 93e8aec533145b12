/*
 * Wraps the results of native certificate analysis and revocation calls in managed objects, and
 * holds editable settings for CRL distribution points and certificate extensions. On the input
 * side, AnalyseCertificateInfoStruct copies a certificate and a PIN into unmanaged memory and
 * frees them in Dispose. On the output side, CertificateAnalyseInfo is the root of a tree. Each
 * constructor takes a marshalled native struct, follows each non-zero pointer with
 * Marshal.PtrToStructure and wraps the target in the next class, down through chain, proof, CRL,
 * OCSP, status and revocation data. A zero pointer leaves the matching property null. Static
 * dictionaries and GetStatus turn status and reason codes into Russian display text.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        #region Структуры

        /// <summary>
        /// Input block for native analysis: it owns two unmanaged buffers. As a C# struct it has
        /// sequential layout by default, so the field order pbCert, cbCert, pinCode is the order
        /// native code sees. Reordering or adding fields changes that layout.
        /// </summary>
        public struct AnalyseCertificateInfoStruct : IDisposable
        {
            /// <summary>
            /// Both arguments are optional. With a null certificate or an empty PIN, the matching
            /// pointer stays IntPtr.Zero, which Dispose then skips.
            /// </summary>
            public AnalyseCertificateInfoStruct(byte[] certRawData, string pinCode)
                : this()
            {
                // The this() initializer has already zeroed every field, so with null certRawData
                // pbCert stays IntPtr.Zero and cbCert stays 0.
                if (null != certRawData)
                {
                    // cbCert records the byte count that native code reads from pbCert. For a
                    // 1200-byte certificate, 1200 bytes are allocated and copied.
                    cbCert = (uint)certRawData.Length;
                    pbCert = Marshal.AllocHGlobal((int)cbCert);

                    // The managed bytes are copied, so the caller may reuse or drop certRawData
                    // after construction without affecting pbCert.
                    Marshal.Copy(certRawData, 0, pbCert, (int)cbCert);
                }

                this.pinCode = IntPtr.Zero;
                if (!String.IsNullOrEmpty(pinCode))
                {
                    // An explicit terminating zero is appended so that the unmanaged copy ends in
                    // a null character whatever GetPtr does. For example, "1234" is stored as
                    // "1234\0".
                    this.pinCode = CORE_Static.GetPtr(pinCode + "\0");
                }
            }

            /// <summary>
            /// Frees both buffers with Marshal.FreeHGlobal but does not reset the fields. Every
            /// copy of this struct holds the same pointers, so Dispose must run exactly once across
            /// all copies, and only after native code has finished with them.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != pbCert)
                    Marshal.FreeHGlobal(pbCert);

                if (IntPtr.Zero != pinCode)
                    Marshal.FreeHGlobal(pinCode);
            }

            public IntPtr pbCert;
            public uint cbCert;

            public IntPtr pinCode;
        }

        /// <summary>
        /// Managed copy of the provider name and the hash and signature algorithm OIDs reported for
        /// a certificate's signature. Any pointer that is zero leaves its property null.
        /// </summary>
        public class ProvCertSignParam
        {
            public ProvCertSignParam(ProvCertSignParamStruct signParamStr)
            {
                if (signParamStr.provName != IntPtr.Zero)
                    ProvName = CORE_Static.PtrToStringAuto(signParamStr.provName);

                if (signParamStr.hashOid != IntPtr.Zero)
                    HashOid = Marshal.PtrToStringAnsi(signParamStr.hashOid);

                if (signParamStr.signOid != IntPtr.Zero)
                    SignOid = Marshal.PtrToStringAnsi(signParamStr.signOid);
            }

            public string ProvName { get; private set; }
            public string HashOid { get; private set; }
            public string SignOid { get; private set; }
        }

        /// <summary>
        /// Pairs the status of the signature-parameter lookup with the parameters themselves.
        /// Either part can be null independently, so callers must check GetParamStatus and
        /// ProvSignParam separately.
        /// </summary>
        public class CertSignParam
        {
            public CertSignParam(CertSignParamStruct signParamStr)
            {
                if (IntPtr.Zero != signParamStr.getSignParamStatus)
                {
                    // The pointer is dereferenced only here, during construction. PkiStatus then
                    // copies the status code and its strings into managed memory.
                    var pkiStatusStr = (PkiStatusStruct)Marshal.PtrToStructure(signParamStr.getSignParamStatus, typeof(PkiStatusStruct));
                    GetParamStatus = new PkiStatus(pkiStatusStr);
                }

                if (IntPtr.Zero != signParamStr.provSignParam)
                {
                    var provSignParamStr = (ProvCertSignParamStruct)Marshal.PtrToStructure(signParamStr.provSignParam, typeof(ProvCertSignParamStruct));
                    ProvSignParam = new ProvCertSignParam(provSignParamStr);
                }
            }

            public PkiStatus GetParamStatus { get; private set; }
            public ProvCertSignParam ProvSignParam { get; private set; }
        }

        /// <summary>
        /// OCSP half of the revocation proof: the status of verifying the OCSP answer and the
        /// certificate status it reported. A zero native pointer leaves the matching property null.
        /// </summary>
        public class OcspProofInfo
        {
            public PkiStatus OcspVerifyStatus { get; private set; }
            public RevVerifyCertStatus RevInfo { get; private set; }

            public OcspProofInfo(OCSPProofInfoStruct ocspProofStr)
            {
                if (ocspProofStr.pOCSPVerifyStatus != IntPtr.Zero)
                {
                    var pkiStatusStr = (PkiStatusStruct)Marshal.PtrToStructure(ocspProofStr.pOCSPVerifyStatus, typeof(PkiStatusStruct));
                    OcspVerifyStatus = new PkiStatus(pkiStatusStr);
                }

                if (ocspProofStr.pCertStatus != IntPtr.Zero)
                {
                    var revVerifyCertStr = (RevVerifyCertStatusStruct)Marshal.PtrToStructure(ocspProofStr.pCertStatus, typeof(RevVerifyCertStatusStruct));
                    RevInfo = new RevVerifyCertStatus(revVerifyCertStr);
                }
            }
        }

        /// <summary>
        /// Converts a native revocation record into a UTC date and a Russian reason text.
        /// </summary>
        public class CertRevokedInfo
        {
            public CertRevokedInfo(CertRevokedInfoStruct certRevInfoStruct)
            {
                // Rebuilds the 64-bit FILETIME from its two 32-bit halves, high word shifted left
                // by 32. For example, HighDateTime 1 and LowDateTime 5 give 4294967301 intervals
                // of 100 ns since the Windows file-time epoch.
                Int64 revokationFileTime = ((Int64)certRevInfoStruct.ftRevokationDate.HighDateTime << 32) + certRevInfoStruct.ftRevokationDate.LowDateTime;
                // FromFileTimeUtc keeps the value in UTC, with no local-time conversion, and
                // throws ArgumentOutOfRangeException for a negative file time.
                RevokationDate = DateTime.FromFileTimeUtc(revokationFileTime);

                // The reason is cast through int onto RevReason, so any code without a case,
                // including values outside the enum, falls to the default text. The texts match
                // CrlReasonEx but have no trailing period.
                switch ((RevReason)(int)certRevInfoStruct.revokeReason)
                {
                    case RevReason.CrlReasonUnspecified: RevokeReason = "Не задано"; break;
                    case RevReason.CrlReasonKeyCompromise: RevokeReason = "Компрометация ключа"; break;
                    case RevReason.CrlReasonCaCompromise: RevokeReason = "Компрометация центра сертификации"; break;
                    case RevReason.CrlReasonAffiliationChanged: RevokeReason = "Изменение принадлежности"; break;
                    case RevReason.CrlReasonSuperseded: RevokeReason = "Заменен"; break;
                    case RevReason.CrlReasonCessationOfOperation: RevokeReason = "Прекращение операций"; break;
                    case RevReason.CrlReasonCertificateHold: RevokeReason = "Сертификат на удержании"; break;
                    case RevReason.CrlReasonRemoveFromCrl: RevokeReason = "Сертификат был в списке отзывов, но сейчас действителен"; break;
                    case RevReason.CrlReasonPrivilegeWithdrawn: RevokeReason = "Изъяты привилегии"; break;
                    case RevReason.CrlReasonAaCompromise: RevokeReason = "Компрометация центра атрибутов"; break;
                    default: RevokeReason = "Не определено"; break;
                }
            }

            public DateTime RevokationDate { get; private set; }
            public string RevokeReason { get; private set; }
        }

        /// <summary>
        /// Carries the revocation status and, when native code supplies it, the revocation date and
        /// reason. RevokeInfo is null whenever the revokedInfo pointer is zero, whatever CertStatus
        /// says.
        /// </summary>
        public class RevVerifyCertStatus
        {
            public RevVerifyCertStatus(RevVerifyCertStatusStruct revStatusStr)
            {
                CertStatus = revStatusStr.certStatus;

                if (IntPtr.Zero != revStatusStr.revokedInfo)
                {
                    var certRevInfoStr = (CertRevokedInfoStruct)Marshal.PtrToStructure(revStatusStr.revokedInfo, typeof(CertRevokedInfoStruct));
                    RevokeInfo = new CertRevokedInfo(certRevInfoStr);
                }
            }

            public RevokeStatus CertStatus { get; private set; }
            public CertRevokedInfo RevokeInfo { get; private set; }
        }

        /// <summary>
        /// Managed copy of a native PKI status: an integer code plus an optional list of status
        /// strings.
        /// </summary>
        public class PkiStatus
        {
            public static class PkiStatusType
            {
                /// <summary>
                /// Callers compare Status against this constant to test for a granted result.
                /// </summary>
                public const int Valid = (int) PkiStatusFlags.PkiStatusGranted;
            }

            public PkiStatus(PkiStatusStruct pkiStatusStr)
            {
                Status = pkiStatusStr.status;

                // Both the count and the array pointer must be non-zero. Otherwise StatusString
                // stays null rather than empty, so readers must check it for null.
                if (pkiStatusStr.statusStringCount != 0 && pkiStatusStr.statusString != IntPtr.Zero)
                {
                    var statusStringList = new IntPtr[pkiStatusStr.statusStringCount];
                    // statusString points to an array of statusStringCount string pointers. The
                    // pointers are copied first, then each is converted. With a count of 3, three
                    // IntPtr values are read and three strings are added in order.
                    Marshal.Copy(pkiStatusStr.statusString, statusStringList, 0, (int)pkiStatusStr.statusStringCount);

                    StatusString = new List<string>();
                    foreach (var status in statusStringList)
                    {
                        StatusString.Add(CORE_Static.PtrToStringAuto(status));
                    }
                }
            }

            public Int32 Status { get; }
            public List<string> StatusString { get; }
        }

        /// <summary>
        /// CRL half of the revocation proof. CrlVerifyStatus describes checking the CRL itself, and
        /// RevVerifyCertStatus gives the certificate's status found in it.
        /// </summary>
        public class CRLProofInfo
        {
            public CRLProofInfo(CRLProofInfoStruct crlInfoStr)
            {
                if (IntPtr.Zero != crlInfoStr.pCrlVerifyStatus)
                {
                    var pkiStatusStr = (PkiStatusStruct)Marshal.PtrToStructure(crlInfoStr.pCrlVerifyStatus, typeof(PkiStatusStruct));
                    CrlVerifyStatus = new PkiStatus(pkiStatusStr);
                }

                if (IntPtr.Zero != crlInfoStr.pCertRevVerifyInfo)
                {
                    var revVerifyCertStr = (RevVerifyCertStatusStruct)Marshal.PtrToStructure(crlInfoStr.pCertRevVerifyInfo, typeof(RevVerifyCertStatusStruct));
                    RevVerifyCertStatus = new RevVerifyCertStatus(revVerifyCertStr);
                }
            }

            public PkiStatus CrlVerifyStatus { get; }
            public RevVerifyCertStatus RevVerifyCertStatus { get; }
        }

        /// <summary>
        /// Groups the CRL and OCSP proofs. Either, both or neither may be present, depending on
        /// which native pointers are non-zero.
        /// </summary>
        public class CertProofInfo
        {
            public CertProofInfo(CertProofInfoStruct certProofInfoStr)
            {
                if (IntPtr.Zero != certProofInfoStr.crlProofInfo)
                {
                    var crlProofStr = (CRLProofInfoStruct)Marshal.PtrToStructure(certProofInfoStr.crlProofInfo, typeof(CRLProofInfoStruct));
                    CrlProofInfo = new CRLProofInfo(crlProofStr);
                }

                if (IntPtr.Zero != certProofInfoStr.ocspProofInfo)
                {
                    var ocspProofStr = (OCSPProofInfoStruct)Marshal.PtrToStructure(certProofInfoStr.ocspProofInfo, typeof(OCSPProofInfoStruct));
                    OcspProofInfo = new OcspProofInfo(ocspProofStr);
                }
            }

            public CRLProofInfo CrlProofInfo { get; private set; }
            public OcspProofInfo OcspProofInfo { get; private set; }
        }

        /// <summary>
        /// Root of the analysis result tree. Building it walks every nested native structure once,
        /// so native memory is read only during this constructor. Each of the four parts is null
        /// when native code leaves its pointer zero.
        /// </summary>
        public class CertificateAnalyseInfo
        {
            public CertificateAnalyseInfo(CertificateAnalyseInfoStruct analyseInfoStr)
            {
                if (IntPtr.Zero != analyseInfoStr.certChain)
                {
                    var certChainStr = (CertificateChainStruct)Marshal.PtrToStructure(analyseInfoStr.certChain, typeof(CertificateChainStruct));
                    CertChainInfo = new CertificateChain(certChainStr);
                }

                if (IntPtr.Zero != analyseInfoStr.certProofInfo)
                {
                    var proofInfoStr = (CertProofInfoStruct)Marshal.PtrToStructure(analyseInfoStr.certProofInfo, typeof(CertProofInfoStruct));
                    CertProofInfo = new CertProofInfo(proofInfoStr);
                }
                if (IntPtr.Zero != analyseInfoStr.signParam)
                {
                    var signParamStr = (CertSignParamStruct)Marshal.PtrToStructure(analyseInfoStr.signParam, typeof(CertSignParamStruct));
                    CertSignParamInfo = new CertSignParam(signParamStr);
                }

                if (IntPtr.Zero != analyseInfoStr.extensions)
                {
                    var extendInfoStr = (CertExtensionsStruct)Marshal.PtrToStructure(analyseInfoStr.extensions, typeof(CertExtensionsStruct));
                    CertExtensionsInfo = new CertExtensionsClass(extendInfoStr);
                }
            }

            public CertificateChain CertChainInfo { get; private set; }
            public CertProofInfo CertProofInfo { get; private set; }
            public CertExtensionsClass CertExtensionsInfo { get; private set; }
            public CertSignParam CertSignParamInfo { get; private set; }
        }

        /// <summary>
        /// One certificate in a chain, plus the error text for that element when native code
        /// flagged one.
        /// </summary>
        public class ChainElementInfoClass
        {
            public CertificateExtendedInfo CertExtendedInfo { get; private set; }
            public string ErrorInfo { get; private set; }

            public ChainElementInfoClass(ChainElementInfo chainElementInfo)
            {
                // The certificate bytes are copied into a managed array first, because
                // GetCertificateExtendedInfo takes a byte array rather than a pointer.
                if (chainElementInfo.cbCert != 0 && IntPtr.Zero != chainElementInfo.pbCert)
                {
                    byte[] derIssuerCert = new byte[chainElementInfo.cbCert];
                    Marshal.Copy(chainElementInfo.pbCert, derIssuerCert, 0, (int)chainElementInfo.cbCert);

                    IntPtr extCertInfo = IntPtr.Zero;
                    // CertExtendedInfo stays null if the call fails or yields a zero pointer. In
                    // that case nothing is freed.
                    if (GetCertificateExtendedInfo(derIssuerCert, (UInt32)derIssuerCert.Length, ref extCertInfo)
                        && extCertInfo != IntPtr.Zero)
                    {
                        var extCertInfoStruct = (CertificateExtendedInfoStruct)Marshal.PtrToStructure(extCertInfo, typeof(CertificateExtendedInfoStruct));

                        // The managed wrapper is built before FreeCertExtInfo runs. Reading the
                        // structure after the free would touch released memory, so these two steps
                        // must stay in this order.
                        CertExtendedInfo = new CertificateExtendedInfo(extCertInfoStruct);

                        FreeCertExtInfo(ref extCertInfo);
                    }
                }

                // An error code of zero means no error, and ErrorInfo stays null. Any other code
                // is turned into text by GetBHCysaVexErrorString.
                if (0 != chainElementInfo.errorCode)
                    ErrorInfo = CORE_Static.PtrToStringAuto(GetBHCysaVexErrorString(chainElementInfo.errorCode));
            }
        }

        /// <summary>
        /// Managed view of a certificate chain: a per-element list, chain-level error strings and
        /// the overall correctness flag.
        /// </summary>
        public class CertificateChain
        {
            public List<ChainElementInfoClass> ChainElementsInfo { get; }
            public List<string> ChainErrorStrings { get; }
            public Boolean IsChainCorrect { get; private set; }

            public CertificateChain(CertificateChainStruct chainStr)
            {
                IsChainCorrect = chainStr.isChainCorrect;

                // chainElements points to an array of certChainLen pointers, each leading to one
                // ChainElementInfo. List order follows the native array order. With a zero count
                // or a null pointer, ChainElementsInfo stays null.
                if (0 != chainStr.certChainLen && IntPtr.Zero != chainStr.chainElements)
                {
                    var chainElements = new IntPtr[chainStr.certChainLen];

                    Marshal.Copy(chainStr.chainElements, chainElements, 0, (int)chainStr.certChainLen);

                    ChainElementsInfo = new List<ChainElementInfoClass>();

                    foreach (var chainElementPtr in chainElements)
                    {
                        var chainElement = (ChainElementInfo)Marshal.PtrToStructure(chainElementPtr, typeof(ChainElementInfo));
                        ChainElementsInfo.Add(new ChainElementInfoClass(chainElement));
                    }
                }

                // Same pointer-array pattern for the error strings. ChainErrorStrings stays null,
                // not empty, when there are no errors.
                if (0 != chainStr.errorStringCount && IntPtr.Zero != chainStr.chainErrorStrings)
                {
                    var chainErrorStrings = new IntPtr[chainStr.errorStringCount];
                    Marshal.Copy(chainStr.chainErrorStrings, chainErrorStrings, 0, (int)chainStr.errorStringCount);

                    ChainErrorStrings = new List<string>();
                    foreach (var error in chainErrorStrings)
                    {
                        ChainErrorStrings.Add(CORE_Static.PtrToStringAuto(error));
                    }
                }
            }
        }
        #region Точки распространения CRL

        /// <summary>
        /// Editable CRL settings. Each network path has its own enable flag, and IsUseCrl switches
        /// CRL use off entirely.
        /// </summary>
        public class CrlParams
        {
            public String PathLocal { get; set; }
            public String PathHttp { get; set; }
            public String PathFtp { get; set; }
            public String PathLdap { get; set; }
            public Boolean IsEnHttp { get; set; }
            public Boolean IsEnFtp { get; set; }
            public Boolean IsEnLdap { get; set; }
            public Int32 Period { get; set; }
            public Boolean IsUseCrl { get; set; }

            /// <summary>
            /// Returns null when CRL use is off, so callers can tell "disabled" apart from "enabled
            /// but no paths", which gives an empty list. Paths are added in the fixed order HTTP,
            /// FTP, LDAP. For example, with HTTP and LDAP enabled the result is [PathHttp,
            /// PathLdap]. PathLocal and Period are never included.
            /// </summary>
            public List<string> GetParams()
            {
                if (!IsUseCrl)
                {
                    return null;
                }

                var paths = new List<String>();

                if (IsEnHttp)
                {
                    // The enable flag alone decides inclusion. A null or empty path whose flag is
                    // set is still added as it stands.
                    paths.Add(PathHttp);
                }

                if (IsEnFtp)
                {
                    paths.Add(PathFtp);
                }

                if (IsEnLdap)
                {
                    paths.Add(PathLdap);
                }
                return paths;
            }
        }

        #endregion

        #endregion
        #region Класс расширений

        /// <summary>
        /// Subject alternative name settings. Serializers that honour DefaultValue, such as
        /// XmlSerializer, omit members equal to their default, so null lists and a false flag are
        /// not written out.
        /// </summary>
        [Serializable]
        public class SalternativeName
        {
            [DefaultValue(null)]
            public List<string> Emails { get; set; }

            [DefaultValue(null)]
            public List<string> IpAddr { get; set; }

            [DefaultValue(null)]
            public List<string> DnsName { get; set; }

            [DefaultValue(null)]
            public List<string> UrIs { get; set; }

            [DefaultValue(false)]
            public Boolean AltNameCrit { get; set; }


            public SalternativeName()
            {
                Emails = null;
                IpAddr = null;
                DnsName = null;
                UrIs = null;
                AltNameCrit = false;
            }

            /// <summary>
            /// Returns null when all four lists are null, so the extension is treated as absent.
            /// AltNameCrit is not checked, so a critical flag with no names still yields null. An
            /// empty but non-null list counts as present.
            /// </summary>
            public NATIVE.SalternativeName GetValue()
            {
                if (Emails == null && IpAddr == null && DnsName == null && UrIs == null)
                {
                    return null;
                }

                return this;
            }
        }

        [Serializable]
        public class SsignTool
        {
            [DefaultValue(null)]
            public string SignTool { get; set; }

            [DefaultValue(false)]
            public Boolean Critical { get; set; }

            public SsignTool()
            {
                SignTool = null;
                Critical = false;
            }

            /// <summary>
            /// SignTool alone decides the result: null gives null, even if Critical is set. An
            /// empty string still counts as a value.
            /// </summary>
            public NATIVE.SsignTool GetValue()
            {
                if (SignTool != null)
                {
                    return this;
                }

                return null;
            }
        }

        [Serializable]
        public class IssSignTool
        {
            [DefaultValue(null)]
            public string SignTool { get; set; }

            [DefaultValue(null)]
            public string CaTool { get; set; }

            [DefaultValue(null)]
            public string SignToolCert { get; set; }

            [DefaultValue(null)]
            public string CaToolCert { get; set; }

            [DefaultValue(false)]
            public Boolean Critical { get; set; }


            public IssSignTool()
            {
                SignTool = null;
                CaTool = null;
                SignToolCert = null;
                CaToolCert = null;
                Critical = false;
            }

            /// <summary>
            /// Returns this when any one of the four strings is non-null. Only when all four are
            /// null is the whole extension dropped, whatever Critical holds.
            /// </summary>
            public NATIVE.IssSignTool GetValue()
            {
                if (CaTool != null || CaToolCert != null || SignToolCert != null || SignTool != null)
                {
                    return this;
                }

                return null;
            }
        }

        /// <summary>
        /// Aggregates all extension settings. Each nested part can be null, and the GetValue
        /// methods of the nested types reduce empty parts to null.
        /// </summary>
        [Serializable]
        public class CertExtensionParam
        {
            [DefaultValue(null)]
            public List<LbItemEku> LbItemEkuList { get; set; }
            [DefaultValue(null)]
            public List<LbItemKu> LbItemKuList { get; set; }

            [DefaultValue(false)]
            public Boolean EkuCrit
            {
                get; set;
            }

            [DefaultValue(false)]
            public Boolean KuCrit
            {
                get; set;
            }

            [DefaultValue(false)]
            public Boolean IsOcspNoCheck { get; set; }
            [DefaultValue(false)]
            public Boolean IsSoaIdentifier { get; set; }

            [DefaultValue(null)]
            public SalternativeName SaltName { get; set; }
            [DefaultValue(null)]
            public SsignTool Sstool { get; set; }
            [DefaultValue(null)]
            public IssSignTool Istool { get; set; }

            public CertExtensionParam()
            {
                LbItemEkuList = null;
                LbItemKuList = null;
                SaltName = null;
                Sstool = null;
                Istool = null;
                // These values match the DefaultValue attributes above, so a fresh instance
                // serializes with no members written.
                EkuCrit = KuCrit = IsOcspNoCheck = IsSoaIdentifier = false;
            }
        }

        /// <summary>
        /// List item whose Value is kept as a string. ToString returns Name, so list controls and
        /// string conversion show the name, not the value.
        /// </summary>
        [Serializable]
        public class LbItemEku
        {
            public int Id { get; set; }
            public String Name { get; set; }
            public string Value { get; set; }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Like LbItemEku, but with a numeric UInt32 Value. ToString again returns Name.
        /// </summary>
        [Serializable]
        public class LbItemKu
        {
            public int Id { get; set; }
            public String Name { get; set; }
            public UInt32 Value { get; set; }

            public override string ToString()
            {
                return Name;
            }
        }

        public class StbKeyParamInfo
        {
            public StbKeyParamInfo(StbKeyParamInfoStruct keyParamStruct)
            {
                // The OIDs are read as ANSI strings. KeyParamOids is never null here, because
                // IntPtrArrToListString returns an empty list when there are no OIDs.
                KeyParamOids = IntPtrArrToListString(keyParamStruct.oids, keyParamStruct.oidCount, true);
            }

            /// <summary>
            /// Reads sizePtr string pointers from the array at ptrArr and converts each one. isAnsi
            /// chooses Marshal.PtrToStringAnsi over CORE_Static.PtrToStringAuto. Unlike the null
            /// result elsewhere in this class, a zero count or null array gives an empty list. A
            /// negative sizePtr makes the array allocation throw OverflowException.
            /// </summary>
            public static List<string> IntPtrArrToListString(IntPtr ptrArr, int sizePtr, bool isAnsi)
            {
                var res = new List<string>();
                if (0 != sizePtr && IntPtr.Zero != ptrArr)
                {
                    var strList = new IntPtr[sizePtr];
                    Marshal.Copy(ptrArr, strList, 0, sizePtr);

                    res = new List<string>();
                    for (var i = 0; i < sizePtr; i++)
                        res.Add(isAnsi ? Marshal.PtrToStringAnsi(strList[i]) : CORE_Static.PtrToStringAuto(strList[i]));
                }
                return res;
            }

            public List<string> KeyParamOids { get; private set; }
        }

        /// <summary>
        /// CRL number and its critical flag. One constructor copies them from the native struct;
        /// the other builds the same data directly from values.
        /// </summary>
        public class CrlNumberClass
        {
            public CrlNumberClass(CrlNumberStruct crlNumStr)
            {
                CrlNumber = crlNumStr.crlNumber;
                FCritical = crlNumStr.fCritical;
            }

            public CrlNumberClass(UInt32 number, Boolean critical)
            {
                CrlNumber = number;
                FCritical = critical;
            }

            public UInt32 CrlNumber { get; private set; }
            public Boolean FCritical { get; private set; }
        }

        /// <summary>
        /// Holds a full CRL number and a critical flag. It has the same two ways of construction as
        /// CrlNumberClass.
        /// </summary>
        public class DeltaCrlIndicatorClass
        {
            public DeltaCrlIndicatorClass(DeltaCrlIndicatorStruct deltaIndStr)
            {
                FullCrlNumber = deltaIndStr.fullCrlNumber;
                FCritical = deltaIndStr.fCritical;
            }

            public DeltaCrlIndicatorClass(UInt32 number, Boolean critical)
            {
                FullCrlNumber = number;
                FCritical = critical;
            }

            public UInt32 FullCrlNumber { get; private set; }
            public Boolean FCritical { get; private set; }
        }

        #endregion

        #region методы

        /// <summary>
        /// Russian display text for the four known revocation states. Any other value throws
        /// ArgumentOutOfRangeException carrying the value, so a new enum member needs a case here.
        /// </summary>
        public static string GetStatus(RevokeStatus status)
        {
            switch (status)
            {
                case RevokeStatus.RevokeStatusNothing:
                    return "Не определен";
                case RevokeStatus.RevokeStatusGood:
                    return "Действителен";
                case RevokeStatus.RevokeStatusRevoked:
                    return "Отозван";
                case RevokeStatus.RevokeStatusUnknown:
                    return "Не найден";
                default:
                    throw new ArgumentOutOfRangeException("status", status, null);
            }
        }

        /// <summary>
        /// Получение информации об сертификате
        /// </summary>
        /// <param name="pbCert">Сертификат</param>
        /// <param name="cbCert">Размер сертификата</param>
        /// <returns>информация об сертификате</returns>
        private static CertificateExtendedInfo FormatExtCertInfo(byte[] pbCert, uint cbCert)
        {
            // certInfo starts null so that a successful call returning a zero pointer also yields
            // null.
            CertificateExtendedInfo certInfo = null;
            IntPtr extCertInfoPtr = IntPtr.Zero;

            // Returns null straight away on failure. Nothing is allocated on that path, so nothing
            // needs freeing.
            if (!GetCertificateExtendedInfo(pbCert, cbCert, ref extCertInfoPtr))
            {
                return null;
            }

            if (extCertInfoPtr != IntPtr.Zero)
            {
                var extCertInfo = (CertificateExtendedInfoStruct)Marshal.PtrToStructure(extCertInfoPtr, typeof(CertificateExtendedInfoStruct));
                // As in ChainElementInfoClass, the managed copy is made before FreeCertExtInfo
                // releases the native structure. Swapping these steps would read freed memory.
                certInfo = new CertificateExtendedInfo(extCertInfo);

                FreeCertExtInfo(ref extCertInfoPtr);
            }

            return certInfo;
        }

        #endregion

        /// <summary>
        /// Reason texts with a trailing period, keyed by RevReason. The indexer throws
        /// KeyNotFoundException for codes not listed, so use TryGetValue for codes from native
        /// data. The field is public, static and mutable, so all callers share any change made to
        /// it.
        /// </summary>
        public static Dictionary<RevReason, string> CrlReasonEx = new Dictionary<RevReason, string>
        {
            {RevReason.CrlReasonUnspecified, "Не задано."},
            {RevReason.CrlReasonKeyCompromise, "Компрометация ключа."},
            {RevReason.CrlReasonCaCompromise, "Компрометация центра сертификации."},
            {RevReason.CrlReasonAffiliationChanged, "Изменение принадлежности."},
            {RevReason.CrlReasonSuperseded, "Заменен."},
            {RevReason.CrlReasonCessationOfOperation, "Прекращение операций."},
            {RevReason.CrlReasonCertificateHold, "Сертификат на удержании."},
            {RevReason.CrlReasonRemoveFromCrl, "Сертификат был в списке отзывов, но сейчас действителен."},
            {RevReason.CrlReasonPrivilegeWithdrawn, "Изъяты привилегии."},
            {RevReason.CrlReasonAaCompromise, "Компрометация центра атрибутов."}
        };

        /// <summary>
        /// Display text for each OCSP response status listed here. Statuses not in the table have
        /// no entry, and the same KeyNotFoundException rule applies.
        /// </summary>
        public static Dictionary<OcspResponseStatus, string> OcspResponseStatusEx = new Dictionary<OcspResponseStatus, string>
        {
            { OcspResponseStatus.Successful, "Ответ не действителен" },
            { OcspResponseStatus.MalformedRequest, "Неверный запрос" },
            { OcspResponseStatus.InternalError, "Внутренняя ошибка" },
            { OcspResponseStatus.TryLater, "Попытайтесь еще раз позже" },
            { OcspResponseStatus.SigRequired, "Требуется подписать запрос" },
            { OcspResponseStatus.Unauthorized, "Неразрешенный запрос" },
        };

        /// <summary>
        /// Display text for PKI failure codes, covering 16 values. Lookups of codes not in the
        /// table throw through the indexer.
        /// </summary>
        public static Dictionary<PkiFailureInfo, string> PkiErrorDic = new Dictionary<PkiFailureInfo, string>
        {
            {PkiFailureInfo.PkiFailureInfoBadAlg, "Неизвестный или неподдерживаемый идентификатор алгоритма." },
            {PkiFailureInfo.PkiFailureInfoBadMessageCheck, "Не прошла проверка целостности сообщения (например не проверилась подпись)."},
            {PkiFailureInfo.PkiFailureInfoBadRequest, "Транзакция запрещена или не поддерживается."},
            {PkiFailureInfo.PkiFailureInfoBadTime, "Время (поле messageTime) недостаточно близко к системному времени."},
            {PkiFailureInfo.PkiFailureInfoBadCertId, "Не найден сертификат соответствующий заданному идентификатору."},
            {PkiFailureInfo.PkiFailureInfoBadDataFormat, "Присланные данные были неправильного формата."},
            {PkiFailureInfo.PkiFailureInfoWrongAuthority, "Указанное в запросе имя удостоверяющего центра или сервиса не совпадает с фактическим."},
            {PkiFailureInfo.PkiFailureInfoIncorrectData, "Данные в запросе неккоректны."},
            {PkiFailureInfo.PkiFailureInfoMissingTimeStamp, "Отсутствует обязательный штамп времени."},
            {PkiFailureInfo.PkiFailureInfoBadPop, "Не доказано право обладания ключом."},
            {PkiFailureInfo.PkiFailureInfoTimeNotAvailable, "Источник времени службы штампов времени недоступен."},
            {PkiFailureInfo.PkiFailureInfoUnacceptedPolicy, "Запрашиваемая политика службы штампов времени не поддерживается."},
            {PkiFailureInfo.PkiFailureInfoUnacceptedExtension, "Запрашиваемое расширение не поддерживается службой штампов времени."},
            {PkiFailureInfo.PkiFailureInfoAddInfoNotAvailable, "Запрашиваемая дополнительная информация непонятна или недоступна."},
            {PkiFailureInfo.PkiFailureInfoSystemFailure, "Запрос не может быть обработан из-за системной ошибки."},
            {PkiFailureInfo.PkiFailureInfoGlobalERROR, "Глобальная ошибка."}
        };

        #region Отзыв

        /// <summary>
        /// Wraps the answer to a revocation request: status, revoked-certificate details and
        /// signature information. Each part is null when its native pointer is zero.
        /// </summary>
        public class RevokeResponseInfoClass
        {
            public RevokeResponseInfoClass(RevokeResponseInfo revResInfo)
            {
                if (revResInfo.statusInfo != IntPtr.Zero)
                {
                    var revStatus = (RevokeStatusInfo)Marshal.PtrToStructure(revResInfo.statusInfo, typeof(RevokeStatusInfo));
                    RevStatus = new RevokeStatusInfoClass(revStatus);
                }
                if (revResInfo.certInfo != IntPtr.Zero)
                {
                    var revCertInfo = (RevokedCertificateInfo)Marshal.PtrToStructure(revResInfo.certInfo, typeof(RevokedCertificateInfo));
                    RevCertInfo = new RevokedCertificateInfoClass(revCertInfo);
                }
                if (revResInfo.signInfo != IntPtr.Zero)
                {
                    var revSignInfo = (SignInfo)Marshal.PtrToStructure(revResInfo.signInfo, typeof(SignInfo));
                    SignatureInfo = new SignatureInfo(revSignInfo);
                }
            }

            public RevokeStatusInfoClass RevStatus { get; private set; }
            public RevokedCertificateInfoClass RevCertInfo { get; private set; }
            public SignatureInfo SignatureInfo { get; private set; }
        }

        /// <summary>
        /// Identifies the revoked certificate by its issuer name and serial number.
        /// </summary>
        public class RevokedCertificateInfoClass
        {
            public RevokedCertificateInfoClass(RevokedCertificateInfo revCertInfo)
            {
                if (IntPtr.Zero != revCertInfo.certIssuerInfo)
                {
                    var certRdnStr = (CertRdnStruct)Marshal.PtrToStructure(revCertInfo.certIssuerInfo, typeof(CertRdnStruct));
                    IssuerInfo = new CertRdn(certRdnStr);
                }

                // The serial number is copied only when both the pointer and the length are
                // non-zero. Otherwise RevokeCertSerialNumber stays null. A 16-byte serial becomes
                // a 16-element managed array, with bytes kept in native order.
                if ((IntPtr.Zero != revCertInfo.pbCertSerialNumber) && (0 != revCertInfo.cbCertSerialNumber))
                {
                    RevokeCertSerialNumber = new Byte[revCertInfo.cbCertSerialNumber];
                    Marshal.Copy(revCertInfo.pbCertSerialNumber, RevokeCertSerialNumber, 0, (int)revCertInfo.cbCertSerialNumber);
                }
            }

            public CertRdn IssuerInfo { get; private set; }
            /// <summary>
            /// Get-only, so it is set once in the constructor. The returned array itself can still
            /// be changed by callers.
            /// </summary>
            public Byte[] RevokeCertSerialNumber { get; }
        }

        #endregion
    }
}

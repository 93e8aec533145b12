/*
 * Declares the managed entry points into the native cryptography library named by BhName and into
 * kernel32, plus a few constants, all as static members of NATIVE. Results that the native side
 * allocates come back through ref IntPtr parameters, usually with a uint or int byte count. Many
 * of those calls have a matching Free function that takes the same pointer by ref. Several groups
 * pass no handle between calls, such as the Init/Update/Finish sequences and the pkcs11 session
 * calls, so the state linking them lives inside the native library and the calls must be made in
 * order. Every BhName import uses the Cdecl convention; the kernel32 imports use the platform
 * default.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        /// <summary>
        /// AtBoth equals AtKeyexchange | AtSignature (1 | 2 = 3), so a test such as (spec &amp;
        /// AtSignature) != 0 is true for both AtSignature and AtBoth.
        /// </summary>
        public const uint AtKeyexchange = 1;
        public const uint AtSignature = 2;
        public const uint AtBoth = 3;
        /// <summary>
        /// CryptExportable and CryptUserProtected sit on separate bits (1 and 2), so they can be
        /// combined with | into 3 without losing either.
        /// </summary>
        public const uint CryptExportable = 1;
        public const uint CryptUserProtected = 2;
        /// <summary>
        /// Both codes are uint with the top bit set, so they are negative when read as int. A code
        /// obtained as a signed int must be cast with unchecked((uint)value) before it is compared
        /// with these constants.
        /// </summary>
        public const uint CryptEUnknownAlgo = 0x80091002;
        public const uint CryptEUnknownERROR = 0xC0000225;
        /// <summary>
        /// Buffsize and SizeBuff hold the same value, 10240 bytes (10 × 1024), but they are
        /// separate constants: changing one leaves the other as it is.
        /// </summary>
        public const int Buffsize = 10240;
        public const int SizeBuff = 10240;

        /// <summary>
        /// The struct goes by ref, so the native code receives its address. The analysis result is
        /// written into analyseInfoPtr, which pairs with FreeCertAnalyseInfo below; that function
        /// takes the same variable by ref.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool AnalyseCert(ref AnalyseCertificateInfoStruct analyseCertInfo, uint analyseFlags, ref IntPtr analyseInfoPtr);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeCertAnalyseInfo(ref IntPtr analyseInfoPtr);

        /// <summary>
        /// Both upgrade calls take InfoForUpgrade without ref. Each reports a new time through an
        /// out Filetime, which the runtime copies back from native memory when the call returns.
        /// </summary>
        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool UpgradeSignFromFileToAdvanced(InfoForUpgrade infoForUpgrade, out Filetime newDeathTime);

        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool TimeStampingForArchiveOfSignature(InfoForUpgrade infoForUpgrade, out Filetime newDeathTime);

        /// <summary>
        /// Returns nothing and takes no handle, so the file name and flag stay in native state for
        /// the calls that follow. isDetachedFile has no MarshalAs, so it crosses as a 4-byte Win32
        /// BOOL.
        /// </summary>
        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetFileNameForATSVerify(string fileName, bool isDetachedFile);

        /// <summary>
        /// The void return means this call reports no failure. An out-of-range signatureIndex
        /// therefore cannot be signalled here, so take the index from a count already obtained,
        /// such as the one VerifyEdsSignature returns.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetVerifyEdsResultAndDeathTime(uint signatureIndex, out SignInfo signInfo, out Filetime deathTime);

        /// <summary>
        /// The int returned here is the only size this call yields. FreeCryptoProvNames needs both
        /// the pointer written into cryptoProvNames and a size, so keep this value to pass back as
        /// provNamesSize.
        /// </summary>
        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetCryptoProvNames(ref IntPtr cryptoProvNames);

        /// <summary>
        /// cryptoProvName is a raw IntPtr, so the caller marshals the name itself, choosing its
        /// encoding and freeing it afterwards. The result written to provParam pairs with
        /// FreeCryptoProvParam.
        /// </summary>
        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetCryptoProvParam(IntPtr cryptoProvName, ref IntPtr provParam);

        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeCryptoProvParam(ref IntPtr provParam);

        /// <summary>
        /// The encoded request stays in native memory at certReqPtr, cbCertReq bytes long. Copy it
        /// out with Marshal.Copy(certReqPtr, buffer, 0, (int)cbCertReq); a length above
        /// int.MaxValue would wrap negative in that cast.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateCertRequest(ref KeyParam keyParam, ref CertRequestInfo certReqInfo, ref IntPtr certReqPtr, out uint cbCertReq);

        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeCryptoProvNames(ref IntPtr cryptoProvNames, int provNamesSize);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateSelfSignCert(ref SelfSignedCertInfo selfSignedCertInfo, ref IntPtr selfCertPtr, out uint cbSelfCert);

        /// <summary>
        /// The last out parameter, here named userCert, carries the byte length, just as cbSelfCert
        /// does in CreateSelfSignCert.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateUserCert(ref IssuerCertInfo issuerCertInfo, ref UserCertInfo userCertInfo, ref IntPtr userCertPtr, out uint userCert);

        /// <summary>
        /// The byte array is marshalled as a pointer to its data, and cbCertReq tells the native
        /// side how many bytes to read. Passing (uint)array.Length covers the whole array.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetCertReqExtensions(byte[] pbCertReq, uint cbCertReq, ref IntPtr certExtensionsPtr);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeCertExtensions(ref IntPtr certExtensionsPtr);

        /// <summary>
        /// pbCrl is an IntPtr here, unlike the byte arrays with a pb prefix elsewhere. The CRL is
        /// returned in native memory, cbCrl bytes long.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateCRL(ref CreateCrlInfoStruct createCrlInfo, ref IssuerCertInfo issuerCertInfo, ref IntPtr pbCrl, out uint cbCrl);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ParseOcspRequest(byte[] pbOcspRequest, uint cbOcspRequest, ref IntPtr ocspRequestInfo);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeOcspRequestInfo(ref IntPtr ocspRequestInfo);

        /// <summary>
        /// hashOid is a caller-built IntPtr rather than a string, so its encoding and lifetime
        /// belong to the caller. For example, allocate it with Marshal.StringToHGlobalAnsi before
        /// the call and free it after. The result pairs with FreeCertReferenceInfo.
        /// </summary>
        [DllImport(BhName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetCertReference(byte[] pbCert, uint cbCert, IntPtr hashOid, ref IntPtr certIdHashPtr);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeCertReferenceInfo(ref IntPtr certIdHashPtr);

        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateOcspResponse(int respStatus, ref OcspCertInfo ocspCertInfo, ref OcspVerifyResults ocspVerifyResults, ref IntPtr ocspRespPtr, out uint cbOcspResp);

        /// <summary>
        /// Yields two native buffers, the request and the response, each with its own length. The
        /// lengths are signed int here rather than the uint used by most calls.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool TestOCSP(byte[] pbCertForVerify, int cbCertForVerify, byte[] pbCertForSign, int cbCertForSign, ref IntPtr ocspReqPtr, out int cbOcspRequest, ref IntPtr ocspResPtr, out int cbOcspResponse);

        /// <summary>
        /// The size comes back as out int, while the other certificate creators report a uint.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateAttributeCert(ref IssuerCertInfo issuerCertInfo, ref AttributeCertInfo attrCertInfo, ref IntPtr attrCertPtr, out int cbAttrCert);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateCertRevokeRequest(ref CertRevokeInfo certRevokeInfo, ref IntPtr certRevRequestPtr, out uint certRevRequestSize);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ParseCertRevokeRequest(byte[] pbCertRevReq, uint cbCertRevReq, ref IntPtr certRevokeInfoPtr);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeCertRevokeInfo(ref IntPtr certRevokeInfoPtr);

        /// <summary>
        /// remote has no MarshalAs, so it crosses as a 4-byte BOOL. status is written by the native
        /// side, and crlInfoStruct pairs with FreeCRLInfo; VerifyCertByOcsp follows the same shape
        /// with FreeOCSPInfo.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsCertRevokedByCrl(byte[] pbCert, uint cbCert, bool remote, out uint status, ref IntPtr crlInfoStruct);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool VerifyCertByOcsp(byte[] pbCert, uint cbCert, out uint status, ref IntPtr ocspInfo);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeCRLInfo(ref IntPtr crlInfo);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeOCSPInfo(ref IntPtr ocspInfo);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateCertRevokeResponse(ref RevokeResponseInfo revRespInfo, ref IntPtr certRevResponsePtr, out uint certRevResponseSize);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ParseCertRevokeResponse(byte[] pbCertRevRes, uint cbCertRevRes, ref IntPtr revRespInfoPtr);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeRevokeResponseInfo(ref IntPtr revRespInfoPtr);

        /// <summary>
        /// pin and comment are raw IntPtrs, so the caller allocates them in the encoding the
        /// library expects and frees them once the call returns. createEdsFlags is forwarded
        /// unchanged.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SignData(byte[] data, uint dataSize, byte[] signCert, uint certSize, IntPtr pin, IntPtr comment,
                                           uint createEdsFlags, ref IntPtr signDataPtr, out uint sigdSize);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool FormatInfoForOpenKeyCard(byte[] certReq, int certReqSize, ref IntPtr reqInfo);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeInfoForOpenKeyCard(ref IntPtr reqInfo);

        /// <summary>
        /// No handle links this call to EndCachingContainer, so the caching it starts is native
        /// state. That state is shared by every caller in the process until EndCachingContainer
        /// runs.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool StartCachingContainerByCert(byte[] pbCertBlob, uint cbCertBlob);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool EndCachingContainer();
        
        /// <summary>
        /// tspAddress is an IntPtr, so CharSet.Auto does not touch it, and the caller marshals the
        /// address text. The upgraded signature comes back in native memory as
        /// advancePtr/cbAdvance.
        /// </summary>
        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool UpgradeSignedToAdvanced(byte[] pbSigned, uint cbSigned, uint signatureIndex,
                                                                   IntPtr tspAddress, ref IntPtr advancePtr, out uint cbAdvance);

        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool AddSignatureTimeStamp(byte[] pbSigned, uint cbSigned, uint signatureIndex,
                                                                IntPtr tspAddress, ref IntPtr advancePtr, out uint cbAdvance);

        /// <summary>
        /// The password is an IntPtr the caller allocates and frees. The exported result is a
        /// native buffer described by pbCertEncoded and cbCertEncoded.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool PfxExportCert(byte[] pbCertBlob, uint cbCertBlob, IntPtr password, ref IntPtr pbCertEncoded, out uint cbCertEncoded);

        /// <summary>
        /// Opens a sequence with no handle; after it, data is fed through CryptMessageUpdate, with
        /// lastCall marking the final chunk. For example, 25000 bytes sent in Buffsize pieces go as
        /// 10240, 10240 and 4520 bytes.
        /// </summary>
        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InitCreateEds(byte[] pbSignerCert, uint cbSignerCert, string outFileName, byte[] comment, uint createEdsFlags);

        /// <summary>
        /// lastCall is an int, not a bool, so it crosses as a plain 4-byte integer with no BOOL
        /// conversion.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CryptMessageUpdate(byte[] pbData, uint cbData, int lastCall);

        /// <summary>
        /// Conversion follows the same pattern: InitMsgConvertContext, then MsgConvertUpdate for
        /// each chunk, then MsgConvertFinish. None of these carries a handle, so what ties them
        /// together is held inside the native library.
        /// </summary>
        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InitMsgConvertContext(string outFileName, byte[] pbAdvance, uint cbAdvance);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool MsgConvertUpdate(byte[] pbData, uint cbData, int lastCall);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool MsgConvertFinish();

        /// <summary>
        /// MarshalAs(I1) sends a one-byte bool, unlike the 4-byte BOOL used for bool parameters
        /// without it. The native parameter width must match the width chosen here.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void InhibitCachingCRL([MarshalAs(UnmanagedType.I1)] bool inhibit);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateSigningEECDocForSend(ref CreateSigningEecDocForSendParam eecParamForSend, ref IntPtr pbtOut,
                                                                    out uint dwOutLength);

        /// <summary>
        /// The parsed receipt is written to receiptInfoPtr and pairs with FreeReceiptVerifyInfo.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool VerifyReceiptFinal(byte[] input, uint size, ref IntPtr receiptInfoPtr);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeReceiptVerifyInfo(ref IntPtr receiptInfoPtr);
        
        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateHashVsdRequest(string inFileName, ref IntPtr dvcsRequestPtr, out uint cbDvcsRequest);

        /// <summary>
        /// pinCode is a managed string, unlike the IntPtr pins in SignData. The runtime builds a
        /// temporary native copy in the CharSet.Auto encoding and releases it after the call.
        /// </summary>
        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ProlongationDVC(byte[] pbOldDvc, uint cbOldDvc, byte[] pbNewCert, uint cbNewCert,
                                                           string pinCode, ref IntPtr newDvcPtr, out uint newDvcSize);

        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeDVCSResponseInfoStruct(ref IntPtr dvcResponseInfoPtr);

        /// <summary>
        /// The same BhDvcsRequestInfo shape is passed by ref to GetDVCSRequestHashValue, which
        /// returns a hash buffer instead of an encoded request.
        /// </summary>
        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateDVCSRequest(ref BhDvcsRequestInfo requestInfo, ref IntPtr dvcsRequestPtr, out uint cbDvcsRequest);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SignDVCSData(byte[] pbSignerCert, uint cbSignerCert, ref DvcsSignInfo dvcsSignInfo, byte[] pbDvcsData,
                                                        uint cbDvcsData, ref IntPtr signedDvcsDataPtr, out uint cbSignedDvcsData);

        /// <summary>
        /// Returns the inner data as dvcsDataPtr/cbDvcsData, along with a SignInfo struct that the
        /// runtime copies back on return.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool VerifyDVCSSignature(byte[] pbSignedDvcsData, uint cbSignedDvcsData, ref IntPtr dvcsDataPtr,
                                                               out uint cbDvcsData, out SignInfo signInfo);
        
        /// <summary>
        /// The parsed response is written to dvcResponseInfoPtr and pairs with
        /// FreeDVCSResponseInfoStruct.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ParseDVCResponse(byte[] pbDvCresponse, uint cbDvCresponse, ref IntPtr dvcResponseInfoPtr);

        /// <summary>
        /// Each string carries an explicit LPWStr, so it goes as UTF-16 even though this import
        /// sets no CharSet, whose default is Ansi.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateDVCSErrorNotice(int pkiFailureInfo, [MarshalAs(UnmanagedType.LPWStr)] string pkiFreeText, 
            [MarshalAs(UnmanagedType.LPWStr)] string responsePlace, [MarshalAs(UnmanagedType.LPWStr)] string tranasactionId, 
            ref IntPtr dvcsErrorNoticePtr, out uint cbDvcsErrorNotice);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetAttrFromSign(byte[] pbSignData, uint cbSignData, [MarshalAs(UnmanagedType.LPWStr)] string attrType, uint signatureIndex,
                                                           out SingAttributes signAttributes);

        /// <summary>
        /// replaceExisting is a one-byte bool. pbSignData is only read, and the changed signature
        /// comes back as a new native buffer in pbNewSignData/cbNewSignData.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool AddAttrToSign(byte[] pbSignData, uint cbSignData, uint signatureIndex, BhAttribute bhAttribute,
                                                         [MarshalAs(UnmanagedType.I1)] bool replaceExisting, ref IntPtr pbNewSignData, out uint cbNewSignData);

        /// <summary>
        /// CharSet.Ansi marshals oid as an 8-bit, null-terminated string. Dotted OID text uses only
        /// digits and dots, so no characters are lost.
        /// </summary>
        [DllImport(BhName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsCertIncludeOid(byte[] pbCert, uint cbCert, string oid);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CheckDVCIntegrity(byte[] pbDvCrequest, uint cbDvCrequest, byte[] pbDvCresponse, uint cbDvCresponse);

        /// <summary>
        /// isCorrespondens has no MarshalAs, so it is read back as a 4-byte BOOL, unlike the
        /// one-byte out bool of IsSignDetached.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CheckCorrespondDataDVC(ref DvcsReqInDataPresent str, byte[] pbSignedDvc,
                                                                  uint cbSignedDvc, out bool isCorrespondens);

        /// <summary>
        /// Gives a pointer and a count. FreeTSLCertInfos takes both values back, while FreeCertList
        /// takes only a pointer.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetCertFromTSL(ref QualifiedTlsInfo qualifiedTlsInfo, ref IntPtr certs, out uint count);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeCertList(ref IntPtr certsList);

        /// <summary>
        /// Takes a caller-built unmanaged array and its element count, and SetTrustedSKZI has the
        /// same shape. The caller allocates that block and keeps ownership of it.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetTrustedCSP(IntPtr trustedCsPlist, uint cspCount);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetDVCSRequestHashValue(ref BhDvcsRequestInfo requestInfo, ref IntPtr pbHashPtr, out uint cbHash);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeTSLCertInfos(ref IntPtr certs, uint count);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetTrustedSKZI(IntPtr productInfos, uint count);

        /// <summary>
        /// The strings are marshalled per CharSet.Auto, which is UTF-16 on Windows. The serial
        /// number goes as a byte array with its own explicit size.
        /// </summary>
        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateDVCSResponse(byte[] pbDvcsRequest, uint cbDvcsRequest, byte[] dvcSerialNumber, uint dvcSerialNumberSize, string responsePlace,
                                                              string hashOid, string tspAddress, ref IntPtr dvcsResponsePtr, out uint cbDvcsResponse);
        
        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ChangeDVCSerial(byte[] pbDvcsResponse, uint cbDvcsResponse, byte[] dvcSerialNumber, uint dvcSerialNumberSize,
                                                           ref IntPtr updateDvcsResponsePtr, out uint cbUpdateDvcsResponse);

        /// <summary>
        /// countOiDs comes before the oiDs pointer here, the reverse of the pointer-then-length
        /// order used by most calls; GetSignedAlgsBySignData shares this order.
        /// </summary>
        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetOIDsFromDVCSRequest(byte[] pbDvcsRequest, uint cbDvcsRequest, out uint countOiDs, ref IntPtr oiDs);

        /// <summary>
        /// hashOid is a caller-marshalled pointer. The parsed request is written to requestInfo and
        /// pairs with FreeDVCSRequestInfo.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetDVCSRequestInfo(byte[] pbDvcsRequest, uint cbDvcsRequest, IntPtr hashOid, ref IntPtr requestInfo);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeDVCSRequestInfo(ref IntPtr requestInfo);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetSubDVCSReq(byte[] pbDvcsRequest, uint cbDvcsRequest, uint objectIndex, ref IntPtr pbSubDvcsReq, out uint cbSubDvcsReq);

        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool MergeDVCSResponces(byte[] pbDvcsRequest, uint cbDvcsRequest, DvcsResponseCollection dvcRespColl, byte[] dvcSerialNumber, uint dvcSerialNumberSize,
                                                              string hashOid, string tspAddress, ref IntPtr pbDvcsResponse, out uint cbDvcsResponse);

        [DllImport(BhName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetSignedAlgsBySignData(byte[] pbData, uint cbSignData, out uint algsCount, ref IntPtr signedAlgs);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool DeleteDVCReqUserInfo(byte[] pbDvcsRequest, uint cbDvcsRequest, ref IntPtr newReqPtr, out uint newReqSize);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetDataFromResignRequest(byte[] pbDvcsRequest, uint cbDvcsRequest, ref IntPtr pbData, out uint cbData);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetQualifiedParam(ref QualifiedTlsInfo qualifiedTlsInfo, [MarshalAs(UnmanagedType.I1)]bool onlyQualified);

        /// <summary>
        /// slotNumber is a C# long, which is always 8 bytes, so the native parameter must be a
        /// 64-bit integer for the arguments to line up. No session handle comes back, so Login,
        /// Logout and CloseSession act on the one session the native library holds.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool pkcs11OpenSession([MarshalAs(UnmanagedType.LPWStr)] string libraryName, long slotNumber);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool pkcs11CloseSession();

        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool pkcs11Login(string pinCode, int userMode);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool pkcs11Logout();

        /// <summary>
        /// slotCount must be kept and passed back to pkcs11FreeTokenInfos together with tInfo.
        /// </summary>
        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool pkcs11EnumTokens(string libraryName, out uint slotCount, ref IntPtr tInfo);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void pkcs11FreeTokenInfos(ref IntPtr tInfo, uint slotCount);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InstallCertToDevice(byte[] pbCertBlob, uint cbCertBlob, ref DeviceInfo devInfo);

        /// <summary>
        /// nSize is the buffer size in characters, so the StringBuilder capacity must be at least
        /// nSize. FormatMessage returns 0 on failure, and SetLastError lets
        /// Marshal.GetLastWin32Error read the cause afterwards.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int FormatMessage(int dwFlags, HandleRef lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr arguments);
        
        /// <summary>
        /// Dcb is passed by ref, so GetCommState fills the caller's struct and SetCommState reads
        /// it back. This allows a read-modify-write on the same variable.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetCommState(SafeFileHandle hFile, ref Dcb lpDcb);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetCommState(SafeFileHandle hFile, ref Dcb lpDcb);

        /// <summary>
        /// Both lpErrors and the Comstat struct are passed by ref, so the kernel writes the error
        /// bits and the port status into the caller's variables.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool ClearCommError(SafeFileHandle hFile, ref int lpErrors, ref Comstat lpStat);

        /// <summary>
        /// The runtime wraps the returned handle in a SafeFileHandle. IsInvalid is true for 0 or
        /// -1, and disposing the wrapper closes the handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern SafeFileHandle CreateFile(string lpFileName, int dwDesiredAccess, int dwShareMode, IntPtr securityAttrs,
                                                        int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// Taking a SafeFileHandle makes the runtime hold a reference on the handle for the length
        /// of the call, so it cannot be closed mid-call.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int GetFileType(SafeFileHandle hFile);
        /// <summary>
        /// EntryPoint maps this managed name onto kernel32's LocalAlloc. The result is a raw
        /// pointer that must be released with LocalFree. The size is pointer-sized to match SIZE_T,
        /// e.g. new IntPtr(256).
        /// </summary>
        [DllImport(Kernel, EntryPoint = "LocalAlloc")]
        public static extern IntPtr LocalAlloc_NoSafeHandle(uint uFlags, IntPtr sizetdwBytes);

        /// <summary>
        /// Returns IntPtr.Zero on success and the original handle on failure, so a non-zero result
        /// means the block was not freed.
        /// </summary>
        [DllImport(Kernel, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// With no CharSet this uses Ansi marshalling for the path. IntPtr.Zero signals failure,
        /// and each successful load raises the module's reference count, which FreeLibrary lowers.
        /// </summary>
        [DllImport(Kernel, SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport(Kernel, CharSet = CharSet.Auto)]
        public static extern bool FreeLibrary(IntPtr dllPointer);

        /// <summary>
        /// ExactSpelling stops the runtime from adding an A or W suffix, and the default Ansi
        /// CharSet sends the name as 8-bit text, the only form kernel32 exports for GetProcAddress.
        /// A zero result means the export was not found.
        /// </summary>
        [DllImport(Kernel, SetLastError = true, ExactSpelling = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpMethodName);

        /// <summary>
        /// CharSet.Unicode passes psrc as a pointer to a UTF-16 copy, and sizetcb counts bytes. For
        /// example, "abc" needs 6 bytes, or 8 including the terminator.
        /// </summary>
        [DllImport(Kernel, CharSet = CharSet.Unicode)]
        public static extern void RtlMoveMemory(IntPtr pdst, string psrc, IntPtr sizetcb);

        /// <summary>
        /// Changes the current directory for the whole process, not only the calling thread, so
        /// relative paths used anywhere afterwards resolve against the new directory.
        /// </summary>
        [DllImport(Kernel)]
        public static extern bool SetCurrentDirectory(string lpPathName);

        /// <summary>
        /// The returned handle does not raise the module's reference count, so it must not be
        /// passed to FreeLibrary.
        /// </summary>
        [DllImport(Kernel, CharSet = CharSet.Auto)]
        public static extern IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// nSize counts characters and is marshalled as a 4-byte unsigned value, so the
        /// StringBuilder capacity must be at least nSize. The return value is the number of
        /// characters copied.
        /// </summary>
        [DllImport(Kernel, SetLastError = true)]
        public static extern uint GetModuleFileName([In] IntPtr hModule, [Out] StringBuilder lpFilename, [In, MarshalAs(UnmanagedType.U4)] int nSize);

        /// <summary>
        /// Both names are const because DllImport attributes need compile-time constants. Their
        /// position after the attributes that use them does not matter.
        /// </summary>
        private const string Kernel = "kernel32.dll";
        /// <summary>
        /// The library is loaded on the first call to any import naming it. If the loader cannot
        /// find it, that call throws DllNotFoundException; a missing export throws
        /// EntryPointNotFoundException.
        /// </summary>
        public const string BhName = "BHCysaVexCryptography.dll";

        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetCertInStore(ref IntPtr certRawDataPtr, out uint cbCertRawData, string storeName);

        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ViewCertUi(uint parent, string title, byte[] pbCertEncoded, uint cbCertEncoded);

        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetEncodedFileType(string fileName);

        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetPrivateKeyAndInstallCert(byte[] pbCertBlob, uint cbCertBlob, string cryptoProvName,
                                                                       string swzKeyContainer, string storeName);

        /// <summary>
        /// storeName is a caller-marshalled pointer and isSystemStore crosses as a 4-byte BOOL;
        /// InstallCRLToStore and DeleteCertificate use the same pair.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InstallCertToStore(byte[] pbCertBlob, uint cbCertBlob, bool isSystemStore, IntPtr storeName);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InstallCRLToStore(byte[] pbCrl, uint cbCrl, bool isSystemStore, IntPtr storeName);

        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetAndInstallCRLByAddress(string crlAddress);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool DeleteCertificate(bool isSystemStore, IntPtr storeName, byte[] pbCert, uint cbCert);

        /// <summary>
        /// address is sent as UTF-16. The response stays in native memory, described by pbResponse
        /// and cbResponse.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SendHttpRequest(bool isPost, [MarshalAs(UnmanagedType.LPWStr)] string address,
                                                           byte[] pbRequest, uint cbRequest, ref IntPtr pbResponse, out uint cbResponse);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetBHErrorInfo(out BhErrorInfo bhErrorInfo);

        /// <summary>
        /// Takes the pointer by value, unlike the Free functions that take ref, so it cannot clear
        /// the caller's variable. Set that variable to IntPtr.Zero yourself after the call.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreePtrMemory(IntPtr memory);

        /// <summary>
        /// detached is read back as a one-byte bool because of MarshalAs(I1).
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsSignDetached(byte[] context, uint contextLength, [MarshalAs(UnmanagedType.I1)] out bool detached);

        /// <summary>
        /// Starts a verification with no handle: feed chunks through CryptMsgVerifyUpdate, then
        /// call VerifyEdsSignature for the count and GetVerifyEdsResult for each index, and end
        /// with VerifyEdsFreeResource. Both bools here are one-byte.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InitVerifyEds([MarshalAs(UnmanagedType.I1)] bool getData,
                                                         [MarshalAs(UnmanagedType.LPWStr)] string outFileName,
                                                         [MarshalAs(UnmanagedType.I1)] bool detachedEds);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CryptMsgVerifyUpdate(byte[] pbData, uint cbData, int lastCall);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool VerifyEdsSignature(out uint signatureCount);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GetVerifyEdsResult(uint signatureIndex, out SignInfo signInfo);

        /// <summary>
        /// Takes no arguments, so it releases whatever state the preceding verification sequence
        /// left in the native library.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void VerifyEdsFreeResource();

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetDataFromSignFile([MarshalAs(UnmanagedType.LPWStr)] string inSignFileName, [MarshalAs(UnmanagedType.LPWStr)] string outDataFileName);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetDataFromSignData(byte[] pbSignData, uint cbSignData, ref IntPtr pbData, out uint cbData);

        /// <summary>
        /// Returning IntPtr rather than string stops the runtime from freeing the returned pointer
        /// with CoTaskMemFree, as it would for a string return. Read the text with the
        /// Marshal.PtrToString variant that matches the native encoding.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetBHCysaVexErrorString(uint bhCysaVexErrorCode);

        /// <summary>
        /// Returned as an IntPtr for the same reason as GetBHCysaVexErrorString; read it with
        /// Marshal.PtrToString*.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetOIDByCertAndType(byte[] pbCertRawData, uint cbCertRawData, uint algType);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetCertificateExtendedInfo(byte[] pbCertBlob, uint cbCertBlob, ref IntPtr certExtInfo);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeCertExtInfo(ref IntPtr certExtInfo);

        /// <summary>
        /// With no CharSet, oid is sent as Ansi. The name comes back as a raw pointer, to be read
        /// the same way as the error string.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetNameByOID(string oid);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SetProxyNameAndPassword([MarshalAs(UnmanagedType.LPWStr)] string name,
                                                                     [MarshalAs(UnmanagedType.LPWStr)] string pass);

        /// <summary>
        /// Returns an int rather than a bool, so callers compare the exact values instead of
        /// treating the result as true or false.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int IsDataSigned(byte[] pbata, uint cbData);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetCertInfosFromStore(bool isSystemStore, IntPtr storeName, ref IntPtr certExtInfos, out uint countInfos);

        /// <summary>
        /// pbDetachedData and cbDetachedData supply the signed content when detachedEds is set. The
        /// number of signatures found comes back through signatureCount.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool VerifySignData(byte[] pbSignData, uint cbSignData, bool detachedEds, byte[] pbDetachedData, uint cbDetachedData,
                                                          out uint signatureCount);

        /// <summary>
        /// Takes no input data, so what it returns comes from native state left by an earlier call.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetDataFromEds(ref IntPtr pbData, out uint cbData);

        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InstallCertToStoreWithPrivateKeyRef(byte[] cert, uint certSize, string storeName);

        /// <summary>
        /// The bool return and the out int are separate results: result carries a value of its own
        /// alongside the success flag.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CheckQualifiedCertificate(byte[] pbCertBlob, uint cbCertBlob, out int result);

        /// <summary>
        /// Yields two native buffers, the decrypted data and a certificate, each with its own out
        /// length.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool DecryptData(byte[] data, uint dataLen, ref IntPtr decriptedData, out uint declen, ref IntPtr cert,
                                                       out uint certLen);

        /// <summary>
        /// Takes no recipient parameter, so the recipients come from native state, such as
        /// certificates added earlier through AddReceiverCert.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool EncryptData(byte[] data, uint dataLen, ref IntPtr encriptedData, out uint enlen);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool AddReceiverCert(byte[] receiverCert, uint receiverCertLength);

        /// <summary>
        /// Returns void, so a rejected proxy setting cannot be reported here. All four strings use
        /// CharSet.Auto marshalling.
        /// </summary>
        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetProxy(string address, string bypass, string name, string pass);

        [DllImport(BhName, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateTimeStampResp(byte[] tspReq, uint tspReqSize, ref CreateTspInfo createTspInfo, ref IntPtr tsRespPtr,
                                                               out uint cbTsResp);

        /// <summary>
        /// The parameter named tspReqPtr receives the parsed response, which pairs with
        /// FreeTspResponseInfoStruct.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ParseTspResponse(byte[] pbTspResponse, uint cbTspResponse, ref IntPtr tspReqPtr);

        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeTspResponseInfoStruct(ref IntPtr tspReqPtr);

        /// <summary>
        /// The data to stamp goes as a byte array with its length. The request is returned in
        /// native memory as tspReqPtr/cbTspReq.
        /// </summary>
        [DllImport(BhName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CreateTspRequest(ref CreateTspReqParam createTspReqParam, byte[] pbDataForStamp, uint cbDataForStamp,
                                                            ref IntPtr tspReqPtr, out uint cbTspReq);
    }
}

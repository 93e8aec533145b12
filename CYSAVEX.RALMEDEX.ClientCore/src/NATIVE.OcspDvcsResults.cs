/*
 * Marshals data between managed code and a native library for OCSP certificate-status checks,
 * receipt verification, DVCS responses and certificate names. Input-side structs
 * (CertForOcspVerifyInfo, OcspVerifyResults, OcspCertInfo, OcspVerifyResult,
 * CreateSigningEecDocForSendParam) copy managed arrays and strings into unmanaged memory in their
 * constructors, and whoever builds them must call Free or Dispose after the native call.
 * OCSPRevokedInfoStruct only converts a DateTime into a split FILETIME. Output-side classes take a
 * native struct, follow its pointers with Marshal.PtrToStructure and copy strings and bytes into
 * managed properties, decoding top-down such as DvcsResponse to OkResult to RequestInfo to DvTime,
 * and none of them frees the native memory it reads. CertRdn gains value equality, hashing and
 * text formatting over its name fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        ///<summary>
        ///  Определяет перечисление полей структуры CertForOcspVerifyInfo
        ///</summary>
        public partial struct CertForOcspVerifyInfo
        {
            ///<summary>
            /// Функция, освобождения памяти занимаемую структурой.
            ///</summary>
            public void Free()
            {
                // Each pointer is tested against zero because the constructor leaves a field at
                // IntPtr.Zero when its input was null, or, for the OID, null or empty. Copies of
                // this struct hold the same addresses, so Free must run on just one of them.
                if (IntPtr.Zero != pbSerialNumber)
                    Marshal.FreeHGlobal(pbSerialNumber);

                if (IntPtr.Zero != pbIssuerNameHash)
                    Marshal.FreeHGlobal(pbIssuerNameHash);

                if (IntPtr.Zero != pbIssuerKeyHash)
                    Marshal.FreeHGlobal(pbIssuerKeyHash);

                if (IntPtr.Zero != hashOid)
                    Marshal.FreeHGlobal(hashOid);
            }

            ///<summary>
            /// Конструктор, заполнения структуры.
            ///</summary>       
            public CertForOcspVerifyInfo(byte[] serial, string hashOid, byte[] issuerNameHash, byte[] issuerKeyHash)
            {
                // Assigning a default value first zeroes every field, so any input skipped below
                // leaves its pointer at IntPtr.Zero and its length at 0, which is what Free relies
                // on.
                this = new CertForOcspVerifyInfo();

                // A null array is skipped, but an empty array still enters the branch with a
                // length of 0. The bytes are copied, so later changes to the managed array do not
                // reach the native side.
                if (serial != null)
                {
                    cbSerialNumber = serial.Length;
                    pbSerialNumber = Marshal.AllocHGlobal(cbSerialNumber);
                    Marshal.Copy(serial, 0, pbSerialNumber, cbSerialNumber);
                }

                if (!string.IsNullOrEmpty(hashOid))
                {
                    // The "\0" is appended to the text before conversion, giving it a terminating
                    // zero character. A null or empty OID leaves hashOid at IntPtr.Zero.
                    this.hashOid = CORE_Static.GetPtrAnsi(hashOid + "\0");
                }

                // The issuer name hash and issuer key hash follow the same pattern as the serial:
                // a null array leaves pointer and length at zero, otherwise the bytes are copied
                // into a block of exactly their length.
                if (issuerNameHash != null)
                {
                    cbIssuerNameHash = issuerNameHash.Length;
                    pbIssuerNameHash = Marshal.AllocHGlobal(cbIssuerNameHash);
                    Marshal.Copy(issuerNameHash, 0, pbIssuerNameHash, cbIssuerNameHash);
                }

                if (issuerKeyHash != null)
                {
                    cbIssuerKeyHash = issuerKeyHash.Length;
                    pbIssuerKeyHash = Marshal.AllocHGlobal(cbIssuerKeyHash);
                    Marshal.Copy(issuerKeyHash, 0, pbIssuerKeyHash, cbIssuerKeyHash);
                }
            }
        }

        ///<summary>
        ///  Определяет перечисление полей структуры OcspVerifyResults
        ///</summary>
        public struct OcspVerifyResults : IDisposable
        {
            ///<summary>
            ///Количество проверенных сертификатов.
            ///</summary>
            public uint resultCount;
            ///<summary>
            ///Указатель на массив структур OcspVerifyResult.
            ///</summary>
            public IntPtr ocspVerifyResults;

            /// <summary>
            /// Builds the layout the native side reads as an array of pointers: each
            /// OcspVerifyResult gets its own block, and a second block holds the addresses of those
            /// blocks in list order. The list must not be null, because Count is read before
            /// anything else.
            /// </summary>
            public OcspVerifyResults(List<OcspVerifyResult> ocspVerifyResList)
            {
                this = new OcspVerifyResults();

                // An empty list returns here with resultCount 0 and ocspVerifyResults at
                // IntPtr.Zero, which makes Dispose return at once.
                if (ocspVerifyResList.Count == 0)
                    return;

                resultCount = (uint)ocspVerifyResList.Count;

                var resultsPtrList = new IntPtr[resultCount];

                for (int i = 0; i < resultCount; ++i)
                {
                    resultsPtrList[i] = Marshal.AllocHGlobal(Marshal.SizeOf(ocspVerifyResList[i]));
                    // fDeleteOld is false because the target block was just allocated and holds
                    // nothing to release. The struct's IntPtr fields are copied as addresses, so
                    // the certId and certStatus buffers are shared with the list items, not
                    // duplicated.
                    Marshal.StructureToPtr(ocspVerifyResList[i], resultsPtrList[i], false);
                }

                // Marshal.SizeOf of the IntPtr field gives the pointer size, so the block holds
                // one pointer per result: for 3 results in a 64-bit process that is 8 * 3 = 24
                // bytes.
                ocspVerifyResults = Marshal.AllocHGlobal(Marshal.SizeOf(ocspVerifyResults) * resultsPtrList.Length);
                // Marshal.Copy from an IntPtr array writes each address into a pointer-sized slot,
                // matching the size computed above.
                Marshal.Copy(resultsPtrList, 0, ocspVerifyResults, resultsPtrList.Length);
            }

            /// <summary>
            /// Reads the pointer array back, frees each element block and then the array itself.
            /// The certId and certStatus buffers referenced inside the elements are left alone;
            /// they belong to the OcspVerifyResult values and are released by their own Dispose.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero == ocspVerifyResults)
                    return;

                // resultCount sizes the read, so it must still equal the number of pointers the
                // constructor wrote.
                var resultsPtrList = new IntPtr[resultCount];
                Marshal.Copy(ocspVerifyResults, resultsPtrList, 0, (int)resultCount);

                for (var i = 0; i < resultCount; ++i)
                {
                    if (IntPtr.Zero != resultsPtrList[i])
                        Marshal.FreeHGlobal(resultsPtrList[i]);
                }

                // The array block is freed last because its contents were needed to reach the
                // element blocks.
                Marshal.FreeHGlobal(ocspVerifyResults);
            }

        }

        ///<summary>
        ///  Определяет перечисление полей структуры OCSPRevokedInfoStruct
        ///</summary>
        public struct OCSPRevokedInfoStruct
        {
            ///<summary>
            ///Дата приостановки действия сертификата.
            ///</summary>
            public Filetime revokationDate;
            ///<summary>
            ///Причина приостановки действия сертификата.
            ///</summary>
            public int revokeReason;

            ///<summary>
            /// Конструктор, заполнения структуры.
            ///</summary>       
            public OCSPRevokedInfoStruct(DateTime revokeDate, RevReason revokeReason)
            {
                // Stores the reason as its integer value and splits the UTC FILETIME of the date
                // into two 32-bit halves; DvTime does the reverse. ToFileTimeUtc throws
                // ArgumentOutOfRangeException for dates before 1601, the start of the FILETIME
                // epoch.
                this = new OCSPRevokedInfoStruct();

                this.revokeReason = (int)revokeReason;
                revokationDate = new Filetime();
                var fileTime = revokeDate.ToFileTimeUtc();
                // Example: fileTime 0x01D0000012345678 gives LowDateTime 0x12345678 from the mask
                // and HighDateTime 0x01D00000 from the shift.
                revokationDate.LowDateTime = (uint)(fileTime & 0xFFFFFFFF);
                revokationDate.HighDateTime = (uint)(fileTime >> 32);
            }

        }

        ///<summary>
        ///  Определяет перечисление полей структуры OcspCertInfo
        ///</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct OcspCertInfo : IDisposable
        {
            ///<summary>
            ///Сертификат подписчика OCSP-ответа, если есть, или <b> NULL </b>.
            ///</summary>
            public IntPtr pbOcspCert;
            ///<summary>
            ///Длина сертификата подписчика.
            ///</summary>
            public uint cbOcspCert;
            ///<summary>
            ///Пароль на закрытый ключ.
            ///</summary>
            public IntPtr pinCode;

            /// <summary>
            /// Copies the responder certificate bytes and the PIN into unmanaged memory. A null
            /// certificate leaves pbOcspCert at zero and cbOcspCert at 0, and a null or empty PIN
            /// leaves pinCode at zero. Dispose releases both.
            /// </summary>
            public OcspCertInfo(byte[] ocspCertRawData, string pinCode)
            {
                this = new OcspCertInfo();

                if (ocspCertRawData != null)
                {
                    cbOcspCert = (uint)ocspCertRawData.Length;
                    pbOcspCert = Marshal.AllocHGlobal((int)cbOcspCert);
                    Marshal.Copy(ocspCertRawData, 0, pbOcspCert, (int)cbOcspCert);
                }

                if (!string.IsNullOrEmpty(pinCode))
                {
                    // Unlike the OID in CertForOcspVerifyInfo, the PIN goes through
                    // CORE_Static.GetPtr rather than GetPtrAnsi, with the same appended "\0".
                    this.pinCode = CORE_Static.GetPtr(pinCode + "\0");
                }
            }

            /// <summary>
            /// Frees the certificate and PIN blocks; pointers the constructor left at zero are
            /// skipped.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != pbOcspCert)
                    Marshal.FreeHGlobal(pbOcspCert);

                if (IntPtr.Zero != pinCode)
                    Marshal.FreeHGlobal(pinCode);
            }
        }

        ///<summary>
        ///  Определяет перечисление полей структуры OcspVerifyResult
        ///</summary>
        public struct OcspVerifyResult : IDisposable
        {
            ///<summary>
            ///Идентификатор проверяемого сертификата.
            ///</summary>
            public IntPtr certId;
            ///<summary>
            ///Статус проверяемого сертификата.
            ///</summary>
            public IntPtr certStatus;

            /// <summary>
            /// Marshals both structs into freshly allocated blocks and stores their addresses, the
            /// per-result layout that OcspVerifyResults gathers into its pointer array.
            /// StructureToPtr copies certIdInfo's own pointers, not the serial and hash bytes
            /// behind them, so certIdInfo must not be freed with Free while the native side still
            /// reads this result.
            /// </summary>
            public OcspVerifyResult(CertForOcspVerifyInfo certIdInfo, OCSPVerifyCertStatusStruct certStatus)
            {
                this = new OcspVerifyResult();

                this.certId = Marshal.AllocHGlobal(Marshal.SizeOf(certIdInfo));
                Marshal.StructureToPtr(certIdInfo, this.certId, false);

                this.certStatus = Marshal.AllocHGlobal(Marshal.SizeOf(certStatus));
                Marshal.StructureToPtr(certStatus, this.certStatus, false);
            }

            /// <summary>
            /// Frees only the two blocks allocated in the constructor; the buffers referenced from
            /// the certId copy stay owned by the CertForOcspVerifyInfo passed in and are released
            /// through its Free.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != this.certId)
                    Marshal.FreeHGlobal(this.certId);

                if (IntPtr.Zero != this.certStatus)
                    Marshal.FreeHGlobal(this.certStatus);
            }
        }

        ///<summary>
        ///  Определяет перечисление полей структуры ReceiptInfoClass
        ///</summary>
        public class ReceiptInfoClass
        {
            /// <summary>
            /// Null when the native receiptId pointer was zero; the setter is private, so only the
            /// constructor fills it.
            /// </summary>
            public string ReceiptId
            {
                get;
                private set;
            }

            public string DocId
            {
                get;
                private set;
            }

            public List<ReportClass> Reports { get; }

            /// <summary>
            /// Copies a native ParseReceiptInfo into managed form. Reports stays null rather than
            /// empty when the count is 0 or the pointer is zero, so callers must check it before
            /// iterating.
            /// </summary>
            public ReceiptInfoClass(ParseReceiptInfo receipInfo)
            {
                if (receipInfo.receiptId != IntPtr.Zero)
                {
                    ReceiptId = Marshal.PtrToStringAnsi(receipInfo.receiptId);
                }

                if (receipInfo.docId != IntPtr.Zero)
                {
                    DocId = Marshal.PtrToStringAnsi(receipInfo.docId);
                }

                if (receipInfo.sizeOfReports != 0 && receipInfo.reports != IntPtr.Zero)
                {
                    // reports points at an array of sizeOfReports addresses, one per Report
                    // struct; for a count of 2 both pointers are read first and each is then
                    // dereferenced.
                    var reportPtrs = new IntPtr[receipInfo.sizeOfReports];

                    Marshal.Copy(receipInfo.reports, reportPtrs, 0, (int)receipInfo.sizeOfReports);

                    Reports = new List<ReportClass>();

                    foreach (var reportPtr in reportPtrs)
                    {
                        // Each Report is copied by value and converted at once, so ReportClass
                        // holds managed strings and no longer depends on the native memory.
                        var report = (Report)Marshal.PtrToStructure(reportPtr, typeof(Report));
                        Reports.Add(new ReportClass(report));
                    }
                }
            }
        }

        ///<summary>
        ///  Определяет перечисление полей структуры Report
        ///</summary>

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Report : IDisposable
        {
            ///<summary>
            /// Ссылка на объект, по которому формируется протокол.
            ///</summary>
            public IntPtr objectReference;
            ///<summary>
            /// Результат проверки объекта.
            ///</summary>
            public bool isSuccess;
            ///<summary>
            /// Текст ошибки.
            ///</summary>
            public IntPtr errorTxt;

            /// <summary>
            /// Frees both string blocks of a Report value. ReportClass does not call this, so
            /// native memory read through ReceiptInfoClass is not released by these classes.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != objectReference)
                    Marshal.FreeHGlobal(objectReference);

                if (IntPtr.Zero != errorTxt)
                    Marshal.FreeHGlobal(errorTxt);
            }
        }

        /// <summary>
        /// Managed copy of a Report: the object reference is read as an ANSI string, the error text
        /// through the PtrToStringAuto extension, and either stays null when its pointer is zero.
        /// </summary>
        public class ReportClass
        {
            ///<summary>
            /// Ссылка на объект, по которому формируется протокол.
            ///</summary>
            public string ObjectReference
            {
                get;
                private set;
            }
            ///<summary>
            /// Результат проверки объекта.
            ///</summary>
            public bool IsSuccess
            {
                get;
                private set;
            }
            ///<summary>
            /// Текст ошибки.
            ///</summary>
            public string ErrorTxt
            {
                get;
                private set;
            }

            public ReportClass(Report report)
            {
                // With default marshaling a bool field inside a struct is read as a 4-byte Win32
                // BOOL, so any nonzero value becomes true.
                IsSuccess = report.isSuccess;

                if (report.objectReference != IntPtr.Zero)
                {
                    ObjectReference = Marshal.PtrToStringAnsi(report.objectReference);
                }

                if (report.errorTxt != IntPtr.Zero)
                {
                    ErrorTxt = report.errorTxt.PtrToStringAuto();
                }
            }
        }

        ///<summary>
        ///  Определяет перечисление полей структуры ReceiptVerifyInfoClass
        ///</summary>
        public class ReceiptVerifyInfoClass
        {
            /// <summary>
            /// Null when the native result carries no parsed receipt.
            /// </summary>
            public ReceiptInfoClass ReceiptInfo { get; private set; }

            public string ErrorText { get; private set; }

            public bool ManifestVarify { get; private set; }

            public bool ReceiptSignatureMath { get; private set; }

            public bool ReceiptSignatureCert { get; private set; }

            /// <summary>
            /// Unpacks a ReceiptVerifyInfo: the nested ParseReceiptInfo is dereferenced and
            /// converted only when its pointer is set, the error text is copied when present, and
            /// the three check flags are taken as they are, so each check can be read
            /// independently.
            /// </summary>
            public ReceiptVerifyInfoClass(ReceiptVerifyInfo reveiptVerifyInfo)
            {
                if (IntPtr.Zero != reveiptVerifyInfo.parseReceiptInfo)
                {
                    var receiptInfoStruct = (ParseReceiptInfo)Marshal.PtrToStructure(reveiptVerifyInfo.parseReceiptInfo, typeof(ParseReceiptInfo));
                    ReceiptInfo = new ReceiptInfoClass(receiptInfoStruct);
                }

                if (IntPtr.Zero != reveiptVerifyInfo.error)
                {
                    ErrorText = reveiptVerifyInfo.error.PtrToStringAuto();
                }

                ManifestVarify = reveiptVerifyInfo.bManifestVarify;
                ReceiptSignatureMath = reveiptVerifyInfo.bReceiptSignatureMath;
                ReceiptSignatureCert = reveiptVerifyInfo.bReceiptSignatureCert;
            }
        }

        ///<summary>
        ///  Определяет перечисление полей структуры CreateSigningEecDocForSendParam
        ///</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CreateSigningEecDocForSendParam : IDisposable
        {
            /// <summary>
            /// Each pointer field is paired with the size field after it, which holds the byte
            /// count of that buffer.
            /// </summary>
            public IntPtr pInputData;
            public uint pInputDataSize;
            public IntPtr pEECTemplate;
            public uint pEECTemplateSize;
            public IntPtr pCert;
            public uint pCertSize;

            /// <summary>
            /// Copies the input data, template and certificate into separate unmanaged blocks. A
            /// null array leaves its pointer at zero and its size at 0, and Dispose frees whatever
            /// was allocated.
            /// </summary>
            public CreateSigningEecDocForSendParam(byte[] inputData, byte[] template, byte[] cert)
            {
                this = new CreateSigningEecDocForSendParam();

                if (inputData != null)
                {
                    pInputDataSize = (uint)inputData.Length;
                    // Marshal.SizeOf(typeof(byte)) is 1, so each block is exactly the array
                    // length: a 1,024-byte input allocates 1,024 bytes.
                    pInputData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)) * inputData.Length);
                    Marshal.Copy(inputData, 0, pInputData, inputData.Length);
                }

                if (template != null)
                {
                    pEECTemplateSize = (uint)template.Length;
                    pEECTemplate = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)) * template.Length);
                    Marshal.Copy(template, 0, pEECTemplate, template.Length);
                }

                if (cert != null)
                {
                    pCertSize = (uint)cert.Length;
                    pCert = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)) * cert.Length);
                    Marshal.Copy(cert, 0, pCert, cert.Length);
                }
            }

            public void Dispose()
            {
                if (IntPtr.Zero != pInputData)
                    Marshal.FreeHGlobal(pInputData);

                if (IntPtr.Zero != pEECTemplate)
                    Marshal.FreeHGlobal(pEECTemplate);

                if (IntPtr.Zero != pCert)
                    Marshal.FreeHGlobal(pCert);
            }
        }

        ///<summary>
        /// Информация о сертификатах сохраненных в токене
        ///</summary>
        public class TslCerts
        {
            /// <summary>
            /// Null when the native pointer is zero or count is 0; otherwise a list that may be
            /// shorter than count.
            /// </summary>
            public List<X509Certificate2> Certs { get; }

            /// <summary>
            /// certs is read as an array of count pointers, each to a CertificateInfo carrying
            /// encoded certificate bytes and their size.
            /// </summary>
            public TslCerts(IntPtr certs, uint count)
            {
                if (IntPtr.Zero != certs && count != 0)
                {
                    Certs = new List<X509Certificate2>();

                    var certPtrs = new IntPtr[count];

                    Marshal.Copy(certs, certPtrs, 0, (int)count);

                    for (var i = 0; i < count; ++i)
                    {
                        var certInfo = (CertificateInfo)Marshal.PtrToStructure(certPtrs[i], typeof(CertificateInfo));

                        // Entries with a null buffer or a size of 0 are skipped without adding
                        // anything.
                        if (IntPtr.Zero != certInfo.certEncode && certInfo.certSize != 0)
                        {
                            var certData = new byte[certInfo.certSize];

                            Marshal.Copy(certInfo.certEncode, certData, 0, (int)certInfo.certSize);

                            // Bytes that X509Certificate2 cannot parse are dropped silently, so
                            // with 5 entries of which one is malformed, Certs ends up with 4
                            // certificates.
                            try
                            {
                                Certs.Add(new X509Certificate2(certData));
                            }
                            catch
                            {

                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Managed copy of a BhAttribute: the type is read as a string and exactly attrSize bytes
        /// are copied from attrBuf, so attrBuf must point to at least that many bytes whenever
        /// attrSize is nonzero.
        /// </summary>
        public class Attibute
        {
            public string AttrType;
            public uint AttrSize;

            public byte[] AttrBuf;

            public Attibute(BhAttribute bhAttr)
            {
                AttrSize = bhAttr.attrSize;
                AttrType = bhAttr.attrType.PtrToStringAuto();
                AttrBuf = new byte[AttrSize];
                Marshal.Copy(bhAttr.attrBuf, AttrBuf, 0, (int)AttrSize);
            }
        }

        /// <summary>
        /// Built for the error branch of DvcsResponse; errorStatusInfo is dereferenced directly, so
        /// the native side has to supply it.
        /// </summary>
        public class ErrorResult
        {
            public string TransactionId { get; private set; }
            public PkiStatusInfo ErrorInfo { get; private set; }

            public ErrorResult(DvcsErrorInfoStruct errorInfoStruct)
            {
                var errorInfo = (DvcspkiStatusInfoStruct)Marshal.PtrToStructure(errorInfoStruct.errorStatusInfo, typeof(DvcspkiStatusInfoStruct));
                TransactionId = errorInfoStruct.transactionId.PtrToStringAuto();
                ErrorInfo = new PkiStatusInfo(errorInfo);
            }
        }

        /// <summary>
        /// Decodes the success branch of a DVCS response. Each nested part is converted only when
        /// its pointer is set and otherwise stays null, while Certs is always a list, empty when
        /// certsCount is 0.
        /// </summary>
        public class OkResult
        {
            public MessageImprint MessageImprint { get; private set; }

            public RequestInfo RequestInfo { get; private set; }

            // Номер ответа
            public string ResponseSerial { get; private set; }

            public DvTime ResponseTime { get; private set; }

            public PkiStatusInfo VerifyStatus { get; private set; }

            public List<TargetEtcChain> Certs { get; }

            public OkResult(DvcsOkInfoStruct dvcsOkInfo)
            {
                if (dvcsOkInfo.reqInfo != IntPtr.Zero)
                {
                    var requestInfoStruct = (DvcsRequestInfoStruct)Marshal.PtrToStructure(dvcsOkInfo.reqInfo, typeof(DvcsRequestInfoStruct));
                    this.RequestInfo = new RequestInfo(requestInfoStruct);
                }

                if (dvcsOkInfo.responseSerial != IntPtr.Zero && dvcsOkInfo.responseSerialSize != 0)
                {
                    var responseSerialByte = new byte[dvcsOkInfo.responseSerialSize];
                    Marshal.Copy(dvcsOkInfo.responseSerial, responseSerialByte, 0, dvcsOkInfo.responseSerialSize);
                    // BitConverter.ToString writes bytes as dash-separated uppercase hex and
                    // removing the dashes leaves a compact string: bytes 0x0A, 0xFF become "0A-FF"
                    // and then "0AFF".
                    ResponseSerial = BitConverter.ToString(responseSerialByte).Replace("-", string.Empty);
                }

                if (dvcsOkInfo.reqMessageImprint != IntPtr.Zero)
                {
                    var reqMessageImprintStruct = (DvcsMessageImprintStruct)Marshal.PtrToStructure(dvcsOkInfo.reqMessageImprint, typeof(DvcsMessageImprintStruct));
                    this.MessageImprint = new MessageImprint(reqMessageImprintStruct);
                }

                if (dvcsOkInfo.responseTime != IntPtr.Zero)
                {
                    var dvTimeStruct = (DvcsTimeStruct)Marshal.PtrToStructure(dvcsOkInfo.responseTime, typeof(DvcsTimeStruct));
                    ResponseTime = new DvTime(dvTimeStruct);
                }

                if (IntPtr.Zero != dvcsOkInfo.dvStatus)
                {
                    var verifyStatus = (DvcspkiStatusInfoStruct)Marshal.PtrToStructure(dvcsOkInfo.dvStatus, typeof(DvcspkiStatusInfoStruct));
                    VerifyStatus = new PkiStatusInfo(verifyStatus);
                }



                // certsPtr has one slot per certificate chain; the native certs field is an array
                // of that many pointers to DvcsTargetEtcChainStruct.
                var certsPtr = new IntPtr[dvcsOkInfo.certsCount];

                if (IntPtr.Zero != dvcsOkInfo.certs)
                {
                    Marshal.Copy(dvcsOkInfo.certs, certsPtr, 0, dvcsOkInfo.certsCount);
                }

                Certs = new List<TargetEtcChain>();

                // Chains are converted in native order, so Certs[i] matches the i-th pointer.
                for (var i = 0; i < dvcsOkInfo.certsCount; ++i)
                {
                    var verifyCertsStruct = (DvcsTargetEtcChainStruct)Marshal.PtrToStructure(certsPtr[i], typeof(DvcsTargetEtcChainStruct));
                    Certs.Add(new TargetEtcChain(verifyCertsStruct));
                }
            }
        }

        /// <summary>
        /// Top-level DVCS answer: only one of OkResult and ErrorResult is set, chosen by
        /// ResponseStatus.
        /// </summary>
        public class DvcsResponse
        {
            public int ResponseStatus { get; set; }

            public OkResult OkResult { get; set; }

            public ErrorResult ErrorResult { get; set; }



            public DvcsResponse(DvcsResponseInfoStruct dvcRespInfo)
            {
                ResponseStatus = dvcRespInfo.responseStatus;

                // Only the value 1 selects the success branch; any other status, including 0, is
                // decoded as an error, so the native struct must hold a valid pointer for
                // whichever branch its status selects.
                if (ResponseStatus == 1)
                {
                    var dvcsOkInfo = (DvcsOkInfoStruct)Marshal.PtrToStructure(dvcRespInfo.dvcOkInfo, typeof(DvcsOkInfoStruct));
                    OkResult = new OkResult(dvcsOkInfo);
                }
                else
                {
                    var dvcsErrorInfo = (DvcsErrorInfoStruct)Marshal.PtrToStructure(dvcRespInfo.dvcErrorInfo, typeof(DvcsErrorInfoStruct));
                    ErrorResult = new ErrorResult(dvcsErrorInfo);
                }
            }
        }

        /// <summary>
        /// Managed copy of the request part of a DVCS success: service type and flag are copied,
        /// and RequestTime stays null when the native requestTime pointer is zero.
        /// </summary>
        public class RequestInfo
        {
            public int ServiceType { get; private set; }

            public bool IsHashignVsd { get; set; }

            public DvTime RequestTime { get; private set; }

            public RequestInfo(DvcsRequestInfoStruct dvcsRequestInfoStruct)
            {
                ServiceType = dvcsRequestInfoStruct.serviceType;

                IsHashignVsd = dvcsRequestInfoStruct.isHashignVSD;

                if (IntPtr.Zero != dvcsRequestInfoStruct.requestTime)
                {
                    var dvcsTimeStruct = (DvcsTimeStruct)Marshal.PtrToStructure(dvcsRequestInfoStruct.requestTime, typeof(DvcsTimeStruct));
                    this.RequestTime = new DvTime(dvcsTimeStruct);
                }

            }
        }

        /// <summary>
        /// Holds a DVCS time in one of two forms: a plain FILETIME when TimePresent is 1, or a
        /// time-stamp token otherwise; the unused property keeps its default, DateTime.MinValue or
        /// null.
        /// </summary>
        public class DvTime
        {
            public int TimePresent { get; }

            public DateTime FileTime { get; private set; }

            public TspInfo TspInfo { get; private set; }

            public DvTime(DvcsTimeStruct dvcsTimeStruct)
            {
                TimePresent = dvcsTimeStruct.timePresent;

                if (TimePresent == 1)
                {
                    // Reassembles the 64-bit FILETIME, the reverse of the split in
                    // OCSPRevokedInfoStruct: High 0x01D00000 and Low 0x12345678 give
                    // 0x01D0000012345678. The cast to long before shifting matters, since C# masks
                    // a uint shift count to five bits and a uint shifted by 32 would stay
                    // unchanged.
                    var fileTimeTicks = (((long)dvcsTimeStruct.fileTime.HighDateTime) << 32) + dvcsTimeStruct.fileTime.LowDateTime;
                    FileTime = DateTime.FromFileTimeUtc(fileTimeTicks);
                }
                else if (dvcsTimeStruct.timeStampToken != IntPtr.Zero)
                {
                    var tspInfoStruct = (TspInfoStruct)Marshal.PtrToStructure(dvcsTimeStruct.timeStampToken, typeof(TspInfoStruct));
                    TspInfo = new TspInfo(tspInfoStruct);
                }
            }
        }

        /// <summary>
        /// Managed message imprint: the hash algorithm OID as text, a readable algorithm name when
        /// the native lookup finds one, and the hashed bytes.
        /// </summary>
        public class MessageImprint
        {
            public string HashAlgorithmName { get; private set; }

            public string HashAlgorithm { get; }

            public byte[] HashedMessage { get; }

            public MessageImprint(DvcsMessageImprintStruct dvcsMessageImprintStruct)
            {
                // HashAlgorithm starts empty rather than null and HashedMessage starts null;
                // HashAlgorithmName stays null unless an OID is present.
                HashAlgorithm = string.Empty;
                HashedMessage = null;

                if (dvcsMessageImprintStruct.hashAlgorithm != IntPtr.Zero)
                {
                    HashAlgorithm = Marshal.PtrToStringAnsi(dvcsMessageImprintStruct.hashAlgorithm);

                    if (!string.IsNullOrEmpty(HashAlgorithm))
                    {
                        var hashAlgNamePtr = NATIVE.GetNameByOID(HashAlgorithm);
                        // NATIVE.GetNameByOID maps the OID to a name; when it returns zero the OID
                        // text itself is used, so an unknown OID still yields a non-empty name.
                        HashAlgorithmName = IntPtr.Zero != hashAlgNamePtr ? hashAlgNamePtr.PtrToStringAuto() : HashAlgorithm;
                    }
                }

                // Both a nonzero size and a pointer are required; otherwise HashedMessage stays
                // null.
                if (dvcsMessageImprintStruct.messageSize != 0 && dvcsMessageImprintStruct.hashedMessage != IntPtr.Zero)
                {
                    HashedMessage = new byte[dvcsMessageImprintStruct.messageSize];
                    Marshal.Copy(dvcsMessageImprintStruct.hashedMessage, HashedMessage, 0, dvcsMessageImprintStruct.messageSize);
                }
            }
        }

        /// <summary>
        /// Managed PKI status: the numeric status, the list of status texts and the failure info
        /// cast to PkiFailureInfo.
        /// </summary>
        public class PkiStatusInfo
        {
            public int Status { get; private set; }

            public List<string> StatusString { get; }

            public PkiFailureInfo FailInfo { get; private set; }

            public PkiStatusInfo(DvcspkiStatusInfoStruct dvcsPkiStatusInfoStruct)
            {

                Status = dvcsPkiStatusInfoStruct.status;
                // StatusString is created even when the native side sends no texts, so callers see
                // an empty list, never null.
                StatusString = new List<string>();

                if (dvcsPkiStatusInfoStruct.statusStringCount != 0 && dvcsPkiStatusInfoStruct.statusString != IntPtr.Zero)
                {
                    // The string pointers are read into an IntPtr array, one pointer-sized value
                    // each.
                    var statusStringPtrs = new IntPtr[dvcsPkiStatusInfoStruct.statusStringCount];

                    if (IntPtr.Zero != dvcsPkiStatusInfoStruct.statusString)
                    {
                        Marshal.Copy(dvcsPkiStatusInfoStruct.statusString, statusStringPtrs, 0, dvcsPkiStatusInfoStruct.statusStringCount);
                    }

                    // Texts are added in native order, one per pointer read above.
                    foreach (var stringPtr in statusStringPtrs)
                    {
                        StatusString.Add(stringPtr.PtrToStringAuto());
                    }
                }

                // The raw integer is cast directly, so values with no named member of
                // PkiFailureInfo pass through unchanged.
                FailInfo = (PkiFailureInfo)dvcsPkiStatusInfoStruct.failInfo;
            }
        }

        /// <summary>
        /// Type/value pair read from a native struct. The struct constructor turns zero pointers
        /// into empty strings, while the parameterless one leaves both properties null.
        /// </summary>
        public class CertRdnOtherData
        {
            public CertRdnOtherData() { }

            public CertRdnOtherData(CertRdnOtherDataStruct rdnOtherDataStruct)
            {
                Type = string.Empty;
                Data = string.Empty;

                if (rdnOtherDataStruct.type != IntPtr.Zero)
                {
                    // Type is read as ANSI text, whereas Data below goes through the
                    // PtrToStringAuto extension.
                    Type = Marshal.PtrToStringAnsi(rdnOtherDataStruct.type);
                }

                if (rdnOtherDataStruct.data != IntPtr.Zero)
                {
                    Data = rdnOtherDataStruct.data.PtrToStringAuto();
                }
            }

            public string Type { get; set; }

            public string Data { get; set; }
        }

        public partial class CertRdn
        {
            /// <summary>
            /// Compares 19 string fields with string.Equals, which is ordinal, case-sensitive and
            /// treats two nulls as equal, then OtherData through the static object.Equals, which
            /// handles nulls and otherwise defers to that object's own Equals.
            /// </summary>
            protected bool Equals(CertRdn other)
            {
                return string.Equals(CommonName, other.CommonName) && string.Equals(Country, other.Country) && string.Equals(DeviceSerialNumber, other.DeviceSerialNumber) && string.Equals(DomainComponent, other.DomainComponent) && string.Equals(Email, other.Email) && string.Equals(GivenName, other.GivenName) && string.Equals(Initials, other.Initials) && string.Equals(Inn, other.Inn) && string.Equals(Locality, other.Locality) && string.Equals(Ogrn, other.Ogrn) && string.Equals(Organization, other.Organization) && string.Equals(OrgUnit, other.OrgUnit) && string.Equals(Snils, other.Snils) && string.Equals(State, other.State) && string.Equals(StreetAddress, other.StreetAddress) && string.Equals(Surname, other.Surname) && string.Equals(Title, other.Title) && string.Equals(UnstructuredAddress, other.UnstructuredAddress) && string.Equals(UnstructuredName, other.UnstructuredName) && Equals(OtherData, other.OtherData);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Combines the same 20 members that Equals compares, so equal objects always
                    // hash alike. Each step multiplies by 397 and XORs in the next hash, with null
                    // counting as 0, and unchecked lets the product wrap on overflow: hashes 5
                    // then 2 give (5 * 397) ^ 2 = 1985 ^ 2 = 1987.
                    var hashCode = (CommonName?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (Country?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (DeviceSerialNumber?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (DomainComponent?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (Email?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (GivenName?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (Initials?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (Inn?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (Locality?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (Ogrn?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (Organization?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (OrgUnit?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (Snils?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (State?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (StreetAddress?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (Surname?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (Title?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (UnstructuredAddress?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (UnstructuredName?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (OtherData?.GetHashCode() ?? 0);
                    return hashCode;
                }
            }

            /// <summary>
            /// Concatenates the per-field helpers in a fixed order; any separators or labels come
            /// from those helpers.
            /// </summary>
            public override string ToString() => $"{GetCommonNameStr()}{GetName()}{GetSecondName()}{GetMailStr()}{GetOrganizationStr()}{GetOrgUnitStr()}{GetTitleStr()}{GetLocalityStr()}{GetStateStr()}{GetCountryStr()}";

            /// <summary>
            /// Same sequence as ToString without the organization, title and locality parts.
            /// </summary>
            public string ToShotString() => $"{GetCommonNameStr()}{GetName()}{GetSecondName()}{GetMailStr()}{GetOrgUnitStr()}{GetStateStr()}{GetCountryStr()}";

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                // The exact runtime type must match, so a subclass instance never equals a base
                // instance even with the same fields.
                if (obj.GetType() != GetType()) return false;
                return Equals((CertRdn)obj);
            }
        }
    }
}

/*
 * Moves data between managed code and a native signing and DVCS library. Managed classes for
 * signatures, parsed requests and errors are filled from native structures, copying strings, byte
 * buffers, certificates and FILETIME values into managed objects. Serializable mirror classes then
 * carry that data as plain properties, with certificates reduced to raw bytes. The structs work
 * the other way: their constructors start from a zeroed value and allocate unmanaged copies of the
 * inputs they are given, and their Dispose methods release those copies with Marshal.FreeHGlobal.
 * IntPtr.Zero marks an absent value, and a zero count or size marks an empty list or buffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using System.Security.Cryptography.X509Certificates;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    /// <summary>
    /// Класс нативных методов
    /// </summary>
    public partial class NATIVE
    {
        /// <summary>
        /// Класс информации о подписи
        /// </summary>
        public partial class SignatureInfo
        {
            /// <summary>
            /// Конструктор
            /// </summary>
            /// <param name="info">Информация о подписи должна быть структурой</param>
            public SignatureInfo(SignInfo info)
            {
                // Plain values are copied first. The certificate and signature buffers below are
                // read only when both the pointer and its size are non-zero, so a missing one
                // leaves its property null.
                Index = (int)info.signatureIndex;
                VerifyResult = info.verifyResult;
                IsAdvanced = info.isAdvanced;
                IsTimeStampIncluded = info.isTimeStampIncluded;

                if (info.rawSignerCertSize != 0 && IntPtr.Zero != info.rawSignerCert)
                {
                    // The bytes go into a managed array before the native buffer is released on
                    // the next lines, and the certificate is built from that copy. This
                    // constructor takes ownership of rawSignerCert, so that pointer in info must
                    // not be read again after it returns.
                    var signerCertData = new byte[(int)info.rawSignerCertSize];
                    Marshal.Copy(info.rawSignerCert, signerCertData, 0, (int)info.rawSignerCertSize);
                    NATIVE.FreePtrMemory(info.rawSignerCert);
                    Certificate = new X509Certificate(signerCertData);
                }

                // Unlike the certificate and signature buffers, the comment pointer is passed on
                // without a zero check and is not released here.
                Comment = CORE_Static.PtrToStringAuto(info.comment);

                // The two 32-bit FILETIME halves are joined into one 64-bit tick count. The cast
                // to long before the shift is required, because C# reduces a shift of a 32-bit
                // value by 32 to a shift by zero. For example, HighDateTime 1 and LowDateTime 5
                // give 4294967296 + 5 = 4294967301.
                var signatureFileTime = ((long)info.signatureTime.HighDateTime << 32) + info.signatureTime.LowDateTime;
                // A zero FILETIME means no signing time was reported. SignatureDate then keeps its
                // default value instead of being set to the FILETIME epoch.
                if (signatureFileTime != 0)
                {
                    SignatureDate = DateTime.FromFileTimeUtc(signatureFileTime);
                }

                // This uses the same copy-then-free order as the certificate: the raw signature
                // value is copied into a managed array and only then handed to FreePtrMemory, so
                // this constructor owns that native buffer too.
                if (info.rawSignatureValueSize != 0 && IntPtr.Zero != info.rawSignatureValue)
                {
                    RawSignature = new byte[(int)info.rawSignatureValueSize];
                    Marshal.Copy(info.rawSignatureValue, RawSignature, 0, (int)info.rawSignatureValueSize);
                    FreePtrMemory(info.rawSignatureValue);
                }

                VerifyCertificateResult = info.verifyCertificateResult;
                // A failed certificate check produces an EdsException filled by SetBhError. When
                // the check passes, SignatureException is not assigned, and SignatureInfoEm tests
                // for exactly that null.
                if (!VerifyCertificateResult)
                {
                    SignatureException = new EdsException();
                    SignatureException.SetBhError();
                }
            }
        }

        /// <summary>
        /// Класс информации об ошибке
        /// </summary>
        [Serializable]
        public class EdsExceptionEm
        {
            /// <summary>
            /// The parameterless constructor lets the object be created empty and filled through
            /// its public setters, which is how SignatureInfoEm builds one with an object
            /// initializer.
            /// </summary>
            public EdsExceptionEm()
            {
            }

            /// <summary>
            /// Only the three error fields are copied; the Exception message, stack trace and inner
            /// exception are not carried over. The code array is shared by reference with the
            /// source exception, so changing its elements changes both objects.
            /// </summary>
            public EdsExceptionEm(EdsException ex)
            {
                SystemErrorCode = ex.SystemErrorCode;
                SystemErrorText = ex.SystemErrorText;
                BhCysaVexErrorCode = ex.BhCysaVexErrorCode;
            }

            public uint SystemErrorCode { get; set; }

            public string SystemErrorText { get; set; }

            public Int32[] BhCysaVexErrorCode { get; set; }
        }

        /// <summary>
        /// This is a serializable snapshot of a SignatureInfo that holds only plain data: the
        /// certificate as raw bytes and the error as an EdsExceptionEm. It therefore carries no
        /// live certificate or exception objects.
        /// </summary>
        [Serializable]
        public class SignatureInfoEm
        {
            public SignatureInfoEm()
            {
            }

            public SignatureInfoEm(SignatureInfo info)
            {
                Index = info.Index;
                VerifyResult = info.VerifyResult;
                VerifyCertificateResult = info.VerifyCertificateResult;
                // A missing certificate stays null instead of failing on GetRawCertData. When one
                // is present, its encoded bytes are stored, and an X509Certificate can be rebuilt
                // from them.
                Certificate = info.Certificate != null ? info.Certificate.GetRawCertData() : null;
                SignatureDate = info.SignatureDate;
                // The signature array is assigned by reference, not copied, so this object and the
                // source SignatureInfo share one array.
                RawSignature = info.RawSignature;
                Comment = info.Comment;
                if (info.SignatureException != null)
                {
                    // This builds the same three-field copy that the EdsExceptionEm(EdsException)
                    // constructor makes. A null SignatureException on the source stays null here.
                    SignatureException = new EdsExceptionEm
                    {
                        SystemErrorCode = info.SignatureException.SystemErrorCode,
                        SystemErrorText = info.SignatureException.SystemErrorText,
                        BhCysaVexErrorCode = info.SignatureException.BhCysaVexErrorCode
                    };
                }
                else
                {
                    SignatureException = null;
                }
                IsAdvanced = info.IsAdvanced;
                IsTimeStampIncluded = info.IsTimeStampIncluded;
            }

            public int Index { get; set; }

            public bool VerifyResult { get; set; }

            public bool VerifyCertificateResult { get; set; }

            public Byte[] Certificate { get; set; }

            public DateTime SignatureDate { get; set; }

            public byte[] RawSignature { get; set; }

            public string Comment { get; set; }

            public EdsExceptionEm SignatureException { get; set; }

            public bool IsAdvanced { get; set; }

            public bool IsTimeStampIncluded { get; set; }
        }
        
        /// <summary>
        /// Gives a read-only managed view of a BhDvcsRequestInfo coming from native code. The
        /// constructor copies strings, object entries and the hash out of native memory and
        /// releases none of it, so every pointer in the request must stay valid until the
        /// constructor returns.
        /// </summary>
        public class ParseRequestInfo
        {
            public ParseRequestInfo(BhDvcsRequestInfo bhDvcsRequestInfo)
            {
                RequestType = bhDvcsRequestInfo.requestType;
                // Only the file name is taken from the input-data block. Its present type, message
                // bytes and detached-data fields are not read.
                if (IntPtr.Zero != bhDvcsRequestInfo.inDataPresent)
                {
                    var inDataPresent = (DvcsReqInDataPresent)Marshal.PtrToStructure(bhDvcsRequestInfo.inDataPresent,
                        typeof(DvcsReqInDataPresent));
                    if (IntPtr.Zero != inDataPresent.dataFileName)
                    {
                        DataFileName = CORE_Static.PtrToStringAuto(inDataPresent.dataFileName);
                    }
               }

               // Each optional string is read only when its pointer is non-zero. An absent value
               // leaves the property null instead of passing a zero pointer to PtrToStringAuto.
               if (IntPtr.Zero != bhDvcsRequestInfo.hashAlg)
               {
                   HashAlg = CORE_Static.PtrToStringAuto(bhDvcsRequestInfo.hashAlg);
               }

               IsUsingHashData = bhDvcsRequestInfo.isUsingHashData;

               if (IntPtr.Zero != bhDvcsRequestInfo.requesterInfo)
               {
                   RequesterInfo = CORE_Static.PtrToStringAuto(bhDvcsRequestInfo.requesterInfo);
               }

               if (IntPtr.Zero != bhDvcsRequestInfo.userName)
               {
                   UserName=CORE_Static.PtrToStringAuto(bhDvcsRequestInfo.userName);
               }

               if (IntPtr.Zero != bhDvcsRequestInfo.userPass)
               {
                   UserPass = CORE_Static.PtrToStringAuto(bhDvcsRequestInfo.userPass);
               }

               if (IntPtr.Zero != bhDvcsRequestInfo.transactionId)
               {
                   TransactionId = CORE_Static.PtrToStringAuto(bhDvcsRequestInfo.transactionId);
               }

               // objects points to a table of objectsCount pointers, each to one
               // DvcsReqObjectInfo. The pointer table is copied first, then each entry is
               // marshalled and wrapped; for example, objectsCount 2 copies two pointers and adds
               // two DvcsReqObjectInfoClass items. An absent table or a zero count leaves Objects
               // null rather than an empty list, and a negative count makes the array allocation
               // throw.
               if (IntPtr.Zero != bhDvcsRequestInfo.objects && bhDvcsRequestInfo.objectsCount != 0)
               {
                   int objectsCount = bhDvcsRequestInfo.objectsCount;
                   var objectPtrs = new IntPtr[objectsCount];
                   Marshal.Copy(bhDvcsRequestInfo.objects, objectPtrs, 0, objectsCount);
                   Objects = new List<DvcsReqObjectInfoClass>();
                   for (int i = 0; i < objectsCount; i++)
                   {
                       var objectInfo =
                           (DvcsReqObjectInfo)Marshal.PtrToStructure(objectPtrs[i], typeof(DvcsReqObjectInfo));
                       Objects.Add(new DvcsReqObjectInfoClass(objectInfo));
                   }
               }

               if (IntPtr.Zero != bhDvcsRequestInfo.hash)
               {
                   // The array is sized from hashSize alone, so a non-zero hash pointer with
                   // hashSize 0 yields an empty array, not null.
                   Hash = new byte[bhDvcsRequestInfo.hashSize];
                   Marshal.Copy(bhDvcsRequestInfo.hash, Hash, 0, Hash.Length);
               }
            }

            public int RequestType { get; private set; }

            public string DataFileName { get; private set; }

            public string HashAlg { get; private set; }

            public bool IsUsingHashData { get; private set;}

            public string RequesterInfo { get; private set;}

            public string UserName { get; private set; }

            public string UserPass { get; private set; }

            public string TransactionId { get; private set; }

            /// <summary>
            /// Objects and Hash have no setters and are assigned only in the constructor. Each
            /// stays null when the native request supplied none.
            /// </summary>
            public List<DvcsReqObjectInfoClass> Objects { get; }

            public byte[] Hash { get; }
        }

        /// <summary>
        /// Wraps one native request object: signatureOid is read as an ANSI string, and the signer
        /// certificate becomes an X509Certificate2 built from a managed copy of its bytes. Neither
        /// native buffer is freed here.
        /// </summary>
        public class DvcsReqObjectInfoClass
        {
            public DvcsReqObjectInfoClass(DvcsReqObjectInfo objectInfo)
            {
                if (objectInfo.signatureOid != IntPtr.Zero)
                {
                    SignatureAlg = Marshal.PtrToStringAnsi(objectInfo.signatureOid);
                }

                // The certificate is built only when both the pointer and the size are non-zero;
                // otherwise SignerCert stays null.
                if (IntPtr.Zero != objectInfo.signerCert && objectInfo.signerCertSize != 0)
                {
                    byte[] signerCertData = new byte[objectInfo.signerCertSize];
                    Marshal.Copy(objectInfo.signerCert, signerCertData, 0, objectInfo.signerCertSize);
                    SignerCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(signerCertData);
                }
            }

            public string SignatureAlg { get; private set; }

            public System.Security.Cryptography.X509Certificates.X509Certificate2 SignerCert { get; private set; }
        }

        public struct DvcsResponseCollection:IDisposable
        {
            /// <summary>
            /// dvcRespData points to a table of responseCount pointers, each to a DvcsResponseData
            /// with its own pbDVCResp buffer, and Dispose frees all three levels with FreeHGlobal.
            /// Copies of this struct carry the same pointers, so Dispose must run on only one of
            /// them.
            /// </summary>
            public UInt32 responseCount;
            public IntPtr dvcRespData;
            
            public void Dispose()
            {
                if (IntPtr.Zero != dvcRespData)
                {

                    // The pointer table is copied out before anything is freed. For example,
                    // responseCount 3 with a zero second entry frees the first and third responses
                    // and then the table.
                    var responsePtrs = new IntPtr[responseCount];
                    Marshal.Copy(dvcRespData, responsePtrs, 0, (int)responseCount);
                    foreach (var responsePtr in responsePtrs)
                    {
                        if (IntPtr.Zero == responsePtr)
                            continue;
                        var responseData = (DvcsResponseData) Marshal.PtrToStructure(responsePtr, typeof (DvcsResponseData));
                        if (IntPtr.Zero != responseData.pbDVCResp)
                        {
                            Marshal.FreeHGlobal(responseData.pbDVCResp);
                        }
                        // Each response block is freed only after its pbDVCResp field has been
                        // read and released, because that pointer lives inside the block. The
                        // table itself is freed last, once every entry has been visited.
                        Marshal.FreeHGlobal(responsePtr);
                    }
                    Marshal.FreeHGlobal(dvcRespData);
                }
            }
        }
        /// <summary>
        /// Структура параметров запроса услуг дистанционного выставления квалифицированных подписей и штампов
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct BhDvcsRequestInfo : IDisposable
        {
            /// <summary>
            /// The sequential layout with CharSet.Auto must match the native request structure
            /// field for field. isUsingHashData is marshalled as a single byte because of the I1
            /// attribute, and every pointer is a plain IntPtr that the constructor or native code
            /// fills in.
            /// </summary>
            public int requestType; //DvcsRequestType
            public IntPtr inDataPresent; //DvcsReqInDataPresent
            public IntPtr hashAlg;
            [MarshalAs(UnmanagedType.I1)]
            public bool isUsingHashData;
            public IntPtr requesterInfo;
            public IntPtr userName;
            public IntPtr userPass;
            public IntPtr transactionId;
            public int objectsCount;
            public IntPtr objects; //DVC_REQUEST_OBJECT_INFO
            public IntPtr hash;
            public uint hashSize;

            /// <summary>
            /// Frees the blocks the constructor sets, plus transactionId and hash when they are
            /// non-zero. For inDataPresent only the outer block is freed; the buffers it points to
            /// are the same pointer values held by the caller's DvcsReqInDataPresent, and calling
            /// Dispose on that struct releases them.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != inDataPresent)
                {
                    Marshal.FreeHGlobal(inDataPresent);
                }
                if(IntPtr.Zero!=hashAlg)
                {
                    Marshal.FreeHGlobal(hashAlg);
                }
                if (IntPtr.Zero != requesterInfo)
                {
                    Marshal.FreeHGlobal(requesterInfo);
                }
                if (IntPtr.Zero != userName)
                {
                    Marshal.FreeHGlobal(userName);
                }
                if (IntPtr.Zero != userPass)
                {
                    Marshal.FreeHGlobal(userPass);
                }
                if (IntPtr.Zero != transactionId)
                {
                    Marshal.FreeHGlobal(transactionId);
                }
                if (IntPtr.Zero != hash)
                {
                    Marshal.FreeHGlobal(hash);
                }
            }

            public BhDvcsRequestInfo(int requestType, DvcsReqInDataPresent inDataPresent, string hashAlg, bool isUsingHashData, string requesterInfo = null, string userName = null, string userPass = null)
            {
                // Assigning a zeroed struct first sets every field this constructor leaves alone
                // (transactionId, objects, objectsCount, hash, hashSize) to zero. Dispose relies
                // on those zeros to skip the fields.
                this = new BhDvcsRequestInfo();
                this.requestType = requestType;
                // StructureToPtr copies the struct's field values, including its pointers, into a
                // new block sized by Marshal.SizeOf. false is passed because the block is freshly
                // allocated and holds no old structure to clean up.
                this.inDataPresent = Marshal.AllocHGlobal(Marshal.SizeOf(inDataPresent));
                Marshal.StructureToPtr(inDataPresent, this.inDataPresent, false);
                // hashAlg goes through GetPtrAnsi, while the other strings use GetPtr. Null or
                // empty strings are skipped, and their pointers stay zero.
                if (!String.IsNullOrEmpty(hashAlg))
                {
                    this.hashAlg = CORE_Static.GetPtrAnsi(hashAlg);
                }
                this.isUsingHashData = isUsingHashData;
                if (!String.IsNullOrEmpty(requesterInfo))
                {
                    this.requesterInfo = CORE_Static.GetPtr(requesterInfo);
                }
                if (!String.IsNullOrEmpty(userName))
                {
                    this.userName = CORE_Static.GetPtr(userName);
                }
                if (!String.IsNullOrEmpty(userPass))
                {
                    this.userPass = CORE_Static.GetPtr(userPass);
                }
            }

        }

        /// <summary>
        /// Структура для передачи информация об отметке времени
        /// </summary>
        public struct QualifiedTlsInfo:IDisposable
        {
            /// <summary>
            /// Pairs an unmanaged copy of a byte buffer with its length and an optional address
            /// string, and Dispose frees both when they are set. A null tlsData leaves pbTls zero
            /// and cbTls 0.
            /// </summary>
            public IntPtr pbTls;
            public uint cbTls;
            public IntPtr tlsUrl;

            public QualifiedTlsInfo(byte[] tlsData, string tlsAddress)
            {
                this = new QualifiedTlsInfo();
                if (tlsData != null)
                {
                    cbTls = (uint)tlsData.Length;
                    pbTls = Marshal.AllocHGlobal(tlsData.Length);
                    Marshal.Copy(tlsData, 0, pbTls, tlsData.Length);
                }
                if (!String.IsNullOrEmpty(tlsAddress))
                {
                    tlsUrl = CORE_Static.GetPtr(tlsAddress);
                }
            }

            public void Dispose()
            {
                if (IntPtr.Zero != pbTls)
                {
                    Marshal.FreeHGlobal(pbTls);
                }
                if (IntPtr.Zero != tlsUrl)
                {
                    Marshal.FreeHGlobal(tlsUrl);
                }
            }
        }

        /// <summary>
        /// Структура для передачи информация о сертификате
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet = CharSet.Auto )]
        public struct CertificateInfo:IDisposable
        {
            /// <summary>
            /// certSize is set from the array length and certEncode receives an unmanaged copy of
            /// the bytes. A null array leaves both zero, and a null or empty PIN leaves pinCode
            /// zero.
            /// </summary>
            public IntPtr certEncode;
            public uint certSize;
            public IntPtr pinCode;

            public CertificateInfo(byte[] certRawData, string pinCode)
            {
                this = new CertificateInfo();
                if (certRawData != null)
                {
                    certSize = (uint)certRawData.Length;
                    certEncode = Marshal.AllocHGlobal((int)certSize);
                    Marshal.Copy(certRawData, 0, certEncode, (int)certSize);
                }
                if (!String.IsNullOrEmpty(pinCode))
                {
                    this.pinCode = CORE_Static.GetPtr(pinCode);
                }
            }

            public void Dispose()
            {
                if (IntPtr.Zero != certEncode)
                {
                    Marshal.FreeHGlobal(certEncode);
                }
                if (IntPtr.Zero != pinCode)
                {
                    Marshal.FreeHGlobal(pinCode);
                }
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DvcsSignInfo
        {
            /// <summary>
            /// The runtime marshals these string fields according to CharSet.Auto when the struct
            /// is passed, so the struct owns no unmanaged memory and needs no Dispose. isAdvanced
            /// has no MarshalAs attribute, so it uses the default four-byte Win32 BOOL layout,
            /// unlike the single-byte bool in BhDvcsRequestInfo.
            /// </summary>
            public string contentObjID;
            public string pinCode;
            public EdsFormat edsFormat;
            public bool isAdvanced;
            public string tspAddress;

            public DvcsSignInfo(string contentObjId, string pinCode, EdsFormat edsFormat, bool isAdvanced,
                string tspAddress)
            {
                this = new DvcsSignInfo();

                this.contentObjID = contentObjId;
                this.pinCode = pinCode;
                this.edsFormat = edsFormat;
                this.isAdvanced = isAdvanced;
                this.tspAddress = tspAddress;
            }
        }
        public struct DvcsReqInDataPresent : IDisposable
        {
            /// <summary>
            /// Describes a request's input: up to two file names and two byte buffers, each buffer
            /// paired with its length. BhDvcsRequestInfo copies these pointer values into its own
            /// block without freeing them, so this struct's Dispose is what releases the buffers.
            /// </summary>
            public DvscDataPresentType presentType; //DvscDataPresentType
            public IntPtr dataFileName;
            public IntPtr pbMessage;
            public uint cbMessage;
            public IntPtr detachedDataFileName;
            public IntPtr pbDetachedData;
            public uint cbDetachedData;

            public void Dispose()
            {
                if (IntPtr.Zero != dataFileName)
                {
                    Marshal.FreeHGlobal(dataFileName);
                }
                if (IntPtr.Zero != pbMessage)
                {
                    Marshal.FreeHGlobal(pbMessage);
                }
                if (detachedDataFileName != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(detachedDataFileName);
                }
                if (IntPtr.Zero != pbDetachedData)
                {
                    Marshal.FreeHGlobal(pbDetachedData);
                }
            }

            public DvcsReqInDataPresent(DvscDataPresentType presentType, string dataFileName, byte[] pbMessage, string detachedDataFileName,
                byte[] pbDetachedData)
            {
                // Zeroing first leaves every absent name or buffer as IntPtr.Zero with a length of
                // 0.
                this = new DvcsReqInDataPresent();

                this.presentType = presentType;
                if (!string.IsNullOrEmpty(dataFileName))
                {
                    this.dataFileName = CORE_Static.GetPtr(dataFileName);
                }
                // The byte count is recorded before the copy so the length travels with the
                // buffer. A null array leaves both the pointer and the count at zero.
                if (pbMessage != null)
                {
                    cbMessage = (uint)pbMessage.Length;
                    this.pbMessage = Marshal.AllocHGlobal((int)cbMessage);
                    Marshal.Copy(pbMessage, 0, this.pbMessage, (int)cbMessage);
                }
                if (!string.IsNullOrEmpty(detachedDataFileName))
                {
                    this.detachedDataFileName = CORE_Static.GetPtr(detachedDataFileName);
                }
                if (pbDetachedData != null)
                {
                    cbDetachedData = (uint)pbDetachedData.Length;
                    this.pbDetachedData = Marshal.AllocHGlobal((int)cbDetachedData);
                    Marshal.Copy(pbDetachedData, 0, this.pbDetachedData, (int)cbDetachedData);
                }
            }

        }
        /// <summary>
        /// Структура с данными Registration Distinguished Name
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CertRdnStruct : IDisposable
        {

            /// <summary>
            /// Each name component is its own unmanaged string pointer, left zero when the source
            /// value is null or empty. otherData, when set, points to a table of otherDataCount
            /// pointers, each to a CertRdnOtherDataStruct with its own data and type buffers; the
            /// constructor leaves these two fields zero.
            /// </summary>
            public IntPtr commonName;
            public IntPtr country;
            public IntPtr deviceSerialNumber;
            public IntPtr domainComponent;
            public IntPtr email;
            public IntPtr givenName;
            public IntPtr initials;
            public IntPtr INN;
            public IntPtr locality;
            public IntPtr OGRN;
            public IntPtr organization;
            public IntPtr orgUnit;
            public IntPtr SNILS;
            public IntPtr state;
            public IntPtr streetAddress;
            public IntPtr surname;
            public IntPtr title;
            public IntPtr unstructuredAddress;
            public IntPtr unstructuredName;
            public Int32  otherDataCount;
            public IntPtr otherData;

            /// <summary>
            /// The chained this() call zeroes every field first, so skipped components and both
            /// otherData fields start as zero, which Dispose checks for.
            /// </summary>
            public CertRdnStruct(CertRdn certRdn)
                : this()
            {

                if (!String.IsNullOrEmpty(certRdn.CommonName))
                {
                    commonName = CORE_Static.GetPtr(certRdn.CommonName);
                }
                if (!String .IsNullOrEmpty(certRdn.Country))
                {
                    country = CORE_Static.GetPtr(certRdn.Country);
                }
                if (!String.IsNullOrEmpty(certRdn.DeviceSerialNumber))
                {
                    deviceSerialNumber = CORE_Static.GetPtr(certRdn.DeviceSerialNumber);
                }
                if (!String.IsNullOrEmpty(certRdn.DomainComponent))
                {
                    domainComponent = CORE_Static.GetPtr(certRdn.DomainComponent);
                }
                if (!String .IsNullOrEmpty(certRdn.Email))
                {
                    email = CORE_Static.GetPtr(certRdn.Email);
                }
                if (!String.IsNullOrEmpty(certRdn.GivenName))
                {
                    givenName = CORE_Static.GetPtr(certRdn.GivenName);
                }
                if (!String.IsNullOrEmpty(certRdn.Initials))
                {
                    initials = CORE_Static.GetPtr(certRdn.Initials);
                }
                if (!String.IsNullOrEmpty(certRdn.Inn))
                {
                    INN = CORE_Static.GetPtr(certRdn.Inn);
                }
                if (!String.IsNullOrEmpty(certRdn.Locality))
                {
                    locality = CORE_Static.GetPtr(certRdn.Locality);
                }
                if (!String.IsNullOrEmpty(certRdn.Ogrn))
                {
                    OGRN = CORE_Static.GetPtr(certRdn.Ogrn);
                }
                if (!String.IsNullOrEmpty(certRdn.Organization))
                {
                    organization = CORE_Static.GetPtr(certRdn.Organization);
                }
                if (!String.IsNullOrEmpty(certRdn.OrgUnit))
                {
                    orgUnit = CORE_Static.GetPtr(certRdn.OrgUnit);
                }
                if (!String.IsNullOrEmpty(certRdn.Snils))
                {
                    SNILS = CORE_Static.GetPtr(certRdn.Snils);
                }
                if (!String.IsNullOrEmpty(certRdn.State))
                {
                    state = CORE_Static.GetPtr(certRdn.State);
                }
                if (!String.IsNullOrEmpty(certRdn.StreetAddress))
                {
                    streetAddress = CORE_Static.GetPtr(certRdn.StreetAddress);
                }
                if (!String.IsNullOrEmpty(certRdn.Surname))
                {
                    surname = CORE_Static.GetPtr(certRdn.Surname);
                }
                if (!String.IsNullOrEmpty(certRdn.Title))
                {
                    title = CORE_Static.GetPtr(certRdn.Title);
                }
                if (!String.IsNullOrEmpty(certRdn.UnstructuredAddress))
                {
                    unstructuredAddress = CORE_Static.GetPtr(certRdn.UnstructuredAddress);
                }
                if (!String.IsNullOrEmpty(certRdn.UnstructuredName))
                {
                    // unstructuredName is allocated with Marshal.StringToHGlobalAuto instead of
                    // GetPtr. That memory is also released by FreeHGlobal in Dispose.
                    unstructuredName = Marshal.StringToHGlobalAuto(certRdn.UnstructuredName);
                }
            }

            /// <summary>
            /// Dispose frees the fields in a different order from their declaration, but each of
            /// the nineteen string pointers is checked and freed once.
            /// </summary>
            public void Dispose()
            {
                if (IntPtr.Zero != deviceSerialNumber)
                {
                    Marshal.FreeHGlobal(deviceSerialNumber);
                }
                if (IntPtr.Zero != country)
                {
                    Marshal.FreeHGlobal(country);
                }
                if (IntPtr.Zero != commonName)
                {
                    Marshal.FreeHGlobal(commonName);
                }
                if (IntPtr.Zero != givenName)
                {
                    Marshal.FreeHGlobal(givenName);
                }
                if (IntPtr.Zero != email)
                {
                    Marshal.FreeHGlobal(email);
                }
                if (IntPtr.Zero != domainComponent)
                {
                    Marshal.FreeHGlobal(domainComponent);
                }
                if (IntPtr.Zero != locality)
                {
                    Marshal.FreeHGlobal(locality);
                }
                if (IntPtr.Zero != OGRN)
                {
                    Marshal.FreeHGlobal(OGRN);
                }
                if (IntPtr.Zero != organization)
                {
                    Marshal.FreeHGlobal(organization);
                }
                if (IntPtr.Zero != INN)
                {
                    Marshal.FreeHGlobal(INN);
                }
                if (IntPtr.Zero != initials)
                {
                    Marshal.FreeHGlobal(initials);
                }
                if (IntPtr.Zero != state)
                {
                    Marshal.FreeHGlobal(state);
                }
                if (IntPtr.Zero != SNILS)
                {
                    Marshal.FreeHGlobal(SNILS);
                }
                if (IntPtr.Zero != orgUnit)
                {
                    Marshal.FreeHGlobal(orgUnit);
                }
                if (IntPtr.Zero != unstructuredName)
                {
                    Marshal.FreeHGlobal(unstructuredName);
                }
                if (IntPtr.Zero != unstructuredAddress)
                {
                    Marshal.FreeHGlobal(unstructuredAddress);
                }
                if (IntPtr.Zero != title)
                {
                    Marshal.FreeHGlobal(title);
                }
                if (IntPtr.Zero != surname)
                {
                    Marshal.FreeHGlobal(surname);
                }
                if (IntPtr.Zero != streetAddress)
                {
                    Marshal.FreeHGlobal(streetAddress);
                }
                // Frees three levels: each entry's data and type buffers, then the entry block,
                // then the table. Each entry is read before its block is freed, since data and
                // type live inside it; for example, otherDataCount 2 with one zero entry frees one
                // entry's buffers and block, then the table. A negative otherDataCount makes the
                // array allocation throw.
                if (IntPtr.Zero != otherData)
                {
                    IntPtr[] otherDataPtr = new IntPtr[otherDataCount];
                    Marshal.Copy(otherData, otherDataPtr, 0, otherDataCount);
                    foreach (var ptr in otherDataPtr)
                    {
                        if (IntPtr.Zero == ptr) continue;
                        CertRdnOtherDataStruct otherDataStruct =
                            (CertRdnOtherDataStruct) Marshal.PtrToStructure(ptr, typeof (CertRdnOtherDataStruct));
                        if (IntPtr.Zero != otherDataStruct.data)
                        {
                            Marshal.FreeHGlobal(otherDataStruct.data);
                        }
                        if (IntPtr.Zero != otherDataStruct.type)
                        {
                            Marshal.FreeHGlobal(otherDataStruct.type);
                        }
                        Marshal.FreeHGlobal(ptr);
                    }
                    Marshal.FreeHGlobal(otherData);
                }
            }
        }
        /// <summary>
        /// Структура для передачи информации о статусе сертификата
        /// </summary>
        public struct OCSPVerifyCertStatusStruct:IDisposable
        {
            /// <summary>
            /// certStatus is copied as given. revokedInfo points to an unmanaged copy of the
            /// optional revocation details and stays zero when none are passed.
            /// </summary>
            public Int32 certStatus;
            public IntPtr revokedInfo;

            public OCSPVerifyCertStatusStruct(Int32 status, OCSPRevokedInfoStruct? revokedInfo)
                : this()
            {
                certStatus = status;
                if (revokedInfo != null)
                {
                    // Passing the nullable boxes its underlying OCSPRevokedInfoStruct, so SizeOf
                    // and StructureToPtr work on that structure's layout. Only this single block
                    // is freed by Dispose.
                    this.revokedInfo = Marshal.AllocHGlobal(Marshal.SizeOf(revokedInfo));
                    Marshal.StructureToPtr(revokedInfo, this.revokedInfo, false);
                }
            }

            public void Dispose()
            {
                if (IntPtr.Zero != revokedInfo)
                {
                    Marshal.FreeHGlobal(revokedInfo);
                }
            }
        }
        /// <summary>
        /// Структура содержит информацию об отозванном сертификате
        /// </summary>
        public struct RevokedCertificateStruct : IDisposable
        {
            public IntPtr pbSerialNumber;//DER представление серийного номера отозванного сертификата
            public int cbSerialNumber;//число байтов, содержащихся в pbSerialNumber.
            public Filetime revokationDate;//Дата аннулирования подтверждаемого сертификата.
            public int revokeReason;//Причина аннулирования подтверждаемого сертификата.

            public RevokedCertificateStruct(byte[] serialNumber,DateTime revokationDate,int revokeReason)
                : this()
            {
                if (serialNumber != null)
                {
                    cbSerialNumber = serialNumber.Length;
                    // SizeOf(byte) is 1, so the block is exactly serialNumber.Length bytes. A null
                    // serial number leaves the pointer zero and the count 0.
                    pbSerialNumber = Marshal.AllocHGlobal(Marshal.SizeOf(typeof (byte))*serialNumber.Length);
                    Marshal.Copy(serialNumber,0,pbSerialNumber,serialNumber.Length);
                }
                this.revokationDate = new Filetime();
                // The date is converted to UTC FILETIME ticks and split into two halves: the mask
                // keeps the low 32 bits and the shift moves the high 32 bits down. For example,
                // 4294967301 ticks give LowDateTime 5 and HighDateTime 1. ToFileTimeUtc throws for
                // dates before the FILETIME epoch.
                long ftime = revokationDate.ToFileTimeUtc();
                this.revokationDate.LowDateTime = (UInt32)(ftime & 0xFFFFFFFF);
                this.revokationDate.HighDateTime = (UInt32)(ftime >> 32);
                this.revokeReason = revokeReason;
            }

            public void Dispose()
            {
                if (IntPtr.Zero != pbSerialNumber)
                {
                    Marshal.FreeHGlobal(pbSerialNumber);
                }
            }
        }

        public struct FssProductInfo : IDisposable
        {
            public IntPtr name;
            public IntPtr requisites;

            public FssProductInfo(string name, string requisites)
                : this()
            {
                // Unlike the other constructors, this one passes both strings to GetPtr without an
                // empty check. Dispose frees whichever pointers come back non-zero.
                this.name = CORE_Static.GetPtr(name);
                this.requisites = CORE_Static.GetPtr(requisites);
            }

            public void Dispose()
            {
                if (IntPtr.Zero != name)
                {
                    Marshal.FreeHGlobal(name);
                }
                if (IntPtr.Zero != requisites)
                {
                    Marshal.FreeHGlobal(requisites);
                }
            }
        }

        /// <summary>
        /// Класс ошибок библиотеки
        /// </summary>
        public partial class EdsException : Exception
        {
            /// <summary>
            /// Конструктор
            /// </summary>
            public EdsException()
            {
            }

            /// <summary>
            /// Copies the error data out of a native BhErrorInfo. The text is read only when its
            /// pointer is non-zero, and the native code buffer is not freed here.
            /// </summary>
            public EdsException(BhErrorInfo errorInfo)
            {
                SystemErrorCode = errorInfo.systemErrorCode;
                if (IntPtr.Zero != errorInfo.systemErrorText)
                {
                    SystemErrorText = CORE_Static.PtrToStringAuto(errorInfo.systemErrorText);
                }
                // When no library codes are reported, BhCysaVexErrorCode stays null, and
                // GetStringErrors and GetArrayErrors then return the "code not found" text.
                if (errorInfo.countBHCysaVexError == 0) return;
                // The native buffer holds countBHCysaVexError 32-bit integers, which are copied
                // into a managed array of the same length. For example, a count of 3 copies 12
                // bytes.
                BhCysaVexErrorCode = new Int32[errorInfo.countBHCysaVexError];
                Marshal.Copy(errorInfo.bhCysaVexErrorCode, BhCysaVexErrorCode, 0, (int)errorInfo.countBHCysaVexError);
            }

            /// <summary>
            /// Системный код ошибки функции API
            /// </summary>
            public UInt32 SystemErrorCode;
            /// <summary>
            /// ASCII строка с описанием системной ошибки
            /// </summary>
            public String SystemErrorText;
            /// <summary>
            /// Коды библиотечных ошибок
            /// </summary>
            public Int32[] BhCysaVexErrorCode;

            /// <summary>
            /// Возвращает все библиотечные ошибки в одной строчке
            /// </summary>
            /// <returns></returns>
            public String GetStringErrors()
            {
                // With no library codes, only the fixed message is returned. SystemErrorCode and
                // SystemErrorText are then left out, because they are appended only inside
                // StrGetErrors.
                return BhCysaVexErrorCode == null ? "Код ошибки не найден!" : StrGetErrors(BhCysaVexErrorCode);
            }

            /// <summary>
            /// Возвращает маccив библиотечных ошибок
            /// </summary>
            /// <returns></returns>
            public String[] GetArrayErrors()
            {
                // Uses the same null test as GetStringErrors and returns the fixed message as a
                // one-element array.
                return BhCysaVexErrorCode == null ? new[] { "Код ошибки не найден!" } : ArrayGetErrors(BhCysaVexErrorCode);
            }

            /// <summary>
            /// Формирование, возвращаемой функциями библиотеки, ошибки
            /// </summary>
            /// <param name="errorCode">Массив Int коды ошибок</param>
            public String StrGetErrors(int[] errorCode)
            {
                // The system part comes first and is added only when SystemErrorCode is non-zero,
                // with CRLF pairs removed from its text. Each library code is then resolved
                // through GetBHCysaVexErrorString and appended with a newline and tab. For
                // example, codes {a, b} add "textA\n\t" and then "textB\n\t" after any system
                // header.
                var strMsg = String.Empty;
                if (SystemErrorCode > 0)
                {
                    strMsg = String.Format("Системный код ошибки: {0}\n Описание: {1}\n", SystemErrorCode, SystemErrorText?.Replace("\r\n", String.Empty));
                }
                foreach (var err in errorCode)
                {
                    try
                    {
                        String errStr = CORE_Static.PtrToStringAuto(GetBHCysaVexErrorString((UInt32) err));
                        strMsg += string.Format("{0}\n\t", errStr);
                    }
                    catch
                    {
                        // If resolving a code throws, this fallback text is appended instead,
                        // without the newline and tab, so the next entry follows it on the same
                        // line. One failing code does not stop the loop.
                        strMsg += "Код ошибки не имеет расшифровки";
                    }

                }
                return strMsg;
            }//StrGetErrors
        }

        
    }
}

// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// DVCS client (RFC 3029), encoded with BouncyCastle's generic ASN.1 classes (it has no DVCS ones):
// requests (CreateDVCSRequest, GetDVCSRequestHashValue, GetOIDByCertAndType), CMS signing and checking of
// DVCS data (SignDVCSData, VerifyDVCSSignature, IsCertIncludeOid), reading responses (ParseDVCResponse /
// FreeDVCSResponseInfoStruct, CheckDVCIntegrity, CheckCorrespondDataDVC), error notices
// (CreateDVCSErrorNotice), the receipt as an unsigned attribute of a signature (AddAttrToSign), its renewal
// under a new certificate (ProlongationDVC) and the proxy SendHttpRequest goes through (SetProxy).
// Request data by service: cpd and vsd carry the data itself (message; vsd needs signed data, a detached
// signature gets its content put inside), ccpd (and cpd when asked to use the hash) its imprint, vpkc a
// certificate (certs). A response's message imprint is the hash of that data (of the DER of certs for vpkc).
// Not put in requests: requesterInfo, userName, userPass (RFC 3029 has no place for them).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;

namespace BHCysaVexCryptography
{
    /// <summary>A DVCSResponse: an error notice (Notice set) or a DVCSCertInfo.</summary>
    internal sealed class DvcsAnswer
    {
        public PkiStatusInfo Notice;
        public GeneralName TransactionId;
        public Asn1Sequence ReqInfo;
        public DigestInfo Imprint;
        public DerInteger Serial;
        public Asn1Encodable Time;
        public PkiStatusInfo Status;
        public Asn1Sequence Certs;
    }

    internal static unsafe class Dvcs
    {
        public const int Cpd = 1, Vsd = 2, Vpkc = 3, Ccpd = 4;
        public const string DefaultHashOid = "2.16.840.1.101.3.4.2.1";

        /// <summary>The content of CMS signed data, or the bytes themselves when they are not signed data.</summary>
        public static byte[] Unwrap(byte[] data)
        {
            CmsSignedData signed;
            try
            {
                signed = new CmsSignedData(data);
            }
            catch (Exception)
            {
                return data;
            }
            return (signed.SignedData.EncapContentInfo.Content as Asn1OctetString)?.GetOctets()
                   ?? throw new StandInException("the signed DVCS data is detached: it holds no content");
        }

        /// <summary>The data a DvcsReqInDataPresent names; a detached signature comes back with its content inside.</summary>
        public static byte[] Message(DvcsReqInDataPresent* present)
        {
            if (present == null) throw new StandInException("no data given");
            var data = ReadFile(present->dataFileName) ?? NativeBlock.ReadBytes(present->pbMessage, present->cbMessage)
                       ?? throw new StandInException("no data given (neither a file nor a blob)");
            if (present->presentType != DataPresentType.DetachedFile && present->presentType != DataPresentType.DetachedBlob) return data;
            var content = ReadFile(present->detachedDataFileName) ?? NativeBlock.ReadBytes(present->pbDetachedData, present->cbDetachedData)
                          ?? throw new StandInException("a detached signature is given without its data");
            var signed = Signed.Parse(data, null).SignedData;
            var attached = new SignedData(signed.DigestAlgorithms, new ContentInfo(signed.EncapContentInfo.ContentType, new DerOctetString(content)),
                signed.Certificates, signed.CRLs, signed.SignerInfos);
            return new ContentInfo(CmsObjectIdentifiers.SignedData, attached).GetEncoded(Asn1Encodable.Der);
        }

        private static byte[] ReadFile(nint name)
        {
            var path = NativeBlock.ReadUtf8(name);
            return string.IsNullOrEmpty(path) ? null : File.ReadAllBytes(path);
        }

        /// <summary>The Data of a request for the service (see the top of this file).</summary>
        public static Asn1Encodable Data(int service, byte[] message, bool useHash, string hashOid, byte[] hash)
        {
            switch (service)
            {
                case Vsd:
                    Signed.Parse(message, null);
                    return new DerOctetString(message);
                case Vpkc:
                    var target = new DerTaggedObject(false, 0, Certs.Parse(message).CertificateStructure);
                    return new DerSequence((Asn1Encodable)new DerSequence(target));
                case Cpd when !useHash:
                    return new DerOctetString(message);
                case Cpd:
                case Ccpd:
                    return new DigestInfo(new AlgorithmIdentifier(Oids.Parse(hashOid, "hash algorithm")), hash ?? Digest(hashOid, message));
                default:
                    throw new StandInException($"unknown DVCS service type {service} (1 cpd, 2 vsd, 3 vpkc, 4 ccpd)");
            }
        }

        /// <summary>The message imprint of request data: the hash of the message or of the certs' DER, or the imprint it carries.</summary>
        public static byte[] Imprint(Asn1Encodable data, string hashOid)
        {
            if (data is Asn1OctetString message) return Digest(hashOid, message.GetOctets());
            var seq = Asn1Sequence.GetInstance(data);
            if (seq.Count == 2 && seq[1] is Asn1OctetString)
            {
                var imprint = DigestInfo.GetInstance(seq);
                if (imprint.DigestAlgorithm.Algorithm.Id != hashOid)
                    throw new StandInException($"the imprint is made with {imprint.DigestAlgorithm.Algorithm.Id}, not {hashOid}");
                return imprint.Digest.GetOctets();
            }
            return Digest(hashOid, seq.GetEncoded(Asn1Encodable.Der));
        }

        private static byte[] Digest(string hashOid, byte[] data)
        {
            try
            {
                return DigestUtilities.CalculateDigest(Oids.Parse(hashOid, "hash algorithm").Id, data);
            }
            catch (SecurityUtilityException)
            {
                throw new StandInException($"unknown hash algorithm {hashOid}");
            }
        }

        public static int Service(Asn1Sequence requestInfo) => requestInfo.OfType<DerEnumerated>().First().IntValueExact;

        /// <summary>The nonce of DVCSRequestInformation (the INTEGER after the service), or null.</summary>
        public static DerInteger Nonce(Asn1Sequence requestInfo) =>
            requestInfo.SkipWhile(e => e is not DerEnumerated).OfType<DerInteger>().FirstOrDefault();

        public static Asn1Sequence ParseRequest(byte[] der)
        {
            try
            {
                var request = Asn1Sequence.GetInstance(Unwrap(der));
                Service(Asn1Sequence.GetInstance(request[0]));
                return request;
            }
            catch (Exception ex) when (ex is not StandInException)
            {
                throw new StandInException($"not a DVCS request: {ex.Message}");
            }
        }

        public static DvcsAnswer ParseResponse(byte[] der)
        {
            try
            {
                var obj = Asn1Object.FromByteArray(der);
                if (obj is Asn1TaggedObject tagged && tagged.TagNo == 0)
                {
                    var notice = Asn1Sequence.GetInstance(tagged, false);
                    return new DvcsAnswer
                    {
                        Notice = PkiStatusInfo.GetInstance(notice[0]),
                        TransactionId = notice.Count > 1 ? GeneralName.GetInstance(notice[1]) : null,
                    };
                }
                var seq = Asn1Sequence.GetInstance(obj);
                var i = seq[0] is DerInteger ? 1 : 0;
                var answer = new DvcsAnswer
                {
                    ReqInfo = Asn1Sequence.GetInstance(seq[i]),
                    Imprint = DigestInfo.GetInstance(seq[i + 1]),
                    Serial = DerInteger.GetInstance(seq[i + 2]),
                    Time = seq[i + 3],
                };
                Service(answer.ReqInfo);
                foreach (var item in seq.Skip(i + 4).OfType<Asn1TaggedObject>())
                {
                    if (item.TagNo == 0) answer.Status = PkiStatusInfo.GetInstance(item, false);
                    if (item.TagNo == 3) answer.Certs = Asn1Sequence.GetInstance(item, false);
                }
                return answer;
            }
            catch (Exception ex)
            {
                throw new StandInException($"not a DVCS response: {ex.Message}");
            }
        }

        /// <summary>PKIStatusInfo with one status string and the PKIFailureInfo bit (none for a negative one).</summary>
        public static PkiStatusInfo Status(int status, string text, int failBit)
        {
            if (failBit < 0) return new PkiStatusInfo(status, new PkiFreeText(text));
            var bits = new byte[failBit / 8 + 1];
            bits[failBit / 8] = (byte)(0x80 >> (failBit % 8));
            return new PkiStatusInfo(status, new PkiFreeText(text), new PkiFailureInfo(new DerBitString(bits, 7 - failBit % 8)));
        }

        /// <summary>CMS signed data (DER) of the content with that content type, signed by the certificate's key.</summary>
        public static byte[] Sign(byte[] content, string contentType, X509Certificate cert, AsymmetricKeyParameter key)
        {
            var provider = Providers.ForKey(cert.CertificateStructure.SubjectPublicKeyInfo)
                           ?? throw new StandInException($"no crypto provider of this library signs with key algorithm {cert.CertificateStructure.SubjectPublicKeyInfo.Algorithm.Algorithm.Id}");
            var generator = new CmsSignedDataGenerator();
            generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder().Build(provider.Signer(key), cert));
            generator.AddCertificate(cert);
            return generator.Generate(Oids.Parse(contentType, "content type").Id, new CmsProcessableByteArray(content), true).GetEncoded(Asn1Encodable.Der);
        }

        public static nint StatusStruct(NativeBlock block, PkiStatusInfo status)
        {
            var texts = new List<nint>();
            for (var i = 0; i < (status.StatusString?.Count ?? 0); i++) texts.Add(block.Utf8(status.StatusString[i].GetString()));
            return block.Struct(new DvcspkiStatusInfoStruct
            {
                status = status.Status.IntValue,
                statusStringCount = texts.Count,
                statusString = block.Pointers(texts),
                failInfo = Tsp.FailBit(status.FailInfo),
            });
        }

        public static nint TimeStruct(NativeBlock block, Asn1Encodable time) =>
            block.Struct(time is Asn1GeneralizedTime at
                ? new DvcsTimeStruct { timePresent = 1, fileTime = Certs.ToFiletime(at.ToDateTime()) }
                : new DvcsTimeStruct()); // a time-stamp token: not read by this stand-in

        /// <summary>A CertEtcToken: a certificate ([0], type 1) or a PKIStatusInfo ([2], type 3); other kinds get type 0.</summary>
        public static nint TokenStruct(NativeBlock block, Asn1Encodable token)
        {
            if (token is Asn1TaggedObject tagged && tagged.TagNo == 0)
            {
                var cert = new X509Certificate(X509CertificateStructure.GetInstance(tagged, false));
                return block.Struct(new DvcsCertEtcTokenStruct { type = 1, tokenStruct = Certs.ExtendedInfo(block, cert) });
            }
            if (token is Asn1TaggedObject status && status.TagNo == 2)
                return block.Struct(new DvcsCertEtcTokenStruct { type = 3, tokenStruct = StatusStruct(block, PkiStatusInfo.GetInstance(status, false)) });
            return block.Struct(new DvcsCertEtcTokenStruct());
        }

        public static nint ChainStruct(NativeBlock block, Asn1Encodable targetEtcChain)
        {
            var seq = Asn1Sequence.GetInstance(targetEtcChain);
            var chain = seq.Count > 1 && seq[1] is Asn1Sequence tokens ? tokens.Select(t => TokenStruct(block, t)).ToList() : new List<nint>();
            return block.Struct(new DvcsTargetEtcChainStruct
            {
                target = TokenStruct(block, seq[0]),
                chainCount = chain.Count,
                chain = block.Pointers(chain),
            });
        }
    }

    internal static unsafe partial class Exports
    {
        private static readonly Dictionary<string, nint> KeptOids = new Dictionary<string, nint>();

        /// <summary>IntPtr GetOIDByCertAndType(byte[] cert, uint len, uint algType): for algType 32768 (the hash class)
        /// the hash OID of the certificate's key algorithm, a kept UTF-8 string (never freed); 0 on failure.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetOIDByCertAndType", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static nint GetOIDByCertAndType(byte* pbCert, uint cbCert, uint algType)
        {
            Errors.Clear();
            try
            {
                var keyInfo = Certs.Parse(NativeBlock.ReadBytes((nint)pbCert, cbCert)).CertificateStructure.SubjectPublicKeyInfo;
                if (algType != 32768) throw new StandInException($"algorithm class {algType} is not supported (only 32768, the hash class, is)");
                var oid = (Providers.ForKey(keyInfo) ?? throw new StandInException($"no crypto provider for key algorithm {keyInfo.Algorithm.Algorithm.Id}")).HashOid;
                lock (KeptOids)
                {
                    if (!KeptOids.TryGetValue(oid, out var kept))
                        KeptOids[oid] = kept = new NativeBlock().Utf8(oid);
                    return kept;
                }
            }
            catch (Exception ex)
            {
                Errors.Set($"GetOIDByCertAndType: {Errors.Reason(ex)}");
                return 0;
            }
        }

        /// <summary>bool CreateDVCSRequest(ref BhDvcsRequestInfo, ref IntPtr request, out uint len): a DER DVCSRequest
        /// (service, a random nonce, the request time, the data), freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "CreateDVCSRequest", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int CreateDVCSRequest(BhDvcsRequestInfo* info, nint* dvcsRequestPtr, uint* cbDvcsRequest)
        {
            *cbDvcsRequest = 0;
            return Errors.Run("CreateDVCSRequest", () =>
            {
                var requestInfo = new DerSequence(new DerEnumerated(info->requestType), new DerInteger(new BigInteger(64, new SecureRandom())),
                    new DerGeneralizedTime(DateTime.UtcNow));
                var request = new DerSequence(requestInfo, RequestData(info)).GetEncoded(Asn1Encodable.Der);
                *dvcsRequestPtr = Issuing.Publish(request, cbDvcsRequest);
                return true;
            });
        }

        private static Asn1Encodable RequestData(BhDvcsRequestInfo* info) =>
            Dvcs.Data(info->requestType, Dvcs.Message((DvcsReqInDataPresent*)info->inDataPresent), info->isUsingHashData != 0,
                NativeBlock.ReadUtf8(info->hashAlg) ?? Dvcs.DefaultHashOid, NativeBlock.ReadBytes(info->hash, info->hashSize));

        /// <summary>bool GetDVCSRequestHashValue(ref BhDvcsRequestInfo, ref IntPtr hash, out uint len): the hash the request
        /// carries or that its response's imprint will hold (hashAlg, SHA-256 when none is given), freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetDVCSRequestHashValue", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int GetDVCSRequestHashValue(BhDvcsRequestInfo* info, nint* pbHash, uint* cbHash)
        {
            *cbHash = 0;
            return Errors.Run("GetDVCSRequestHashValue", () =>
            {
                var hash = Dvcs.Imprint(RequestData(info), NativeBlock.ReadUtf8(info->hashAlg) ?? Dvcs.DefaultHashOid);
                *pbHash = Issuing.Publish(hash, cbHash);
                return true;
            });
        }

        /// <summary>bool SignDVCSData(byte[] cert, uint len, ref DvcsSignInfo, byte[] data, uint len, ref IntPtr signed, out uint len):
        /// attached CMS signed data (CAdES only) with eContentType contentObjID, signed by the certificate's key from any store
        /// folder (opened with the PIN), freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "SignDVCSData", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int SignDVCSData(byte* pbCert, uint cbCert, DvcsSignInfo* signInfo, byte* pbData, uint cbData, nint* signedPtr, uint* cbSigned)
        {
            *cbSigned = 0;
            return Errors.Run("SignDVCSData", () =>
            {
                if (signInfo->edsFormat == 2) throw new StandInException("XAdES signatures of DVCS data are not supported");
                var cert = Certs.Parse(NativeBlock.ReadBytes((nint)pbCert, cbCert));
                var key = Issuing.IssuerKey(cert, NativeBlock.ReadUtf8(signInfo->pinCode));
                var data = NativeBlock.ReadBytes((nint)pbData, cbData) ?? throw new StandInException("no DVCS data to sign");
                *signedPtr = Issuing.Publish(Dvcs.Sign(data, NativeBlock.ReadUtf8(signInfo->contentObjID), cert, key), cbSigned);
                return true;
            });
        }

        /// <summary>bool VerifyDVCSSignature(byte[] signed, uint len, ref IntPtr data, out uint len, out SignInfo): the content
        /// (freed by FreePtrMemory) and its signer's findings (certificate and signature value freed by the caller; the
        /// certificate's chain problems become the last error). A signature that does not verify fails the call.</summary>
        [UnmanagedCallersOnly(EntryPoint = "VerifyDVCSSignature", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int VerifyDVCSSignature(byte* pbSigned, uint cbSigned, nint* dataPtr, uint* cbData, SignInfo* signInfo)
        {
            *cbData = 0;
            *signInfo = default;
            return Errors.Run("VerifyDVCSSignature", () =>
            {
                var signed = Signed.Parse(NativeBlock.ReadBytes((nint)pbSigned, cbSigned), null);
                var content = SignedContent(signed);
                var check = Check(signed.GetSignerInfos().GetSigners().First(), signed.GetCertificates().EnumerateMatches(null).ToList());
                if (check.Cert == null) throw new StandInException("the signer's certificate is not in the signed DVCS data");
                if (!check.SignatureOk) throw new StandInException("the signature of the DVCS data does not verify: the data was changed");
                var cert = new NativeBlock();
                var value = new NativeBlock();
                *signInfo = new SignInfo
                {
                    verifyResult = 1,
                    isAdvanced = (byte)(check.TimeStamped ? 1 : 0),
                    verifyCertificateResult = (byte)(check.CertProblems.Count == 0 ? 1 : 0),
                    isTimeStampIncluded = (byte)(check.TimeStamped ? 1 : 0),
                    signatureTime = check.Time.HasValue ? Certs.ToFiletime(check.Time.Value) : default,
                    rawSignerCert = cert.Publish(cert.Bytes(check.Cert)),
                    rawSignerCertSize = (uint)check.Cert.Length,
                    rawSignatureValue = value.Publish(value.Bytes(check.Signature)),
                    rawSignatureValueSize = (uint)check.Signature.Length,
                };
                *dataPtr = Issuing.Publish(content, cbData);
                foreach (var problem in check.CertProblems) Errors.Add(problem);
                return true;
            });
        }

        /// <summary>bool IsCertIncludeOid(byte[] cert, uint len, string oid /*UTF-8*/): whether the certificate's extended key
        /// usage holds the OID.</summary>
        [UnmanagedCallersOnly(EntryPoint = "IsCertIncludeOid", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int IsCertIncludeOid(byte* pbCert, uint cbCert, nint oid)
        {
            return Errors.Run("IsCertIncludeOid", () =>
            {
                var cert = Certs.Parse(NativeBlock.ReadBytes((nint)pbCert, cbCert));
                var wanted = Oids.Parse(NativeBlock.ReadUtf8(oid), "key purpose");
                if (cert.GetExtendedKeyUsage()?.Contains(wanted) == true) return true;
                throw new StandInException($"certificate \"{Certs.Describe(cert)}\" has no extended key usage {wanted.Id}");
            });
        }

        /// <summary>bool ParseDVCResponse(byte[] response, uint len, ref IntPtr info): the DvcsResponseInfoStruct of a DER
        /// DVCSResponse (status 1 with its DVCSCertInfo, else 0 with the error notice), freed by FreeDVCSResponseInfoStruct.</summary>
        [UnmanagedCallersOnly(EntryPoint = "ParseDVCResponse", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int ParseDVCResponse(byte* pbResponse, uint cbResponse, nint* responseInfoPtr)
        {
            return Errors.Run("ParseDVCResponse", () =>
            {
                var answer = Dvcs.ParseResponse(NativeBlock.ReadBytes((nint)pbResponse, cbResponse) ?? throw new StandInException("no DVCS response given"));
                var block = new NativeBlock();
                var root = block.Alloc(sizeof(DvcsResponseInfoStruct));
                var info = (DvcsResponseInfoStruct*)root;
                if (answer.Notice != null)
                {
                    info->dvcErrorInfo = block.Struct(new DvcsErrorInfoStruct
                    {
                        errorStatusInfo = Dvcs.StatusStruct(block, answer.Notice),
                        transactionId = block.Utf8((answer.TransactionId?.Name as IAsn1String)?.GetString()),
                    });
                }
                else
                {
                    var time = answer.ReqInfo.OfType<Asn1GeneralizedTime>().FirstOrDefault();
                    var serial = answer.Serial.Value.ToByteArrayUnsigned();
                    var imprint = answer.Imprint.Digest.GetOctets();
                    var certs = answer.Certs?.Select(c => Dvcs.ChainStruct(block, c)).ToList() ?? new List<nint>();
                    info->responseStatus = 1;
                    info->dvcOkInfo = block.Struct(new DvcsOkInfoStruct
                    {
                        reqInfo = block.Struct(new DvcsRequestInfoStruct
                        {
                            serviceType = Dvcs.Service(answer.ReqInfo),
                            requestTime = time == null ? 0 : Dvcs.TimeStruct(block, time),
                        }),
                        responseSerialSize = serial.Length,
                        responseSerial = block.Bytes(serial),
                        reqMessageImprint = block.Struct(new DvcsMessageImprintStruct
                        {
                            hashAlgorithm = block.Utf8(answer.Imprint.DigestAlgorithm.Algorithm.Id),
                            hashedMessage = block.Bytes(imprint),
                            messageSize = imprint.Length,
                        }),
                        responseTime = Dvcs.TimeStruct(block, answer.Time),
                        dvStatus = answer.Status == null ? 0 : Dvcs.StatusStruct(block, answer.Status),
                        certsCount = certs.Count,
                        certs = block.Pointers(certs),
                    });
                }
                *responseInfoPtr = block.Publish(root);
                return true;
            });
        }

        /// <summary>void FreeDVCSResponseInfoStruct(ref IntPtr): frees the parsed response and all it points to.</summary>
        [UnmanagedCallersOnly(EntryPoint = "FreeDVCSResponseInfoStruct", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeDVCSResponseInfoStruct(nint* responseInfoPtr)
        {
            if (responseInfoPtr == null) return;
            NativeBlock.Free(*responseInfoPtr);
            *responseInfoPtr = 0;
        }

        /// <summary>bool CheckDVCIntegrity(byte[] request, uint len, byte[] response, uint len): true when the response
        /// (DVCSCertInfo) answers the request (signed or not): the same service and nonce, and the imprint of its data.</summary>
        [UnmanagedCallersOnly(EntryPoint = "CheckDVCIntegrity", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int CheckDVCIntegrity(byte* pbRequest, uint cbRequest, byte* pbResponse, uint cbResponse)
        {
            return Errors.Run("CheckDVCIntegrity", () =>
            {
                var request = Dvcs.ParseRequest(NativeBlock.ReadBytes((nint)pbRequest, cbRequest) ?? throw new StandInException("no DVCS request given"));
                var answer = Dvcs.ParseResponse(Dvcs.Unwrap(NativeBlock.ReadBytes((nint)pbResponse, cbResponse) ?? throw new StandInException("no DVCS response given")));
                if (answer.Notice != null) throw new StandInException("an error notice answers no request");
                var asked = Asn1Sequence.GetInstance(request[0]);
                if (Dvcs.Service(asked) != Dvcs.Service(answer.ReqInfo))
                    throw new StandInException($"the DVCS response is for service {Dvcs.Service(answer.ReqInfo)}, the request asked for {Dvcs.Service(asked)}");
                if (!Equals(Dvcs.Nonce(asked), Dvcs.Nonce(answer.ReqInfo)))
                    throw new StandInException("the DVCS response does not answer this request (another nonce)");
                if (!Arrays.AreEqual(Dvcs.Imprint(request[1], answer.Imprint.DigestAlgorithm.Algorithm.Id), answer.Imprint.Digest.GetOctets()))
                    throw new StandInException("the message imprint of the DVCS response is not that of the request's data");
                return true;
            });
        }

        /// <summary>bool CheckCorrespondDataDVC(ref DvcsReqInDataPresent, byte[] dvc, uint len, out bool): whether the receipt
        /// (a signed or bare DVCSCertInfo) was made on that data: its imprint is the hash of the data as its service sends it.</summary>
        [UnmanagedCallersOnly(EntryPoint = "CheckCorrespondDataDVC", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int CheckCorrespondDataDVC(DvcsReqInDataPresent* present, byte* pbDvc, uint cbDvc, int* isCorrespondent)
        {
            *isCorrespondent = 0;
            return Errors.Run("CheckCorrespondDataDVC", () =>
            {
                var answer = Dvcs.ParseResponse(Dvcs.Unwrap(NativeBlock.ReadBytes((nint)pbDvc, cbDvc) ?? throw new StandInException("no receipt given")));
                if (answer.Notice != null) throw new StandInException("an error notice is the receipt of no data");
                var service = Dvcs.Service(answer.ReqInfo);
                var data = Dvcs.Data(service == Dvcs.Vpkc ? Dvcs.Vpkc : Dvcs.Cpd, Dvcs.Message(present), false, null, null);
                *isCorrespondent = Arrays.AreEqual(Dvcs.Imprint(data, answer.Imprint.DigestAlgorithm.Algorithm.Id), answer.Imprint.Digest.GetOctets()) ? 1 : 0;
                return true;
            });
        }

        /// <summary>bool CreateDVCSErrorNotice(int failInfo, LPWStr text, LPWStr place, LPWStr transactionId, ref IntPtr notice,
        /// out uint len): a DER DVCSResponse [0] DVCSErrorNotice (status rejection, the text after the place, the failure bit,
        /// the transaction id as a URI name), freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "CreateDVCSErrorNotice", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int CreateDVCSErrorNotice(int failInfo, char* text, char* place, char* transactionId, nint* noticePtr, uint* cbNotice)
        {
            *cbNotice = 0;
            return Errors.Run("CreateDVCSErrorNotice", () =>
            {
                var message = $"{Marshal.PtrToStringUni((nint)place)} {Marshal.PtrToStringUni((nint)text)}".Trim();
                var notice = new Asn1EncodableVector(Dvcs.Status(2, message, failInfo));
                var id = Marshal.PtrToStringUni((nint)transactionId);
                if (!string.IsNullOrEmpty(id)) notice.Add(new GeneralName(GeneralName.UniformResourceIdentifier, id));
                *noticePtr = Issuing.Publish(new DerTaggedObject(false, 0, new DerSequence(notice)).GetEncoded(Asn1Encodable.Der), cbNotice);
                return true;
            });
        }

        /// <summary>bool AddAttrToSign(byte[] sign, uint len, uint index, BhAttribute attr /*attrType UTF-16*/, byte replace,
        /// ref IntPtr signed, out uint len): the signed data with the attribute (attrBuf the DER of its value) added to the
        /// unsigned attributes of that signature, replacing those of its type when asked; freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "AddAttrToSign", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int AddAttrToSign(byte* pbSign, uint cbSign, uint signatureIndex, BhAttribute attribute, byte replaceExisting,
            nint* newSignPtr, uint* cbNewSign)
        {
            *cbNewSign = 0;
            return Errors.Run("AddAttrToSign", () =>
            {
                var signed = Signed.Parse(NativeBlock.ReadBytes((nint)pbSign, cbSign), null);
                var signers = signed.GetSignerInfos().GetSigners().ToList();
                if (signatureIndex >= signers.Count)
                    throw new StandInException($"no signature {signatureIndex}: the data holds {signers.Count}");
                var type = Oids.Parse(Marshal.PtrToStringUni(attribute.attrType), "attribute type");
                Asn1Object value;
                try
                {
                    value = Asn1Object.FromByteArray(NativeBlock.ReadBytes(attribute.attrBuf, attribute.attrSize));
                }
                catch (Exception ex)
                {
                    throw new StandInException($"the attribute value is not DER: {ex.Message}");
                }
                var signer = signers[(int)signatureIndex];
                var unsigned = signer.UnsignedAttributes ?? new AttributeTable(new Dictionary<DerObjectIdentifier, object>());
                if (replaceExisting != 0) unsigned = unsigned.Remove(type);
                signers[(int)signatureIndex] = SignerInformation.ReplaceUnsignedAttributes(signer, unsigned.Add(type, value));
                // The signers keep their order (a DER set would sort them): callers address them by index.
                var data = signed.SignedData;
                var infos = DLSet.FromVector(new Asn1EncodableVector(signers.Select(s => (Asn1Encodable)s.ToSignerInfo()).ToArray()));
                var content = new ContentInfo(CmsObjectIdentifiers.SignedData,
                    new SignedData(data.DigestAlgorithms, data.EncapContentInfo, data.Certificates, data.CRLs, infos));
                *newSignPtr = Issuing.Publish(content.GetEncoded(Asn1Encodable.DL), cbNewSign);
                return true;
            });
        }

        /// <summary>bool ProlongationDVC(byte[] oldDvc, uint len, byte[] newCert, uint len, string pin /*UTF-8*/, ref IntPtr dvc,
        /// out uint len): the receipt renewed under a new certificate — the old receipt's signature must verify; its DVCS
        /// response is signed again, alone, by the new certificate's key (any store folder). Freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "ProlongationDVC", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int ProlongationDVC(byte* pbOldDvc, uint cbOldDvc, byte* pbNewCert, uint cbNewCert, nint pinCode, nint* newDvcPtr, uint* cbNewDvc)
        {
            *cbNewDvc = 0;
            return Errors.Run("ProlongationDVC", () =>
            {
                var old = Signed.Parse(NativeBlock.ReadBytes((nint)pbOldDvc, cbOldDvc), null);
                var check = Check(old.GetSignerInfos().GetSigners().First(), old.GetCertificates().EnumerateMatches(null).ToList());
                if (!check.SignatureOk) throw new StandInException("the signature of the old receipt does not verify");
                var content = SignedContent(old);
                if (Dvcs.ParseResponse(content).Notice != null) throw new StandInException("an error notice is no receipt to renew");
                var cert = Certs.Parse(NativeBlock.ReadBytes((nint)pbNewCert, cbNewCert));
                var renewed = Dvcs.Sign(content, old.SignedContentType.Id, cert, Issuing.IssuerKey(cert, NativeBlock.ReadUtf8(pinCode)));
                *newDvcPtr = Issuing.Publish(renewed, cbNewDvc);
                return true;
            });
        }

        /// <summary>void SetProxy(string address, string bypass, string name, string pass /*UTF-8*/): the HTTP proxy
        /// SendHttpRequest goes through from now on (the system's again for an empty address); bypass: hosts separated by ';'.</summary>
        [UnmanagedCallersOnly(EntryPoint = "SetProxy", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void SetProxy(nint address, nint bypass, nint name, nint pass)
        {
            Errors.Clear();
            try
            {
                var proxyAddress = NativeBlock.ReadUtf8(address);
                var handler = new HttpClientHandler();
                if (!string.IsNullOrWhiteSpace(proxyAddress))
                {
                    var bypassList = NativeBlock.ReadUtf8(bypass)?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    var user = NativeBlock.ReadUtf8(name);
                    handler.Proxy = new WebProxy(proxyAddress.Trim(), false, bypassList)
                        { Credentials = string.IsNullOrEmpty(user) ? null : new NetworkCredential(user, NativeBlock.ReadUtf8(pass)) };
                }
                Tsp.Client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            }
            catch (Exception ex)
            {
                Errors.Set($"SetProxy: {Errors.Reason(ex)}");
            }
        }
    }
}

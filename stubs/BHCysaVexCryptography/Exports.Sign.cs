// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// CMS signatures: SignData (signer by issuer and serial, or by subject key id; attached or detached;
// the signer's certificate included; the comment as the signed attribute signingDescription,
// 1.2.840.113549.1.9.13, UTF8String), UpgradeSignedToAdvanced (a signature time stamp,
// id-aa-signatureTimeStampToken, from a time-stamp server as an unsigned attribute) and the check:
// VerifySignData, then GetVerifyEdsResult per signature, then VerifyEdsFreeResource. A signer's
// certificate is checked by its chain to stores ROOT and CA.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;
using CmsAttribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;

namespace BHCysaVexCryptography
{
    /// <summary>NATIVE.CreateEdsFlags the stand-in reads.</summary>
    [Flags]
    internal enum EdsFlags : uint
    {
        Detached = 1,
        KeyIdSigner = 0x100,
    }

    internal static class Signed
    {
        public const string CommentOid = "1.2.840.113549.1.9.13";

        /// <summary>Signed data as DER, as base64 text or as PEM.</summary>
        public static CmsSignedData Parse(byte[] bytes, byte[] detachedData)
        {
            if (bytes == null || bytes.Length == 0) throw new StandInException("no signed data given");
            if (bytes[0] != 0x30)
            {
                var text = string.Join("", Encoding.ASCII.GetString(bytes).Split('\n').Where(l => !l.StartsWith("-----")));
                try
                {
                    bytes = Convert.FromBase64String(text.Trim());
                }
                catch (FormatException)
                {
                    throw new StandInException("not signed data (neither DER nor base64)");
                }
            }
            try
            {
                return detachedData == null ? new CmsSignedData(bytes) : new CmsSignedData(new CmsProcessableByteArray(detachedData), bytes);
            }
            catch (Exception ex)
            {
                throw new StandInException($"not CMS signed data: {ex.Message}");
            }
        }

        /// <summary>The key id CryptoAPI gives a certificate: its subject key identifier, else SHA-1 of the public key.</summary>
        public static byte[] KeyId(X509Certificate cert)
        {
            var ski = cert.CertificateStructure.TbsCertificate.Extensions?.GetExtensionParsedValue(X509Extensions.SubjectKeyIdentifier);
            return ski != null
                ? Org.BouncyCastle.Asn1.X509.SubjectKeyIdentifier.GetInstance(ski).GetKeyIdentifier()
                : DigestUtilities.CalculateDigest("SHA-1", cert.CertificateStructure.SubjectPublicKeyInfo.PublicKey.GetBytes());
        }

        public static bool IsSigner(SignerInformation signer, X509Certificate cert)
        {
            var sid = signer.SignerInfo.SignerID;
            return sid.IsTagged
                ? Arrays.AreEqual(Asn1OctetString.GetInstance(sid.ID).GetOctets(), KeyId(cert))
                : signer.SignerID.Match(cert);
        }

        public static TimeStampToken TimeStamp(SignerInformation signer)
        {
            var attribute = signer.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
            return attribute == null ? null : new TimeStampToken(ContentInfo.GetInstance(attribute.AttrValues[0]));
        }
    }

    /// <summary>One signature's findings, kept per thread between VerifySignData and VerifyEdsFreeResource.</summary>
    internal sealed class SignatureCheck
    {
        public bool IsCounterSignature;
        public bool SignatureOk;
        public bool TimeStamped;
        public List<string> CertProblems = new List<string>();
        public string Comment;
        public DateTime? Time;
        public byte[] Cert;
        public byte[] Signature;
    }

    internal static unsafe partial class Exports
    {
        [ThreadStatic] private static List<SignatureCheck> _checks;
        [ThreadStatic] private static List<nint> _checkStrings;

        /// <summary>bool SignData(byte[] data, uint len, byte[] cert, uint len, IntPtr pin, IntPtr comment /*UTF-8*/, uint flags,
        /// ref IntPtr signed, out uint len): CMS SignedData (DER) by the key of that certificate in store MY, freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "SignData", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int SignData(byte* data, uint dataSize, byte* signCert, uint certSize, nint pin, nint comment, uint createEdsFlags,
            nint* signDataPtr, uint* sigdSize)
        {
            *sigdSize = 0;
            return Errors.Run("SignData", () =>
            {
                var content = NativeBlock.ReadBytes((nint)data, dataSize) ?? throw new StandInException("no data to sign");
                var cert = Certs.Parse(NativeBlock.ReadBytes((nint)signCert, certSize));
                var key = Store.LoadKey(Store.Find("MY", cert), NativeBlock.ReadUtf8(pin));
                var provider = Providers.ForKey(cert.CertificateStructure.SubjectPublicKeyInfo)
                               ?? throw new StandInException($"no crypto provider of this library signs with key algorithm {cert.CertificateStructure.SubjectPublicKeyInfo.Algorithm.Algorithm.Id}");
                var flags = (EdsFlags)createEdsFlags;

                var attributes = new Dictionary<DerObjectIdentifier, object>();
                var text = NativeBlock.ReadUtf8(comment);
                if (!string.IsNullOrEmpty(text))
                {
                    var oid = new DerObjectIdentifier(Signed.CommentOid);
                    attributes[oid] = new CmsAttribute(oid, new DerSet(new DerUtf8String(text)));
                }
                var builder = new SignerInfoGeneratorBuilder()
                    .WithSignedAttributeGenerator(new DefaultSignedAttributeTableGenerator(new AttributeTable(attributes)));
                var signer = flags.HasFlag(EdsFlags.KeyIdSigner)
                    ? builder.Build(provider.Signer(key), Signed.KeyId(cert))
                    : builder.Build(provider.Signer(key), cert);

                var generator = new CmsSignedDataGenerator();
                generator.AddSignerInfoGenerator(signer);
                generator.AddCertificate(cert);
                var signed = generator.Generate(new CmsProcessableByteArray(content), !flags.HasFlag(EdsFlags.Detached)).GetEncoded(Asn1Encodable.Der);

                var block = new NativeBlock();
                *signDataPtr = block.Publish(block.Bytes(signed));
                *sigdSize = (uint)signed.Length;
                return true;
            });
        }

        /// <summary>bool UpgradeSignedToAdvanced(byte[] signed, uint len, uint index, IntPtr tspAddress /*UTF-8*/, ref IntPtr advanced, out uint len):
        /// the signed data with a signature time stamp from that server added to the signature, freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "UpgradeSignedToAdvanced", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int UpgradeSignedToAdvanced(byte* pbSigned, uint cbSigned, uint signatureIndex, nint tspAddress, nint* advancePtr, uint* cbAdvance)
        {
            *cbAdvance = 0;
            return Errors.Run("UpgradeSignedToAdvanced", () =>
            {
                var address = NativeBlock.ReadUtf8(tspAddress);
                if (string.IsNullOrWhiteSpace(address)) throw new StandInException("no time-stamp server address given for the advanced signature");
                var signedData = Signed.Parse(NativeBlock.ReadBytes((nint)pbSigned, cbSigned), null);
                var signers = signedData.GetSignerInfos().GetSigners().ToList();
                if (signatureIndex >= signers.Count)
                    throw new StandInException($"no signature {signatureIndex}: the data holds {signers.Count}");
                var signer = signers[(int)signatureIndex];

                var digest = DigestUtilities.CalculateDigest(signer.DigestAlgorithmID.Algorithm.Id, signer.GetSignature());
                var token = Tsp.Stamp(address, signer.DigestAlgorithmID.Algorithm.Id, digest);
                var unsigned = (signer.UnsignedAttributes ?? new AttributeTable(new Dictionary<DerObjectIdentifier, object>()))
                    .Add(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, token.ToCmsSignedData().ContentInfo);
                signers[(int)signatureIndex] = SignerInformation.ReplaceUnsignedAttributes(signer, unsigned);
                var advanced = CmsSignedData.ReplaceSigners(signedData, new SignerInformationStore(signers)).GetEncoded(Asn1Encodable.Der);

                var block = new NativeBlock();
                *advancePtr = block.Publish(block.Bytes(advanced));
                *cbAdvance = (uint)advanced.Length;
                return true;
            });
        }

        /// <summary>bool VerifySignData(byte[] signed, uint len, bool detached, byte[] data, uint len, out uint count): checks
        /// every signature (the detached data is the content when detached is set); the findings wait for GetVerifyEdsResult.</summary>
        [UnmanagedCallersOnly(EntryPoint = "VerifySignData", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int VerifySignData(byte* pbSignData, uint cbSignData, int detachedEds, byte* pbDetachedData, uint cbDetachedData, uint* signatureCount)
        {
            *signatureCount = 0;
            FreeChecks();
            return Errors.Run("VerifySignData", () =>
            {
                byte[] detached = null;
                if (detachedEds != 0)
                    detached = NativeBlock.ReadBytes((nint)pbDetachedData, cbDetachedData) ?? throw new StandInException("a detached signature is checked with its data, and none was given");
                var signedData = Signed.Parse(NativeBlock.ReadBytes((nint)pbSignData, cbSignData), detached);
                if (signedData.SignedContent == null)
                    throw new StandInException("the signature is detached: check it with the signed data");
                var certs = signedData.GetCertificates().EnumerateMatches(null).Concat(Store.List("MY").Select(e => e.Cert)).ToList();
                _checks = signedData.GetSignerInfos().GetSigners().Select(s => Check(s, certs)).ToList();
                *signatureCount = (uint)_checks.Count;
                return true;
            });
        }

        private static SignatureCheck Check(SignerInformation signer, List<X509Certificate> certs)
        {
            var check = new SignatureCheck { IsCounterSignature = signer.IsCounterSignature, Signature = signer.GetSignature() };
            var comment = signer.SignedAttributes?[new DerObjectIdentifier(Signed.CommentOid)];
            if (comment != null) check.Comment = ((IAsn1String)comment.AttrValues[0]).GetString();
            var signingTime = signer.SignedAttributes?[CmsAttributes.SigningTime];
            if (signingTime != null) check.Time = Org.BouncyCastle.Asn1.Cms.Time.GetInstance(signingTime.AttrValues[0]).ToDateTime();

            var cert = certs.FirstOrDefault(c => Signed.IsSigner(signer, c));
            if (cert == null)
            {
                check.CertProblems.Add("the signer's certificate is neither in the signed data nor in store MY");
                return check;
            }
            check.Cert = cert.GetEncoded();
            try
            {
                check.SignatureOk = signer.Verify(cert.GetPublicKey());
            }
            catch (Exception)
            {
                check.SignatureOk = false;
            }
            var token = Signed.TimeStamp(signer);
            if (token != null)
            {
                check.TimeStamped = true;
                check.Time ??= token.TimeStampInfo.GenTime;
                try
                {
                    token.Validate(Tsp.SignerCert(token));
                    var imprint = DigestUtilities.CalculateDigest(token.TimeStampInfo.MessageImprintAlgOid, check.Signature);
                    if (!Arrays.AreEqual(imprint, token.TimeStampInfo.GetMessageImprintDigest())) check.SignatureOk = false;
                }
                catch (Exception)
                {
                    check.SignatureOk = false;
                }
            }
            ChainProblems(cert, out var problems);
            check.CertProblems.AddRange(problems.SelectMany(p => p).Distinct());
            return check;
        }

        /// <summary>void GetVerifyEdsResult(uint index, out SignInfo): one signature's findings. The certificate and the
        /// signature value are fresh blocks (the caller frees them with FreePtrMemory); the comment lives until
        /// VerifyEdsFreeResource. The certificate's problems become the thread's last error.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetVerifyEdsResult", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void GetVerifyEdsResult(uint signatureIndex, SignInfo* signInfo)
        {
            *signInfo = default;
            Errors.Clear();
            if (_checks == null || signatureIndex >= _checks.Count)
            {
                Errors.Set($"GetVerifyEdsResult: no signature {signatureIndex} was checked");
                return;
            }
            var check = _checks[(int)signatureIndex];
            nint comment = 0;
            if (check.Comment != null)
            {
                var strings = new NativeBlock();
                (_checkStrings ??= new List<nint>()).Add(comment = strings.Publish(strings.Utf8(check.Comment)));
            }
            var cert = new NativeBlock();
            var value = new NativeBlock();
            *signInfo = new SignInfo
            {
                signatureIndex = signatureIndex,
                isCounterSignature = (byte)(check.IsCounterSignature ? 1 : 0),
                verifyResult = (byte)(check.SignatureOk ? 1 : 0),
                isAdvanced = (byte)(check.TimeStamped ? 1 : 0),
                verifyCertificateResult = (byte)(check.CertProblems.Count == 0 ? 1 : 0),
                isTimeStampIncluded = (byte)(check.TimeStamped ? 1 : 0),
                comment = comment,
                signatureTime = check.Time.HasValue ? Certs.ToFiletime(check.Time.Value) : default,
                rawSignerCert = check.Cert == null ? 0 : cert.Publish(cert.Bytes(check.Cert)),
                rawSignerCertSize = (uint)(check.Cert?.Length ?? 0),
                rawSignatureValue = value.Publish(value.Bytes(check.Signature)),
                rawSignatureValueSize = (uint)check.Signature.Length,
            };
            foreach (var problem in check.CertProblems) Errors.Add(problem);
        }

        /// <summary>void VerifyEdsFreeResource(): drops the thread's findings and the strings handed out with them.</summary>
        [UnmanagedCallersOnly(EntryPoint = "VerifyEdsFreeResource", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void VerifyEdsFreeResource() => FreeChecks();

        private static void FreeChecks()
        {
            _checks = null;
            _checkStrings?.ForEach(NativeBlock.Free);
            _checkStrings = null;
        }
    }
}

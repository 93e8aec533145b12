// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Entry points AnalyseCert / FreeCertAnalyseInfo: the parts of a CertificateAnalyseInfoStruct the
// flags ask for — the chain (built from store folders ROOT and CA), the extensions, the sign
// parameters, and a qualified check (sign-tool extensions, INN, not self-issued) whose failures
// join the chain's error strings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace BHCysaVexCryptography
{
    /// <summary>NATIVE.CertAnalyseFlags.</summary>
    [Flags]
    internal enum AnalyseFlags : uint
    {
        GetChain = 1,
        GetExtensions = 2,
        GetSignParam = 4,
        CheckByOcsp = 8,
        CheckByCrl = 0x20,
        SilentMode = 0x40,
        CheckByQualify = 0x80,
    }

    internal static unsafe partial class Exports
    {
        /// <summary>
        /// bool AnalyseCert(ref AnalyseCertificateInfoStruct, uint flags, ref IntPtr info): true when the
        /// analysis ran; its findings are in the CertificateAnalyseInfoStruct (freed by FreeCertAnalyseInfo).
        /// </summary>
        [UnmanagedCallersOnly(EntryPoint = "AnalyseCert", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int AnalyseCert(AnalyseCertificateInfoStruct* analyseCertInfo, uint analyseFlags, nint* analyseInfoPtr)
        {
            return Errors.Run("AnalyseCert", () =>
            {
                var cert = Certs.Parse(NativeBlock.ReadBytes(analyseCertInfo->pbCert, analyseCertInfo->cbCert));
                var flags = (AnalyseFlags)analyseFlags;
                var qualify = flags.HasFlag(AnalyseFlags.CheckByQualify);
                var block = new NativeBlock();
                var root = block.Alloc(sizeof(CertificateAnalyseInfoStruct));
                var info = (CertificateAnalyseInfoStruct*)root;
                if (flags.HasFlag(AnalyseFlags.GetChain) || qualify)
                    info->certChain = Chain(block, cert, qualify ? QualifyProblems(cert) : new List<string>());
                if (flags.HasFlag(AnalyseFlags.GetExtensions) || qualify)
                    info->extensions = Extensions.ToStruct(block, cert.CertificateStructure.TbsCertificate.Extensions);
                if (flags.HasFlag(AnalyseFlags.GetSignParam))
                    info->signParam = SignParam(block, cert);
                *analyseInfoPtr = block.Publish(root);
                return true;
            });
        }

        /// <summary>void FreeCertAnalyseInfo(ref IntPtr): frees the analysis and all it points to.</summary>
        [UnmanagedCallersOnly(EntryPoint = "FreeCertAnalyseInfo", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeCertAnalyseInfo(nint* analyseInfoPtr)
        {
            if (analyseInfoPtr == null) return;
            NativeBlock.Free(*analyseInfoPtr);
            *analyseInfoPtr = 0;
        }

        /// <summary>The chain from the certificate up to a self-signed root; each element's error code is
        /// its first problem, the error strings hold every problem, extra ones (the qualified check) too.</summary>
        private static nint Chain(NativeBlock block, X509Certificate cert, List<string> extraProblems)
        {
            var chain = ChainProblems(cert, out var problems);
            return ChainStruct(block, chain, problems, extraProblems);
        }

        /// <summary>The chain from the certificate up (stores ROOT and CA) and each element's problems.</summary>
        private static List<X509Certificate> ChainProblems(X509Certificate cert, out List<List<string>> problems)
        {
            var roots = Store.List("ROOT").Select(e => e.Cert).ToList();
            var pool = roots.Concat(Store.List("CA").Select(e => e.Cert)).ToList();
            var chain = new List<X509Certificate> { cert };
            problems = new List<List<string>> { new List<string>() };
            var now = DateTime.UtcNow;

            for (var current = cert; chain.Count <= 16;)
            {
                var mine = problems[chain.Count - 1];
                if (now < current.NotBefore)
                    mine.Add($"certificate \"{Certs.Describe(current)}\" is not valid yet (valid from {current.NotBefore:yyyy-MM-dd HH:mm:ss} UTC)");
                if (now > current.NotAfter)
                    mine.Add($"certificate \"{Certs.Describe(current)}\" has expired (valid to {current.NotAfter:yyyy-MM-dd HH:mm:ss} UTC)");

                if (Certs.IsSelfIssued(current) && SignedBy(current, current))
                {
                    if (!roots.Contains(current))
                        mine.Add($"root certificate \"{Certs.Describe(current)}\" is not trusted (not in store ROOT)");
                    break;
                }
                var named = pool.Where(c => c.SubjectDN.Equivalent(current.IssuerDN, true) && !chain.Contains(c)).ToList();
                var issuer = named.FirstOrDefault(c => SignedBy(current, c));
                if (issuer == null)
                {
                    mine.Add(named.Count > 0 || Certs.IsSelfIssued(current)
                        ? $"the signature of certificate \"{Certs.Describe(current)}\" does not verify with its issuer's key"
                        : $"issuer certificate \"{current.IssuerDN}\" of \"{Certs.Describe(current)}\" not found in stores ROOT and CA");
                    break;
                }
                var constraints = issuer.CertificateStructure.TbsCertificate.Extensions?.GetExtensionParsedValue(X509Extensions.BasicConstraints);
                var issuerProblems = new List<string>();
                if (constraints != null && !Org.BouncyCastle.Asn1.X509.BasicConstraints.GetInstance(constraints).IsCA())
                    issuerProblems.Add($"issuer certificate \"{Certs.Describe(issuer)}\" is not a CA certificate");
                chain.Add(issuer);
                problems.Add(issuerProblems);
                current = issuer;
            }
            return chain;
        }

        private static nint ChainStruct(NativeBlock block, List<X509Certificate> chain, List<List<string>> problems, List<string> extraProblems)
        {
            var elements = new List<nint>();
            for (var i = 0; i < chain.Count; i++)
            {
                var encoded = chain[i].GetEncoded();
                elements.Add(block.Struct(new ChainElementInfo
                {
                    cbCert = (uint)encoded.Length,
                    pbCert = block.Bytes(encoded),
                    errorCode = problems[i].Count == 0 ? 0 : Errors.Code(problems[i][0]),
                }));
            }
            var errors = problems.SelectMany(p => p).Concat(extraProblems).Distinct().ToList();
            return block.Struct(new CertificateChainStruct
            {
                certChainLen = (uint)elements.Count,
                chainElements = block.Pointers(elements),
                errorStringCount = (uint)errors.Count,
                chainErrorStrings = block.Pointers(errors.Select(block.Utf8).ToList()),
                isChainCorrect = (byte)(errors.Count == 0 ? 1 : 0),
            });
        }

        private static bool SignedBy(X509Certificate cert, X509Certificate issuer)
        {
            try
            {
                cert.Verify(issuer.GetPublicKey());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Why the certificate is not a qualified one (empty when it is).</summary>
        private static List<string> QualifyProblems(X509Certificate cert)
        {
            var problems = new List<string>();
            var extensions = cert.CertificateStructure.TbsCertificate.Extensions;
            if (extensions?.GetExtension(new DerObjectIdentifier(Oids.SubjectSignTool)) == null)
                problems.Add($"no subject sign tool extension ({Oids.SubjectSignTool}): not a qualified certificate");
            if (extensions?.GetExtension(new DerObjectIdentifier(Oids.IssuerSignTool)) == null)
                problems.Add($"no issuer sign tool extension ({Oids.IssuerSignTool}): not a qualified certificate");
            if (cert.SubjectDN.GetValueList(Names.Inn).Count == 0 && cert.SubjectDN.GetValueList(Names.InnLe).Count == 0)
                problems.Add("the subject has no INN: not a qualified certificate");
            if (Certs.IsSelfIssued(cert))
                problems.Add("a self-issued certificate is not a qualified certificate");
            if (TrustList.OnlyQualified && !OnTrustList(cert))
                problems.Add("the issuer is not an accredited CA of the trust list (SetQualifiedParam): not a qualified certificate");
            return problems;
        }

        /// <summary>The provider, hash and signature algorithm this stand-in signs with for the certificate's key.</summary>
        private static nint SignParam(NativeBlock block, X509Certificate cert)
        {
            var keyInfo = cert.CertificateStructure.SubjectPublicKeyInfo;
            var provider = Providers.ForKey(keyInfo);
            if (provider == null)
            {
                var oid = keyInfo.Algorithm.Algorithm.Id;
                var text = $"no crypto provider of this library signs with key algorithm {Oids.Name(oid) ?? oid}";
                return block.Struct(new CertSignParamStruct
                {
                    getSignParamStatus = block.Struct(new PkiStatusStruct { status = 2, statusStringCount = 1, statusString = block.Pointers(new[] { block.Utf8(text) }) }),
                });
            }
            return block.Struct(new CertSignParamStruct
            {
                getSignParamStatus = block.Struct(new PkiStatusStruct { status = 0 }),
                provSignParam = block.Struct(new ProvCertSignParamStruct
                {
                    provName = block.Utf8(provider.Name),
                    hashOid = block.Utf8(provider.HashOid),
                    signOid = block.Utf8(provider.SignOid),
                }),
            });
        }
    }
}

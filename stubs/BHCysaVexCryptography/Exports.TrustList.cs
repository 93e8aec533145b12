// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// The trust-service list: an XML of the accredited CAs with their certificates in base64,
//   <TrustList><CA Name="..."><Certificate>MII...</Certificate>...</CA>...</TrustList>
// Entry points GetCertFromTSL / FreeTSLCertInfos (the certificates of such an XML),
// SetQualifiedParam (keeps the list; with onlyQualified the qualified check of AnalyseCert accepts
// only certificates of its CAs) and CheckQualifiedCertificate (does the certificate chain, through the
// store's CA folder, to a certificate of the list).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Org.BouncyCastle.X509;

namespace BHCysaVexCryptography
{
    internal static class TrustList
    {
        /// <summary>The list SetQualifiedParam kept (null before), and its onlyQualified flag.</summary>
        public static List<X509Certificate> Certs;
        public static bool OnlyQualified;

        public static unsafe List<X509Certificate> Read(QualifiedTlsInfo* tls)
        {
            var xml = NativeBlock.ReadBytes(tls->pbTls, tls->cbTls);
            if (xml == null)
                throw new StandInException(tls->tlsUrl != 0
                    ? $"no trust-list XML given (this library does not download it from {NativeBlock.ReadUtf8(tls->tlsUrl)})"
                    : "no trust-list XML given");
            XDocument document;
            try
            {
                document = XDocument.Load(new MemoryStream(xml));
            }
            catch (Exception ex)
            {
                throw new StandInException($"the trust list is not XML: {ex.Message}");
            }
            if (document.Root.Name.LocalName != "TrustList")
                throw new StandInException($"not a trust list: the root element is <{document.Root.Name.LocalName}>, not <TrustList>");
            var list = new List<X509Certificate>();
            foreach (var ca in document.Root.Elements().Where(e => e.Name.LocalName == "CA"))
            foreach (var element in ca.Elements().Where(e => e.Name.LocalName == "Certificate"))
            {
                try
                {
                    list.Add(BHCysaVexCryptography.Certs.Parse(Convert.FromBase64String(element.Value)));
                }
                catch (Exception ex)
                {
                    throw new StandInException($"certificate of CA '{(string)ca.Attribute("Name")}' in the trust list: {ex.Message}");
                }
            }
            return list;
        }
    }

    internal static unsafe partial class Exports
    {
        /// <summary>bool GetCertFromTSL(ref QualifiedTlsInfo, ref IntPtr certs, out uint count): certs = block of count
        /// pointers to CertificateInfo (pinCode 0), freed by FreeTSLCertInfos.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetCertFromTSL", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int GetCertFromTSL(QualifiedTlsInfo* qualifiedTlsInfo, nint* certs, uint* count)
        {
            *count = 0;
            return Errors.Run("GetCertFromTSL", () =>
            {
                var list = TrustList.Read(qualifiedTlsInfo);
                var block = new NativeBlock();
                var infos = list.Select(c => c.GetEncoded())
                    .Select(der => block.Struct(new CertificateInfo { certEncode = block.Bytes(der), certSize = (uint)der.Length }))
                    .ToList();
                *certs = list.Count == 0 ? 0 : block.Publish(block.Pointers(infos));
                *count = (uint)list.Count;
                return true;
            });
        }

        /// <summary>void FreeTSLCertInfos(ref IntPtr certs, uint count): frees the block of GetCertFromTSL.</summary>
        [UnmanagedCallersOnly(EntryPoint = "FreeTSLCertInfos", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreeTSLCertInfos(nint* certs, uint count)
        {
            if (certs == null) return;
            NativeBlock.Free(*certs);
            *certs = 0;
        }

        /// <summary>bool SetQualifiedParam(ref QualifiedTlsInfo, I1 bool onlyQualified): keeps the list for the checks.</summary>
        [UnmanagedCallersOnly(EntryPoint = "SetQualifiedParam", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int SetQualifiedParam(QualifiedTlsInfo* qualifiedTlsInfo, byte onlyQualified)
        {
            return Errors.Run("SetQualifiedParam", () =>
            {
                var list = TrustList.Read(qualifiedTlsInfo);
                TrustList.Certs = list;
                TrustList.OnlyQualified = onlyQualified != 0;
                return true;
            });
        }

        /// <summary>bool CheckQualifiedCertificate(byte[] cert, uint len, out int result): result 1 when the certificate
        /// chains to a CA of the trust list SetQualifiedParam kept.</summary>
        [UnmanagedCallersOnly(EntryPoint = "CheckQualifiedCertificate", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int CheckQualifiedCertificate(byte* pbCertBlob, uint cbCertBlob, int* result)
        {
            *result = 0;
            return Errors.Run("CheckQualifiedCertificate", () =>
            {
                var cert = Certs.Parse(NativeBlock.ReadBytes((nint)pbCertBlob, cbCertBlob));
                if (TrustList.Certs == null) throw new StandInException("no trust list set (SetQualifiedParam)");
                *result = OnTrustList(cert) ? 1 : 0;
                return true;
            });
        }

        /// <summary>Whether an issuer chain (from the list and store CA) leads from the certificate to a certificate of the list.</summary>
        internal static bool OnTrustList(X509Certificate cert)
        {
            var listed = TrustList.Certs ?? new List<X509Certificate>();
            var pool = listed.Concat(Store.List("CA").Select(e => e.Cert)).ToList();
            for (var current = cert; current != null;)
            {
                var issuer = pool.FirstOrDefault(c => c.SubjectDN.Equivalent(current.IssuerDN, true) && SignedBy(current, c));
                if (issuer == null) return false;
                if (listed.Contains(issuer)) return true;
                pool.Remove(issuer);
                current = issuer;
            }
            return false;
        }
    }
}

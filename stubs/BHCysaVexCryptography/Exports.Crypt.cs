// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// CMS EnvelopedData (AES-256-CBC content): AddReceiverCert gathers the receivers of the calling
// thread, EncryptData encrypts for them (RSA keys by key transport, EC keys by ECDH key agreement
// with an ephemeral key) and forgets them, also on failure; DecryptData opens the data with the
// private key of a receiver's certificate in store MY and hands that certificate back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace BHCysaVexCryptography
{
    internal static unsafe partial class Exports
    {
        [ThreadStatic] private static List<X509Certificate> _receivers;

        /// <summary>bool AddReceiverCert(byte[] cert, uint len): one more receiver for the thread's next EncryptData;
        /// a bad certificate drops the receivers gathered so far.</summary>
        [UnmanagedCallersOnly(EntryPoint = "AddReceiverCert", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int AddReceiverCert(byte* receiverCert, uint receiverCertLength)
        {
            var ok = Errors.Run("AddReceiverCert", () =>
            {
                (_receivers ??= new List<X509Certificate>()).Add(Certs.Parse(NativeBlock.ReadBytes((nint)receiverCert, receiverCertLength)));
                return true;
            });
            if (ok == 0) _receivers = null;
            return ok;
        }

        /// <summary>bool EncryptData(byte[] data, uint len, ref IntPtr encrypted, out uint len): DER EnvelopedData for
        /// the gathered receivers, freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "EncryptData", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int EncryptData(byte* data, uint dataLen, nint* encriptedData, uint* enlen)
        {
            *enlen = 0;
            var receivers = _receivers;
            _receivers = null;
            return Errors.Run("EncryptData", () =>
            {
                if (receivers == null) throw new StandInException("no receivers: add their certificates with AddReceiverCert first");
                var content = NativeBlock.ReadBytes((nint)data, dataLen) ?? Array.Empty<byte>();
                var random = new SecureRandom();
                var generator = new CmsEnvelopedDataGenerator(random);
                foreach (var cert in receivers)
                {
                    var key = cert.GetPublicKey();
                    if (key is RsaKeyParameters)
                    {
                        generator.AddKeyTransRecipient(cert);
                    }
                    else if (key is ECPublicKeyParameters ec && ec.AlgorithmName == "EC")
                    {
                        var ephemeral = new ECKeyPairGenerator();
                        ephemeral.Init(new ECKeyGenerationParameters(ec.Parameters, random));
                        var pair = ephemeral.GenerateKeyPair();
                        generator.AddKeyAgreementRecipient(CmsEnvelopedGenerator.ECDHSha1Kdf, pair.Private, pair.Public, cert, CmsEnvelopedGenerator.Aes256Wrap);
                    }
                    else
                    {
                        var oid = cert.CertificateStructure.SubjectPublicKeyInfo.Algorithm.Algorithm.Id;
                        throw new StandInException($"this library encrypts for RSA and EC keys only, not for \"{Certs.Describe(cert)}\" ({Oids.Name(oid) ?? oid})");
                    }
                }
                var enveloped = generator.Generate(new CmsProcessableByteArray(content), CmsEnvelopedGenerator.Aes256Cbc).GetEncoded();
                var block = new NativeBlock();
                *encriptedData = block.Publish(block.Bytes(enveloped));
                *enlen = (uint)enveloped.Length;
                return true;
            });
        }

        /// <summary>bool DecryptData(byte[] data, uint len, ref IntPtr plain, out uint len, ref IntPtr cert, out uint len):
        /// the plain data and the receiver certificate whose key opened it, each freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "DecryptData", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int DecryptData(byte* data, uint dataLen, nint* decriptedData, uint* declen, nint* cert, uint* certLen)
        {
            *declen = 0;
            *certLen = 0;
            return Errors.Run("DecryptData", () =>
            {
                CmsEnvelopedData enveloped;
                try
                {
                    enveloped = new CmsEnvelopedData(NativeBlock.ReadBytes((nint)data, dataLen) ?? throw new StandInException("no data"));
                }
                catch (Exception ex)
                {
                    throw new StandInException($"not CMS enveloped data: {ex.Message}");
                }
                var recipients = enveloped.GetRecipientInfos().GetRecipients().ToList();
                var problems = new List<string>();
                foreach (var entry in Store.List("MY").Where(e => e.HasKey))
                {
                    var recipient = recipients.FirstOrDefault(r => r.RecipientID.Match(entry.Cert));
                    if (recipient == null) continue;
                    byte[] plain;
                    try
                    {
                        plain = recipient.GetContent(Store.LoadKey(entry, null));
                    }
                    catch (Exception ex)
                    {
                        problems.Add(Errors.Reason(ex));
                        continue;
                    }
                    var encoded = entry.Cert.GetEncoded();
                    var plainBlock = new NativeBlock();
                    var certBlock = new NativeBlock();
                    *decriptedData = plainBlock.Publish(plainBlock.Bytes(plain));
                    *declen = (uint)plain.Length;
                    *cert = certBlock.Publish(certBlock.Bytes(encoded));
                    *certLen = (uint)encoded.Length;
                    return true;
                }
                if (problems.Count == 0) throw new StandInException($"none of the {recipients.Count} receivers has a certificate with a private key in store MY");
                problems.ForEach(Errors.Add);
                return false;
            });
        }
    }
}

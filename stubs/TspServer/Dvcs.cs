// Stand-in for the DVCS server (RFC 3029, data validation and certification) that the ClientCore library calls.
// Served at POST /dvcs when TspServer is started with --dvcs <dvcs-cert.pem> <dvcs-key.pem> <ca.pem>.
// A request (bare DER or CMS signed data, whose signature must verify) is answered with a DVCSResponse in CMS
// signed data (id-ct-DVCSResponseData) signed by the DVCS certificate (it should carry EKU id-kp-dvcs):
// cpd and ccpd certify the data or its imprint; vsd checks each signature of the signed document; vpkc checks
// each certificate. A certificate is valid in its validity period when issued by the CA in ca.pem. Anything else
// gets an error notice. The message imprint is hashed with the requester's digest algorithm (SHA-256 unsigned).
// BouncyCastle has no DVCS classes: the structures are built with its generic ASN.1 classes.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

class Dvcs
{
    private const string ResponseData = "1.2.840.113549.1.9.16.1.8";
    private const int BadMessageCheck = 1, BadRequest = 2, BadDataFormat = 5;
    private readonly X509Certificate _cert, _ca;
    private readonly AsymmetricKeyParameter _key;
    private long _serial;

    public Dvcs(string certFile, string keyFile, string caFile)
    {
        _cert = (X509Certificate) Read(certFile);
        var key = Read(keyFile);
        _key = key is AsymmetricCipherKeyPair pair ? pair.Private : (AsymmetricKeyParameter) key;
        _ca = (X509Certificate) Read(caFile);
    }

    private static object Read(string file)
    {
        using var reader = new PemReader(File.OpenText(file));
        return reader.ReadObject();
    }

    public byte[] Answer(byte[] body)
    {
        Asn1Encodable response;
        try
        {
            response = Certify(body);
        }
        catch (Exception ex)
        {
            var bit = ex is DvcsError error ? error.FailBit : BadDataFormat;
            var bits = new byte[bit / 8 + 1];
            bits[bit / 8] = (byte) (0x80 >> (bit % 8));
            var status = new PkiStatusInfo(2, new PkiFreeText(ex.Message), new PkiFailureInfo(new DerBitString(bits, 7 - bit % 8)));
            response = new DerTaggedObject(false, 0, new DerSequence(status));
        }
        var generator = new CmsSignedDataGenerator();
        var algorithm = _key is ECPrivateKeyParameters ? "SHA256WITHECDSA" : "SHA256WITHRSA";
        generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder().Build(new Asn1SignatureFactory(algorithm, _key), _cert));
        generator.AddCertificate(_cert);
        var content = new CmsProcessableByteArray(response.GetEncoded(Asn1Encodable.Der));
        return generator.Generate(ResponseData, content, true).GetEncoded(Asn1Encodable.Der);
    }

    /// <summary>DVCSCertInfo for the request: its requestInformation, the imprint, a serial, the time, the status, the checks.</summary>
    private Asn1Encodable Certify(byte[] body)
    {
        var hashOid = "2.16.840.1.101.3.4.2.1";
        var der = body;
        var signed = SignedOrNull(body);
        if (signed != null)
        {
            var signer = signed.GetSignerInfos().GetSigners().First();
            if (Problem(signer, signed, false) != null) throw new DvcsError(BadMessageCheck, "the requester's signature does not verify");
            hashOid = signer.DigestAlgOid;
            der = Asn1OctetString.GetInstance(signed.SignedData.EncapContentInfo.Content).GetOctets();
        }
        var request = Asn1Sequence.GetInstance(der);
        var info = Asn1Sequence.GetInstance(request[0]);
        var data = request[1];
        var checks = new List<(X509Certificate Cert, string Problem)>();
        switch (info.OfType<DerEnumerated>().First().IntValueExact)
        {
            case 1: // cpd
            case 4: // ccpd
                break;
            case 2: // vsd
                signed = SignedOrNull(Asn1OctetString.GetInstance(data).GetOctets());
                if (signed?.SignedContent == null) throw new DvcsError(BadDataFormat, "vsd needs a signed document with its content");
                foreach (var signer in signed.GetSignerInfos().GetSigners())
                    checks.Add((signed.GetCertificates().EnumerateMatches(signer.SignerID).FirstOrDefault(), Problem(signer, signed, true)));
                break;
            case 3: // vpkc
                foreach (var item in Asn1Sequence.GetInstance(data))
                {
                    var cert = new X509Certificate(X509CertificateStructure.GetInstance((Asn1TaggedObject) Asn1Sequence.GetInstance(item)[0], false));
                    checks.Add((cert, Problem(cert)));
                }
                break;
            default:
                throw new DvcsError(BadRequest, "unknown service type");
        }

        var imprint = data is Asn1OctetString message
            ? new DigestInfo(new AlgorithmIdentifier(new DerObjectIdentifier(hashOid)), DigestUtilities.CalculateDigest(hashOid, message.GetOctets()))
            : data is Asn1Sequence { Count: 2 } seq && seq[1] is Asn1OctetString
                ? DigestInfo.GetInstance(data)
                : new DigestInfo(new AlgorithmIdentifier(new DerObjectIdentifier(hashOid)), DigestUtilities.CalculateDigest(hashOid, data.GetEncoded(Asn1Encodable.Der)));
        var problems = checks.Select(c => c.Problem).Where(p => p != null).ToList();
        var status = problems.Count == 0 ? new PkiStatusInfo(0, new PkiFreeText("verified")) : new PkiStatusInfo(2, new PkiFreeText(string.Join("; ", problems)));
        var certInfo = new Asn1EncodableVector(info, imprint, new DerInteger(Interlocked.Increment(ref _serial)), new DerGeneralizedTime(DateTime.UtcNow),
            new DerTaggedObject(false, 0, status));
        if (checks.Count > 0) certInfo.Add(new DerTaggedObject(false, 3, new DerSequence(checks.Select(c => TargetEtcChain(c.Cert, c.Problem)).ToArray())));
        return new DerSequence(certInfo);
    }

    /// <summary>The certificate (or, without one, the status) with its status and the CA's certificate.</summary>
    private Asn1Encodable TargetEtcChain(X509Certificate cert, string problem)
    {
        var status = new DerTaggedObject(false, 2, new PkiStatusInfo(problem == null ? 0 : 2, new PkiFreeText(problem ?? "valid")));
        return cert == null
            ? new DerSequence(status)
            : new DerSequence(new DerTaggedObject(false, 0, cert.CertificateStructure), new DerSequence(status, new DerTaggedObject(false, 0, _ca.CertificateStructure)));
    }

    private static CmsSignedData SignedOrNull(byte[] data)
    {
        try
        {
            return new CmsSignedData(data);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Why the signature (and, when asked, its certificate) is not valid; null when it is.</summary>
    private string Problem(SignerInformation signer, CmsSignedData signed, bool withCert)
    {
        var cert = signed.GetCertificates().EnumerateMatches(signer.SignerID).FirstOrDefault();
        if (cert == null) return "the signer's certificate is not in the signed data";
        try
        {
            if (!signer.Verify(cert.GetPublicKey())) return "the signature does not verify";
        }
        catch (Exception ex)
        {
            return $"the signature does not verify: {ex.Message}";
        }
        return withCert ? Problem(cert) : null;
    }

    private string Problem(X509Certificate cert)
    {
        if (!cert.IsValidNow) return $"certificate \"{cert.SubjectDN}\" is out of its validity period";
        try
        {
            cert.Verify(_ca.GetPublicKey());
            return null;
        }
        catch (Exception)
        {
            return $"certificate \"{cert.SubjectDN}\" is not issued by \"{_ca.SubjectDN}\"";
        }
    }

    private sealed class DvcsError : Exception
    {
        public readonly int FailBit;

        public DvcsError(int failBit, string message) : base(message) => FailBit = failBit;
    }
}

// Stand-in for the network time-stamp server (RFC 3161), the OCSP responder (RFC 6960) and the DVCS server
// (RFC 3029) that the ClientCore library calls.
// Usage: TspServer <port> [tsa-cert.pem tsa-key.pem] [--ocsp ca-cert.pem ca-key.pem revoked.crl|SERIAL[,SERIAL...]]
//                         [--dvcs dvcs-cert.pem dvcs-key.pem ca.pem]
// Listens on http://127.0.0.1:<port>/ and answers every POSTed TimeStampReq with a TimeStampResp
// signed by the TSA certificate it is given, or by one it makes at start. With --ocsp it also answers
// OCSP requests POSTed to /ocsp for the certificates the CA issued (revoked when the CRL or the list of
// hex serials names them, else good; unknown for other issuers), signed by the CA's key, and serves the
// CRL it was given at GET /crl. With --dvcs it also answers POST /dvcs as a DVCS server (Dvcs.cs).
using System.Net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.X509;

// Every path other than /ocsp, /crl and /dvcs, with any method, is read as a time-stamp request. A
// body that does not parse reaches the catch below and gets HTTP 400 with no body. Under RFC 3161
// a TSA would answer with a TimeStampResp whose status is rejection.
if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: TspServer <port> [tsa-cert.pem tsa-key.pem] [--ocsp ca-cert.pem ca-key.pem revoked.crl|SERIAL[,SERIAL...]] [--dvcs dvcs-cert.pem dvcs-key.pem ca.pem]");
    return 2;
}

var ocspAt = Array.IndexOf(args, "--ocsp");
var dvcsAt = Array.IndexOf(args, "--dvcs");
var optionsAt = new[] { ocspAt, dvcsAt, args.Length }.Where(i => i >= 0).Min();
var (tsaCert, tsaKey) = optionsAt >= 3 ? Load(args[1], args[2]) : MakeTsa();
var dvcs = dvcsAt > 0 ? new Dvcs(args[dvcsAt + 1], args[dvcsAt + 2], args[dvcsAt + 3]) : null;
var tsp = new TimeStamps(tsaCert, tsaKey);
var ocsp = ocspAt >= 0 && args.Length >= ocspAt + 4 ? new Responder(args[ocspAt + 1], args[ocspAt + 2], args[ocspAt + 3]) : null;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"TspServer on http://127.0.0.1:{port}/ as {tsaCert.SubjectDN}");

while (true)
{
    var context = listener.GetContext();
    try
    {
        using var body = new MemoryStream();
        context.Request.InputStream.CopyTo(body);
        var path = context.Request.Url.AbsolutePath;
        if (ocsp != null && path == "/ocsp")
        {
            context.Response.ContentType = "application/ocsp-response";
            context.Response.OutputStream.Write(ocsp.Answer(body.ToArray()));
        }
        else if (ocsp?.Crl != null && path == "/crl")
        {
            context.Response.ContentType = "application/pkix-crl";
            context.Response.OutputStream.Write(ocsp.Crl);
        }
        else if (dvcs != null && path == "/dvcs")
        {
            context.Response.ContentType = "application/dvcs";
            context.Response.OutputStream.Write(dvcs.Answer(body.ToArray()));
        }
        else
        {
            var reply = tsp.Answer(body.ToArray());
            context.Response.ContentType = "application/timestamp-reply";
            context.Response.OutputStream.Write(reply);
        }
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine(ex.Message);
        context.Response.StatusCode = 400;
    }
    context.Response.Close();
}

static (X509Certificate, AsymmetricKeyParameter) Load(string certFile, string keyFile)
{
    using var certReader = new PemReader(File.OpenText(certFile));
    using var keyReader = new PemReader(File.OpenText(keyFile));
    var key = keyReader.ReadObject();
    return ((X509Certificate) certReader.ReadObject(),
        key is AsymmetricCipherKeyPair pair ? pair.Private : (AsymmetricKeyParameter) key);
}

static (X509Certificate, AsymmetricKeyParameter) MakeTsa()
{
    var generator = new ECKeyPairGenerator();
    generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
    var keys = generator.GenerateKeyPair();
    var name = new X509Name("CN=Test TSA, O=Stand-in, C=RU");
    var builder = new X509V3CertificateGenerator();
    builder.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
    builder.SetIssuerDN(name);
    builder.SetSubjectDN(name);
    builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
    builder.SetNotAfter(DateTime.UtcNow.AddYears(1));
    builder.SetPublicKey(keys.Public);
    builder.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
    return (builder.Generate(new Asn1SignatureFactory("SHA256withECDSA", keys.Private)), keys.Private);
}

class TimeStamps
{
    private readonly X509Certificate _cert;
    private readonly AsymmetricKeyParameter _key;
    private long _serial;

    public TimeStamps(X509Certificate cert, AsymmetricKeyParameter key)
    {
        _cert = cert;
        _key = key;
    }

    public byte[] Answer(byte[] body)
    {
        var request = new TimeStampRequest(body);
        var tokenGenerator = new TimeStampTokenGenerator(_key, _cert, TspAlgorithms.Sha256, "1.2.3.4.1");
        tokenGenerator.SetCertificates(CollectionUtilities.CreateStore(new[] { _cert }));
        var responseGenerator = new TimeStampResponseGenerator(tokenGenerator, TspAlgorithms.Allowed);
        var response = responseGenerator.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref _serial)), DateTime.UtcNow);
        return response.GetEncoded();
    }
}

class Responder
{
    private readonly X509Certificate _ca;
    private readonly AsymmetricKeyParameter _key;
    private readonly Dictionary<BigInteger, CertificateStatus> _revoked = new();
    public byte[] Crl { get; }

    public Responder(string certFile, string keyFile, string revoked)
    {
        using var certReader = new PemReader(File.OpenText(certFile));
        using var keyReader = new PemReader(File.OpenText(keyFile));
        _ca = (X509Certificate) certReader.ReadObject();
        var key = keyReader.ReadObject();
        _key = key is AsymmetricCipherKeyPair pair ? pair.Private : (AsymmetricKeyParameter) key;
        if (File.Exists(revoked))
        {
            Crl = File.ReadAllBytes(revoked);
            foreach (var entry in new X509CrlParser().ReadCrl(Crl).GetRevokedCertificates() ?? new HashSet<X509CrlEntry>())
            {
                var reason = entry.GetExtensionValue(X509Extensions.ReasonCode);
                _revoked[entry.SerialNumber] = reason == null ? new RevokedStatus(entry.RevocationDate)
                    : new RevokedStatus(entry.RevocationDate, DerEnumerated.GetInstance(X509ExtensionUtilities.FromExtensionValue(reason)).IntValueExact);
            }
        }
        else
        {
            // Serials given on the command line are reported revoked as of the moment this
            // responder is built, with no reason code, rather than at a recorded revocation time.
            foreach (var serial in revoked.Split(',', StringSplitOptions.RemoveEmptyEntries))
                _revoked[new BigInteger(serial, 16)] = new RevokedStatus(DateTime.UtcNow);
        }
    }

    public byte[] Answer(byte[] body)
    {
        OcspReq request;
        try
        {
            request = new OcspReq(body);
        }
        catch (Exception)
        {
            return new OCSPRespGenerator().Generate(OcspRespStatus.MalformedRequest, null).GetEncoded();
        }
        var generator = new BasicOcspRespGenerator(new RespID(_ca.SubjectDN));
        foreach (var item in request.GetRequestList())
        {
            var id = item.GetCertID();
            generator.AddResponse(id, !id.MatchesIssuer(_ca) ? new UnknownStatus() : _revoked.GetValueOrDefault(id.SerialNumber, CertificateStatus.Good));
        }
        var nonce = request.RequestExtensions?.GetExtension(OcspObjectIdentifiers.PkixOcspNonce);
        if (nonce != null)
            generator.SetResponseExtensions(new X509Extensions(new Dictionary<DerObjectIdentifier, X509Extension> { { OcspObjectIdentifiers.PkixOcspNonce, nonce } }));
        var algorithm = _key is ECPrivateKeyParameters ? "SHA256withECDSA" : "SHA256withRSA";
        var basic = generator.Generate(new Asn1SignatureFactory(algorithm, _key), new[] { _ca }, DateTime.UtcNow);
        return new OCSPRespGenerator().Generate(OcspRespStatus.Successful, basic).GetEncoded();
    }
}

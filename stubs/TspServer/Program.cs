// Stand-in for the network time-stamp server (RFC 3161) that the ClientCore library calls.
// Usage: TspServer <port> [tsa-cert.pem tsa-key.pem] [--dvcs dvcs-cert.pem dvcs-key.pem ca.pem]
// Listens on http://127.0.0.1:<port>/ and answers every POSTed TimeStampReq with a TimeStampResp
// signed by the TSA certificate it is given, or by one it makes at start. With --dvcs it also answers
// POST /dvcs as a DVCS server (Dvcs.cs).
using System.Net;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: TspServer <port> [tsa-cert.pem tsa-key.pem] [--dvcs dvcs-cert.pem dvcs-key.pem ca.pem]");
    return 2;
}

var dvcsAt = Array.IndexOf(args, "--dvcs");
var dvcs = dvcsAt > 0 ? new Dvcs(args[dvcsAt + 1], args[dvcsAt + 2], args[dvcsAt + 3]) : null;
if (dvcs != null) args = args[..dvcsAt];

var (tsaCert, tsaKey) = args.Length >= 3 ? Load(args[1], args[2]) : MakeTsa();
var tsp = new TimeStamps(tsaCert, tsaKey);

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
        var isDvcs = dvcs != null && context.Request.Url.AbsolutePath == "/dvcs";
        var reply = isDvcs ? dvcs.Answer(body.ToArray()) : tsp.Answer(body.ToArray());
        context.Response.ContentType = isDvcs ? "application/dvcs" : "application/timestamp-reply";
        context.Response.OutputStream.Write(reply);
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

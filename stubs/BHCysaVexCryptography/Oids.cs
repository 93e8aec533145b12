// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Names of the object identifiers it knows (GetNameByOID hands out these, kept for the life of the
// process) and parsing of OID strings a caller passes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Org.BouncyCastle.Asn1;

namespace BHCysaVexCryptography
{
    internal static class Oids
    {
        public const string SubjectSignTool = "1.2.643.100.111";
        public const string IssuerSignTool = "1.2.643.100.112";

        private static readonly Dictionary<string, string> Table = new Dictionary<string, string>
        {
            // public key algorithms
            ["1.2.840.113549.1.1.1"] = "RSA",
            ["1.2.840.10045.2.1"] = "ECDSA",
            ["1.2.643.2.2.19"] = "GOST R 34.10-2001",
            ["1.2.643.7.1.1.1.1"] = "GOST R 34.10-2012 256",
            ["1.2.643.7.1.1.1.2"] = "GOST R 34.10-2012 512",
            // signature algorithms
            ["1.2.840.113549.1.1.5"] = "sha1RSA",
            ["1.2.840.113549.1.1.11"] = "sha256RSA",
            ["1.2.840.113549.1.1.12"] = "sha384RSA",
            ["1.2.840.113549.1.1.13"] = "sha512RSA",
            ["1.2.840.10045.4.3.2"] = "sha256ECDSA",
            ["1.2.840.10045.4.3.3"] = "sha384ECDSA",
            ["1.2.840.10045.4.3.4"] = "sha512ECDSA",
            ["1.2.643.2.2.3"] = "GOST R 34.11-94 / 34.10-2001",
            ["1.2.643.7.1.1.3.2"] = "GOST R 34.11-2012 / 34.10-2012 256",
            ["1.2.643.7.1.1.3.3"] = "GOST R 34.11-2012 / 34.10-2012 512",
            // hash algorithms
            ["1.3.14.3.2.26"] = "SHA-1",
            ["2.16.840.1.101.3.4.2.1"] = "SHA-256",
            ["2.16.840.1.101.3.4.2.2"] = "SHA-384",
            ["2.16.840.1.101.3.4.2.3"] = "SHA-512",
            ["1.2.643.2.2.9"] = "GOST R 34.11-94",
            ["1.2.643.7.1.1.2.2"] = "GOST R 34.11-2012 256",
            ["1.2.643.7.1.1.2.3"] = "GOST R 34.11-2012 512",
            // name attributes
            ["2.5.4.3"] = "CN",
            ["2.5.4.4"] = "SN",
            ["2.5.4.5"] = "serialNumber",
            ["2.5.4.6"] = "C",
            ["2.5.4.7"] = "L",
            ["2.5.4.8"] = "S",
            ["2.5.4.9"] = "STREET",
            ["2.5.4.10"] = "O",
            ["2.5.4.11"] = "OU",
            ["2.5.4.12"] = "T",
            ["2.5.4.42"] = "G",
            ["2.5.4.43"] = "I",
            ["1.2.840.113549.1.9.1"] = "E",
            ["1.2.840.113549.1.9.2"] = "unstructuredName",
            ["1.2.840.113549.1.9.8"] = "unstructuredAddress",
            ["0.9.2342.19200300.100.1.25"] = "DC",
            ["1.2.643.3.131.1.1"] = "INN",
            ["1.2.643.100.4"] = "INNLE",
            ["1.2.643.100.1"] = "OGRN",
            ["1.2.643.100.5"] = "OGRNIP",
            ["1.2.643.100.3"] = "SNILS",
            // extensions and key purposes
            [SubjectSignTool] = "Subject sign tool",
            [IssuerSignTool] = "Issuer sign tool",
            ["2.5.29.15"] = "Key usage",
            ["2.5.29.37"] = "Enhanced key usage",
            ["2.5.29.17"] = "Subject alternative name",
            ["2.5.29.19"] = "Basic constraints",
            ["2.5.29.14"] = "Subject key identifier",
            ["2.5.29.35"] = "Authority key identifier",
            ["2.5.29.31"] = "CRL distribution points",
            ["2.5.29.32"] = "Certificate policies",
            ["1.3.6.1.5.5.7.1.1"] = "Authority information access",
            ["1.3.6.1.5.5.7.3.1"] = "Server authentication",
            ["1.3.6.1.5.5.7.3.2"] = "Client authentication",
            ["1.3.6.1.5.5.7.3.4"] = "Secure email",
            ["1.3.6.1.5.5.7.3.8"] = "Time stamping",
            ["1.3.6.1.5.5.7.3.9"] = "OCSP signing",
        };

        private static readonly Dictionary<string, nint> Kept = new Dictionary<string, nint>();

        public static string Name(string oid) => oid != null && Table.TryGetValue(oid, out var name) ? name : null;

        /// <summary>The kept UTF-8 name of an OID, 0 for an unknown one.</summary>
        public static unsafe nint KeptName(string oid)
        {
            var name = Name(oid);
            if (name == null) return 0;
            lock (Kept)
            {
                if (Kept.TryGetValue(oid, out var p)) return p;
                var bytes = Encoding.UTF8.GetBytes(name);
                p = (nint)NativeMemory.AllocZeroed((nuint)bytes.Length + 1);
                Marshal.Copy(bytes, 0, p, bytes.Length);
                Kept[oid] = p;
                return p;
            }
        }

        public static DerObjectIdentifier Parse(string oid, string what)
        {
            if (!string.IsNullOrEmpty(oid) && DerObjectIdentifier.TryFromID(oid.Trim(), out var parsed)) return parsed;
            throw new StandInException($"'{oid}' is not an object identifier ({what})");
        }
    }

    internal static unsafe partial class Exports
    {
        /// <summary>IntPtr GetNameByOID(string oid /*UTF-8*/): kept name, never freed; 0 for an unknown OID.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetNameByOID", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static nint GetNameByOID(nint oid)
        {
            try
            {
                return Oids.KeptName(NativeBlock.ReadUtf8(oid));
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}

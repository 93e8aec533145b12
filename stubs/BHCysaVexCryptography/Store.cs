// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// The certificate store is a folder: $BH_STORE (default: "store" beside this library), one
// subfolder per store name (MY, ROOT, CA, ...). A certificate is NAME.cer (DER or PEM), its
// private key, where it has one, NAME.key beside it (PKCS#8 PEM as `openssl genpkey` writes it;
// an encrypted one opens with the PIN). Keys made for certificate requests wait in
// $BH_STORE/REQUEST. The isSystemStore flags of the entry points are ignored.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace BHCysaVexCryptography
{
    internal sealed class StoreEntry
    {
        public string StoreName;
        public string Name;
        public string CerPath;
        public X509Certificate Cert;
        public string KeyPath => Path.ChangeExtension(CerPath, ".key");
        public bool HasKey => File.Exists(KeyPath);
    }

    internal static class Store
    {
        public const string RequestFolder = "REQUEST";

        public static string RootFolder
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("BH_STORE");
                return !string.IsNullOrEmpty(env) ? env : Path.Combine(LibraryFolder(), "store");
            }
        }

        public static string Folder(string storeName)
        {
            if (string.IsNullOrWhiteSpace(storeName)) throw new StandInException("no store name given");
            if (storeName.IndexOfAny(new[] { '/', '\\' }) >= 0 || storeName == "." || storeName == "..")
                throw new StandInException($"bad store name '{storeName}'");
            return Path.Combine(RootFolder, storeName);
        }

        /// <summary>The certificates of a store, by file name; a missing folder is an empty store.</summary>
        public static List<StoreEntry> List(string storeName)
        {
            var folder = Folder(storeName);
            var list = new List<StoreEntry>();
            if (!Directory.Exists(folder)) return list;
            foreach (var path in Directory.GetFiles(folder, "*.cer").OrderBy(p => p, StringComparer.Ordinal))
            {
                X509Certificate cert;
                try
                {
                    cert = Certs.Parse(File.ReadAllBytes(path));
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"BH stand-in: skipping {path}: {ex.Message}");
                    continue;
                }
                list.Add(new StoreEntry
                {
                    StoreName = storeName,
                    Name = Path.GetFileNameWithoutExtension(path),
                    CerPath = path,
                    Cert = cert,
                });
            }
            return list;
        }

        /// <summary>The entry of this certificate in the store, or an error naming the store.</summary>
        public static StoreEntry Find(string storeName, X509Certificate cert)
        {
            var entry = List(storeName).FirstOrDefault(e => e.Cert.Equals(cert));
            if (entry == null)
                throw new StandInException($"certificate \"{Certs.Describe(cert)}\" (serial {Certs.SerialHex(cert)}) not found in store {storeName}");
            return entry;
        }

        /// <summary>The private key of a store entry; an encrypted key needs the right PIN.</summary>
        public static AsymmetricKeyParameter LoadKey(StoreEntry entry, string pin)
        {
            if (!entry.HasKey)
                throw new StandInException($"certificate \"{Certs.Describe(entry.Cert)}\" in store {entry.StoreName} has no private key ({entry.Name}.key)");
            return ReadKeyFile(entry.KeyPath, pin);
        }

        public static AsymmetricKeyParameter ReadKeyFile(string path, string pin)
        {
            var text = File.ReadAllText(path);
            var encrypted = text.Contains("ENCRYPTED PRIVATE KEY", StringComparison.Ordinal);
            if (encrypted && string.IsNullOrEmpty(pin))
                throw new StandInException($"private key {Path.GetFileName(path)} is encrypted: a PIN is needed");
            object read;
            try
            {
                read = new PemReader(new StringReader(text), new Pin(pin)).ReadObject();
            }
            catch (Exception ex) when (encrypted)
            {
                while (ex.InnerException != null) ex = ex.InnerException;
                throw new StandInException($"wrong PIN for private key {Path.GetFileName(path)} ({ex.Message})");
            }
            switch (read)
            {
                case AsymmetricCipherKeyPair pair: return pair.Private;
                case AsymmetricKeyParameter key when key.IsPrivate: return key;
                default: throw new StandInException($"{Path.GetFileName(path)} holds no private key in PEM form");
            }
        }

        /// <summary>Writes a private key as PKCS#8 PEM, encrypted (PBE-SHA1-3DES) when a PIN is given.</summary>
        public static void WriteKeyFile(string path, AsymmetricKeyParameter key, string pin)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var generator = string.IsNullOrEmpty(pin)
                ? new Pkcs8Generator(key)
                : new Pkcs8Generator(key, Pkcs8Generator.PbeSha1_3DES) { Password = pin.ToCharArray(), SecureRandom = new SecureRandom() };
            using var writer = new StringWriter();
            var pem = new PemWriter(writer);
            pem.WriteObject(generator);
            pem.Writer.Flush();
            File.WriteAllText(path, writer.ToString());
        }

        /// <summary>Folder of this shared library (from /proc/self/maps), for the default store.</summary>
        private static string LibraryFolder()
        {
            try
            {
                foreach (var line in File.ReadLines("/proc/self/maps"))
                {
                    var at = line.IndexOf('/');
                    if (at < 0) continue;
                    var path = line.Substring(at).Trim();
                    if (Path.GetFileName(path) == "libBHCysaVexCryptography.so") return Path.GetDirectoryName(path);
                }
            }
            catch (IOException)
            {
            }
            return AppContext.BaseDirectory;
        }

        private sealed class Pin : IPasswordFinder
        {
            private readonly string _pin;
            public Pin(string pin) => _pin = pin;
            public char[] GetPassword() => (_pin ?? string.Empty).ToCharArray();
        }
    }
}

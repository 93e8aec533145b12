// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Key tokens (PKCS#11 devices) are folders: a "PKCS#11 library" path names $BH_STORE/TOKENS/<its file
// name without extension> (c:\...\rtPKCS11ECP.dll -> TOKENS/rtPKCS11ECP); in it slot N is the subfolder
// N (0, 1, ...), holding token.txt (lines label=, manufacturer=, model=, serial=, pin=) and the
// certificates and keys installed onto the token as NAME.cer + NAME.key (the key encrypted with the PIN).
// Entry points pkcs11EnumTokens / pkcs11FreeTokenInfos, pkcs11OpenSession / pkcs11CloseSession (one
// session per process), pkcs11Login / pkcs11Logout (user PIN) and InstallCertToDevice.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace BHCysaVexCryptography
{
    internal static class Pkcs11
    {
        public const string TokensFolder = "TOKENS";
        private static readonly object Lock = new object();
        private static string _token;
        private static bool _loggedIn;

        /// <summary>The folder a library path names: TOKENS/&lt;file name without extension&gt;.</summary>
        public static string Library(string path)
        {
            var name = Path.GetFileNameWithoutExtension((path ?? "").Replace('\\', '/'));
            if (string.IsNullOrEmpty(name)) throw new StandInException("no PKCS#11 library given");
            var folder = Path.Combine(Store.Folder(TokensFolder), name);
            if (!Directory.Exists(folder))
                throw new StandInException($"PKCS#11 library '{path}' not found (no folder {TokensFolder}/{name} in the store)");
            return folder;
        }

        /// <summary>The slot folders 0, 1, ... of a library that hold a token.</summary>
        public static List<string> Slots(string library)
        {
            var slots = new List<string>();
            while (File.Exists(Path.Combine(library, slots.Count.ToString(), "token.txt")))
                slots.Add(Path.Combine(library, slots.Count.ToString()));
            return slots;
        }

        /// <summary>The key=value lines of a token's token.txt.</summary>
        public static Dictionary<string, string> Info(string token) =>
            File.ReadAllLines(Path.Combine(token, "token.txt"))
                .Where(l => l.Contains('='))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());

        public static string Label(string token) => Info(token).GetValueOrDefault("label") ?? Path.GetFileName(token);

        public static void Open(string library, long slot)
        {
            var slots = Slots(Library(library));
            if (slot < 0 || slot >= slots.Count)
                throw new StandInException($"no token in slot {slot} of PKCS#11 library '{library}' ({slots.Count} slot(s) with a token)");
            lock (Lock)
            {
                _token = slots[(int)slot];
                _loggedIn = false;
            }
        }

        public static void Close()
        {
            lock (Lock)
            {
                Session();
                _token = null;
                _loggedIn = false;
            }
        }

        public static void Login(string pin, int userMode)
        {
            lock (Lock)
            {
                var token = Session();
                if (userMode != 1) throw new StandInException($"only the user (userMode 1) logs in on this library's tokens, not userMode {userMode}");
                if (pin != Info(token).GetValueOrDefault("pin"))
                    throw new StandInException($"wrong PIN for token '{Label(token)}'");
                _loggedIn = true;
            }
        }

        public static void Logout()
        {
            lock (Lock)
            {
                LoggedIn();
                _loggedIn = false;
            }
        }

        /// <summary>The token of the open session.</summary>
        public static string Session() =>
            _token ?? throw new StandInException("no PKCS#11 session is open (pkcs11OpenSession)");

        /// <summary>The token of the open session, which must be logged in.</summary>
        public static string LoggedIn()
        {
            var token = Session();
            if (!_loggedIn) throw new StandInException($"not logged in to token '{Label(token)}' (pkcs11Login)");
            return token;
        }

        /// <summary>The key containers on the token of the open session (the names of its keys).</summary>
        public static List<string> Containers() =>
            Directory.GetFiles(LoggedIn(), "*.key").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    internal static unsafe partial class Exports
    {
        /// <summary>bool pkcs11EnumTokens(string library /*UTF-8*/, out uint slotCount, ref IntPtr tInfo): a block of
        /// slotCount pointers to TokenInfo, freed by pkcs11FreeTokenInfos.</summary>
        [UnmanagedCallersOnly(EntryPoint = "pkcs11EnumTokens", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int pkcs11EnumTokens(nint libraryName, uint* slotCount, nint* tInfo)
        {
            *slotCount = 0;
            return Errors.Run("pkcs11EnumTokens", () =>
            {
                var slots = Pkcs11.Slots(Pkcs11.Library(NativeBlock.ReadUtf8(libraryName)));
                var block = new NativeBlock();
                var infos = slots.Select(Pkcs11.Info).Select(info => block.Struct(new TokenInfo
                {
                    label = block.Utf8(info.GetValueOrDefault("label")),
                    manufacturerID = block.Utf8(info.GetValueOrDefault("manufacturer")),
                    model = block.Utf8(info.GetValueOrDefault("model")),
                    serialNumber = block.Utf8(info.GetValueOrDefault("serial")),
                })).ToList();
                *tInfo = infos.Count == 0 ? 0 : block.Publish(block.Pointers(infos));
                *slotCount = (uint)infos.Count;
                return true;
            });
        }

        /// <summary>void pkcs11FreeTokenInfos(ref IntPtr tInfo, uint slotCount).</summary>
        [UnmanagedCallersOnly(EntryPoint = "pkcs11FreeTokenInfos", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void pkcs11FreeTokenInfos(nint* tInfo, uint slotCount)
        {
            if (tInfo == null) return;
            NativeBlock.Free(*tInfo);
            *tInfo = 0;
        }

        /// <summary>bool pkcs11OpenSession(LPWStr library /*UTF-16*/, long slot): opens the token of that slot (replacing an open session).</summary>
        [UnmanagedCallersOnly(EntryPoint = "pkcs11OpenSession", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int pkcs11OpenSession(nint libraryName, long slotNumber) =>
            Errors.Run("pkcs11OpenSession", () =>
            {
                Pkcs11.Open(Marshal.PtrToStringUni(libraryName), slotNumber);
                return true;
            });

        [UnmanagedCallersOnly(EntryPoint = "pkcs11CloseSession", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int pkcs11CloseSession() =>
            Errors.Run("pkcs11CloseSession", () =>
            {
                Pkcs11.Close();
                return true;
            });

        /// <summary>bool pkcs11Login(string pin /*UTF-8*/, int userMode): a wrong PIN is refused.</summary>
        [UnmanagedCallersOnly(EntryPoint = "pkcs11Login", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int pkcs11Login(nint pinCode, int userMode) =>
            Errors.Run("pkcs11Login", () =>
            {
                Pkcs11.Login(NativeBlock.ReadUtf8(pinCode), userMode);
                return true;
            });

        [UnmanagedCallersOnly(EntryPoint = "pkcs11Logout", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int pkcs11Logout() =>
            Errors.Run("pkcs11Logout", () =>
            {
                Pkcs11.Logout();
                return true;
            });

        /// <summary>
        /// bool InstallCertToDevice(byte[] cert, uint len, ref DeviceInfo): writes the certificate and its key pair onto the
        /// token of the open, logged-in session. keyContainerName names the key: "STORE/NAME" (a store key, as
        /// GetCryptoProvParam lists them, opened with pinCode) or NAME (a key already on the token); it must be the
        /// certificate's key, and cryptoProvName (when given) a trusted provider of the certificate's key algorithm.
        /// </summary>
        [UnmanagedCallersOnly(EntryPoint = "InstallCertToDevice", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int InstallCertToDevice(byte* pbCertBlob, uint cbCertBlob, DeviceInfo* devInfo)
        {
            return Errors.Run("InstallCertToDevice", () =>
            {
                var cert = Certs.Parse(NativeBlock.ReadBytes((nint)pbCertBlob, cbCertBlob));
                var token = Pkcs11.LoggedIn();
                var tokenPin = Pkcs11.Info(token).GetValueOrDefault("pin");
                var providerName = NativeBlock.ReadUtf8(devInfo->cryptoProvName);
                var container = NativeBlock.ReadUtf8(devInfo->keyContainerName);
                if (string.IsNullOrEmpty(container)) throw new StandInException("no key container given (DeviceInfo.keyContainerName)");

                var keyAlg = cert.CertificateStructure.SubjectPublicKeyInfo.Algorithm.Algorithm.Id;
                var provider = Providers.ForKey(cert.CertificateStructure.SubjectPublicKeyInfo)
                               ?? throw new StandInException($"no crypto provider of this library has key algorithm {Oids.Name(keyAlg) ?? keyAlg}");
                if (providerName != null && Providers.ByName(providerName) != provider)
                    throw new StandInException($"the certificate's key ({Oids.Name(keyAlg) ?? keyAlg}) is not one of crypto provider '{providerName}'");

                var parts = container.Split('/');
                var name = parts[parts.Length - 1];
                if (parts.Length > 2 || name.Length == 0 || name.Contains('\\') || name == "." || name == "..")
                    throw new StandInException($"bad key container name '{container}' (STORE/NAME or NAME)");
                var keyPath = parts.Length == 2 ? Path.Combine(Store.Folder(parts[0]), name + ".key") : Path.Combine(token, name + ".key");
                if (!File.Exists(keyPath)) throw new StandInException($"key container '{container}' not found");
                var key = Store.ReadKeyFile(keyPath, parts.Length == 2 ? NativeBlock.ReadUtf8(devInfo->pinCode) : tokenPin);
                if (!KeyMatches(provider, key, cert))
                    throw new StandInException($"the key of container '{container}' is not the key of certificate \"{Certs.Describe(cert)}\"");

                Store.WriteKeyFile(Path.Combine(token, name + ".key"), key, tokenPin);
                File.WriteAllBytes(Path.Combine(token, name + ".cer"), cert.GetEncoded());
                return true;
            });
        }

        /// <summary>Whether a signature made with the private key verifies with the certificate's public key.</summary>
        private static bool KeyMatches(Provider provider, AsymmetricKeyParameter key, X509Certificate cert)
        {
            var data = new byte[32];
            new SecureRandom().NextBytes(data);
            try
            {
                var signer = SignerUtilities.GetSigner(provider.SignatureName);
                signer.Init(true, key);
                signer.BlockUpdate(data, 0, data.Length);
                var signature = signer.GenerateSignature();
                signer.Init(false, cert.GetPublicKey());
                signer.BlockUpdate(data, 0, data.Length);
                return signer.VerifySignature(signature);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

/*
 * Checks how CORE reads signed data: verifying from a file, extracting the signed content, telling
 * whether bytes are a signature, and reading signed attributes. Sign() makes an attached signature
 * with MY/self and a comment. TempFile writes bytes into the fixture folder so the file-based
 * calls have a path. Unsigned bytes or a missing file must make each call return false with a
 * reason in GetLastError. IsDataSigned is also called through DynamicLoad on the native library
 * beside the CORE assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CYSAVEX.RALMEDEX.ClientCore;
using CYSAVEX.RALMEDEX.ClientCore.Class;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using Xunit;

namespace Security.Tests
{
    [Collection("Store")]
    public class SignedDataTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("Акт сверки: signed content\n");
        private static readonly byte[] Unsigned = Encoding.UTF8.GetBytes("plain text, no signature");
        private readonly StoreFixture _store;

        public SignedDataTests(StoreFixture store)
        {
            _store = store;
        }

        /// <summary>An attached signature by MY/self (its key has no PIN), with a comment.</summary>
        private byte[] Sign()
        {
            var cert = File.ReadAllBytes(Path.Combine(_store.Store, "MY", "self.cer"));
            // Null PIN and null time-stamp address, so no stamp is requested.
            Assert.True(CORE.ExportSignData(Data, cert, null, "Комментарий", NATIVE.CreateEdsFlags.CRYPT_MESSAGE_BARE_CONTENT_OID,
                out var signed, null), CORE.GetLastError());
            return signed;
        }

        private string TempFile(string name, byte[] content)
        {
            var path = Path.Combine(_store.Folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        [Fact]
        public void VerifyEdsFromAFileAndAMissingFile()
        {
            // This is the file overload of ExportVerifyEds, so the signature must be on disk.
            Assert.True(CORE.ExportVerifyEds(TempFile("verify.txt.p7s", Sign()), out var list), CORE.GetLastError());
            Assert.True(Assert.Single(list).GetSIgnatureInfo.VerifyResult);

            // A missing file fails, leaves list null and names the file in the error.
            Assert.False(CORE.ExportVerifyEds(Path.Combine(_store.Folder, "missing.p7s"), out list));
            Assert.Null(list);
            Assert.Contains("missing.p7s", CORE.GetLastError());
        }

        [Fact]
        public void TheSignedDataComesOutOfAnAttachedSignature()
        {
            var signed = Sign();
            var file = TempFile("data.txt.p7s", signed);
            Assert.True(CORE.ExportGetDataFromSignFile(file, out var fromFile), CORE.GetLastError());
            Assert.Equal(Data, fromFile);
            Assert.True(CORE.ExportGetDataFromSignData(signed, out var fromData), CORE.GetLastError());
            Assert.Equal(Data, fromData);
            // The resign-request extractor accepts the same attached signature and yields the same
            // content.
            Assert.True(CORE.ExportGetDataFromResignRequest(signed, out var fromRequest), CORE.GetLastError());
            Assert.Equal(Data, fromRequest);

            // For name.p7s, the data is written under the name without .p7s, in the same folder.
            Assert.True(CORE.ExportDecodeFile(file, out var outName));
            Assert.Equal(Path.Combine(_store.Folder, "data.txt"), outName);
            Assert.Equal(Data, File.ReadAllBytes(outName));
            var sig = TempFile("data.sig", signed); // no ".p7s": the signature stays, the data goes beside it
            Assert.True(CORE.ExportDecodeFile(sig, out outName));
            // The output name is the input name plus .data, and the signature file is left
            // unchanged.
            Assert.Equal(sig + ".data", outName);
            Assert.Equal(signed, File.ReadAllBytes(sig));
            Assert.Equal(Data, File.ReadAllBytes(outName));
        }

        [Fact]
        public void IsDataSignedTellsASignatureFromOtherData()
        {
            var signed = Sign();
            Assert.True(CORE.ExportIsDataSigned(signed, out var status), CORE.GetLastError());
            // Only the sign of status is checked: positive for a signature, 0 for other data.
            Assert.True(status > 0);
            Assert.True(CORE.ExportIsDataSigned(Unsigned, out status));
            Assert.Equal(0, status);

            // the same export through DynamicLoad (kernel32 stand-in: dlopen / dlsym / dlclose)
            var library = Path.Combine(Path.GetDirectoryName(typeof(CORE).Assembly.Location), "libBHCysaVexCryptography.so");
            using (var dynamic = new DynamicLoad(library))
            {
                Assert.True(dynamic.IsDataSigned(signed, (uint) signed.Length) > 0);
                Assert.Equal(0, dynamic.IsDataSigned(Unsigned, (uint) Unsigned.Length));
            }
        }

        [Fact]
        public void GetAttrFromFileGivesTheCommentAndAllSignedAttributes()
        {
            var signed = Sign();
            // Asking by OID returns only the matching attributes, here exactly the one comment.
            Assert.True(CORE.ExportGetAttrFromFile(signed, "1.2.840.113549.1.9.13", out var attrs), CORE.GetLastError());
            var comment = Assert.Single(attrs);
            Assert.Equal("1.2.840.113549.1.9.13", comment.AttrType);
            // the DER of the value: UTF8String "Комментарий"
            var text = Encoding.UTF8.GetBytes("Комментарий");
            // Tag 0x0C, then a one-byte length, which works because the text is under 128 bytes
            // (11 Cyrillic letters, 22 bytes).
            Assert.Equal(new byte[] {0x0C, (byte) text.Length}.Concat(text), comment.AttrBuf);

            // A null OID returns every signed attribute. Subset allows extra attributes beyond the
            // four listed.
            Assert.True(CORE.ExportGetAttrFromFile(signed, null, out attrs), CORE.GetLastError());
            Assert.Subset(attrs.Select(a => a.AttrType).ToHashSet(), // contentType, messageDigest, signingTime, comment
                new[] {"1.2.840.113549.1.9.3", "1.2.840.113549.1.9.4", "1.2.840.113549.1.9.5", "1.2.840.113549.1.9.13"}.ToHashSet());

            // An OID that is not present fails, and the message names it.
            Assert.False(CORE.ExportGetAttrFromFile(signed, "1.2.840.113549.1.9.16.2.29", out attrs));
            Assert.Contains("has no attribute 1.2.840.113549.1.9.16.2.29", CORE.GetLastError());
        }

        [Fact]
        public void UnsignedDataFailsWithAReason()
        {
            Assert.False(CORE.ExportGetDataFromSignData(Unsigned, out var data));
            Assert.Contains("not signed data", CORE.GetLastError());
            Assert.False(CORE.ExportGetDataFromResignRequest(Unsigned, out data));
            Assert.Contains("not signed data", CORE.GetLastError());
            Assert.False(CORE.ExportGetDataFromSignFile(TempFile("plain.txt.p7s", Unsigned), out data));
            Assert.Contains("not signed data", CORE.GetLastError());
            // Reuses the file written one step above; decoding it must fail too.
            Assert.False(CORE.ExportDecodeFile(Path.Combine(_store.Folder, "plain.txt.p7s"), out _));
            Assert.False(CORE.ExportGetAttrFromFile(Unsigned, null, out var attrs));
            Assert.Contains("not signed data", CORE.GetLastError());
            // An empty array fails with its own message rather than returning status 0.
            Assert.False(CORE.ExportIsDataSigned(new byte[0], out var status));
            Assert.Contains("no data given", CORE.GetLastError());
        }
    }
}

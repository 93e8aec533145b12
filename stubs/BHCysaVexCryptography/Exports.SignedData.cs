// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Reading CMS signed data without checking it: the signed content of an attached signature
// (GetDataFromSignData, GetDataFromSignFile, GetDataFromResignRequest), whether data is a CMS
// signature at all (IsDataSigned) and the signed and unsigned attributes of one signature (GetAttrFromSign).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using CmsAttribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace BHCysaVexCryptography
{
    internal static unsafe partial class Exports
    {
        /// <summary>id-ct-DVCSRequestData (RFC 3029): the content type of a signed DVCS request.</summary>
        private const string DvcsRequestDataOid = "1.2.840.113549.1.9.16.1.7";

        private static byte[] SignedContent(CmsSignedData signed) =>
            (signed.SignedData.EncapContentInfo.Content as Asn1OctetString)?.GetOctets()
            ?? throw new StandInException("a detached signature: the signed data is not in it");

        /// <summary>A single block of bytes handed out on its own (freed by FreePtrMemory).</summary>
        private static nint Single(byte[] data)
        {
            var block = new NativeBlock();
            return block.Publish(block.Bytes(data));
        }

        /// <summary>bool GetDataFromSignData(byte[] sign, uint len, ref IntPtr data, out uint len): the signed
        /// content of an attached signature, freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetDataFromSignData", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int GetDataFromSignData(byte* pbSignData, uint cbSignData, nint* pbData, uint* cbData)
        {
            *cbData = 0;
            return Errors.Run("GetDataFromSignData", () =>
            {
                var content = SignedContent(Signed.Parse(NativeBlock.ReadBytes((nint)pbSignData, cbSignData), null));
                *pbData = Single(content);
                *cbData = (uint)content.Length;
                return true;
            });
        }

        /// <summary>bool GetDataFromResignRequest(byte[] request, uint len, ref IntPtr data, out uint len): the signed
        /// content of an attached signature; when that content is a DVCS request (id-ct-DVCSRequestData), the data
        /// it carries (DVCSRequest.data, the message). Freed by FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetDataFromResignRequest", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int GetDataFromResignRequest(byte* pbDvcsRequest, uint cbDvcsRequest, nint* pbData, uint* cbData)
        {
            *cbData = 0;
            return Errors.Run("GetDataFromResignRequest", () =>
            {
                var signed = Signed.Parse(NativeBlock.ReadBytes((nint)pbDvcsRequest, cbDvcsRequest), null);
                var content = SignedContent(signed);
                if (signed.SignedContentType.Id == DvcsRequestDataOid)
                {
                    // DVCSRequest ::= SEQUENCE { requestInformation, data Data, transactionIdentifier OPTIONAL };
                    // Data ::= CHOICE { message OCTET STRING, messageImprint DigestInfo, certs SEQUENCE OF TargetEtcChain }
                    var request = Asn1Sequence.GetInstance(content);
                    content = request.Count > 1 && request[1] is Asn1OctetString message
                        ? message.GetOctets()
                        : throw new StandInException("the DVCS request carries no data, only a hash or certificates");
                }
                *pbData = Single(content);
                *cbData = (uint)content.Length;
                return true;
            });
        }

        /// <summary>bool GetDataFromSignFile(LPWStr inFile, LPWStr outFile): writes the signed content of the
        /// attached signature in inFile to outFile.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetDataFromSignFile", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int GetDataFromSignFile(char* inSignFileName, char* outDataFileName)
        {
            return Errors.Run("GetDataFromSignFile", () =>
            {
                var input = Marshal.PtrToStringUni((nint)inSignFileName);
                var output = Marshal.PtrToStringUni((nint)outDataFileName);
                if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(output)) throw new StandInException("no file name given");
                File.WriteAllBytes(output, SignedContent(Signed.Parse(File.ReadAllBytes(input), null)));
                return true;
            });
        }

        /// <summary>int IsDataSigned(byte[] data, uint len): 1 for CMS signed data with a signature, 0 for other
        /// data, -1 when there is nothing to look at (the reason is the last error).</summary>
        [UnmanagedCallersOnly(EntryPoint = "IsDataSigned", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int IsDataSigned(byte* pbData, uint cbData)
        {
            Errors.Clear();
            if (pbData == null || cbData == 0)
            {
                Errors.Set("IsDataSigned: no data given");
                return -1;
            }
            try
            {
                return Signed.Parse(NativeBlock.ReadBytes((nint)pbData, cbData), null).GetSignerInfos().Count > 0 ? 1 : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>bool GetAttrFromSign(byte[] sign, uint len, LPWStr oid, uint signatureIndex, out SingAttributes):
        /// the signed and then the unsigned attributes of that signature, all of them for a null OID, else those of the OID (none found
        /// fails); one BhAttribute per attribute value, attrBuf the value's DER.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetAttrFromSign", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int GetAttrFromSign(byte* pbSignData, uint cbSignData, char* attrType, uint signatureIndex, SingAttributes* signAttributes)
        {
            *signAttributes = default;
            return Errors.Run("GetAttrFromSign", () =>
            {
                var signers = Signed.Parse(NativeBlock.ReadBytes((nint)pbSignData, cbSignData), null).GetSignerInfos().GetSigners().ToList();
                if (signatureIndex >= signers.Count)
                    throw new StandInException($"no signature {signatureIndex}: the data holds {signers.Count}");
                var type = attrType == null ? null : Oids.Parse(Marshal.PtrToStringUni((nint)attrType), "attribute type");

                var found = new List<nint>();
                var info = signers[(int)signatureIndex].SignerInfo;
                foreach (var item in new[] { info.SignedAttrs, info.UnsignedAttrs }.SelectMany(s => s?.Cast<Asn1Encodable>() ?? Enumerable.Empty<Asn1Encodable>()))
                {
                    var attribute = CmsAttribute.GetInstance(item);
                    if (type != null && !attribute.AttrType.Equals(type)) continue;
                    foreach (var value in attribute.AttrValues)
                    {
                        var der = value.GetEncoded(Asn1Encodable.Der);
                        var oid = new NativeBlock();
                        var element = new NativeBlock();
                        found.Add(element.Publish(element.Struct(new BhAttribute
                        {
                            attrType = oid.Publish(oid.Utf8(attribute.AttrType.Id)),
                            attrSize = (uint)der.Length,
                            attrBuf = Single(der),
                        })));
                    }
                }
                if (type != null && found.Count == 0)
                    throw new StandInException($"signature {signatureIndex} has no attribute {type.Id}");

                if (found.Count > 0)
                {
                    var array = new NativeBlock();
                    signAttributes->attrValues = array.Publish(array.Pointers(found));
                }
                signAttributes->attrCount = (uint)found.Count;
                return true;
            });
        }
    }
}

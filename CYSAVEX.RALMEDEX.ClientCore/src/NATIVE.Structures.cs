/*
 * Declares the value types and enums that the partial NATIVE class passes to and from native code
 * by platform invoke. Every struct here uses sequential layout, either declared or by C# default,
 * so field order, field widths and bool marshalling set the byte offsets the native side reads.
 * IntPtr fields carry native addresses, usually paired with a count or byte-size field. The enums
 * name integer codes found in those struct fields, and LocalMemoryFlags holds combinable
 * memory-allocation bits.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        #region Structures

        /// <summary>
        /// Two 32-bit halves of one 64-bit value, low half first; combine them as
        /// ((ulong)HighDateTime &lt;&lt; 32) | LowDateTime before converting. Embedded structs hold
        /// it inline as 8 bytes, not as a pointer.
        /// </summary>
        public struct Filetime
        {
            public uint LowDateTime;
            public uint HighDateTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SingAttributes
        {
            /// <summary>
            /// attrCount gives how many entries attrValues addresses; with a count of zero the
            /// pointer should not be read.
            /// </summary>
            public uint attrCount;
            public IntPtr attrValues;
        }

        #region Parsing EDS

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SignInfo
        {
            public uint signatureIndex;

            /// <summary>
            /// Each bool marked I1 marshals as a single byte instead of the default four-byte BOOL,
            /// so the five flags take five bytes before the pointer field; dropping an attribute
            /// shifts every later offset.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool isCounterSignature;

            [MarshalAs(UnmanagedType.I1)]
            public bool verifyResult;

            [MarshalAs(UnmanagedType.I1)]
            public bool isAdvanced;

            [MarshalAs(UnmanagedType.I1)]
            public bool verifyCertificateResult;

            [MarshalAs(UnmanagedType.I1)]
            public bool isTimeStampIncluded;

            public IntPtr comment;
            public Filetime signatureTime;
            /// <summary>
            /// Pointer and byte-size pairs: copy with Marshal.Copy into a byte array of exactly
            /// rawSignerCertSize (or rawSignatureValueSize) bytes.
            /// </summary>
            public IntPtr rawSignerCert;
            public uint rawSignerCertSize;
            public IntPtr rawSignatureValue;
            public uint rawSignatureValueSize;
        }
        #endregion

        #region Upgrade Edc Enhanced

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct InfoForUpgrade
        {
            /// <summary>
            /// With CharSet.Auto the string fields marshal as native character-string pointers in
            /// the platform's default width. detachedEds carries no MarshalAs, so unlike the other
            /// structs' flags it marshals as a four-byte BOOL.
            /// </summary>
            public string inSignFileName;
            public uint signatureIndex;
            public string tempDataFileName;
            public bool detachedEds;
            public string detachedFileName;
            public string tspAdress;
            public string outFileName;
        }

        #endregion 
        #region Dvsc

        public enum DvscDataPresentType
        {
            /// <summary>
            /// DataPresentUnknown is 0, so a zero-initialised value reads as unknown.
            /// </summary>
            DataPresentUnknown,
            DataPresentFile,
            DataPresentBlob,
            DataPresentDetachedFile,
            DataPresentDetachedBlob
        }
        public enum SignatureType
        {
            /// <summary>
            /// Simple is 0 and therefore the default value.
            /// </summary>
            Simple,
            Advanced
        }
        #endregion
        #region Tsp

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct TspInfoStruct
        {
            public IntPtr type;
            public int version;
            public IntPtr policyOid;
            public IntPtr pbSerialNumber;
            public int cbSerialNumber;
            /// <summary>
            /// stampTime sits inline, and the 8-byte accuracyUsecs may be preceded by alignment
            /// padding, so the native definition must use the same field order.
            /// </summary>
            public Filetime stampTime;
            public long accuracyUsecs;
            public IntPtr pbCert;
            public int cbCert;

            [MarshalAs(UnmanagedType.I1)]
            public bool isSignCorrect;
        }

        public struct TspMessageImprintStruct
        {
            public IntPtr hashAlgorithm;
            public IntPtr hashedMessage;
            public int messageSize;
        }
        public struct ParseTspResponseInfoStruct
        {
            /// <summary>
            /// Holds only three pointers, so its size is three pointer widths, 24 bytes in a 64-bit
            /// process.
            /// </summary>
            public IntPtr tspRespStatusInfo;
            public IntPtr tspRespSignInfo;
            public IntPtr tspTokenInfo;
        }

        public struct TspTokenInfoStruct
        {
            public uint version;
            public IntPtr tspMessImprint;
            public IntPtr policyOid;
            public IntPtr pbSerialNumber;
            public uint cbSerialNumber;
            public Filetime stampTime;
            public long accuracyUsecs;
        }
        public struct TspRespSignInfoStruct
        {
            [MarshalAs(UnmanagedType.I1)]
            public bool isSignCorrect;
            public IntPtr pbTspCert;
            public uint cbTspCert;
            public IntPtr signError;
        }
        /// <summary>
        /// Values run 0 to 5 in declaration order; an int status field can be cast to this enum
        /// when it falls in that range.
        /// </summary>
        public enum PkiStatusFlags
        {
            PkiStatusGranted,
            PkiStatusGrantedWithMods,
            PkiStatusRejection,
            PkiStatusWaiting,
            PkiStatusRevocationWarning,
            PkiStatusRevocationNotification
        }
        public struct PkiStatusStruct
        {
            public int status;
            public uint statusStringCount;
            public IntPtr statusString;
        }
        /// <summary>
        /// Numbering has gaps (10 to 13, 18 to 24), so a raw failInfo integer such as 12 casts to
        /// an unnamed value; check with Enum.IsDefined before switching on it. The two negative
        /// members lie outside the non-negative range.
        /// </summary>
        public enum PkiFailureInfo
        {
            PkiFailureInfoBadAlg = 0,
            PkiFailureInfoBadMessageCheck = 1,
            PkiFailureInfoBadRequest = 2,
            PkiFailureInfoBadTime = 3,
            PkiFailureInfoBadCertId = 4,
            PkiFailureInfoBadDataFormat = 5,
            PkiFailureInfoWrongAuthority = 6,
            PkiFailureInfoIncorrectData = 7,
            PkiFailureInfoMissingTimeStamp = 8,
            PkiFailureInfoBadPop = 9,
            PkiFailureInfoTimeNotAvailable = 14,
            PkiFailureInfoUnacceptedPolicy = 15,
            PkiFailureInfoUnacceptedExtension = 16,
            PkiFailureInfoAddInfoNotAvailable = 17,
            PkiFailureInfoSystemFailure = 25,
            PkiFailureInfoGlobalERROR = -1,
            PkiFailureInfoNoERROR = -2
        }
        public struct TspRespStatusInfoStruct
        {
            public int status;
            public int statusStringCount;
            public IntPtr statusString;
            public int failInfo;
        }
        #endregion

        #region Ocsp
        /// <summary>
        /// Unlike the pb/cb order elsewhere, the byte counts here come before their pointers;
        /// reordering them would break the native layout.
        /// </summary>
        public struct OCSPInfoStruct
        {
            public int version;
            public Filetime ocspTime;
            public IntPtr responderInfo;
            public int cbVerifyCertSerialNumber;
            public IntPtr pbVerifyCertSerialNumber;
            public IntPtr certStatus;
            public int cbOCSPCert;
            public IntPtr pbOCSPCert;
        }
        /// <summary>
        /// 4 is skipped, so the numbering is not contiguous.
        /// </summary>
        public enum OcspResponseStatus
        {
            Successful = 0,
            MalformedRequest = 1,
            InternalError = 2,
            TryLater = 3,
            SigRequired = 5,
            Unauthorized = 6
        }
        /// <summary>
        /// Starts at 1, so default(OcspCertStatus) is 0 and matches no member.
        /// </summary>
        public enum OcspCertStatus
        {
            Good = 1,
            Revoked = 2,
            Unknown = 3
        }

        public struct OcspRequestInfoStruct
        {
            /// <summary>
            /// certsInfo addresses certsCount consecutive entries.
            /// </summary>
            public IntPtr certsInfo;
            public int certsCount;
            public IntPtr verifyInfo;
        }
        public struct VerifySignedOcspRequestInfo
        {
            public int status;
            public IntPtr requestorSignerCert;
            public int signerCertSize;
        }

        public struct OCSPProofInfoStruct
        {
            public IntPtr pOCSPVerifyStatus;
            public IntPtr pCertStatus;
        }

        #endregion

        #region Receit
        public struct ReceiptVerifyInfo
        {
            public IntPtr parseReceiptInfo;
            public IntPtr error;

            /// <summary>
            /// Three one-byte flags follow the two pointers, placed by the I1 attributes.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bManifestVarify;

            [MarshalAs(UnmanagedType.I1)]
            public bool bReceiptSignatureMath;

            [MarshalAs(UnmanagedType.I1)]
            public bool bReceiptSignatureCert;
        }


        public struct ParseReceiptInfo
        {
            public IntPtr receiptId;
            public IntPtr docId;
            public IntPtr reports;
            /// <summary>
            /// sizeOfReports gives the size that goes with the reports pointer.
            /// </summary>
            public uint sizeOfReports;
        }
        public struct ProvCertSignParamStruct
        {
            public IntPtr provName;
            public IntPtr hashOid;
            public IntPtr signOid;
        }


        #endregion

        #region RevokeCert

        /// <summary>
        /// RevokeStatusNothing is 0, so an unset certStatus reads as Nothing rather than Good.
        /// </summary>
        public enum RevokeStatus
        {
            RevokeStatusNothing,
            RevokeStatusGood,
            RevokeStatusRevoked,
            RevokeStatusUnknown
        }
        /// <summary>
        /// 7 is skipped between CertificateHold and RemoveFromCrl.
        /// </summary>
        public enum RevReason
        {
            CrlReasonUnspecified = 0,
            CrlReasonKeyCompromise = 1,
            CrlReasonCaCompromise = 2,
            CrlReasonAffiliationChanged = 3,
            CrlReasonSuperseded =4,
            CrlReasonCessationOfOperation =5,
            CrlReasonCertificateHold =6,
            CrlReasonRemoveFromCrl =8,
            CrlReasonPrivilegeWithdrawn =9,
            CrlReasonAaCompromise =10
        }
        public struct RevVerifyCertStatusStruct
        {
            /// <summary>
            /// An enum field without MarshalAs marshals as its underlying int, four bytes.
            /// </summary>
            public RevokeStatus certStatus;
            public IntPtr revokedInfo;
        }
        #endregion
        #endregion

        #region Enums
        public enum EdsFormat
        {
            /// <summary>
            /// Unknow is 0 and is what a zero-initialised value holds.
            /// </summary>
            Unknow,
            Cades,
            Xades
        }
        /// <summary>
        /// Each value is a bit mask for the key-usage bits; DigitalSignature is the highest bit of
        /// the first byte, 0x80, and DecipherOnly the highest bit of the second byte, 0x8000.
        /// </summary>
        public enum KeyUsageValue
        {
            /// <summary>
            /// The enum is not marked Flags, so cast before masking: a keyValue of 0xA0 tested with
            /// (keyValue &amp; (uint)KeyUsageValue.DigitalSignature) != 0 is true, and
            /// KeyEncipherment (0x20) is also set.
            /// </summary>
            DigitalSignature = 0x80,
            NonRepudiation = 0x40,
            KeyEncipherment = 0x20,
            DataEncipherment = 0x10,
            KeyAgreement = 0x8,
            KeyCertSign = 0x4,
            CRlSign = 0x2,
            EncipherOnly = 0x1,
            DecipherOnly = 0x8000
        }
        #endregion 
        #region Structures

        public struct TokenInfo
        {
            public IntPtr label;
            public IntPtr manufacturerID;
            public IntPtr model;
            public IntPtr serialNumber;
        }

        public struct KeyUsageStruct
        {
            /// <summary>
            /// Bits are tested against KeyUsageValue masks.
            /// </summary>
            public uint keyValue;

            [MarshalAs(UnmanagedType.I1)]
            public bool critical;
        }
        public struct EnhancedKeyUsageStruct
        {
            /// <summary>
            /// enhancedCount gives how many entries enhancedValue addresses.
            /// </summary>
            public uint enhancedCount;
            public IntPtr enhancedValue;

            [MarshalAs(UnmanagedType.I1)]
            public bool critical;
        }

        #endregion
        #region Native struct

        // Memory allocation flags

        public const uint LMEM_ZEROINIT = (uint) LocalMemoryFlags.LmemZeroinit;

        /// <summary>
        /// Tag of a DVCS target whose object the view describes (a CRL)
        /// </summary>
        public static class DvcsTargetEtcChainTag
        {
            /// <summary>
            /// Being const, the value is substituted where it is used, so CertEtcToken.Crl must
            /// itself be a compile-time constant.
            /// </summary>
            public const int OBJECT = CertEtcToken.Crl;
        }

        [Flags]
        public enum LocalMemoryFlags : uint
        {
            LmemFixed = 0x0000,
            LmemMoveable = 0x0002,
            LmemNocompact = 0x0010,
            LmemNodiscard = 0x0020,
            LmemZeroinit = 0x0040,
            LmemModify = 0x0080,
            LmemDiscardable = 0x0F00,
            /// <summary>
            /// 0x0F72 is the union of Discardable, Zeroinit, Nodiscard, Nocompact and Moveable;
            /// LmemModify (0x0080) is not part of it.
            /// </summary>
            LmemValidFlags = 0x0F72,
            LmemInvalidHandle = 0x8000,

            /// <summary>
            /// Lhnd is 0x0042; since LmemFixed is 0, Lptr equals LmemZeroinit, 0x0040, and
            /// Nonzerolptr is 0.
            /// </summary>
            Lhnd = LmemMoveable | LmemZeroinit,
            Lptr = LmemFixed | LmemZeroinit,

            // Old compatiblity
            Nonzerolhnd = LmemMoveable,
            /// <summary>
            /// A zero value prints as the first zero-valued name when formatted, since LmemFixed
            /// and Nonzerolptr share it.
            /// </summary>
            Nonzerolptr = LmemFixed
        }
        #endregion
    }
}

/*
 * Converts structures from a native library into managed objects, builds unmanaged request blocks
 * for it, and clears one flag on a serial port. Result classes such as ParseTspResponseInfo take a
 * marshaled struct and follow its pointer fields with Marshal.PtrToStructure into nested structs.
 * Those become TspRespStatusInfo, TspRespSignInfo and TspTokenInfo objects, with strings and byte
 * buffers copied into managed memory. Request structs such as CreateTspReqParam and CreateTspInfo
 * go the other way: their constructors allocate unmanaged copies of managed arguments, and Dispose
 * releases them. EdsException fills its error fields from the native error record. SerialPortFixer
 * opens a COM port, rewrites its DCB flags and closes the handle again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CYSAVEX.RALMEDEX.ClientCore.Class
{
    public partial class NATIVE
    {
        public partial class EdsException : Exception
        {
            /// <summary>
            /// Builds one text line per error. An optional system-error line comes first, then one
            /// line per entry of errorCode, in order. For example, with SystemErrorCode 0 and
            /// errorCode {5, 7}, the result holds two lines. A null errorCode throws from the
            /// foreach.
            /// </summary>
            public string[] ArrayGetErrors(int[] errorCode)
            {
                List<string> errorLines = new List<string>();
                // A SystemErrorCode of zero adds no system line, so the result can be empty when
                // errorCode is also empty.
                if (SystemErrorCode > 0)
                {
                    // CRLF pairs are removed so the native description stays on one line inside
                    // the composed message.
                    errorLines.Add($"Системный код ошибки: {SystemErrorCode}\n Описание: {SystemErrorText.Replace("\r\n", string.Empty)}\n");
                }
                foreach (int code in errorCode)
                {
                    // Each lookup is guarded separately, so a code that makes the native lookup or
                    // the string conversion throw still produces a line and does not stop the
                    // remaining codes.
                    try
                    {
                        errorLines.Add($"{Common.CORE_Static.PtrToStringAuto(GetBHCysaVexErrorString((uint) code))}\n");
                    }
                    catch
                    {
                        // This fallback line has no trailing newline, unlike the lines built from
                        // lookups.
                        errorLines.Add($"{code} Код ошибки не имеет расшифровки");
                    }
                }
                return errorLines.ToArray();
            }

            /// <summary>
            /// Pulls the latest error record from the native side into SystemErrorCode,
            /// SystemErrorText and BhCysaVexErrorCode, copying each native buffer before releasing
            /// it.
            /// </summary>
            public void SetBhError()
            {
                BhErrorInfo bhErrorInfo;
                GetBHErrorInfo(out bhErrorInfo);
                SystemErrorCode = bhErrorInfo.systemErrorCode;
                // A null text pointer leaves SystemErrorText as it was, while SystemErrorCode is
                // always overwritten.
                if (IntPtr.Zero != bhErrorInfo.systemErrorText)
                {
                    SystemErrorText = Common.CORE_Static.PtrToStringAuto(bhErrorInfo.systemErrorText);
                    // The text is converted to a managed string first, so freeing the native
                    // buffer afterwards does not affect SystemErrorText.
                    FreePtrMemory(bhErrorInfo.systemErrorText);
                }
                if (IntPtr.Zero != bhErrorInfo.bhCysaVexErrorCode)
                {
                    // The count comes from the native structure; a null code pointer leaves
                    // BhCysaVexErrorCode unchanged.
                    BhCysaVexErrorCode = new int[bhErrorInfo.countBHCysaVexError];
                    // The codes are copied into the managed array before FreePtrMemory runs, so
                    // the array stays valid once the native block is released.
                    Marshal.Copy(bhErrorInfo.bhCysaVexErrorCode, BhCysaVexErrorCode, 0, (int) bhErrorInfo.countBHCysaVexError);
                    FreePtrMemory(bhErrorInfo.bhCysaVexErrorCode);
                }
            }
        }

        /// <summary>
        /// Settings for using a PKCS device, made up of a slot number, a use flag and the list of
        /// candidate devices. The constructor does not create DevicePath, so it stays null until it
        /// is assigned.
        /// </summary>
        public class PkcspParams
        {
            public class PkcsDevice
            {
                public int Id { get; set; }

                public string Path { get; set; }

                public bool IsActive { get; set; }

                /// <summary>
                /// Returns Path, so a device without a path shows as null text.
                /// </summary>
                public override string ToString()
                {
                    return Path;
                }
            }

            public int Slot { get; set; }

            public bool IsUsePkcs { get; set; }

            public List<PkcsDevice> DevicePath { get; set; }
        }

        public class TokenInfoClass
        {
            /// <summary>
            /// Copies the token's text fields as ANSI strings. Any field whose pointer is null
            /// stays null. DllPath is not set here and has to be assigned by the caller afterwards.
            /// </summary>
            public TokenInfoClass(TokenInfo tInfo, int slotNum)
            {
                if (IntPtr.Zero != tInfo.label)
                {
                    Label = Marshal.PtrToStringAnsi(tInfo.label);
                }
                if (IntPtr.Zero != tInfo.manufacturerID)
                {
                    ManufacturerId = Marshal.PtrToStringAnsi(tInfo.manufacturerID);
                }
                if (IntPtr.Zero != tInfo.model)
                {
                    Model = Marshal.PtrToStringAnsi(tInfo.model);
                }
                if (IntPtr.Zero != tInfo.serialNumber)
                {
                    SerialNumber = Marshal.PtrToStringAnsi(tInfo.serialNumber);
                }
                Slot = slotNum;
            }

            /// <summary>
            /// XORs the hashes of the four text fields, with a null field counting as 0. Slot and
            /// DllPath do not take part, so the same token seen in two slots hashes the same.
            /// Because XOR cancels equal values, a Label equal to Model leaves only the
            /// ManufacturerId and SerialNumber hashes.
            /// </summary>
            public override int GetHashCode()
            {
                int labelHash = Label?.GetHashCode() ?? 0;
                int manufacturerIdHash = ManufacturerId?.GetHashCode() ?? 0;
                int modelHash = Model?.GetHashCode() ?? 0;
                int serialNumberHash = SerialNumber?.GetHashCode() ?? 0;
                return labelHash ^ manufacturerIdHash ^ modelHash ^ serialNumberHash;
            }

            public string Label { get; }

            public string ManufacturerId { get; }

            public string Model { get; }

            public string SerialNumber { get; }

            public int Slot { get; }

            public string DllPath { get; set; }

            /// <summary>
            /// The text shows manufacturer, model and slot. For example, ManufacturerId "A", Model
            /// "B" and Slot 2 give "A B Слот 2".
            /// </summary>
            public override string ToString()
            {
                return $"{ManufacturerId} {Model} Слот {Slot}";
            }
        }

        /// <summary>
        /// Three string pointers handed to native code. A null or empty argument leaves its field
        /// as IntPtr.Zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DeviceInfo
        {
            public IntPtr cryptoProvName;

            public IntPtr keyContainerName;

            public IntPtr pinCode;

            public DeviceInfo(string cryptoProvName, string keyContainerName, string pinCode)
            {
                // Assigning default first satisfies definite assignment in a struct constructor
                // and zeroes every field that the checks below skip.
                this = default(DeviceInfo);
                if (!string.IsNullOrEmpty(cryptoProvName))
                {
                    // The terminator is appended explicitly before conversion, so the native side
                    // receives a NUL-terminated string.
                    this.cryptoProvName = Common.CORE_Static.GetPtr(cryptoProvName + "\0");
                }
                if (!string.IsNullOrEmpty(keyContainerName))
                {
                    this.keyContainerName = Common.CORE_Static.GetPtr(keyContainerName + "\0");
                }
                if (!string.IsNullOrEmpty(pinCode))
                {
                    this.pinCode = Common.CORE_Static.GetPtr(pinCode + "\0");
                }
            }
        }


        /// <summary>
        /// Opens a COM port, rewrites its DCB flags through a read-modify-write, and closes the
        /// handle. Execute performs the whole sequence in one call.
        /// </summary>
        public class SerialPortFixer : IDisposable
        {
            /// <summary>
            /// Names the DCB bit position that InitializeDcb clears. The mask used there is written
            /// as a literal rather than built from this value.
            /// </summary>
            private const int DcbFlagAbortOnError = 14;

            /// <summary>
            /// Both comm-state loops give GetCommState or SetCommState up to this many attempts
            /// before throwing.
            /// </summary>
            private const int CommStateRetries = 10;

            /// <summary>
            /// Holds the port handle for the lifetime of the instance. It is set before
            /// InitializeDcb runs, because the comm-state helpers read it, and it is nulled on
            /// close.
            /// </summary>
            private SafeFileHandle _mHandle;

            /// <summary>
            /// The constructor does all of the work. The empty using block only ensures that
            /// Dispose closes the port handle, even when the constructor has already succeeded.
            /// </summary>
            public static void Execute(string portName)
            {
                using (new SerialPortFixer(portName))
                {
                }
            }

            /// <summary>
            /// Setting the handle to null after closing makes a repeated Dispose call do nothing.
            /// </summary>
            public void Dispose()
            {
                if (_mHandle != null)
                {
                    _mHandle.Close();
                    _mHandle = null;
                }
            }

            /// <summary>
            /// Reads the current DCB, changes only Flags, and writes the whole block back. The
            /// read-only fields therefore return to the port exactly as GetCommState reported them.
            /// </summary>
            private void InitializeDcb()
            {
                Dcb lpDcb = default(Dcb);
                GetCommStateNative(ref lpDcb);
                // Clears the bit at mask 0x4000 (bit 14, the DCB abort-on-error position
                // named by DcbFlagAbortOnError); 4294950911 is 0xFFFFBFFF. Every other flag read
                // back from the port is written back unchanged.
                lpDcb.Flags &= 4294950911u;
                SetCommStateNative(ref lpDcb);
            }

            /// <summary>
            /// Returns the system text for a Win32 error code through a 512-character buffer. When
            /// FormatMessage returns 0 characters, the fixed text "Unknown Error" is returned
            /// instead.
            /// </summary>
            private static string GetMessage(int errorCode)
            {
                StringBuilder messageBuffer = new StringBuilder(512);
                if (FormatMessage(12800, new HandleRef(null, IntPtr.Zero), errorCode, 0, messageBuffer, messageBuffer.Capacity, IntPtr.Zero) == 0)
                {
                    return "Unknown Error";
                }
                return messageBuffer.ToString();
            }

            /// <summary>
            /// ORs the error code into the constant. For example, code 5 gives -2147024891, because
            /// the constant's low 16 bits are zero.
            /// </summary>
            private static int MakeHrFromErrorCode(int errorCode)
            {
                return -2147024896 | errorCode;
            }

            /// <summary>
            /// Always throws. The IOException carries the formatted message and the HRESULT derived
            /// from the last Win32 error.
            /// </summary>
            private static void WinIoError()
            {
                int lastWin32Error = Marshal.GetLastWin32Error();
                throw new IOException(GetMessage(lastWin32Error), MakeHrFromErrorCode(lastWin32Error));
            }

            /// <summary>
            /// On each attempt, pending comm errors are cleared first, then the state is read.
            /// Success ends the loop. A failed ClearCommError throws at once, and a GetCommState
            /// failure throws only on the tenth attempt.
            /// </summary>
            private void GetCommStateNative(ref Dcb lpDcb)
            {
                int lpErrors = 0;
                Comstat lpStat = default(Comstat);
                for (int i = 0; i < CommStateRetries; i++)
                {
                    if (!ClearCommError(_mHandle, ref lpErrors, ref lpStat))
                    {
                        WinIoError();
                    }
                    if (GetCommState(_mHandle, ref lpDcb))
                    {
                        break;
                    }
                    if (i == CommStateRetries - 1)
                    {
                        WinIoError();
                    }
                }
            }

            /// <summary>
            /// Mirrors GetCommStateNative, with SetCommState as the call that is retried.
            /// </summary>
            private void SetCommStateNative(ref Dcb lpDcb)
            {
                int lpErrors = 0;
                Comstat lpStat = default(Comstat);
                for (int i = 0; i < CommStateRetries; i++)
                {
                    if (!ClearCommError(_mHandle, ref lpErrors, ref lpStat))
                    {
                        WinIoError();
                    }
                    if (SetCommState(_mHandle, ref lpDcb))
                    {
                        break;
                    }
                    if (i == CommStateRetries - 1)
                    {
                        WinIoError();
                    }
                }
            }

            private SerialPortFixer(string portName)
            {
                // Only names beginning with COM, compared without case, pass this check, so "com3"
                // is accepted and "LPT1" or null is rejected.
                if (portName == null || !portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("Invalid Serial Port", "portName");
                }
                // The device namespace prefix is prepended to the name, so "COM3" is opened as
                // \\.\COM3.
                SafeFileHandle portHandle = CreateFile("\\\\.\\" + portName, -1073741824, 0, IntPtr.Zero, 3, 1073741824, IntPtr.Zero);
                if (portHandle.IsInvalid)
                {
                    WinIoError();
                }
                try
                {
                    // Only the two accepted file type values get past this point. Any other type
                    // throws, and the catch below closes the handle.
                    int fileType = GetFileType(portHandle);
                    if (fileType != 2 && fileType != 0)
                    {
                        throw new ArgumentException("Invalid Serial Port", "portName");
                    }
                    // The handle is stored before InitializeDcb because GetCommStateNative and
                    // SetCommStateNative use _mHandle and not the local variable.
                    _mHandle = portHandle;
                    InitializeDcb();
                }
                catch
                {
                    // When a step fails inside the constructor, the caller never receives an
                    // instance to dispose, so the handle is closed here before the exception is
                    // rethrown.
                    portHandle.Close();
                    _mHandle = null;
                    throw;
                }
            }
        }

        public class TspRespStatusInfo
        {
            /// <summary>
            /// Copies the status and fail codes, and converts the array of statusStringCount string
            /// pointers into a list. When the count is zero or the array pointer is null,
            /// StatusString stays null rather than becoming an empty list.
            /// </summary>
            public TspRespStatusInfo(TspRespStatusInfoStruct tspStatusInfoStruct)
            {
                Status = tspStatusInfoStruct.status;
                if (tspStatusInfoStruct.statusStringCount != 0 && tspStatusInfoStruct.statusString != IntPtr.Zero)
                {
                    IntPtr[] statusStringPtrs = new IntPtr[tspStatusInfoStruct.statusStringCount];
                    // The native array holds pointers, so those are copied first and each one is
                    // then converted to a string.
                    Marshal.Copy(tspStatusInfoStruct.statusString, statusStringPtrs, 0, tspStatusInfoStruct.statusStringCount);
                    StatusString = new List<string>();
                    for (int i = 0; i < statusStringPtrs.Length; i++)
                    {
                        IntPtr statusStringPtr = statusStringPtrs[i];
                        StatusString.Add(Common.CORE_Static.PtrToStringAuto(statusStringPtr));
                    }
                }
                FailInfo = tspStatusInfoStruct.failInfo;
            }

            public int Status { get; }

            public List<string> StatusString { get; }

            public int FailInfo { get; }
        }

        public class TspRespSignInfo
        {
            public EdsException SignException;

            /// <summary>
            /// Copies the certificate bytes only when both the pointer and the length are non-zero.
            /// A non-null signError is read as a BhErrorInfo and wrapped in SignException, which
            /// stays null when no error is reported.
            /// </summary>
            public TspRespSignInfo(TspRespSignInfoStruct tspRespSignInfo)
            {
                if (tspRespSignInfo.pbTspCert != IntPtr.Zero && tspRespSignInfo.cbTspCert != 0)
                {
                    TspCert = new byte[tspRespSignInfo.cbTspCert];
                    // cbTspCert is a uint cast to int, so it has to stay within int range for
                    // Marshal.Copy.
                    Marshal.Copy(tspRespSignInfo.pbTspCert, TspCert, 0, (int) tspRespSignInfo.cbTspCert);
                }
                IsSignCorrect = tspRespSignInfo.isSignCorrect;
                if (tspRespSignInfo.signError != IntPtr.Zero)
                {
                    BhErrorInfo error = (BhErrorInfo) Marshal.PtrToStructure(tspRespSignInfo.signError, typeof(BhErrorInfo));
                    SignException = new EdsException(error);
                }
            }

            public bool IsSignCorrect { get; }

            public byte[] TspCert { get; }
        }

        public class TspMessageImprint
        {
            /// <summary>
            /// HashAlgorithm starts as an empty string rather than null when no pointer is given.
            /// HashedMessage stays null unless both the size and the pointer are non-zero.
            /// </summary>
            public TspMessageImprint(TspMessageImprintStruct tspMessageImprintStruct)
            {
                HashAlgorithm = string.Empty;
                HashedMessage = null;
                if (tspMessageImprintStruct.hashAlgorithm != IntPtr.Zero)
                {
                    HashAlgorithm = Marshal.PtrToStringAnsi(tspMessageImprintStruct.hashAlgorithm);
                }
                if (tspMessageImprintStruct.messageSize != 0 && tspMessageImprintStruct.hashedMessage != IntPtr.Zero)
                {
                    HashedMessage = new byte[tspMessageImprintStruct.messageSize];
                    Marshal.Copy(tspMessageImprintStruct.hashedMessage, HashedMessage, 0, tspMessageImprintStruct.messageSize);
                }
            }

            public string HashAlgorithm { get; }

            public byte[] HashedMessage { get; }
        }

        public class TspTokenInfo
        {
            /// <summary>
            /// Builds the token fields from the native struct, following the nested imprint pointer
            /// into a TspMessageImprint. Any null pointer leaves its property null.
            /// </summary>
            public TspTokenInfo(TspTokenInfoStruct tspInfoStruct)
            {
                Version = (int) tspInfoStruct.version;
                if (tspInfoStruct.tspMessImprint != IntPtr.Zero)
                {
                    TspMessageImprintStruct tspMessageImprintStruct = (TspMessageImprintStruct) Marshal.PtrToStructure(tspInfoStruct.tspMessImprint, typeof(TspMessageImprintStruct));
                    TspMessageImprint = new TspMessageImprint(tspMessageImprintStruct);
                }
                if (tspInfoStruct.policyOid != IntPtr.Zero)
                {
                    PolicyOid = Marshal.PtrToStringAnsi(tspInfoStruct.policyOid);
                }
                if (tspInfoStruct.pbSerialNumber != IntPtr.Zero && tspInfoStruct.cbSerialNumber != 0)
                {
                    byte[] serialNumberBytes = new byte[tspInfoStruct.cbSerialNumber];
                    Marshal.Copy(tspInfoStruct.pbSerialNumber, serialNumberBytes, 0, (int) tspInfoStruct.cbSerialNumber);
                    // The hex form drops BitConverter's dashes. For example, bytes {0x0A, 0x1B}
                    // become "0A1B".
                    SerialNumber = BitConverter.ToString(serialNumberBytes).Replace("-", string.Empty);
                }
                // Rebuilds the 64-bit FILETIME from its halves. For example, High 1 and Low 2 give
                // 4294967298. A High value of 0x80000000 or more makes the long negative, and
                // FromFileTimeUtc rejects that with ArgumentOutOfRangeException.
                long fileTime = ((long) tspInfoStruct.stampTime.HighDateTime << 32) + tspInfoStruct.stampTime.LowDateTime;
                StampTime = DateTime.FromFileTimeUtc(fileTime);
                AccuracyUsecs = tspInfoStruct.accuracyUsecs;
            }

            public int Version { get; }

            public string PolicyOid { get; }

            public string SerialNumber { get; }

            public DateTime StampTime { get; }

            public long AccuracyUsecs { get; }

            public TspMessageImprint TspMessageImprint { get; }
        }
        public class ParseTspResponseInfo
        {
            /// <summary>
            /// Each of the three nested blocks is optional and is converted independently, so any
            /// mix of the three properties can be null.
            /// </summary>
            public ParseTspResponseInfo(ParseTspResponseInfoStruct parseTspRespInfoStr)
            {
                if (parseTspRespInfoStr.tspRespStatusInfo != IntPtr.Zero)
                {
                    TspRespStatusInfoStruct tspStatusInfoStruct = (TspRespStatusInfoStruct) Marshal.PtrToStructure(parseTspRespInfoStr.tspRespStatusInfo, typeof(TspRespStatusInfoStruct));
                    TspRespStatusInfo = new TspRespStatusInfo(tspStatusInfoStruct);
                }
                if (parseTspRespInfoStr.tspRespSignInfo != IntPtr.Zero)
                {
                    TspRespSignInfoStruct tspRespSignInfo = (TspRespSignInfoStruct) Marshal.PtrToStructure(parseTspRespInfoStr.tspRespSignInfo, typeof(TspRespSignInfoStruct));
                    TspRespSignInfo = new TspRespSignInfo(tspRespSignInfo);
                }
                if (parseTspRespInfoStr.tspTokenInfo != IntPtr.Zero)
                {
                    TspTokenInfoStruct tspInfoStruct = (TspTokenInfoStruct) Marshal.PtrToStructure(parseTspRespInfoStr.tspTokenInfo, typeof(TspTokenInfoStruct));
                    TspTokenInfo = new TspTokenInfo(tspInfoStruct);
                }
            }

            public TspRespStatusInfo TspRespStatusInfo { get; }

            public TspRespSignInfo TspRespSignInfo { get; }

            public TspTokenInfo TspTokenInfo { get; }
        }

        public class TspInfo
        {
            /// <summary>
            /// Returns null when the native call reports failure or returns a null pointer.
            /// Otherwise the managed object is built from the native struct before FreeCertExtInfo
            /// releases that block, since the struct's pointer fields refer to native data.
            /// </summary>
            private static CertificateExtendedInfo FormatTspCertInfo(byte[] pbCert, uint cbCert)
            {
                CertificateExtendedInfo result = null;
                IntPtr certExtInfoPtr = IntPtr.Zero;
                if (!GetCertificateExtendedInfo(pbCert, cbCert, ref certExtInfoPtr))
                {
                    return null;
                }
                if (certExtInfoPtr != IntPtr.Zero)
                {
                    result = new CertificateExtendedInfo((CertificateExtendedInfoStruct) Marshal.PtrToStructure(certExtInfoPtr, typeof(CertificateExtendedInfoStruct)));
                    FreeCertExtInfo(ref certExtInfoPtr);
                }
                return result;
            }

            /// <summary>
            /// Follows the same pattern as TspTokenInfo, with the same serial-number hex form and
            /// FILETIME reassembly. In addition, it copies the signature flag and decodes the
            /// embedded certificate through FormatTspCertInfo.
            /// </summary>
            public TspInfo(TspInfoStruct tspInfoStruct)
            {
                Version = tspInfoStruct.version;
                if (tspInfoStruct.policyOid != IntPtr.Zero)
                {
                    PolicyOid = Marshal.PtrToStringAnsi(tspInfoStruct.policyOid);
                }
                if (tspInfoStruct.pbSerialNumber != IntPtr.Zero && tspInfoStruct.cbSerialNumber != 0)
                {
                    byte[] serialNumberBytes = new byte[tspInfoStruct.cbSerialNumber];
                    Marshal.Copy(tspInfoStruct.pbSerialNumber, serialNumberBytes, 0, tspInfoStruct.cbSerialNumber);
                    SerialNumber = BitConverter.ToString(serialNumberBytes).Replace("-", string.Empty);
                }
                long fileTime = ((long) tspInfoStruct.stampTime.HighDateTime << 32) + tspInfoStruct.stampTime.LowDateTime;
                StampTime = DateTime.FromFileTimeUtc(fileTime);
                AccuracyUsecs = tspInfoStruct.accuracyUsecs;
                IsSignCorrect = tspInfoStruct.isSignCorrect;
                if (tspInfoStruct.pbCert != IntPtr.Zero && tspInfoStruct.cbCert != 0)
                {
                    byte[] certBytes = new byte[tspInfoStruct.cbCert];
                    Marshal.Copy(tspInfoStruct.pbCert, certBytes, 0, tspInfoStruct.cbCert);
                    // TspCertInfo is null when no certificate bytes are present or when the
                    // certificate cannot be decoded.
                    TspCertInfo = FormatTspCertInfo(certBytes, (uint) tspInfoStruct.cbCert);
                }
            }

            public int Version { get; }

            public string PolicyOid { get; }

            public string SerialNumber { get; }

            public DateTime StampTime { get; }

            public long AccuracyUsecs { get; }

            public CertificateExtendedInfo TspCertInfo { get; }

            public bool IsSignCorrect { get; }
        }

        /// <summary>
        /// Request block passed to native code. Its pointers are allocated in the constructor and
        /// released by Dispose. As a struct, every copy carries the same pointers, so only one copy
        /// should be disposed.
        /// </summary>
        public struct CreateTspReqParam : IDisposable
        {
            public IntPtr hashOid;

            public IntPtr pbNonce;

            public uint cbNonce;

            [MarshalAs(UnmanagedType.I1)]
            public bool tspCertReq;

            public IntPtr reqPolicy;

            public CreateTspReqParam(string hashOid, byte[] nonce, bool tspCertReq, string reqPolicy)
            {
                this = default(CreateTspReqParam);
                if (!string.IsNullOrEmpty(hashOid))
                {
                    this.hashOid = Common.CORE_Static.GetPtrAnsi(hashOid);
                }
                // A null nonce leaves pbNonce zero and cbNonce 0. Any other array is copied into a
                // new unmanaged buffer of exactly its length.
                if (nonce != null)
                {
                    cbNonce = (uint) nonce.Length;
                    pbNonce = Marshal.AllocHGlobal((int) cbNonce);
                    Marshal.Copy(nonce, 0, pbNonce, (int) cbNonce);
                }
                this.tspCertReq = tspCertReq;
                if (!string.IsNullOrEmpty(reqPolicy))
                {
                    this.reqPolicy = Common.CORE_Static.GetPtrAnsi(reqPolicy);
                }
            }

            public void Dispose()
            {
                if (IntPtr.Zero != hashOid)
                {
                    Marshal.FreeHGlobal(hashOid);
                }
                if (IntPtr.Zero != pbNonce)
                {
                    Marshal.FreeHGlobal(pbNonce);
                }
                if (IntPtr.Zero != reqPolicy)
                {
                    Marshal.FreeHGlobal(reqPolicy);
                }
            }
        }

        /// <summary>
        /// Request block for creating a timestamp. The constructor allocates unmanaged copies of
        /// its arguments, and Dispose frees each one. Copies of the struct share those pointers, so
        /// only one copy should be disposed.
        /// </summary>
        public struct CreateTspInfo : IDisposable
        {
            public IntPtr policyOid;

            public IntPtr pbSerialNumber;

            public int cbSerialNumber;

            public Filetime stampTime;

            public long accuracyUsecs;

            public int supportHashAlgsCount;

            public IntPtr supportHashAlgs;

            public IntPtr pbCert;

            public int cbCert;

            public IntPtr pinCode;

            public void Dispose()
            {
                if (IntPtr.Zero != policyOid)
                {
                    Marshal.FreeHGlobal(policyOid);
                }
                if (IntPtr.Zero != pbSerialNumber)
                {
                    Marshal.FreeHGlobal(pbSerialNumber);
                }
                // The array is freed in two steps. Each string pointer is read back and freed, and
                // then the pointer array itself is freed, so supportHashAlgsCount must still match
                // the length that was allocated.
                if (IntPtr.Zero != supportHashAlgs)
                {
                    IntPtr[] hashAlgPtrs = new IntPtr[supportHashAlgsCount];
                    Marshal.Copy(supportHashAlgs, hashAlgPtrs, 0, supportHashAlgsCount);
                    for (int i = 0; i < supportHashAlgsCount; i++)
                    {
                        if (IntPtr.Zero != hashAlgPtrs[i])
                        {
                            Marshal.FreeHGlobal(hashAlgPtrs[i]);
                        }
                    }
                    Marshal.FreeHGlobal(supportHashAlgs);
                }
                if (IntPtr.Zero != pbCert)
                {
                    Marshal.FreeHGlobal(pbCert);
                }
                if (IntPtr.Zero != pinCode)
                {
                    Marshal.FreeHGlobal(pinCode);
                }
            }

            /// <summary>
            /// hashAlgs must not be null, because Count is read directly. An empty list leaves
            /// supportHashAlgs zero and the count 0.
            /// </summary>
            public CreateTspInfo(string policyOid, byte[] serialNumber, DateTime stampTime, long accuracyUsecs, List<string> hashAlgs, byte[] tspCert, string pinCode)
            {
                this = default(CreateTspInfo);
                if (!string.IsNullOrEmpty(policyOid))
                {
                    this.policyOid = Common.CORE_Static.GetPtrAnsi(policyOid + "\0");
                }
                if (serialNumber != null)
                {
                    cbSerialNumber = serialNumber.Length;
                    pbSerialNumber = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)) * serialNumber.Length);
                    Marshal.Copy(serialNumber, 0, pbSerialNumber, serialNumber.Length);
                }
                this.stampTime = default(Filetime);
                // ToFileTimeUtc converts the DateTime to UTC ticks since 1601 and throws for dates
                // before that year.
                long fileTimeUtc = stampTime.ToFileTimeUtc();
                // Splits the 64-bit value into halves. For example, 0x0000000100000002 gives Low 2
                // and High 1, which is the reverse of the reassembly in TspInfo.
                this.stampTime.LowDateTime = (uint) (fileTimeUtc & 0xFFFFFFFFu);
                this.stampTime.HighDateTime = (uint) (fileTimeUtc >> 32);
                this.accuracyUsecs = accuracyUsecs;
                if (hashAlgs.Count > 0)
                {
                    supportHashAlgsCount = hashAlgs.Count;
                    IntPtr[] hashAlgPtrs = new IntPtr[supportHashAlgsCount];
                    for (int i = 0; i < hashAlgs.Count; i++)
                    {
                        hashAlgPtrs[i] = Common.CORE_Static.GetPtrAnsi(hashAlgs[i] + "\0");
                    }
                    // Marshal.SizeOf of an IntPtr is the pointer size, so three algorithms need 24
                    // bytes in a 64-bit process.
                    this.supportHashAlgs = Marshal.AllocHGlobal(Marshal.SizeOf(this.supportHashAlgs) * hashAlgPtrs.Length);
                    Marshal.Copy(hashAlgPtrs, 0, this.supportHashAlgs, hashAlgPtrs.Length);
                }
                if (tspCert != null)
                {
                    cbCert = tspCert.Length;
                    pbCert = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(byte)) * tspCert.Length);
                    Marshal.Copy(tspCert, 0, pbCert, tspCert.Length);
                }
                if (!string.IsNullOrEmpty(pinCode))
                {
                    // The PIN goes through GetPtr, while the other strings in this struct use
                    // GetPtrAnsi.
                    this.pinCode = Common.CORE_Static.GetPtr(pinCode + "\0");
                }
            }
        }

        public enum AlgType
        {
            Sign = 1,
            Hash = 3
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct BhAttribute
        {
            public IntPtr attrType;

            public uint attrSize;

            public IntPtr attrBuf;
        }

        /// <summary>
        /// Error record read by SetBhError. countBHCysaVexError gives the number of ints at
        /// bhCysaVexErrorCode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct BhErrorInfo
        {
            public uint systemErrorCode;

            public IntPtr systemErrorText;

            public IntPtr bhCysaVexErrorCode;

            public uint countBHCysaVexError;
        }

        public struct CRLProofInfoStruct
        {
            public IntPtr pCrlVerifyStatus;

            public IntPtr pCertRevVerifyInfo;
        }

        public struct Cert
        {
            public IntPtr pbData;

            public uint size;
        }

        /// <summary>
        /// Bit flags that can be combined. The value 0x10 has no member.
        /// </summary>
        [Flags]
        public enum CertAnalyseFlags
        {
            GetChain = 1,
            GetExtensions = 2,
            GetSignParam = 4,
            CheckByOcsp = 8,
            CheckByCrl = 0x20,
            SilentMode = 0x40,
            CheckByQualify = 0x80,
            QualifyGreen = 0x100,
            QualifyYellow = 0x200
        }

        public struct CertBlobStruct
        {
            public uint cbCert;

            public IntPtr pbCert;
        }

        public struct CertIdHashValues
        {
            public IntPtr pbNameHash;

            public int cbNameHash;

            public IntPtr pbKeyHash;

            public int cbKeyHash;
        }

        public struct CertList
        {
            public IntPtr list;

            public uint length;
        }

        public struct CertProofInfoStruct
        {
            public IntPtr crlProofInfo;

            public IntPtr ocspProofInfo;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CertRdnOtherDataStruct
        {
            public IntPtr type;

            public IntPtr data;
        }

        public struct CertRevokedInfoStruct
        {
            public Filetime ftRevokationDate;

            public uint revokeReason;
        }

        public struct CertSignParamStruct
        {
            public IntPtr getSignParamStatus;

            public IntPtr provSignParam;
        }

        public struct CertificateAnalyseInfoStruct
        {
            public IntPtr certChain;

            public IntPtr certProofInfo;

            public IntPtr extensions;

            public IntPtr signParam;
        }

        public struct CertificateChainStruct
        {
            public uint certChainLen;

            public IntPtr chainElements;

            public uint errorStringCount;

            public IntPtr chainErrorStrings;

            /// <summary>
            /// Marshaled as a one-byte boolean, matching the I1 field in CreateTspReqParam.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool isChainCorrect;
        }

        public struct CertificateExtendedInfoStruct
        {
            public int version;

            public IntPtr pbSerialNumber;

            public int cbSerialNumber;

            public IntPtr certSignAlgOid;

            public IntPtr issuerInfo;

            public IntPtr subjectInfo;

            public Filetime effectiveDate;

            public Filetime expiryDate;

            public IntPtr keyAlgOid;

            public IntPtr pbPublicKey;

            public int cbPublicKey;

            public IntPtr pbCertEncode;

            public int cbCertEncode;
        }

        public struct ChainElementInfo
        {
            public uint cbCert;

            public IntPtr pbCert;

            public uint errorCode;
        }

        public struct Comstat
        {
            public readonly uint Flags;

            public readonly uint cbInQue;

            public readonly uint cbOutQue;
        }

        public struct CpAlgInfo
        {
            public IntPtr algOID;

            public int algID;

            public int algType;

            public int dwDefaultLen;

            public int dwMinLen;

            public int dwMaxLen;

            public IntPtr szName;

            public IntPtr szLongName;

            public enum enumCP_ALG_INFO_TYPE
            {
                cpAlgInfoTypeKeyWithParams = 4,
                cpAlgInfoTypeSignWithParams = 5
            }
        }

        /// <summary>
        /// Bit flags. CMSG_DETACHED_FLAG is an alias of DetachedEds, with the same value 1.
        /// </summary>
        [Flags]
        public enum CreateEdsFlags
        {
            DetachedEds = 1,
            IncludeTimeStamp = 2,
            CoordinationPut = 4,
            AddEds = 8,
            NotStream = 0x20,
            DataOutput = 0x40,
            IncludeCert = 0x80,
            CMSG_DETACHED_FLAG = DetachedEds,
            CRYPT_MESSAGE_KEYID_SIGNER_FLAG = 0x100,
            /// <summary>
            /// Because this member is 0, HasFlag on it returns true for every value, and ORing it
            /// into a combination changes nothing.
            /// </summary>
            CRYPT_MESSAGE_BARE_CONTENT_OID = 0
        }

        /// <summary>
        /// Revoked is 0, so an unassigned CrlCertStatus reads as Revoked rather than Good.
        /// </summary>
        public enum CrlCertStatus
        {
            Good = 1,
            Revoked = 0
        }

        public struct CrlInfoStruct
        {
            public int version;

            public IntPtr issuerInfo;

            public Filetime effectiveDate;

            public Filetime expiryDate;

            public int revokedCertificateCount;

            public IntPtr revokedCertificate;

            public IntPtr crlEncodedPtr;

            public uint crlEncodedSize;
        }

        /// <summary>
        /// Implicit values: Full 0, Both 1, Delta 2.
        /// </summary>
        public enum CrlType
        {
            Full,
            Both,
            Delta
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CryptoProvParam
        {
            public uint provType;

            public uint containerCount;

            public IntPtr containerNames;

            public uint algCount;

            public IntPtr algInfo;
        }

        /// <summary>
        /// Laid out in the field order of the Win32 DCB. Only Flags can be written from managed
        /// code. The other fields keep the values GetCommState filled in and are sent back
        /// unchanged by SetCommState.
        /// </summary>
        public struct Dcb
        {
            public readonly uint DCBlength;

            public readonly uint BaudRate;

            public uint Flags;

            public readonly ushort wReserved;

            public readonly ushort XonLim;

            public readonly ushort XoffLim;

            public readonly byte ByteSize;

            public readonly byte Parity;

            public readonly byte StopBits;

            public readonly byte XonChar;

            public readonly byte XoffChar;

            public readonly byte ErrorChar;

            public readonly byte EofChar;

            public readonly byte EvtChar;

            public readonly ushort wReserved1;
        }

        /// <summary>
        /// Values run from 1 upward: Cpd 1, Vsd 2, Vpkc 3, Ccpd 4, Resign 5.
        /// </summary>
        public enum DvcServiceType
        {
            Cpd = 1,
            Vsd,
            Vpkc,
            Ccpd,
            Resign
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DvcsCertEtcTokenStruct
        {
            public int type;

            public IntPtr tokenStruct;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DvcsErrorInfoStruct
        {
            public IntPtr errorStatusInfo;

            public IntPtr transactionId;
        }

        public struct DvcsMessageImprintStruct
        {
            public IntPtr hashAlgorithm;

            public IntPtr hashedMessage;

            public int messageSize;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DvcsOkInfoStruct
        {
            public IntPtr reqInfo;

            public int responseSerialSize;

            public IntPtr responseSerial;

            public IntPtr reqMessageImprint;

            public IntPtr responseTime;

            public IntPtr dvStatus;

            public int certsCount;

            public IntPtr certs;
        }

        public struct DvcsReqObjectInfo
        {
            public IntPtr signatureOid;

            public IntPtr signerCert;

            public int signerCertSize;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DvcsRequestInfoStruct
        {
            public int serviceType;

            /// <summary>
            /// Without MarshalAs, this bool uses the default four-byte BOOL layout, unlike the
            /// one-byte I1 fields elsewhere in this file.
            /// </summary>
            public bool isHashignVSD;

            public IntPtr requestTime;
        }

        public struct DvcsResponseData
        {
            public uint cbDVCResp;

            public IntPtr pbDVCResp;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DvcsResponseInfoStruct
        {
            public int responseStatus;

            public IntPtr dvcErrorInfo;

            public IntPtr dvcOkInfo;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DvcsTargetEtcChainStruct
        {
            public IntPtr target;

            public int chainCount;

            public IntPtr chain;

            public IntPtr signTime;

            public IntPtr signComment;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DvcsTimeStruct
        {
            public int timePresent;

            public Filetime fileTime;

            public IntPtr timeStampToken;
        }

        /// <summary>
        /// Has the same field layout as the status struct read by TspRespStatusInfo: a count
        /// followed by a pointer to that many string pointers.
        /// </summary>
        public struct DvcspkiStatusInfoStruct
        {
            public int status;

            public int statusStringCount;

            public IntPtr statusString;

            public int failInfo;
        }
    }
}

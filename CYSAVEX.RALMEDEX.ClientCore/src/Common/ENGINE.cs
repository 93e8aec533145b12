/*
 * Every public method follows one pattern: marshal the inputs, call NATIVE, let Check or
 * CheckNoError turn a library failure into an EdsException, copy results into managed arrays or
 * classes, and release native memory in finally. Every exception is caught and stored per thread,
 * and the method returns false. Memory has three owners that must not be mixed: GetPtr, GetPtrAnsi
 * and StructureToPtr blocks go to Marshal.FreeHGlobal, plain library buffers go to
 * NATIVE.FreePtrMemory (often via TakeArray), and library structures go to their own Free
 * functions. A few methods bypass the library and use the .NET certificate store, HttpWebRequest
 * or SlDvcs instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using CYSAVEX.RALMEDEX.ClientCore.Class.DVCS_Parser;

namespace CYSAVEX.RALMEDEX.ClientCore.Class.Common
{
    /// <summary>
    /// Связка с нативной библиотекой: вызовы NATIVE, разбор возвращаемых структур
    /// в управляемые классы и освобождение нативной памяти.
    /// Каждый метод сообщает об успехе результатом, а причину неудачи хранит для GetLastError.
    /// </summary>
    public static class ENGINE
    {
        #region Ошибки

        /// <summary>
        /// ThreadStatic gives each thread its own slot, so a failure on one thread is invisible to
        /// GetLastError on another. Success paths never write this field, so an earlier error stays
        /// readable after a later successful call.
        /// </summary>
        [ThreadStatic] private static Exception _lastError;

        /// <summary>
        /// Every catch block in this class ends here, and so does CORE_Static.ReadFileFull.
        /// GetDataFromSignFile relies on that to report read errors.
        /// </summary>
        public static void SetLastError(Exception ex)
        {
            _lastError = ex;
        }

        public static string GetLastError()
        {
            // An EdsException supplies the library's own error text through GetStringErrors. Any
            // other exception contributes only its Message. With nothing recorded on this thread
            // the result is null.
            var eds = _lastError as NATIVE.EdsException;
            return eds != null ? eds.GetStringErrors() : _lastError?.Message;
        }

        public static Exception GetLastErrorEx()
        {
            // Returns the exception object itself, so callers can test its type or read
            // BhCysaVexErrorCode instead of the flattened text.
            return _lastError;
        }

        /// <summary>
        /// Неудачный вызов NATIVE превращается в исключение с ошибкой библиотеки
        /// </summary>
        private static void Check(bool result)
        {
            // Library calls report success as true. On false, a new EdsException is filled from
            // the library's error state by SetBhError and thrown, so the caller's catch records
            // it.
            if (result) return;
            var ex = new NATIVE.EdsException();
            ex.SetBhError();
            throw ex;
        }

        /// <summary>
        /// После void-вызова NATIVE: исключение, если библиотека записала ошибку
        /// </summary>
        private static void CheckNoError()
        {
            // For void library functions the error state is read unconditionally. The exception is
            // thrown only when SetBhError left a non-empty BhCysaVexErrorCode; a null or empty
            // code counts as success.
            var ex = new NATIVE.EdsException();
            ex.SetBhError();
            if (ex.BhCysaVexErrorCode != null && ex.BhCysaVexErrorCode.Length > 0)
                throw ex;
        }

        private static byte[] TakeArray(IntPtr ptr, uint size)
        {
            // The copy is made before freeing, because freeing first would read released memory. A
            // size of zero gives an empty array, but the pointer is still handed to FreePtrMemory.
            // Use this only for buffers the library allocated.
            var data = CORE_Static.GetArray(ptr, size);
            NATIVE.FreePtrMemory(ptr);
            return data;
        }

        private static T PtrToStructure<T>(IntPtr ptr)
        {
            // Produces a managed copy of the struct, but pointers inside it still refer to library
            // memory. That is why callers build their managed classes first and free the original
            // pointer only in finally.
            return (T) Marshal.PtrToStructure(ptr, typeof(T));
        }

        private static IntPtr StructureToPtr(object structure)
        {
            // The block comes from AllocHGlobal, so it must be released with Marshal.FreeHGlobal,
            // never FreePtrMemory. fDeleteOld is false because fresh memory has no previous
            // contents to destroy.
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(structure));
            Marshal.StructureToPtr(structure, ptr, false);
            return ptr;
        }

        private static void FreeHGlobal(IntPtr ptr)
        {
            // Accepts IntPtr.Zero, which GetPtr returns for a null string, so optional string
            // arguments can be freed unconditionally in finally blocks.
            if (ptr != IntPtr.Zero)
                Marshal.FreeHGlobal(ptr);
        }

        #endregion

        #region Подпись и проверка

        public static bool LocalVerifyEds(byte[] file, out List<SignInfo> list, bool detachedEds, byte[] pbDetachedData)
        {
            list = null;
            try
            {
                uint count;
                // The call returns only the number of signatures found; details are fetched
                // afterwards by index, so the loop depends on verification state kept inside the
                // library between calls. A null detached buffer goes with length 0.
                Check(NATIVE.VerifySignData(file, (uint) file.Length, detachedEds, pbDetachedData,
                    (uint) (pbDetachedData?.Length ?? 0), out count));
                var result = new List<SignInfo>();
                for (uint i = 0; i < count; i++)
                {
                    NATIVE.SignInfo info;
                    // The return value of GetVerifyEdsResult is not checked. Each native record is
                    // wrapped twice: first in NATIVE.SignatureInfo, then in the SignInfo class
                    // added to the list.
                    NATIVE.GetVerifyEdsResult(i, out info);
                    result.Add(new SignInfo(new NATIVE.SignatureInfo(info)));
                }
                list = result;
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                // Runs on success and failure alike and releases the library's verification
                // results. By this point the list entries are already managed objects.
                NATIVE.VerifyEdsFreeResource();
            }
        }

        public static bool SignData(byte[] data, byte[] signCert, string pinCode, string comment,
            NATIVE.CreateEdsFlags flags, out byte[] signedData, string tspAdress, bool isEnchanced)
        {
            signedData = null;
            // Each string is placed in HGlobal memory in platform encoding. A null PIN, comment or
            // TSP address becomes IntPtr.Zero, and that is what the library receives.
            var pin = pinCode.GetPtr();
            var comm = comment.GetPtr();
            var tsp = tspAdress.GetPtr();
            var signPtr = IntPtr.Zero;
            var advancePtr = IntPtr.Zero;
            try
            {
                uint size;
                // flags is passed as its raw numeric value. The returned buffer is copied straight
                // away but left in signPtr, so finally can free it together with the upgraded one.
                Check(NATIVE.SignData(data, (uint) data.Length, signCert, (uint) signCert.Length, pin, comm,
                    (uint) flags, ref signPtr, out size));
                var signed = CORE_Static.GetArray(signPtr, size);
                if (isEnchanced)
                {
                    // For an enhanced signature, the plain signature just produced is passed back
                    // with the TSP address. Its output replaces signed, and size is reused for the
                    // new length.
                    Check(NATIVE.UpgradeSignedToAdvanced(signed, (uint) signed.Length, 0, tsp, ref advancePtr, out size));
                    signed = CORE_Static.GetArray(advancePtr, size);
                }
                // signedData is set only after every step succeeded, so a failed upgrade leaves it
                // null even though a plain signature was made.
                signedData = signed;
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                // HGlobal strings and library buffers use different deallocators. Pointers that
                // were never filled are still IntPtr.Zero when released.
                FreeHGlobal(pin);
                FreeHGlobal(comm);
                FreeHGlobal(tsp);
                NATIVE.FreePtrMemory(signPtr);
                NATIVE.FreePtrMemory(advancePtr);
            }
        }

        public static bool GetDataFromSignData(byte[] file, out byte[] data)
        {
            data = null;
            try
            {
                var ptr = IntPtr.Zero;
                uint size;
                // The library returns the content embedded in the signed data as one buffer.
                // TakeArray copies it and frees it.
                Check(NATIVE.GetDataFromSignData(file, (uint) file.Length, ref ptr, out size));
                data = TakeArray(ptr, size);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool GetDataFromSignFile(string inSignFileName, out byte[] file)
        {
            file = null;
            byte[] buffer;
            // Short-circuit: if reading fails, ReadFileFull has already recorded the I/O exception
            // and extraction is never attempted, so file stays null.
            return CORE_Static.ReadFileFull(inSignFileName, out buffer) && GetDataFromSignData(buffer, out file);
        }

        public static bool GetDataFromResignRequest(byte[] file, out byte[] data)
        {
            data = null;
            try
            {
                var ptr = IntPtr.Zero;
                uint size;
                // Same shape as GetDataFromSignData, applied to a re-signing request.
                Check(NATIVE.GetDataFromResignRequest(file, (uint) file.Length, ref ptr, out size));
                data = TakeArray(ptr, size);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool IsDataSigned(byte[] file, out int status)
        {
            status = -1;
            try
            {
                // status keeps the library's value even when it is negative, so a failing caller
                // sees the real negative code, not the initial -1. Zero and positive values count
                // as success.
                status = NATIVE.IsDataSigned(file, (uint) file.Length);
                Check(status >= 0);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        /// <summary>
        /// Атрибуты подписи: массив attrCount указателей на BhAttribute; всё, что вернула библиотека,
        /// освобождается FreePtrMemory
        /// </summary>
        public static bool GetAttrFromFile(byte[] buffer, string oid, out NATIVE.Attibute[] attr)
        {
            attr = null;
            var attributes = new NATIVE.SingAttributes();
            try
            {
                // With this OID and flag 0 the library fills attributes. attrValues points to
                // attrCount pointers, each pointing to a BhAttribute.
                Check(NATIVE.GetAttrFromSign(buffer, (uint) buffer.Length, oid, 0, out attributes));
                var ptrs = new IntPtr[attributes.attrCount];
                // The pointer array is copied out so each element can be read independently. The
                // copy is skipped when there are no attributes.
                if (ptrs.Length > 0)
                    Marshal.Copy(attributes.attrValues, ptrs, 0, ptrs.Length);
                // Each Attibute is built from a struct copy while the native memory is still
                // alive; all freeing waits for finally.
                attr = ptrs.Select(p => new NATIVE.Attibute(PtrToStructure<NATIVE.BhAttribute>(p))).ToArray();
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                // Cleanup rereads the pointer array from native memory instead of using ptrs, so
                // it also works when an exception came before ptrs was filled. Each attribute's
                // type and buffer are freed first, then the attribute, then the array.
                if (attributes.attrValues != IntPtr.Zero)
                {
                    for (var i = 0; i < attributes.attrCount; i++)
                    {
                        var ptr = Marshal.ReadIntPtr(attributes.attrValues, i * IntPtr.Size);
                        var bhAttr = PtrToStructure<NATIVE.BhAttribute>(ptr);
                        NATIVE.FreePtrMemory(bhAttr.attrType);
                        NATIVE.FreePtrMemory(bhAttr.attrBuf);
                        NATIVE.FreePtrMemory(ptr);
                    }
                    NATIVE.FreePtrMemory(attributes.attrValues);
                }
            }
        }

        public static bool TestTspEx(string hashOid, string tspAdress, out NATIVE.ParseTspResponseInfo info, byte[] nonce,
            bool tspCertReq, string policy)
        {
            info = null;
            var reqParam = new NATIVE.CreateTspReqParam(hashOid, nonce, tspCertReq, policy);
            var reqPtr = IntPtr.Zero;
            var respPtr = IntPtr.Zero;
            var infoPtr = IntPtr.Zero;
            try
            {
                // Пробный штамп ставится на случайные данные
                var data = Guid.NewGuid().ToByteArray();
                uint reqSize, respSize;
                // The request covers the 16 GUID bytes and uses the hash OID, nonce,
                // certificate-request flag and policy held in reqParam.
                Check(NATIVE.CreateTspRequest(ref reqParam, data, (uint) data.Length, ref reqPtr, out reqSize));
                var request = CORE_Static.GetArray(reqPtr, reqSize);
                // The request goes through the library's HTTP client with the first flag true, the
                // same call that SendHttpRequest below makes.
                Check(NATIVE.SendHttpRequest(true, tspAdress, request, reqSize, ref respPtr, out respSize));
                var response = CORE_Static.GetArray(respPtr, respSize);
                // Parsing yields a library-owned structure. It is copied into a managed
                // ParseTspResponseInfo before finally releases it with its dedicated function.
                Check(NATIVE.ParseTspResponse(response, respSize, ref infoPtr));
                info = new NATIVE.ParseTspResponseInfo(PtrToStructure<NATIVE.ParseTspResponseInfoStruct>(infoPtr));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                // reqParam holds memory marshaled by its constructor, so it is disposed whether or
                // not any library call succeeded.
                reqParam.Dispose();
                NATIVE.FreePtrMemory(reqPtr);
                NATIVE.FreePtrMemory(respPtr);
                if (infoPtr != IntPtr.Zero)
                    NATIVE.FreeTspResponseInfoStruct(ref infoPtr);
            }
        }

        public static bool CreateTspResponse(byte[] tspReq, string policyOid, byte[] serialNumber, DateTime stampTime,
            long accuracyUsecs, List<string> hashAlgs, byte[] tspCert, string pinCode, out byte[] tspResult)
        {
            tspResult = null;
            // tspInfo bundles policy, serial number, stamp time, accuracy in microseconds,
            // accepted hash algorithms, signing certificate and PIN into one structure. It is
            // disposed after the call.
            var tspInfo = new NATIVE.CreateTspInfo(policyOid, serialNumber, stampTime, accuracyUsecs, hashAlgs, tspCert, pinCode);
            try
            {
                var ptr = IntPtr.Zero;
                uint size;
                // The incoming time-stamp request and the prepared tspInfo go to the library
                // together; the encoded response comes back as one buffer.
                Check(NATIVE.CreateTimeStampResp(tspReq, (uint) tspReq.Length, ref tspInfo, ref ptr, out size));
                tspResult = TakeArray(ptr, size);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                tspInfo.Dispose();
            }
        }

        #endregion

        #region Шифрование

        public static bool EncryptData(byte[] data, List<byte[]> certList, out byte[] result)
        {
            result = null;
            try
            {
                // Each recipient certificate is registered with the library before EncryptData,
                // which itself takes no certificates. The first rejected certificate aborts the
                // whole method.
                foreach (var cert in certList)
                    Check(NATIVE.AddReceiverCert(cert, (uint) cert.Length));
                var ptr = IntPtr.Zero;
                uint size;
                Check(NATIVE.EncryptData(data, (uint) data.Length, ref ptr, out size));
                result = TakeArray(ptr, size);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool DecryptData(byte[] data, out byte[] cert, out byte[] result)
        {
            cert = null;
            result = null;
            try
            {
                IntPtr dataPtr = IntPtr.Zero, certPtr = IntPtr.Zero;
                uint dataSize, certSize;
                // One call returns two library buffers, the decrypted data and a certificate. Each
                // is copied and freed separately by TakeArray.
                Check(NATIVE.DecryptData(data, (uint) data.Length, ref dataPtr, out dataSize, ref certPtr, out certSize));
                result = TakeArray(dataPtr, dataSize);
                cert = TakeArray(certPtr, certSize);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        #endregion

        #region Хранилище

        /// <summary>
        /// Библиотека возвращает массив указателей на CertificateExtendedInfoStruct; каждый элемент
        /// освобождает X509CertEx, сам массив - FreeCertList
        /// </summary>
        public static bool GetAllCertFromStore(out List<NATIVE.X509CertEx> list, string storeName)
        {
            list = null;
            // The store name is marshaled in platform encoding. A null name is passed as
            // IntPtr.Zero.
            var name = storeName.GetPtr();
            var certs = IntPtr.Zero;
            try
            {
                uint count;
                // On success certs points to count element pointers, which the loop walks.
                Check(NATIVE.GetCertInfosFromStore(false, name, ref certs, out count));
                var result = new List<NATIVE.X509CertEx>();
                for (var i = 0; i < count; i++)
                    result.Add(new NATIVE.X509CertEx(Marshal.ReadIntPtr(certs, i * IntPtr.Size)));
                list = result;
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                FreeHGlobal(name);
                // The array goes back through FreeCertList only when the library actually set it.
                if (certs != IntPtr.Zero)
                    NATIVE.FreeCertList(ref certs);
            }
        }

        public static bool GetAllCertFromStoreNet(out List<NATIVE.X509CertEx> list, string storeName)
        {
            list = null;
            try
            {
                // This variant uses the .NET store API instead of the library and only covers the
                // current user's stores. OpenExistingOnly makes an unknown store name throw, which
                // is reported as failure instead of creating a store.
                var store = new X509Store(storeName, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                try
                {
                    // Each certificate is wrapped through the X509Certificate2 overload of
                    // NATIVE.X509CertEx. Close runs even if wrapping throws.
                    list = store.Certificates.Cast<X509Certificate2>().Select(c => new NATIVE.X509CertEx(c)).ToList();
                }
                finally
                {
                    store.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool InstallCertToStore(bool isSystemStore, byte[] cert, string storeName)
        {
            var name = storeName.GetPtr();
            try
            {
                // isSystemStore is passed through as given; the certificate is copied into the
                // named store by the library.
                Check(NATIVE.InstallCertToStore(cert, (uint) cert.Length, isSystemStore, name));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                FreeHGlobal(name);
            }
        }

        public static bool InstallCertToStoreWithPrivateKeyRef(byte[] certRawData, string storeName)
        {
            try
            {
                // Unlike InstallCertToStore, the store name goes as a managed string, not through
                // GetPtr.
                Check(NATIVE.InstallCertToStoreWithPrivateKeyRef(certRawData, (uint) certRawData.Length, storeName));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool InstallCrlToStore(bool isSystemStore, byte[] pbCertBlob, string storeName)
        {
            var name = storeName.GetPtr();
            try
            {
                // The CRL bytes are installed the same way certificates are, with the same
                // system-store choice and HGlobal store name.
                Check(NATIVE.InstallCRLToStore(pbCertBlob, (uint) pbCertBlob.Length, isSystemStore, name));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                FreeHGlobal(name);
            }
        }

        public static bool GetAndInstallCrlByAddress(string crlAddress)
        {
            try
            {
                // Downloading and installing both happen inside the library, using the address as
                // given.
                Check(NATIVE.GetAndInstallCRLByAddress(crlAddress));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool DeleteCertificate(bool isSystemStore, string storeName, byte[] cert)
        {
            var name = storeName.GetPtr();
            try
            {
                // The certificate to remove is identified by its full encoded bytes in the chosen
                // store.
                Check(NATIVE.DeleteCertificate(isSystemStore, name, cert, (uint) cert.Length));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                FreeHGlobal(name);
            }
        }

        public static bool ShowCertInStore(string storeName, out byte[] cert)
        {
            cert = null;
            try
            {
                var ptr = IntPtr.Zero;
                uint size;
                // The library picks a certificate from the named store and returns its encoding.
                // storeName is passed directly as a managed string.
                Check(NATIVE.GetCertInStore(ref ptr, out size, storeName));
                cert = TakeArray(ptr, size);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool ShowCertUi(IntPtr handle, byte[] cert)
        {
            try
            {
                // The owner window handle is passed as a 32-bit value from ToInt64, and
                // IntPtr.Zero means no owner. The second argument is always null here.
                Check(NATIVE.ViewCertUi((uint) handle.ToInt64(), null, cert, (uint) cert.Length));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool ShowCertUi(X509Certificate2 cert)
        {
            // Shows the certificate's DER bytes with no owner window.
            return ShowCertUi(IntPtr.Zero, cert.RawData);
        }

        public static bool PfxExportCert(byte[] cert, string pin, out byte[] pfxCert)
        {
            pfxCert = null;
            // A null PIN becomes IntPtr.Zero.
            var password = pin.GetPtr();
            try
            {
                var ptr = IntPtr.Zero;
                uint size;
                Check(NATIVE.PfxExportCert(cert, (uint) cert.Length, password, ref ptr, out size));
                pfxCert = TakeArray(ptr, size);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                FreeHGlobal(password);
            }
        }

        #endregion

        #region Анализ сертификата

        public static bool CertAnalyse(byte[] cert, string pinCode, NATIVE.CertAnalyseFlags flags,
            out NATIVE.CertificateAnalyseInfo info)
        {
            info = null;
            // The structure carries the certificate and an optional PIN to the library and is
            // disposed in finally.
            var analyseInfo = new NATIVE.AnalyseCertificateInfoStruct(cert, pinCode);
            var ptr = IntPtr.Zero;
            try
            {
                // flags selects which checks run. The result pointer may stay zero even on
                // success; then info remains null and the method still returns true.
                Check(NATIVE.AnalyseCert(ref analyseInfo, (uint) flags, ref ptr));
                if (ptr != IntPtr.Zero)
                    info = new NATIVE.CertificateAnalyseInfo(PtrToStructure<NATIVE.CertificateAnalyseInfoStruct>(ptr));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                analyseInfo.Dispose();
                if (ptr != IntPtr.Zero)
                    NATIVE.FreeCertAnalyseInfo(ref ptr);
            }
        }

        /// <summary>
        /// Сертификат действителен, если анализ не нашёл ни одной причины; причины собираются
        /// из ошибок цепочки и непредоставленных статусов проверок
        /// </summary>
        public static bool AnalyseCert(byte[] cert, NATIVE.CertAnalyseFlags flags, out List<string> reasons)
        {
            NATIVE.CertificateAnalyseInfo info;
            // The PIN is always null here. On failure the only reason is the recorded error text,
            // for an EdsException the library's own messages.
            if (!CertAnalyse(cert, null, flags, out info))
            {
                reasons = new List<string> {GetLastError()};
                return false;
            }
            reasons = new List<string>();
            // If info or its chain part is null, this block is skipped. If every status below is
            // null as well, the certificate passes with no reasons.
            var chain = info?.CertChainInfo;
            if (chain != null)
            {
                if (chain.ChainErrorStrings != null)
                    reasons.AddRange(chain.ChainErrorStrings);
                // Only chain elements with a non-empty ErrorInfo contribute.
                if (chain.ChainElementsInfo != null)
                    reasons.AddRange(chain.ChainElementsInfo.Where(e => !string.IsNullOrEmpty(e.ErrorInfo)).Select(e => e.ErrorInfo));
                // The generic message is added only when the chain is flagged incorrect and no
                // concrete reason was found, so it never duplicates a specific error.
                if (!chain.IsChainCorrect && reasons.Count == 0)
                    reasons.Add("Цепочка сертификатов не построена");
            }
            // Collects three independent results: CRL, OCSP and signature parameters. A part that
            // is missing stays null and is ignored rather than counted as a failure.
            var statuses = new[]
            {
                info?.CertProofInfo?.CrlProofInfo?.CrlVerifyStatus,
                info?.CertProofInfo?.OcspProofInfo?.OcspVerifyStatus,
                info?.CertSignParamInfo?.GetParamStatus
            };
            // Any status other than Valid adds its StatusString lines, or a single line naming the
            // status value when no strings were given.
            foreach (var status in statuses.Where(s => s != null && s.Status != NATIVE.PkiStatus.PkiStatusType.Valid))
                reasons.AddRange(status.StatusString ?? new List<string> {"Статус проверки: " + status.Status});
            // Duplicates are removed. For example, chain error "X", element error "X" and an OCSP
            // status with no strings leave two reasons, "X" and the status line, so the result is
            // false.
            reasons = reasons.Distinct().ToList();
            return reasons.Count == 0;
        }

        public static bool CheckQualifiedCertificate(byte[] cert, out bool result)
        {
            result = false;
            try
            {
                int qualifiedFlag;
                Check(NATIVE.CheckQualifiedCertificate(cert, (uint) cert.Length, out qualifiedFlag));
                // Any non-zero flag means qualified; zero means not.
                result = qualifiedFlag != 0;
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        /// <summary>
        /// Без списка проверка идёт по доверенному списку библиотеки (SetQualifiedParam);
        /// со списком - издатель сертификата ищется в нём по имени (открытые ключи не читаются)
        /// </summary>
        public static bool CheckQualify(byte[] data, out Tuple<bool, string> result, List<X509Certificate2> certStore)
        {
            result = null;
            try
            {
                // Parsing comes first, so unreadable certificate bytes fail the call in both
                // branches.
                var cert = new X509Certificate2(data);
                if (certStore == null)
                {
                    bool qualified;
                    // Relies on the library's list configured earlier by SetQualifiedParam. If
                    // this inner call fails, its error is already recorded and result stays null.
                    if (!CheckQualifiedCertificate(data, out qualified)) return false;
                    result = Tuple.Create(qualified, qualified
                        ? "Сертификат выдан аккредитованным удостоверяющим центром"
                        : "Сертификат не выдан аккредитованным удостоверяющим центром");
                    return true;
                }
                // An entry counts as the issuer when its subject name bytes equal the
                // certificate's issuer name bytes exactly. The thumbprint test stops a self-signed
                // certificate in the list from counting as its own issuer. Differently encoded but
                // equal names do not match.
                var anchor = certStore.FirstOrDefault(c => c.Thumbprint != cert.Thumbprint
                    && c.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData));
                result = Tuple.Create(anchor != null, anchor != null
                    ? "Сертификат выдан удостоверяющим центром " + anchor.Subject
                    : "Издатель сертификата не найден в списке удостоверяющих центров");
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool SetQualifiedParam(byte[] xmlFile, string qUrl, bool onlyQualified)
        {
            // The XML bytes and URL are marshaled into one structure, disposed after the call.
            var tls = new NATIVE.QualifiedTlsInfo(xmlFile, qUrl);
            try
            {
                // onlyQualified is passed to the library as is. This state later drives
                // CheckQualifiedCertificate.
                Check(NATIVE.SetQualifiedParam(ref tls, onlyQualified));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                tls.Dispose();
            }
        }

        public static bool GetCertListFromXml(byte[] xmlData, out List<X509Certificate2> list)
        {
            list = null;
            // No URL is given, so the certificates come only from the supplied XML.
            var tls = new NATIVE.QualifiedTlsInfo(xmlData, null);
            var certs = IntPtr.Zero;
            uint count = 0;
            try
            {
                Check(NATIVE.GetCertFromTSL(ref tls, ref certs, out count));
                // TslCerts turns the count entries into X509Certificate2 objects. A null list
                // becomes an empty one, so success always returns a list.
                list = new NATIVE.TslCerts(certs, count).Certs ?? new List<X509Certificate2>();
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                tls.Dispose();
                // The library needs count to release each entry as well as the array.
                if (certs != IntPtr.Zero)
                    NATIVE.FreeTSLCertInfos(ref certs, count);
            }
        }

        #endregion

        #region Криптопровайдеры

        public static bool GetCryptoProvNames(out List<string> names)
        {
            names = null;
            var ptr = IntPtr.Zero;
            var count = 0;
            try
            {
                // The function returns a count and writes an array of string pointers; a negative
                // count signals failure.
                count = NATIVE.GetCryptoProvNames(ref ptr);
                Check(count >= 0);
                var result = new List<string>();
                for (var i = 0; i < count; i++)
                    result.Add(Marshal.ReadIntPtr(ptr, i * IntPtr.Size).PtrToStringAuto());
                names = result;
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    NATIVE.FreeCryptoProvNames(ref ptr, count);
            }
        }

        /// <summary>
        /// Имя IntPtr.Zero означает ключевой носитель открытой сессии PKCS#11
        /// </summary>
        private static bool GetCryptoProvParam(IntPtr provName, out NATIVE.CryptoProvEx cryptoProvEx)
        {
            cryptoProvEx = null;
            var ptr = IntPtr.Zero;
            try
            {
                Check(NATIVE.GetCryptoProvParam(provName, ref ptr));
                cryptoProvEx = new NATIVE.CryptoProvEx(PtrToStructure<NATIVE.CryptoProvParam>(ptr));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    NATIVE.FreeCryptoProvParam(ref ptr);
            }
        }

        public static bool GetCryptoProvKeyStore(string name, out NATIVE.CryptoProvEx cryptoProvEx)
        {
            // The HGlobal name is freed whether the inner call succeeded or not.
            // GetCryptoProvParam records any error itself.
            var provName = name.GetPtr();
            try
            {
                return GetCryptoProvParam(provName, out cryptoProvEx);
            }
            finally
            {
                FreeHGlobal(provName);
            }
        }

        public static bool GetAllHashOid(out Dictionary<string, string> allHashOid, NATIVE.AlgType type)
        {
            allHashOid = null;
            List<string> names;
            if (!GetCryptoProvNames(out names)) return false;
            var result = new Dictionary<string, string>();
            foreach (var name in names)
            {
                NATIVE.CryptoProvEx prov;
                // A single provider that fails stops the whole collection, leaving allHashOid null
                // and that provider's error recorded.
                if (!GetCryptoProvKeyStore(name, out prov)) return false;
                // AlgTypeParam holds text, so the enum is compared through its decimal numeric
                // value as a string. A later provider overwrites the name stored earlier under the
                // same AlgInfo key.
                foreach (var alg in prov.CryptoProvPar.Where(a => a.AlgTypeParam == ((int) type).ToString()))
                    result[alg.AlgInfo] = alg.Name;
            }
            allHashOid = result;
            return true;
        }

        /// <summary>
        /// Функция библиотеки ничего не возвращает: о неудаче говорит ошибка, которую она оставила
        /// </summary>
        public static bool SetTrustedCsp(List<string> cspList)
        {
            // Each name is placed in HGlobal memory; a null entry becomes IntPtr.Zero in the
            // array.
            var names = cspList.Select(c => c.GetPtr()).ToArray();
            // At least one pointer slot is allocated, so an empty list still hands the library a
            // valid buffer with count 0.
            var list = Marshal.AllocHGlobal(IntPtr.Size * Math.Max(names.Length, 1));
            try
            {
                // Copying zero elements is a no-op, which keeps the empty-list case working.
                Marshal.Copy(names, 0, list, names.Length);
                NATIVE.SetTrustedCSP(list, (uint) names.Length);
                CheckNoError();
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                // Names are freed after the call, so the library must not keep these pointers.
                foreach (var name in names)
                    FreeHGlobal(name);
                Marshal.FreeHGlobal(list);
            }
        }

        #endregion

        #region Выпуск сертификатов

        /// <summary>
        /// Расширения запроса из параметров; строки EKU - ANSI, как их читает EnhancedKeyUsage
        /// </summary>
        private static NATIVE.CertExtensionsStruct CreateExtensions(NATIVE.CertExtensionParam param)
        {
            // A null param gives an empty structure, meaning a request with no extensions.
            var ext = new NATIVE.CertExtensionsStruct();
            if (param == null) return ext;
            // Empty EKU values are dropped before marshaling; the rest are ANSI OID strings.
            var eku = param.LbItemEkuList?.Where(e => !string.IsNullOrEmpty(e.Value)).Select(e => e.Value.GetPtrAnsi()).ToArray();
            if (eku != null && eku.Length > 0)
            {
                // Both the pointer array and the EKU structure are HGlobal blocks referenced from
                // ext. CreateCertRequest disposes the whole structure in its finally.
                var values = Marshal.AllocHGlobal(IntPtr.Size * eku.Length);
                Marshal.Copy(eku, 0, values, eku.Length);
                ext.eku = StructureToPtr(new NATIVE.EnhancedKeyUsageStruct
                    {enhancedCount = (uint) eku.Length, enhancedValue = values, critical = param.EkuCrit});
            }
            if (param.LbItemKuList != null && param.LbItemKuList.Count > 0)
            {
                // Key-usage items are combined with bitwise OR; for example, values 0x80 and 0x20
                // give 0xA0. Criticality is set independently of EKU.
                ext.ku = StructureToPtr(new NATIVE.KeyUsageStruct
                    {keyValue = param.LbItemKuList.Aggregate(0u, (v, k) => v | k.Value), critical = param.KuCrit});
            }
            // When GetValue returns null, the extension is left out.
            var sTool = param.Sstool?.GetValue();
            if (sTool != null)
                ext.subjectSignTool = StructureToPtr(new NATIVE.SubjectSignTool(sTool.SignTool, sTool.Critical));
            var iTool = param.Istool?.GetValue();
            if (iTool != null)
                ext.issuerSignTool = StructureToPtr(new NATIVE.IssuerSignTool(iTool.SignTool, iTool.CaTool,
                    iTool.SignToolCert, iTool.CaToolCert, iTool.Critical));
            var altName = param.SaltName?.GetValue();
            if (altName != null)
                ext.subjectAltName = StructureToPtr(new NATIVE.SubjectAlternativeName(altName.Emails, altName.IpAddr,
                    altName.DnsName, altName.UrIs, null, altName.AltNameCrit));
            // For these two extensions only a non-zero pointer is set. The single allocated byte
            // is never written.
            if (param.IsOcspNoCheck)
                ext.ocspNoCheck = Marshal.AllocHGlobal(1);
            if (param.IsSoaIdentifier)
                ext.sOAIdentifier = Marshal.AllocHGlobal(1);
            return ext;
        }

        public static bool CreateCertRequest(NATIVE.CertRdnStruct cert, NATIVE.CertExtensionParam param, NATIVE.KeyParam keyParam,
            out string request)
        {
            request = null;
            var reqInfo = new NATIVE.CertRequestInfo {subjectName = cert};
            try
            {
                // Built inside the try, so an exception while marshaling extensions is recorded
                // like any library failure.
                reqInfo.CertReqExtensionsStruct = CreateExtensions(param);
                var ptr = IntPtr.Zero;
                uint size;
                Check(NATIVE.CreateCertRequest(ref keyParam, ref reqInfo, ref ptr, out size));
                // The DER request is Base64 encoded with line breaks every 76 characters and
                // wrapped in PEM header and footer lines ending in CRLF.
                request = "-----BEGIN CERTIFICATE REQUEST-----\r\n" +
                          Convert.ToBase64String(TakeArray(ptr, size), Base64FormattingOptions.InsertLineBreaks) +
                          "\r\n-----END CERTIFICATE REQUEST-----\r\n";
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                // The extension structure is disposed whether or not the request call succeeded.
                reqInfo.CertReqExtensionsStruct.Dispose();
            }
        }

        public static bool GetCertReqExtensions(byte[] pbCertReq, out NATIVE.CertExtensionsClass certExtension)
        {
            certExtension = null;
            var ptr = IntPtr.Zero;
            try
            {
                Check(NATIVE.GetCertReqExtensions(pbCertReq, (uint) pbCertReq.Length, ref ptr));
                // The managed CertExtensionsClass is built before finally releases the library
                // structure.
                certExtension = new NATIVE.CertExtensionsClass(PtrToStructure<NATIVE.CertExtensionsStruct>(ptr));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    NATIVE.FreeCertExtensions(ref ptr);
            }
        }

        public static bool GetCertReqInfoCard(byte[] data, out NATIVE.CertReqInfoForCard certReqInfoForCard)
        {
            certReqInfoForCard = null;
            var ptr = IntPtr.Zero;
            try
            {
                // This function takes the length as int, unlike most calls here, which pass uint.
                Check(NATIVE.FormatInfoForOpenKeyCard(data, data.Length, ref ptr));
                certReqInfoForCard = new NATIVE.CertReqInfoForCard(PtrToStructure<NATIVE.CertReqInfoForCardStruct>(ptr));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    NATIVE.FreeInfoForOpenKeyCard(ref ptr);
            }
        }

        public static bool CreateSelfSignedCert(NATIVE.SelfSignedCertInfo info, out byte[] createdCert)
        {
            createdCert = null;
            try
            {
                var ptr = IntPtr.Zero;
                uint size;
                // info is passed by reference as a whole structure; the certificate comes back as
                // one buffer.
                Check(NATIVE.CreateSelfSignCert(ref info, ref ptr, out size));
                createdCert = TakeArray(ptr, size);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool CreateUserSignedCert(NATIVE.IssuerCertInfo issuerInfo, NATIVE.UserCertInfo info, out byte[] userCert)
        {
            userCert = null;
            try
            {
                var ptr = IntPtr.Zero;
                uint size;
                // Both the issuer and user descriptions are passed by reference; the issued
                // certificate is copied out by TakeArray.
                Check(NATIVE.CreateUserCert(ref issuerInfo, ref info, ref ptr, out size));
                userCert = TakeArray(ptr, size);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool CreateAtCert(byte[] issuerCert, byte[] holderCert, byte[] serialNum, string role, DateTime notBefore,
            DateTime notAfter, out byte[] userCert)
        {
            userCert = null;
            // The issuer is created with a null PIN.
            var issuer = new NATIVE.IssuerCertInfo(issuerCert, null);
            var roleAttr = new NATIVE.RoleAttr(role);
            var attributes = new NATIVE.AttrCertAttributesInfo(roleAttr);
            // Combines holder certificate, serial number, validity period and one role attribute,
            // with the extensions built from 0.
            var attrCert = new NATIVE.AttributeCertInfo(holderCert, serialNum, notBefore, notAfter, attributes,
                new NATIVE.AttrCertExtensions(0));
            try
            {
                var ptr = IntPtr.Zero;
                int size;
                Check(NATIVE.CreateAttributeCert(ref issuer, ref attrCert, ref ptr, out size));
                // The size comes back as int and is cast to uint for TakeArray.
                userCert = TakeArray(ptr, (uint) size);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                // Disposed in reverse order of construction, outer structures before the parts
                // they were built from.
                attrCert.Dispose();
                attributes.Dispose();
                roleAttr.Dispose();
                issuer.Dispose();
            }
        }

        /// <summary>
        /// Полный список (deltaIndicator = 0) или дельта-список к полному списку с номером deltaIndicator;
        /// в полный список, если тип не только полный, адреса точек распространения дельта-списков
        /// попадают в расширение FreshestCRL
        /// </summary>
        public static bool CreateCrlList(List<NATIVE.RevokedCertificateStruct> listRevCertInfos, List<string> crlDistPoints,
            byte[] ucCert, int periodHour, int certSerial, string pin, NATIVE.CrlType type, out byte[] file, int deltaIndicator)
        {
            file = null;
            NATIVE.CrlDistrPoints? freshest = null;
            // Each URL becomes its own distribution point holding one name and no RDNs. Nothing is
            // added when the list is null or empty.
            if (type != NATIVE.CrlType.Full && deltaIndicator == 0 && crlDistPoints != null && crlDistPoints.Count > 0)
            {
                freshest = new NATIVE.CrlDistrPoints(crlDistPoints.Select(url => new NATIVE.DistrPoint(
                    new NATIVE.DistrPointName(new List<string> {url}, new List<NATIVE.CertRdn>(), null), 0, null)).ToList(), false);
            }
            // The CRL number comes from certSerial. A delta indicator is added only for a non-zero
            // deltaIndicator and marked critical; for example, 5 produces a critical indicator 5.
            var extensions = new NATIVE.CrlExtensionsStruct(new NATIVE.CrlNumberStruct((uint) certSerial, false),
                deltaIndicator != 0 ? new NATIVE.DeltaCrlIndicatorStruct((uint) deltaIndicator, true) : (NATIVE.DeltaCrlIndicatorStruct?) null,
                freshest);
            var now = DateTime.Now;
            // Validity uses local time: periodHour 24 at 10:00 sets the next update to 10:00 the
            // following day.
            var crlInfo = new NATIVE.CreateCrlInfoStruct(now, now.AddHours(periodHour), listRevCertInfos, extensions);
            var issuer = new NATIVE.IssuerCertInfo(ucCert, pin);
            try
            {
                var ptr = IntPtr.Zero;
                uint size;
                Check(NATIVE.CreateCRL(ref crlInfo, ref issuer, ref ptr, out size));
                file = TakeArray(ptr, size);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                // All four structures are released after the call, freshest only when it was
                // built.
                issuer.Dispose();
                crlInfo.Dispose();
                extensions.Dispose();
                freshest?.Dispose();
            }
        }

        #endregion

        #region OCSP и отзыв

        public static bool GetOcspVerifyInfo(byte[] ocspReq, out NATIVE.OcspRequestInfoClass ocspReqInfoClass)
        {
            ocspReqInfoClass = null;
            var ptr = IntPtr.Zero;
            try
            {
                // The managed OcspRequestInfoClass is built from the parsed structure before
                // finally releases the library's copy.
                Check(NATIVE.ParseOcspRequest(ocspReq, (uint) ocspReq.Length, ref ptr));
                ocspReqInfoClass = new NATIVE.OcspRequestInfoClass(PtrToStructure<NATIVE.OcspRequestInfoStruct>(ptr));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    NATIVE.FreeOcspRequestInfo(ref ptr);
            }
        }

        public static bool GetIssuerInfo(byte[] issuerCert, string hashOid, out NATIVE.CertIdHashValuesClass info)
        {
            info = null;
            var oid = hashOid.GetPtrAnsi();
            var ptr = IntPtr.Zero;
            try
            {
                // The OID goes as an ANSI string; the result holds the issuer's CertIdHashValues
                // for that hash algorithm.
                Check(NATIVE.GetCertReference(issuerCert, (uint) issuerCert.Length, oid, ref ptr));
                info = new NATIVE.CertIdHashValuesClass(PtrToStructure<NATIVE.CertIdHashValues>(ptr));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                FreeHGlobal(oid);
                if (ptr != IntPtr.Zero)
                    NATIVE.FreeCertReferenceInfo(ref ptr);
            }
        }

        public static bool CreateOcspResponse(NATIVE.OcspResponseStatus status, byte[] serverCert, string pin,
            List<NATIVE.OcspVerifyResult> listResult, out byte[] ocspResponse)
        {
            ocspResponse = null;
            var certInfo = new NATIVE.OcspCertInfo(serverCert, pin);
            // A null result list is treated as empty, so a response with no entries can still be
            // built.
            var results = new NATIVE.OcspVerifyResults(listResult ?? new List<NATIVE.OcspVerifyResult>());
            try
            {
                var ptr = IntPtr.Zero;
                uint size;
                // The status enum is passed as its int value.
                Check(NATIVE.CreateOcspResponse((int) status, ref certInfo, ref results, ref ptr, out size));
                ocspResponse = TakeArray(ptr, size);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                certInfo.Dispose();
                results.Dispose();
            }
        }

        public static bool TestOcsp(byte[] certForVerify, byte[] certSign, out byte[] request, out byte[] response)
        {
            request = null;
            response = null;
            IntPtr reqPtr = IntPtr.Zero, respPtr = IntPtr.Zero;
            try
            {
                int reqSize, respSize;
                // The signing certificate is optional; null goes with length 0. Both returned
                // buffers are copied here and freed in finally.
                Check(NATIVE.TestOCSP(certForVerify, certForVerify.Length, certSign, certSign?.Length ?? 0,
                    ref reqPtr, out reqSize, ref respPtr, out respSize));
                request = CORE_Static.GetArray(reqPtr, (uint) reqSize);
                response = CORE_Static.GetArray(respPtr, (uint) respSize);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                NATIVE.FreePtrMemory(reqPtr);
                NATIVE.FreePtrMemory(respPtr);
            }
        }

        public static bool VerifyCertByOcsp(byte[] cert, out uint status)
        {
            status = 0;
            var ptr = IntPtr.Zero;
            try
            {
                // status is filled by the library. The info pointer is never read, only released
                // in finally.
                Check(NATIVE.VerifyCertByOcsp(cert, (uint) cert.Length, out status, ref ptr));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    NATIVE.FreeOCSPInfo(ref ptr);
            }
        }

        public static bool IsCertRevokedByCrl(byte[] cert, out uint status, bool isRemote)
        {
            status = 0;
            var ptr = IntPtr.Zero;
            try
            {
                // isRemote is passed through unchanged. As in VerifyCertByOcsp, the returned info
                // is only freed.
                Check(NATIVE.IsCertRevokedByCrl(cert, (uint) cert.Length, isRemote, out status, ref ptr));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    NATIVE.FreeCRLInfo(ref ptr);
            }
        }

        public static bool RevokeCert(byte[] certForRevoke, DateTime revokationDate, int revokeReason, bool signReq,
            string passPhrase, string comment, out byte[] certRequest)
        {
            certRequest = null;
            // The revocation details, optional request signing, pass phrase and comment are
            // marshaled into one structure, disposed after the call.
            var info = new NATIVE.CertRevokeInfo(certForRevoke, revokationDate, revokeReason, signReq, passPhrase, comment);
            try
            {
                var ptr = IntPtr.Zero;
                uint size;
                Check(NATIVE.CreateCertRevokeRequest(ref info, ref ptr, out size));
                certRequest = TakeArray(ptr, size);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                info.Dispose();
            }
        }

        public static bool ParseRevokeRequest(byte[] request, out NATIVE.CertRevokeInfoClass info)
        {
            info = null;
            var ptr = IntPtr.Zero;
            try
            {
                Check(NATIVE.ParseCertRevokeRequest(request, (uint) request.Length, ref ptr));
                // The same CertRevokeInfo layout used for building a request also reads the parsed
                // one.
                info = new NATIVE.CertRevokeInfoClass(PtrToStructure<NATIVE.CertRevokeInfo>(ptr));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    NATIVE.FreeCertRevokeInfo(ref ptr);
            }
        }

        public static bool CreateRevokeResponse(NATIVE.PkiStatus status, List<string> statusString,
            NATIVE.PkiFailureInfo pkiFailureInfo, NATIVE.CertRdn issuerInfo, byte[] revokeCertSerialNumber,
            byte[] serviceCert, string pin, out byte[] response)
        {
            response = null;
            // The status value and string lines are marshaled along with the failure info as an
            // int.
            var statusInfo = new NATIVE.RevokeStatusInfo(status.Status, statusString, (int) pkiFailureInfo);
            var certInfo = new NATIVE.RevokedCertificateInfo(issuerInfo, revokeCertSerialNumber);
            var serviceInfo = new NATIVE.IssuerCertInfo(serviceCert, pin);
            // info bundles the three parts and is disposed first in finally, before the parts
            // themselves.
            var info = new NATIVE.RevokeResponseInfo(statusInfo, certInfo, serviceInfo);
            try
            {
                var ptr = IntPtr.Zero;
                uint size;
                Check(NATIVE.CreateCertRevokeResponse(ref info, ref ptr, out size));
                response = TakeArray(ptr, size);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                info.Dispose();
                statusInfo.Dispose();
                certInfo.Dispose();
                serviceInfo.Dispose();
            }
        }

        public static bool ParseRevokeResponse(byte[] respData, out NATIVE.RevokeResponseInfoClass revRespInfoClass)
        {
            revRespInfoClass = null;
            var ptr = IntPtr.Zero;
            try
            {
                Check(NATIVE.ParseCertRevokeResponse(respData, (uint) respData.Length, ref ptr));
                // The managed class is built before finally releases the library's structure.
                revRespInfoClass = new NATIVE.RevokeResponseInfoClass(PtrToStructure<NATIVE.RevokeResponseInfo>(ptr));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    NATIVE.FreeRevokeResponseInfo(ref ptr);
            }
        }

        #endregion

        #region ДВС

        public static bool CreateDvcs(NATIVE.EdsFormat edsFormat, NATIVE.DvcsReqInDataPresent dvcReqData,
            NATIVE.DvcServiceType serviceType, bool isUseHash, X509Certificate cert, out byte[] request,
            string userLog, string userPass, string pinCode)
        {
            request = null;
            try
            {
                // Note the argument order: serviceType comes before dvcReqData in this call.
                request = SlDvcs.ClientCreateDvcs(edsFormat, serviceType, dvcReqData, isUseHash, cert, userLog, userPass, pinCode);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool ParseDvcResponse(byte[] result, out BaseDvcs baseDvcResp, byte[] request)
        {
            baseDvcResp = null;
            try
            {
                NATIVE.SignatureInfo signatureInfo;
                var response = SlDvcs.ClientVerifyParseDvcsResponse(result, request, out signatureInfo);
                // A status other than 1 still returns true with an ErrorResp, so success here only
                // means the response was verified and parsed. Callers must check the resulting
                // type.
                if (response.ResponseStatus != 1)
                {
                    baseDvcResp = new ErrorResp(response, signatureInfo);
                    return true;
                }
                // The service type echoed in the response's request info picks the class. An
                // unknown value throws, so the method returns false.
                switch ((NATIVE.DvcServiceType) response.OkResult.RequestInfo.ServiceType)
                {
                    case NATIVE.DvcServiceType.Cpd:
                        baseDvcResp = new Cpd(response, signatureInfo);
                        break;
                    case NATIVE.DvcServiceType.Vsd:
                        baseDvcResp = new Vsd(response, signatureInfo);
                        break;
                    case NATIVE.DvcServiceType.Vpkc:
                        baseDvcResp = new Vpkc(response, signatureInfo);
                        break;
                    case NATIVE.DvcServiceType.Ccpd:
                        baseDvcResp = new Ccpd(response, signatureInfo);
                        break;
                    default:
                        throw new Exception("Неизвестный тип службы ДВС: " + response.OkResult.RequestInfo.ServiceType);
                }
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool ParseBaseResponseToHtml(BaseDvcs baseDvcResp, out string htmlString)
        {
            htmlString = null;
            try
            {
                // The HTML table is built by HtmlDvcParser from the parsed response object.
                htmlString = new HtmlDvcParser(baseDvcResp).HtmlResponseTable;
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool AddAttrToFile(BaseDvcs baseDvcResp, byte[] result, string fileName)
        {
            // Only result and fileName are passed on to SlDvcs.
            return SlDvcs.AddAttrToFile(result, fileName);
        }

        public static bool AddAttrToFile(byte[] result, byte[] sourceFile, out byte[] outFile)
        {
            return SlDvcs.AddAttrToFile(result, sourceFile, out outFile);
        }

        public static bool CheckCorrespondDataDvc(byte[] signFile, byte[] dvcResp, out bool isCorrespondens, byte[] fileData)
        {
            isCorrespondens = false;
            // Whether fileData is given decides between detached and attached data; the signed
            // file is passed in either case.
            var data = new NATIVE.DvcsReqInDataPresent(
                fileData != null ? NATIVE.DvscDataPresentType.DataPresentDetachedBlob : NATIVE.DvscDataPresentType.DataPresentBlob,
                null, signFile, null, fileData);
            try
            {
                Check(NATIVE.CheckCorrespondDataDVC(ref data, dvcResp, (uint) dvcResp.Length, out isCorrespondens));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                data.Dispose();
            }
        }

        public static bool GetDvcsRequestHashValue(byte[] fileData, byte[] fileDea, string hashOid, bool isUseHash,
            NATIVE.DvcServiceType serviceType, out string hash)
        {
            hash = null;
            var data = new NATIVE.DvcsReqInDataPresent(
                fileDea != null ? NATIVE.DvscDataPresentType.DataPresentDetachedBlob : NATIVE.DvscDataPresentType.DataPresentBlob,
                null, fileData, null, fileDea);
            var info = new NATIVE.BhDvcsRequestInfo((int) serviceType, data, hashOid, isUseHash);
            try
            {
                var ptr = IntPtr.Zero;
                uint size;
                Check(NATIVE.GetDVCSRequestHashValue(ref info, ref ptr, out size));
                // The hash is rendered as uppercase hex without separators: bytes 0x0A and 0xFF
                // give "0AFF".
                hash = BitConverter.ToString(TakeArray(ptr, size)).Replace("-", string.Empty);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                // info is disposed before data, which it was built from.
                info.Dispose();
                data.Dispose();
            }
        }

        public static bool ProlongationDvc(byte[] pbOldDvc, uint cbOldDvc, byte[] pbNewCert, uint cbNewCert, string pinCode,
            out byte[] proResponse)
        {
            proResponse = null;
            try
            {
                var ptr = IntPtr.Zero;
                uint size;
                // The byte counts come from the caller, not from the arrays' lengths.
                Check(NATIVE.ProlongationDVC(pbOldDvc, cbOldDvc, pbNewCert, cbNewCert, pinCode, ref ptr, out size));
                proResponse = TakeArray(ptr, size);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        #endregion

        #region Сеть

        public static bool SendHttpRequest(string address, byte[] pbRequest, out byte[] bResult)
        {
            bResult = null;
            try
            {
                var ptr = IntPtr.Zero;
                uint size;
                // Same library transport as TestTspEx, with the first flag true.
                Check(NATIVE.SendHttpRequest(true, address, pbRequest, (uint) pbRequest.Length, ref ptr, out size));
                bResult = TakeArray(ptr, size);
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool SendPostRequest(byte[] pbRequest, out byte[] result, string url, IWebProxy proxy, string contentType)
        {
            result = null;
            try
            {
                // This path uses .NET instead of the library. GetResponse throws WebException on
                // error HTTP statuses, which ends up as failure.
                var request = (HttpWebRequest) WebRequest.Create(url);
                request.Method = "POST";
                // A null proxy keeps the default; a null content type leaves the header unset.
                if (proxy != null)
                    request.Proxy = proxy;
                if (contentType != null)
                    request.ContentType = contentType;
                request.ContentLength = pbRequest.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(pbRequest, 0, pbRequest.Length);
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var memory = new MemoryStream())
                {
                    // The whole response body is read into memory before it is returned.
                    stream.CopyTo(memory);
                    result = memory.ToArray();
                }
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool SetProxy(string address, string name, string pass, string bypass)
        {
            try
            {
                // Argument order differs from this method's: bypass comes before the credentials.
                NATIVE.SetProxy(address, bypass, name, pass);
                CheckNoError();
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        #endregion

        #region PKCS#11

        public static bool Pkcs11OpenSession(string libraryName, int slotNumber)
        {
            try
            {
                // Session state lives in the library. The PKCS#11 calls below and
                // Pkcs11GetCryptoProvParam work on whatever session it holds.
                Check(NATIVE.pkcs11OpenSession(libraryName, slotNumber));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool Pkcs11CloseSession()
        {
            try
            {
                Check(NATIVE.pkcs11CloseSession());
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool Pkcs11Login(string pin, int userMode)
        {
            try
            {
                Check(NATIVE.pkcs11Login(pin, userMode));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        public static bool Pkcs11Logout()
        {
            try
            {
                Check(NATIVE.pkcs11Logout());
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        /// <summary>
        /// Список носителей: массив slotCount указателей на TokenInfo
        /// </summary>
        public static bool Pkcs11GetTokenInfo(string path, out List<NATIVE.TokenInfoClass> list)
        {
            list = null;
            var ptr = IntPtr.Zero;
            uint count = 0;
            try
            {
                // The library enumerates tokens for the module at path and returns count pointers
                // to TokenInfo structures.
                Check(NATIVE.pkcs11EnumTokens(path, out count, ref ptr));
                var result = new List<NATIVE.TokenInfoClass>();
                for (var i = 0; i < count; i++)
                {
                    var tokenInfo = PtrToStructure<NATIVE.TokenInfo>(Marshal.ReadIntPtr(ptr, i * IntPtr.Size));
                    // Each entry records its position i and the module path it came from.
                    result.Add(new NATIVE.TokenInfoClass(tokenInfo, i) {DllPath = path});
                }
                list = result;
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
            finally
            {
                // count is passed back so the library can free every entry and the array.
                if (ptr != IntPtr.Zero)
                    NATIVE.pkcs11FreeTokenInfos(ref ptr, count);
            }
        }

        public static bool Pkcs11GetCryptoProvParam(out NATIVE.CryptoProvEx cryptoProvParam)
        {
            // IntPtr.Zero as the name selects the parameters of the open PKCS#11 session's key
            // carrier.
            return GetCryptoProvParam(IntPtr.Zero, out cryptoProvParam);
        }

        public static bool InstallCertToDevice(byte[] cert, NATIVE.DeviceInfo info)
        {
            try
            {
                // DeviceInfo is passed by reference and describes the target device for the
                // certificate.
                Check(NATIVE.InstallCertToDevice(cert, (uint) cert.Length, ref info));
                return true;
            }
            catch (Exception ex)
            {
                SetLastError(ex);
                return false;
            }
        }

        #endregion
    }
}

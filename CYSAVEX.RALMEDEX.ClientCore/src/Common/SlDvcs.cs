/*
 * Client side of a data validation and certification service (DVCS, RFC 3029), carried out through
 * NATIVE calls. It builds and optionally signs a request, verifies and parses a response, embeds a
 * response as an attribute in an existing signature, and builds a signed error notice. Native
 * results come back as unmanaged buffers, which are read into managed memory before use. Most
 * native failures become a NATIVE.EdsException after SetBhError is called on it; the two
 * AddAttrToFile overloads instead catch every exception, store it with ENGINE.SetLastError and
 * return false. ReadLine is a separate helper that reads short text lines from a stream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CYSAVEX.RALMEDEX.ClientCore.Class.Common
{
    public class SlDvcs
    {
        #region Static members

        #region Public methods

       /// <summary>
       /// Создает DVCS запрос, формирует ЭП и возвращает данные 
       /// </summary>
       /// <param name="edsFormat">Формат ЭП</param>
       /// <param name="srvType">Тип службы ДТС</param>
       /// <param name="dvcReqData">Данные запроса</param>
       /// <param name="isUseHash">Для данных запроса используется хэш значение</param>
       /// <param name="dvcCert">Сертификат пользователя</param>
       /// <param name="userName">Имя пользователя</param>
       /// <param name="userPass">Пароль пользователя</param>
       /// <param name="pinCode">Пин код контейнера закрытого ключа</param>
       /// <returns>
       /// Данные запроса
       /// </returns>
        public static byte[] ClientCreateDvcs(NATIVE.EdsFormat edsFormat,
                                              NATIVE.DvcServiceType srvType, NATIVE.DvcsReqInDataPresent dvcReqData,
                                              bool isUseHash, X509Certificate dvcCert, string userName, string userPass,
                                              
                                              string pinCode = null)
        {
            //Формат алгоритма подписи OID
            string algOid;

            //<out> Выходной буфер с данными запроса
            IntPtr pbDVCSRequest = IntPtr.Zero;
            
            //<out> Размер данных запроса
            uint cbDVCSRequest;
          
            //Проверка на использование сертификата 
            var isUseCert = (dvcCert != null);

            // With a certificate, the native layer derives the algorithm OID from it, and a null
            // result becomes an exception. Without a certificate, a fixed OID is used and the
            // request stays unsigned.
            if (isUseCert)
            {
                //Получить OID типа сертификата
                var certOid = NATIVE.GetOIDByCertAndType(dvcCert.GetRawCertData(),
                                                         (uint) dvcCert.GetRawCertData().Length,
                                                         32768u);

                if (IntPtr.Zero == certOid)
                {
                    var myEdsException = new NATIVE.EdsException();
                    myEdsException.SetBhError();
                    throw myEdsException;
                }

                //Скопировать OID из неуправляемой памяти
                algOid = Marshal.PtrToStringAnsi(certOid);
            }
            else
                algOid = "1.2.643.2.2.9";

            NATIVE.BhDvcsRequestInfo dvcsRequestInfo;

            // The request info carries the service type as an integer, the data, the OID, the hash
            // flag, a client identification string with the core version, and the user name and
            // password.
            dvcsRequestInfo = new NATIVE.BhDvcsRequestInfo((int) srvType, dvcReqData, algOid, isUseHash,
                                                           string.Format("CYSAVEX.RALMEDEX.ClientCore {0}", CORE_Static.GetVersion()), userName, userPass);
        
            CORE_Static.Logger("CreateDVCSRequest");
            // On success, the encoded request comes back in pbDVCSRequest with its length in
            // cbDVCSRequest.
            if (!NATIVE.CreateDVCSRequest(ref dvcsRequestInfo, ref pbDVCSRequest, out cbDVCSRequest))
            {
                var myEdsException = new NATIVE.EdsException();
                myEdsException.SetBhError();
                throw myEdsException;
            }

            // The encoded request is read into a managed array before both inputs are disposed.
            // dvcReqData belongs to the caller and is disposed here, so the caller cannot reuse it
            // after a normal return.
            var dvcsRequest = CORE_Static.GetArray(pbDVCSRequest,
                                                        cbDVCSRequest);
            dvcsRequestInfo.Dispose();
            dvcReqData.Dispose();

            IntPtr signedRequestPtr = IntPtr.Zero;
            byte[] requestData;

            //Создаем данные для песылки в ДТС
            if (isUseCert)
            {
                CORE_Static.Logger("SignDVCSData");
                // The encoded request is signed with the user's certificate in the requested
                // signature format, and the signed structure, not the bare request, becomes the
                // result.
                var dvcsSignInfo = new NATIVE.DvcsSignInfo("1.2.840.113549.1.9.16.1.7", pinCode, edsFormat, false, null);

                var rawCert = dvcCert.GetRawCertData();
                uint signedRequestLength;
                if (!NATIVE.SignDVCSData(rawCert, (uint) rawCert.Length, ref dvcsSignInfo,
                                         dvcsRequest, (uint) dvcsRequest.Length,
                                         ref signedRequestPtr, out signedRequestLength))
                {
                    var myEdsException = new NATIVE.EdsException();
                    myEdsException.SetBhError();
                    throw myEdsException;
                }
                requestData = CORE_Static.GetArray(signedRequestPtr, signedRequestLength);
            }
            else
                requestData = dvcsRequest;

            // Without a certificate, this is the bare encoded request.
            return requestData;
        }

        /// <summary>
        /// Запись выходного атрибута ДТС в SML подпись (p7s)
        /// </summary>
        /// <param name="dvcResponse">Данные ответа от ДТС</param>
        /// <param name="sourceFile">ИСходный буфер с подписью (p7s)</param>
        /// <param name="outFile">Выходной файл</param>
        /// <returns>Флаг выполнение действия</returns>
        public static bool AddAttrToFile(byte[] dvcResponse, byte[] sourceFile, out byte[] outFile)
        {
            // All three pointers start at zero, so the finally block sees zero for any buffer that
            // a failed step never allocated.
            var attrOidPtr = IntPtr.Zero;
            var pDvcResp = IntPtr.Zero;
            var outFileIntPtr = IntPtr.Zero;

            outFile = null;
            
            try
            {
                CORE_Static.Logger("bh_Attribute");
                var outerAttribute = new NATIVE.BhAttribute();
                // The response is copied into a zero-initialised native buffer because the
                // attribute structure refers to it only by pointer and size.
                pDvcResp = NATIVE.LocalAlloc_NoSafeHandle(NATIVE.LMEM_ZEROINIT, new IntPtr(dvcResponse.Length));
                Marshal.Copy(dvcResponse, 0, pDvcResp, dvcResponse.Length);

                // The attribute type is the OID string followed by a NUL character; the copy
                // writes the OID length plus one character, so the terminator is included.
                attrOidPtr = CORE_Static.GetPtr("1.2.840.113549.1.9.16.2.29" + (char)0);
                Marshal.Copy(("1.2.840.113549.1.9.16.2.29" + (char)0).ToCharArray(), 0, 
                        attrOidPtr, "1.2.840.113549.1.9.16.2.29".Length + 1);

                outerAttribute.attrBuf = pDvcResp;
                outerAttribute.attrSize = (uint) dvcResponse.Length;
                outerAttribute.attrType = attrOidPtr;

                CORE_Static.Logger("AddAttrToSign");
                uint outFileLen;
                // The native call returns the signature, with the attribute added, in a new
                // buffer. Its bytes are copied into outFile, and the buffer is released in
                // finally.
                if (!NATIVE.AddAttrToSign(sourceFile, (uint) sourceFile.Length, 0,
                                          outerAttribute, true, ref outFileIntPtr, out outFileLen))
                {
                    var myEdsException = new NATIVE.EdsException();
                    myEdsException.SetBhError();
                    throw myEdsException;
                }

                outFile = new byte[outFileLen];
                Marshal.Copy(outFileIntPtr, outFile, 0, (int) outFileLen);


            }
            catch (Exception ex)
            {
                // Any exception, native or managed, is stored as the last error instead of
                // propagating, so callers must test the return value rather than outFile.
                ENGINE.SetLastError(ex);
                return false;
            }
            finally
            {
                NATIVE.LocalFree(pDvcResp);
                NATIVE.LocalFree(attrOidPtr);
                NATIVE.FreePtrMemory(outFileIntPtr); //В конце функции AddAttrToSign выполняется LocalAlloc
            }

            return true;
        }

        /// <summary>
        /// Запись выходного атрибута ДТС в SML подпись (p7s)
        /// </summary>
        /// <param name="dvcResponse">Данные ответа от ДТС</param>
        /// <param name="fileName">Имя файла с подписью (p7s)</param>
        /// <returns>Флаг выполнение действия</returns>
        public static bool AddAttrToFile(byte[] dvcResponse, string fileName)
        {
            // Follows the same steps as the buffer overload, except that the signature is read
            // from fileName and the result is written back over that same file.
            var attrOidPtr = IntPtr.Zero;
            var pDvcResp = IntPtr.Zero;
            var outFileIntPtr = IntPtr.Zero;

            try
            {
                CORE_Static.Logger("bh_Attribute");
                var outerAttribute = new NATIVE.BhAttribute();
                pDvcResp = NATIVE.LocalAlloc_NoSafeHandle(NATIVE.LMEM_ZEROINIT, new IntPtr(dvcResponse.Length));
                Marshal.Copy(dvcResponse, 0, pDvcResp, dvcResponse.Length);

                attrOidPtr = CORE_Static.GetPtr("1.2.840.113549.1.9.16.2.29" + (char)0);
                Marshal.Copy(("1.2.840.113549.1.9.16.2.29" + (char)0).ToCharArray(), 0,
                        attrOidPtr, "1.2.840.113549.1.9.16.2.29".Length + 1);

                outerAttribute.attrBuf = pDvcResp;
                outerAttribute.attrSize = (uint)dvcResponse.Length;
                outerAttribute.attrType = attrOidPtr;

                CORE_Static.Logger("AddAttrToSign");
                uint outFileLen;

                byte[] sourceBuffer;
                // A read failure raises a plain exception, which the catch below turns into a
                // false return.
                if (!CORE_Static.ReadFileFull(fileName, out sourceBuffer))
                {
                    throw new Exception("Не удалось прочитать файл " + fileName);
                }
                
                if (!NATIVE.AddAttrToSign(sourceBuffer, (uint)sourceBuffer.Length, 0,
                                          outerAttribute, true, ref outFileIntPtr, out outFileLen))
                {
                                      
                    var myEdsException = new NATIVE.EdsException();
                    myEdsException.SetBhError();
                    throw myEdsException;
                }

                var outFileData = new byte[outFileLen];
                Marshal.Copy(outFileIntPtr, outFileData, 0, (int)outFileLen);
                
                // FileMode.Create truncates the file, and this only happens after the native call
                // has succeeded, so earlier failures leave the original file unchanged.
                using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Write))
                {
                    fs.Write(outFileData, 0, (int)outFileLen);
                }			

            }
            catch (Exception ex)
            {
                ENGINE.SetLastError(ex);
                return false;
            }
            finally
            {
                NATIVE.LocalFree(pDvcResp);
                NATIVE.LocalFree(attrOidPtr);
                NATIVE.FreePtrMemory(outFileIntPtr); //В конце функции AddAttrToSign выполняется LocalAlloc
            }
            return true;
        }

        /// <summary>
        /// Обработка данных ответа ДТС.
        /// </summary>
        /// <param name="dvcResponse">Данные ответа ДТС</param>
        /// <param name="request">Данные запроса ДТС. Предназанчен для проверки корректности полученного ответа. 
        /// Если данные запроса не нужно проверять NULL</param>
        /// <param name="signatureInfo">Информация о ЭП ДТС сервиса</param>
        /// <returns></returns>
        public static NATIVE.DvcsResponse ClientVerifyParseDvcsResponse(byte[] dvcResponse, byte[] request,
                                                                        out NATIVE.SignatureInfo signatureInfo)
        {
            CORE_Static.Logger("CLIENT_VerifyParseDVCSResponse");
            CORE_Static.WriteAllBytes(dvcResponse, @"c:\ParsedDvcsResp.bin");
            var unverifiedResponsePtr = IntPtr.Zero;
            CORE_Static.Logger("result.Length" + dvcResponse.Length);

            uint unverifiedResponseLength;
            byte[] unverifiedResponse;

            // A positive result means the response is wrapped in a signature: it is verified, its
            // inner content is extracted and the signer details are collected. Otherwise, the
            // bytes are parsed as they are and signatureInfo is null.
            var isDataSigned = NATIVE.IsDataSigned(dvcResponse, (uint)dvcResponse.Length);
            CORE_Static.Logger("isDataSigned " + isDataSigned);
         
            if (isDataSigned > 0)
            {
                CORE_Static.Logger("VerifyDVCSSignature ");
                NATIVE.SignInfo dvcsSignInfo;
                if (!NATIVE.VerifyDVCSSignature(dvcResponse, (uint) dvcResponse.Length,
                                                ref unverifiedResponsePtr, out unverifiedResponseLength, out dvcsSignInfo))
                {
                    var myEdsException = new NATIVE.EdsException();
                    myEdsException.SetBhError();
                    throw myEdsException;
                }

                CORE_Static.Logger("GetArray");
                unverifiedResponse = CORE_Static.GetArray(unverifiedResponsePtr, unverifiedResponseLength);

                CORE_Static.Logger("SignatureInfo");
                signatureInfo = new NATIVE.SignatureInfo(dvcsSignInfo);


                // When the signer certificate is available, it must contain 1.3.6.1.5.5.7.3.10,
                // the RFC 3029 DVCS extended key usage; with no certificate, this check is
                // skipped.
                if (signatureInfo.Certificate != null)
                {
                    CORE_Static.Logger("GetRawCertData");
                    var serverCertRawData = signatureInfo.Certificate.GetRawCertData();

                    CORE_Static.Logger("IsCertIncludeOid ");
                    if (!NATIVE.IsCertIncludeOid(serverCertRawData, (uint) serverCertRawData.Length,
                                                 "1.3.6.1.5.5.7.3.10"))
                        throw new Exception("Сертификат сервера не содержит данных о принадлежности к службе ДТС!");
                }
            }
            else
            {
                unverifiedResponse = dvcResponse;
                unverifiedResponseLength = (uint) dvcResponse.Length;
                signatureInfo = null;
            }

            CORE_Static.Logger("ParseDVCResponse");
            var dvcResponseInfo = IntPtr.Zero;
            // Parsing can succeed and still yield a null structure pointer, which is checked
            // separately below.
            if (!NATIVE.ParseDVCResponse(unverifiedResponse, unverifiedResponseLength, ref dvcResponseInfo))
            {
                var myEdsException = new NATIVE.EdsException();
                myEdsException.SetBhError();
                throw myEdsException;
            }

            CORE_Static.Logger("ParseDVCResponce OK");
            if (dvcResponseInfo == IntPtr.Zero)
            {
                throw new Exception("Не удалось получить данные из запроса!");
            }

            CORE_Static.Logger("dvcResponseInfo");
            // The native structure is copied and turned into a managed DvcsResponse before it is
            // freed; freeing it first would leave nothing valid to read.
            var dvcResponseStruct =
                (NATIVE.DvcsResponseInfoStruct)
                Marshal.PtrToStructure(dvcResponseInfo, typeof(NATIVE.DvcsResponseInfoStruct));

            CORE_Static.Logger("DVCSResponse");
            var parsedResponse = new NATIVE.DvcsResponse(dvcResponseStruct);

            CORE_Static.Logger("FreeDVCSResponseInfoStruct");
            NATIVE.FreeDVCSResponseInfoStruct(ref dvcResponseInfo);

            // The response is matched against the original request only when a request is given
            // and the status is 1; a null request or any other status skips the check.
            if (request != null && parsedResponse.ResponseStatus == 1 &&
                !NATIVE.CheckDVCIntegrity(request, (uint) request.Length, unverifiedResponse, unverifiedResponseLength))
            {
                
                var myEdsException = new NATIVE.EdsException();
                myEdsException.SetBhError();
                throw myEdsException; 
            }

            return parsedResponse;
        }

        /// <summary>
        /// Создание DVC-ответа с сообщением о ошибке
        /// </summary>
        /// <param name="edsFormat">Тип должен соответствовать типу на который был создан запрос</param>
        /// <param name="pkiFailureInfo">Причина ошибки</param>
        /// <param name="pkiFreeText">Подробное описание ошибки</param>
        /// <param name="trId">ID транзакции</param>
        /// <param name="certRawData">Данные подписчика</param>
        /// <returns></returns>
        public static byte[] CreateDvcsErorrResponse(NATIVE.EdsFormat edsFormat, NATIVE.PkiFailureInfo pkiFailureInfo,
                                                     string pkiFreeText, string trId, byte[] certRawData)
        {
            IntPtr pbNotice = IntPtr.Zero;
            CORE_Static.Logger("CreateDVCSErrorNotice");
            uint noticeLength;
            // The notice is built from the failure code, the free text, a fixed client label and
            // the transaction ID, then copied to a managed array before the native buffer is
            // freed.
            if (!NATIVE.CreateDVCSErrorNotice((int) pkiFailureInfo, pkiFreeText, "Клиент:", trId, ref pbNotice, out noticeLength))
            {
                var myEdsException = new NATIVE.EdsException();
                myEdsException.SetBhError();
                throw myEdsException;
            }
            var byNotice = new byte[noticeLength];
            Marshal.Copy(pbNotice, byNotice, 0, (int) noticeLength);
            NATIVE.FreePtrMemory(pbNotice);

            IntPtr pSignedDVCResponse = IntPtr.Zero;

            CORE_Static.Logger("SignDVCSData");
            uint cbSignedDVCResponse;
            // Signing passes a null PIN together with the subscriber certificate data.
            var signInfo = new NATIVE.DvcsSignInfo("1.2.840.113549.1.9.16.1.7", null, edsFormat, false, null);
            // If signing fails, the unsigned notice is returned instead of an exception, so the
            // result may or may not be signed.
            if (!NATIVE.SignDVCSData(certRawData, (uint) certRawData.Length, ref signInfo, byNotice,
                                     (uint) byNotice.Length,
                                     ref pSignedDVCResponse, out cbSignedDVCResponse))
                return byNotice;
            
            CORE_Static.Logger("pbSignedDVCResponse");
            return CORE_Static.GetArray(pSignedDVCResponse, cbSignedDVCResponse);
        }

        /// <summary>
        /// Читаем строку
        /// </summary>
        public static string ReadLine(Stream inStream)
        {
            // Each byte is cast straight to a char, so byte values 0 to 255 become the same code
            // points, with no UTF-8 decoding.
            var buf = new StringBuilder();

            int ch;
            // The outer loop starts again while nothing has been read, so blank lines and the
            // second byte of a CR LF pair are skipped. For example, the bytes AB CR LF CR LF CD
            // make successive calls return AB, then CD, then null.
            do
            {
                // Reading stops at CR, LF, end of stream, or after 76 characters; a longer line is
                // returned in 76-character pieces across calls.
                while (true)
                {
                    ch = inStream.ReadByte();
                    if (13 == ch || 10 == ch || ch < 0)
                        break;
                    buf.Append((char) ch);
                    if (buf.Length == 76)
                        break;
                }
            } while (ch >= 0 && buf.Length == 0);

            // Null is returned only when the stream ends before any character of a new line has
            // been read.
            if (ch < 0 && buf.Length == 0)
                return null;
            return buf.ToString();
        }

        #endregion

        #endregion
    }
}

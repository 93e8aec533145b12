using System;
using System.Collections.Generic;
using CYSAVEX.RALMEDEX.ClientCore.Class;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using System.Security.Cryptography.X509Certificates;
using CYSAVEX.RALMEDEX.ClientCore.Class.DVCS_Parser;
using System.Net;


namespace CYSAVEX.RALMEDEX.ClientCore
{
    /// <summary>
    /// Static facade over ENGINE. Every member forwards its arguments unchanged and reports success
    /// only through its Boolean result, so callers must check it before using any out value.
    /// Failure details are read afterwards through GetLastError or GetLastErrorEx.
    /// </summary>
    public class CORE
    {
        #region Общие методы

        /// <summary>
        /// Проверка всех подписей ЭДС
        /// </summary>
        /// <param name="fileName"> Имя файла необходимое для проверки</param>
        /// <param name="list">Возращаемый список сертификатов</param>
        /// <param name="detachedEds">Указывает истинность отсоединенности исходного файла</param>
        /// <param name="pbDetachedData">Исходный файл отсоединенный от подписи для заверения отсоединенного ЭП</param>
        /// <returns></returns>
        public static Boolean ExportVerifyEds(string fileName, out List<CYSAVEX.RALMEDEX.ClientCore.Class.DVCS_Parser.SignInfo> list, Boolean detachedEds = false, byte[] pbDetachedData = null)
        {
            // The out parameter must be assigned before the early return below, so callers see
            // null when the file cannot be read.
            list = null;
            byte[] buffer;
            // If the read fails, this returns false without calling the engine, and list stays
            // null.
            if (!CORE_Static.ReadFileFull(fileName, out buffer))
                return false;

            // The buffer read from the file goes to the same engine routine as the byte-array
            // overload, so both overloads verify identically once the file is loaded.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.LocalVerifyEds(buffer, out list, detachedEds, pbDetachedData);
        }

        /// <summary>
        /// Проверка всех подписей ЭДС
        /// </summary>
        /// <param name="file">Двоичный файл необходимое для проверки</param>
        /// <param name="list">Возращаемый список сертификатов</param>
        /// <param name="detachedEds">Указывает истинность отсоединенности исходного файла</param>
        /// <param name="pbDetachedData">Исходный файл отсоединенный от подписи для заверения отсоединенного ЭП</param>
        /// <returns></returns>
        public static Boolean ExportVerifyEds(byte[] file, out List<CYSAVEX.RALMEDEX.ClientCore.Class.DVCS_Parser.SignInfo> list, Boolean detachedEds = false, byte[] pbDetachedData = null)
        {
            // This overload skips the file read. The caller's array is handed to the engine as is.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.LocalVerifyEds(file, out list, detachedEds, pbDetachedData);
        }

        /// <summary>
        /// Создание запроса на ответ в ДВС
        /// </summary>
        /// <param name="edsFormat">Формат контейнера проверяемого файла</param>
        /// <param name="dvcReqData">Структура данных для запроса</param>
        /// <param name="cert">Сертификат для подписи запроса</param>
        /// <param name="serviceType"> Тип сервиса</param>
        /// <param name="request">Возращаемый запрос</param>
        /// <param name="isUseHash">Используется ли хэширование</param>
        /// <param name="userLog">Логин включения в запрос</param>
        /// <param name="userPass">Пароль включения в запрос</param>
        /// <param name="pinCode">ПИН для открытия закрытоко ключа</param>
        /// <returns></returns>
        public static Boolean ExportCreateDvcRequest(NATIVE.EdsFormat edsFormat, NATIVE.DvcsReqInDataPresent dvcReqData, X509Certificate cert, NATIVE.DvcServiceType serviceType, out byte[] request, Boolean isUseHash = false, string userLog = null, string userPass = null, string pinCode = null)
        {
            // The argument order differs from this method's signature: serviceType and isUseHash
            // come before cert here. Keep the order when changing either signature. The login,
            // password and PIN stay null unless the caller supplies them.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.CreateDvcs(edsFormat, dvcReqData, serviceType, isUseHash, cert, out request, userLog, userPass, pinCode);
        }


        /// <summary>
        /// Разбор ответа ДВС
        /// </summary>
        /// <param name="result">Ответ ДВС</param>
        /// <param name="baseDvcResp">Класс херархической структуры ответа в формате DVCS ASN1</param>
        /// <param name="request">Исходный запрос</param>
        /// <returns></returns>
        public static Boolean ExportParseDvcResponse(byte[] result, out BaseDvcs baseDvcResp, byte[] request = null)
        {
            // The original request is optional and is passed last. It stays null when the caller
            // does not provide it.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.ParseDvcResponse(result,out baseDvcResp,request);

        }

        /// <summary>
        /// Парсинг ответа ДВС в формат html
        /// </summary>
        /// <param name="baseDvcResp">Класс херархической структуры ответа в формате DVCS ASN1</param>
        /// <param name="htmlString">Возвращаеиый HTML формат</param>
        /// <returns></returns>
        public static Boolean ExportParseBaseResponseToHtml(BaseDvcs baseDvcResp, out string htmlString)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.ParseBaseResponseToHtml(baseDvcResp, out htmlString);

        }

        /// <summary>
        /// Добавить атрибуты в файл
        /// </summary>
        /// <param name="baseDvcResp">Класс структуры ответа DVCS</param>
        /// <param name="result">Начальные входные данные</param>
        /// <param name="fileName">Выходные динные</param> 
        /// <returns></returns> 
        public static Boolean ExportAddAttrToFile(BaseDvcs baseDvcResp, byte[] result, string fileName)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.AddAttrToFile(baseDvcResp, result, fileName);
        }

        /// <summary>
        /// Добавить атрибуты в файл
        /// </summary>
        /// <param name="result">Ответ</param>
        /// <param name="sourceFile">Файл на входе</param>
        /// <param name="outFile">Выходной файл</param> 
        /// <returns></returns> 
        public static bool ExportAddAttrToFile(byte[] result, byte[] sourceFile, out byte[] outFile)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.AddAttrToFile(result, sourceFile, out outFile);
        }




        /// <summary>
        /// Получение атрибутов из файла
        /// </summary>
        /// <param name="buffer">Отсоединенный файл с атрибутами</param> 
        /// <param name="oid">Oid атрибута, который требуется выделить из отсоединенного файла; 
        ///NULL, если требуется считать все атрибуты
        ///</param> 
        /// <param name="attr"> Если функция нашла все указанные атрибуты, в данный параметр выделяется x-мерный массив с атрибутами.</param> 
        /// <returns></returns> 
        public static Boolean ExportGetAttrFromFile(byte[] buffer,String oid ,out NATIVE.Attibute[] attr)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetAttrFromFile(buffer,oid,out attr);
        }

        /// <summary>
        /// Получение всех сертификатов из хранилища системы
        /// </summary>
        /// <param name="list"> Список сертификатов.</param> 
        /// <param name="storeName"> имя хранилища.</param> 
        /// <returns></returns> 
        public static Boolean ExportGetAllCertFromStore(out List<NATIVE.X509CertEx> list, string storeName = "MY")
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetAllCertFromStore(out list,storeName);

        }

        /// <summary>
        /// Получение всех сертификатов из хранилища системы NET
        /// </summary>
        /// <param name="list"> Список сертификатов.</param> 
        /// <param name="storeName"> имя хранилища.</param> 
        /// <returns></returns> 
        public static Boolean ExportGetAllCertFromStoreNet(out List<NATIVE.X509CertEx> list, string storeName = "MY")
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetAllCertFromStoreNet(out list, storeName);

        }


        /// <summary>
        /// Декодирование файла
        /// </summary>
        /// <param name="fileNameIn"> имя входного файла включая расширение.</param> 
        /// <param name="fileNameOut"> имя выходного файла.</param> 
        /// <returns></returns> 
        public static Boolean ExportDecodeFile(string fileNameIn, out String fileNameOut)
        {
            // Only a trailing ".p7s" is removed; a name without it gets ".data" added, so the
            // extracted data never takes the signed file's own name. A null fileNameIn throws here,
            // before the native call is reached.
            fileNameOut = fileNameIn.EndsWith(".p7s", StringComparison.Ordinal)
                ? fileNameIn.Substring(0, fileNameIn.Length - ".p7s".Length)
                : fileNameIn + ".data";
            // This call goes to NATIVE directly rather than through ENGINE, unlike the other
            // members of this class.
            return CYSAVEX.RALMEDEX.ClientCore.Class.NATIVE.GetDataFromSignFile(fileNameIn, fileNameOut);

        }

        /// <summary>
        /// Тестовый запрос к службе штампов времени
        /// </summary>
        /// <param name="tspAdress"> адрес службы штампов времени.</param> 
        /// <param name="info"> разобранный ответ службы.</param> 
        /// <returns></returns> 
        public static Boolean ExportTestTspEx(string tspAdress, out NATIVE.ParseTspResponseInfo info, string hashOid = "1.2.643.2.2.9", byte[] nonce = null, Boolean tspCertReq = true, string policy = null)
        {
            // hashOid moves to the first position in the engine call, ahead of the address. The
            // default OID, a null nonce, tspCertReq set to true and a null policy are forwarded as
            // given.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.TestTspEx(hashOid, tspAdress, out info, nonce, tspCertReq, policy);

        }

        /// <summary>
        /// Вывод сертификата в интерфейс
        /// </summary>
        /// <param name="handle">Уникальный дескриптор объекта</param>
        /// <param name="cert">Сертификат для вывода</param>
        /// <returns></returns> 
        public static Boolean ExportShowCertUi(IntPtr handle, byte[] cert)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.ShowCertUi(handle,cert);

        }

        /// <summary>
        /// Вывод сертификата в интерфейс
        /// </summary>
        /// <param name="cert">Сертификат для вывода</param> 
        /// <returns></returns> 
        public static Boolean ExportShowCert(X509Certificate2 cert)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.ShowCertUi(cert);

        }
        /// <summary>
        /// Запрос в УЦ на пролонгацию
        /// </summary>
        /// <param name="pbOldDvc">на вход принимает ранее проверенный старый ДВС</param>
        /// <param name="cbOldDvc">размер ДВС</param>
        /// <param name="pbNewCert">новый сертификат для пролонгации ключа</param>
        /// <param name="cbNewCert">размер нового сертификата</param>
        /// <param name="pinCode">пин-код носителя закрытого ключа для подписи.</param>
        /// <param name="proResponse">результирующая структура, содержащая, запрос на пролонгацию</param>
        /// <returns></returns> 
        public static  Boolean ExportProlongationDvc(byte[] pbOldDvc, UInt32 cbOldDvc, byte[] pbNewCert, UInt32 cbNewCert, String pinCode, out byte[] proResponse)
        {
            // The sizes travel separately from the arrays, so each size must match its array's
            // actual length. Nothing here checks them against Length.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.ProlongationDvc(pbOldDvc,cbOldDvc,pbNewCert,cbNewCert,pinCode,out proResponse);

        }

        #endregion

        #region Методы для  работы с ошибками

        /// <summary>
        /// Получение последней ошибки внутри библиотеки
        /// </summary> 
        /// <returns></returns> 
        public static string GetLastError()
        {
            // The error text is held inside the library, not returned per call. Read it right
            // after the failing call, before another call can change it.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetLastError();
        }

        /// <summary>
        /// Получение последней ошибки внутри библиотеки
        /// </summary> 
        /// <returns></returns> 
        public static Exception GetLastErrorEx()
        {
            // This is the Exception form of the same last-error state that GetLastError reads.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetLastErrorEx();
        }

        #endregion

        #region Методы для Менеджера отчуждения

        /// <summary>
        /// Установить сертификат в хранилище
        /// </summary>
        ///  <param name="isSystemStore"> Устанавливать ли сертификат пользователю (false) или в хранилище системы</param>
        ///  <param name="cert">Сертификат для установки</param>
        /// <returns></returns> 
        public static Boolean ExportInstallCertToStore(Boolean isSystemStore, byte[] cert, string storeName = "MY")
        {
            // isSystemStore picks the system store when true and the user store when false, as the
            // parameter doc states. storeName defaults to "MY".
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.InstallCertToStore(isSystemStore, cert, storeName);

        }


        /// <summary>
        /// Установить сертификат в хранилище со ссылкой на закрытый ключ
        /// </summary>
        /// <param name="certRawData">Сертификат для установки</param>
        /// <param name="storeName">Хранилище для установки сертификата</param>
        /// <returns></returns> 
        public static bool ExportInstallCertToStoreWithPrivateKeyRef(byte[] certRawData, string storeName = "MY")
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.InstallCertToStoreWithPrivateKeyRef(certRawData, storeName);
        }

        /// <summary>
        /// Установить CRL в хранилище
        /// </summary>
        /// <param name="isSystemStore"> Устанавливать ли CRL пользователю (false) или в хранилище системы</param>
        /// <param name="pbCertBlob">CRL для установки</param>
        /// <returns></returns> 
        public static Boolean ExportInstallCrlToStore(Boolean isSystemStore, byte[] pbCertBlob, string storeName = "MY")
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.InstallCrlToStore(isSystemStore, pbCertBlob, storeName);

        }

        /// <summary>
        /// Выбрать сертификат из хранилища
        /// </summary>
        /// <param name="cert"> полученный сертификат</param>
        /// <param name="storeName">Хранилище выбирающее сертификат</param>
        /// <returns></returns> 
        public static Boolean ExportGetCertInStore(out byte[] cert, string storeName = "MY")
        {

            // storeName comes first in the engine call, the reverse of this method's parameter
            // order.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.ShowCertInStore(storeName, out cert);

        }

        /// <summary>
        /// выполнить запрос
        /// </summary>
        /// <param name="pbRequest">запрос</param>
        /// <param name="bResult">результат возвращаемый</param>
        /// <param name="address">адрес ресурса</param>
        /// <returns></returns> 
        public static Boolean ExportSendHttpRequest(byte[] pbRequest, out byte[] bResult, string address = "http://dvcs.example/dvc/dvc.srf")
        {
            // The address moves to the first position in the engine call. The default points at
            // the built-in DVCS endpoint.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.SendHttpRequest(address, pbRequest, out bResult);

        }

        /// <summary>
        /// выполнить запрос
        /// </summary>
        /// <param name="pbRequest">запрос</param>
        /// <param name="result">результат возвращаемый</param>
        /// <param name="url">адрес ресурса</param>
        /// <param name="proxy">прокси-сервер</param>
        /// <param name="contentType">тип содержимого</param>
        /// <returns></returns> 
        public static Boolean ExportSendPostRequest(byte[] pbRequest, out byte[] result, string url = "http://dvcs.example/dvc/dvc.srf", IWebProxy proxy = null, string contentType = null)
        {
            // A null proxy and a null contentType are forwarded unchanged. How they are handled is
            // left to the engine.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.SendPostRequest(pbRequest, out result, url, proxy, contentType);

        }

        /// <summary>
        /// Получить и установить CRL по URL
        ///  Внимание! хранилище всегда системное
        /// </summary> 
        /// <param name="crlAddress">Адрес CRl</param>
        /// <returns></returns>
        public static Boolean ExportGetAndInstallCrlByAddress(string crlAddress = "http://crl.example/ecp/d4accc77.crl")
        {
            // Per the summary, the CRL is always installed into the system store. No store
            // parameter is offered.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetAndInstallCrlByAddress(crlAddress);

        }
        /// <summary>
        ///  Формирование ответа Сервиса штампов времени
        /// </summary>
        /// <param name="tspReq">запрос от клиента</param>
        /// <param name="policyOid">Политика штампов</param>
        /// <param name="serialNumber">Серийный номер</param>
        /// <param name="stampTime">Штамп</param>
        /// <param name="accuracyUsecs">точность штампа, мкс</param>
        /// <param name="hashAlgs">Хэш-функция</param>
        /// <param name="tspCert">Сертификат службы TSP</param>
        /// <param name="pinCode">пин-код носителя закрытого ключа для подписи</param>
        /// <param name="tspResult">результат</param>
        /// <returns></returns>
        public static bool ExportCreateTspResponse(byte[] tspReq, string policyOid, byte[] serialNumber, DateTime stampTime, long accuracyUsecs, List<String> hashAlgs, byte[] tspCert, String pinCode, out byte[] tspResult)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.CreateTspResponse(tspReq, policyOid, serialNumber, stampTime, accuracyUsecs, hashAlgs, tspCert, pinCode, out tspResult);

        }
        /// <summary>
        /// Получить загрузить все доступные криптопровайдеры
        /// </summary> 
        /// <param name="names"> Список имён криптопровайдеров.</param>  
        /// <returns></returns> 
        public static Boolean ExportGetCryptoProvNames(out List<String> names)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetCryptoProvNames(out names);

        }


        /// <summary>
        /// Запрос информации о криптопровайдере.
        /// </summary> 
        /// <param name="name">имя криптопровайдера</param>  
        /// <param name="cryptoProvEx"> его параметры</param>   
        /// <returns></returns> 
        public static Boolean ExportGetCryptoProvKeyStore(String name, out NATIVE.CryptoProvEx cryptoProvEx)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetCryptoProvKeyStore(name, out cryptoProvEx);

        }

        /// <summary>
        /// Формирование запроса на сертификат Открытого Ключа пользователя
        /// формирование запроса на заказ сертификата открытого ключа пользователя в формате PKCS#10.
        /// </summary>
        /// <param name="cert">referece-элемент типа CertRdnStruct для формирования запроса </param>  
        /// <param name="param">Дополнительные расширения, включаемые в запрос (опционально)</param>    
        /// <param name="keyParam">Параметры ключей, включаемых в запрос (опционально)</param>   
        /// <param name="request">Структура запроса PKCS#10 в формате PEM (MIME Base64) формата кодирования ASN.1  </param>   
        /// <returns></returns> 
        public static Boolean ExportCreateCertRequest(NATIVE.CertRdnStruct cert, NATIVE.CertExtensionParam param, NATIVE.KeyParam keyParam, out string request)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.CreateCertRequest(cert, param, keyParam, out request);

        }

        /// <summary>
        /// Создает самоподписанный корневой сертификат.
        /// </summary>
        /// <param name="info">Структура, описывающая параметры сертификата.</param>  
        /// <param name="createdCert">Созданный сертификат.</param> 
        /// <returns></returns> 
        public static Boolean ExportCreateSelfSignedCert(NATIVE.SelfSignedCertInfo info, out byte[] createdCert)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.CreateSelfSignedCert(info,out createdCert);
        }

        /// <summary>
        /// Создает дочерний сертификат.
        /// </summary>
        /// <param name="issuerInfo">Информация об сертификат-создателе.</param>  
        /// <param name="info">Структура, описывающая сертификат пользователя.</param> 
        /// <param name="userCert">Созданный дочерний сертификат.</param> 
        /// <returns></returns> 
        public static Boolean ExportCreateUserSignedCert(NATIVE.IssuerCertInfo issuerInfo, NATIVE.UserCertInfo info, out byte[] userCert)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.CreateUserSignedCert(issuerInfo, info, out userCert);
        }

        /// <summary>
        /// Осуществляет разбор запроса на сертификат и запрашиваемых расширениий. 
        /// </summary>
        /// <param name="pbCertReq">буфер, содержащий запрос</param>  
        /// <param name="certExtension">Структура описывающий запрашиваемые параметры</param> 
        /// <returns></returns> 
        public static Boolean ExportGetCertReqExtensions(byte[] pbCertReq, out NATIVE.CertExtensionsClass certExtension)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetCertReqExtensions(pbCertReq, out certExtension);
        }

        /// <summary>
        /// Создание списка отзыва
        /// </summary>
        /// <param name="listRevCertInfos">Список аннулированных сертификатов, включаемых в CRL. </param>  
        /// <param name="crlDistPoints">Список адресов распространения CRL</param> 
        /// <param name="ucCert">Информация об сертификате УЦ, от имени которого производится публикация CRL.</param>  
        /// <param name="periodHour"> Период перевыпуска CRL</param> 
        /// <param name="certSerial">Серийный номер сертификата УЦ, от имени которого производится публикация CRL.</param> 
        /// <param name="pin">ПИН-код контейнера закрытого ключа УЦ, от имени которого производится публикация CRL. 
        /// Определяет ПИН-код ключевого контейнера закрытого ключа УЦ, который требуется для формирования CRL.
        /// </param> 
        /// <param name="type">Тип сертификата обновленного CRL</param> 
        /// <param name="file">Созданный CRL</param> 
        /// <param name="deltaIndicator"> Признак того, что создается новый полный список отозванных сертификатов 
        ///if deltaIndicator=0, или дельта-список отозванных сертификатов
        /// в противном случае
        /// </param>
        /// <returns></returns> 
        public static Boolean ExportCreateCrlList(List<NATIVE.RevokedCertificateStruct> listRevCertInfos, List<String> crlDistPoints,
           byte[] ucCert, Int32 periodHour, Int32 certSerial, string pin, NATIVE.CrlType type, out byte[] file, Int32 deltaIndicator = 0)

        {
            // A deltaIndicator of 0, the default, produces a full CRL. Any other value produces a
            // delta CRL, as documented above.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.CreateCrlList(listRevCertInfos, crlDistPoints, ucCert, periodHour, certSerial, pin, type, out file, deltaIndicator);
        }


        /// <summary>
        /// Получить отчет запроса OCSP в плоском виде
        /// </summary> 
        /// <param name="ocspReq">OCSP-запрос</param>  
        /// <param name="ocspReqInfoClass">Структура OCSP-запроса в плоском, удобном виде </param>  
        /// <returns></returns> 
        public static Boolean ExportGetOcspVerifyInfo(byte[] ocspReq, out NATIVE.OcspRequestInfoClass ocspReqInfoClass)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetOcspVerifyInfo(ocspReq, out ocspReqInfoClass);
        }

        /// <summary>
        /// Получить двоичный файл из ЭДС
        /// </summary> 
        /// <param name="inSignFileName">Входной ЭДС сформированный в виде файла </param> 
        /// <param name="file">двоичный файл</param> 
        /// <returns></returns> 
        public static Boolean ExportGetDataFromSignFile(string inSignFileName, out byte[] file)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetDataFromSignFile(inSignFileName, out file);
        }

        /// <summary>
        /// Получить двоичный файл из ЭДС
        /// </summary> 
        /// <param name="file">Входной ЭДС сформированный в двоичном представлении </param> 
        /// <param name="data">Двоичный файл</param> 
        /// <returns></returns> 
        public static Boolean ExportGetDataFromSignData(byte[] file, out byte[] data)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetDataFromSignData(file, out data);
        }

        public static Boolean ExportGetDataFromResignRequest(byte[] file, out byte[] data)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetDataFromResignRequest(file, out data);
        }


        /// <summary>
        ///  Загрузка PKCS#11 провайдера и открытие сессии
        /// </summary> 
        /// <param name="libraryName">Полный путь до PKCS#11 провайдера</param> 
        /// <param name="slotNumber">Номер слота в токене.</param> 
        /// <returns></returns> 
        public static Boolean Pkcs11OpenSession(string libraryName ="c:\\Windows\\System32\\rtPKCS11ECP.dll", Int32 slotNumber = 0)
        {
            // The session is kept inside ENGINE, because the token calls below take no session
            // handle. Open the session first, then log in, and log out before closing. The default
            // opens slot 0 of the given library path.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.Pkcs11OpenSession(libraryName, slotNumber);
        }

        /// <summary>
        ///  Закрытие сессии
        /// </summary> 
        /// <returns></returns> 
        public static Boolean Pkcs11CloseSession()
        {
            // This closes the single session opened by Pkcs11OpenSession.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.Pkcs11CloseSession();
        }


        /// <summary>
        ///  Получение информации от издателе сертификата
        /// </summary> 
        /// <param name="issuerCert">Сертификат издателя</param> 
        /// <param name="hashOid">OID алгоритма хеширования</param> 
        /// <param name="info">Структура данных об издателе сертификата</param> 
        /// <returns></returns> 
        public static Boolean ExportGetIssuerInfo(byte[] issuerCert, string hashOid, out NATIVE.CertIdHashValuesClass info)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetIssuerInfo(issuerCert, hashOid, out info);
        }

        /// <summary>
        ///  Создание ответа сервера OCSP
        /// </summary> 
        /// <param name="status">Статус ответа.В случае, если ответ формируется не корректно, 
        /// результирующая структура не содержит положительных ответов. 
        /// Структура рассматривается как сообщение об ошибке. 
        /// </param>
        /// <param name="serverCert">Сертификат сервера OCSP</param> 
        /// <param name="pin">Пин-код сертификата сервера OCSP</param> 
        /// <param name="listResult">Структура с результатами проверки сертификатов 
        /// (при пустом значении параметра проверяется сертификат сервера)</param> 
        /// <param name="ocspResponse">Ответ сервера</param> 
        /// <returns></returns> 
        public static bool ExportCreateOcspResponse(NATIVE.OcspResponseStatus status, byte[] serverCert, String pin, List<NATIVE.OcspVerifyResult> listResult, out byte[] ocspResponse)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.CreateOcspResponse(status, serverCert, pin, listResult, out ocspResponse);
        }

        /// <summary>
        ///  Формирование запроса OCSP и разбор ответа от сервера
        /// </summary> 
        /// <param name="certForVerify">Проверяемый сертификат</param>
        /// <param name="certSign">Сертификат для подписи запроса</param> 
        /// <param name="request">Сформированный запрос</param> 
        /// <param name="response">Ответ сервера</param> 
        /// <returns></returns> 
        public static Boolean ExportTestOcsp(byte[] certForVerify, byte[] certSign, out byte[] request, out byte[] response)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.TestOcsp(certForVerify, certSign, out request, out response);
        }


        /// <summary>
        ///  Чтение информации о токенах
        /// </summary> 
        /// <param name="path">Путь к PKCS#11-драйверу</param> 
        /// <param name="list">Список информации по подключенным токенам</param> 
        /// <returns></returns> 
        public static Boolean Pkcs11GetTokenInfo(String path, out List<NATIVE.TokenInfoClass> list)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.Pkcs11GetTokenInfo(path, out list);
        }

        /// <summary>
        ///  Запрос информации о криптопровайдере
        /// </summary> 
        /// <param name="cryptoProvParam">Информация о криптопровайдере</param> 
        /// <returns></returns> 
        public static Boolean Pkcs11GetCryptoProvParam(out NATIVE.CryptoProvEx cryptoProvParam)
        {
            // This takes no library or slot, so it relies on the session already opened by
            // Pkcs11OpenSession.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.Pkcs11GetCryptoProvParam(out cryptoProvParam);
        }


        /// <summary>
        ///  Выполнение входа в учётную запись на токене
        /// </summary> 
        /// <param name="pin">Пин-код токена</param> 
        /// <param name="userMode">Режим работы</param> 
        /// <returns></returns> 
        public static Boolean Pkcs11Login(String pin, Int32 userMode)
        {
            // This acts on the session opened by Pkcs11OpenSession, so call it only after that
            // returns true.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.Pkcs11Login(pin, userMode);
        }

        /// <summary>
        ///  Выполнение выхода из учётной записи на токене
        /// </summary> 
        /// <returns></returns> 
        public static Boolean Pkcs11Logout()
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.Pkcs11Logout();
        }

        /// <summary>
        ///  Создание атрибутного сертификата пользователя
        /// </summary> 
        /// <param name="issuerCert">Сертификат издателя</param> 
        /// <param name="holderCert">Сертификат владельца</param> 
        /// <param name="serialNum">Серийный номер атрибутного сертификата</param> 
        /// <param name="role">Роль владельца атрибутного сертификата в виде OID</param> 
        /// <param name="notBefore">Дата выпуска сертификата</param> 
        /// <param name="notAfter">Срок действия сертификата. Не должен превышать срок действия сертификата издателя</param> 
        /// <param name="userCert">Атрибутный сертификат пользователя</param> 
        /// <returns></returns> 
        public static Boolean ExportCreateAtCert(byte[] issuerCert, byte[] holderCert, byte[] serialNum, String role, DateTime notBefore,
            DateTime notAfter, out byte[] userCert)
        {
            // Per the parameter doc, notAfter should not exceed the issuer certificate's validity.
            // This wrapper does not check it.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.CreateAtCert(issuerCert, holderCert, serialNum, role, notBefore, notAfter, out userCert);
        }

        /// <summary>
        ///  Загрузка сертификата и ключевой пары на USB-токен
        /// </summary> 
        /// <param name="cert">Сертификат ключа</param> 
        /// <param name="info">Информация об устройстве</param> 
        /// <returns></returns> 
        public static Boolean ExportInstallCertToDevice(byte[] cert, NATIVE.DeviceInfo info)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.InstallCertToDevice(cert, info);
        }


        /// <summary>
        ///  Получить все установленные на клиенте OID
        ///  Какой параметр возвращать будет определять параметр type
        /// </summary> 
        /// <param name="allHashOid">Список OID</param> 
        /// <param name="type">Тип OID</param> 
        /// <returns></returns> 
        public static bool ExportGetAllHashOid(out Dictionary<string, string> allHashOid, NATIVE.AlgType type)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetAllHashOid(out allHashOid, type);
        }

        /// <summary>
        ///  Функция осуществляет контроль соответствия даты формирования объекта и даты 
        ///  фиксации во временные периоды
        /// </summary> 
        /// <param name="signFile">Файл с электронной подписью</param> 
        /// <param name="dvcResp">Ответ DVCS</param> 
        /// <param name="isCorrespondens">Результат</param> 
        /// <param name="fileData">Подписанные данные</param> 
        /// <returns></returns> 
        public static bool ExportCheckCorrespondDataDvc(byte[] signFile, byte[] dvcResp, out bool isCorrespondens, byte[] fileData = null)
        {
            // The Boolean result reports whether the check ran. The correspondence verdict itself
            // comes back in isCorrespondens.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.CheckCorrespondDataDvc(signFile, dvcResp, out isCorrespondens, fileData);
        }


        /// <summary>
        ///  Функция формирует запрос на отзыв сертификата в УЦ
        /// </summary> 
        /// <param name="certForRevoke">Сертификат для отзыва</param> 
        /// <param name="revokationDate">Дата отзыва сертификата</param> 
        /// <param name="revokeReason">Причина отзыва сертификата</param> 
        /// <param name="signReq">Флаг подписания запроса. Если значение параметра равно false, то 
        /// использование следующих двух параметров не требуется.
        /// В качестве значения входного параметра по умолчанию необходимо использовать true(С подписью).
        /// </param>
        /// <param name="passPhrase">ПИН-код контейнера с сертификатом рабочего места руководителя службы 
        /// регистрации в удостоверяющем центре.
        /// Значение входного параметра по умолчанию(При выполнении запроса в интеракитвном режиме,
        /// на экран выведется окно с полем для ввода пинц-кода.)
        /// </param>
        /// <param name="comment">Краткое пояснение причины запроса на аннулирование. Служебная информация,
        /// не выводится в печатную версию запроса.
        /// Для поля comment (Краткое пояснение причины запроса на аннулирование) допустимыми являются
        /// символы русского и английского алфавита, в это число включаются следующие символы: «.», «-», «_», «/»,« », не более 255 символов.
        /// Также следует обратить внимание, что во избежание ошибок все данные необходимо вводить в кодировке Windows-1251
        /// (Кириллица (Windows)) 
        /// </param>
        /// <param name="certRequest">Формируемый запрос</param> 
        /// <returns></returns> 
        public static bool ExportRevokeCert(byte[] certForRevoke, DateTime revokationDate, int revokeReason, bool signReq,
         String passPhrase, String comment, out byte[] certRequest)
        {
            // When signReq is false, passPhrase and comment are documented as not required. They
            // are still forwarded as given.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.RevokeCert(certForRevoke, revokationDate, revokeReason, signReq, passPhrase, comment, out certRequest);
        }

        /// <summary>
        ///  Функция разбирает запрос на отзыв сертификата в УЦ
        /// </summary> 
        /// <param name="request">Запрос</param> 
        /// <param name="info">Ответ функции по запросу</param> 
        /// <returns></returns> 
        public static bool ExportParseRevokeRequest(byte[] request, out NATIVE.CertRevokeInfoClass info)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.ParseRevokeRequest(request, out info);
        }


        public static bool ExportIsCertRevokedByCrl(byte[] cert, out UInt32 status, bool isRemote = false)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.IsCertRevokedByCrl(cert, out status, isRemote);
        }


        public static bool ExportVerifyCertByOcsp(byte[] cert, out UInt32 status)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.VerifyCertByOcsp(cert, out status);
        }


        public static bool ExportIsDataSigned(byte[] file, out int status)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.IsDataSigned(file, out status);
        }


        public static bool ExportCreateRevokeResponse(NATIVE.PkiStatus status,
            List<String> statusString, NATIVE.PkiFailureInfo pkiFailureInfo, NATIVE.CertRdn issuerInfo, byte[] revokeCertSerialNumber,
           byte[] serviceCert, string pin, out byte[] response)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.CreateRevokeResponse(status, statusString, pkiFailureInfo, issuerInfo, revokeCertSerialNumber,
              serviceCert, pin, out response);
        }


           public static bool ExportParseRevokeResponse(byte[]  respData, out NATIVE.RevokeResponseInfoClass  revRespInfoClass)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.ParseRevokeResponse(respData, out revRespInfoClass);

        }


        public static bool ExportSignData(byte[] data, byte[] signCert, String pinCode, String comment,
            NATIVE.CreateEdsFlags flags, out byte[] signedData, string tspAdress, Boolean isEnchanced = false)
        {
          // tspAdress has no default and must be supplied. isEnchanced defaults to false.
          return    CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.SignData(data, signCert, pinCode, comment, flags,
                out signedData, tspAdress,  isEnchanced);
         

        }


        public static bool ExportGetCertReqInfoCard(byte[] data, out NATIVE.CertReqInfoForCard certReqInfoForCard)
        {
          return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetCertReqInfoCard(data,out certReqInfoForCard);
        }


        public static bool ExportGetCertListFromXml(byte[] xmlData, out List<X509Certificate2> list)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetCertListFromXml(xmlData, out list);
        }


        public static bool ExportDeleteCertificate(bool isSystemStore, String storeName, byte[] cert)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.DeleteCertificate(isSystemStore, storeName, cert);
        }


        public static bool ExportPfxExportCert(byte[] cert, string pin, out byte[] pfxCert)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.PfxExportCert(cert, pin, out pfxCert);
        }


        public static bool ExportCheckQualifiedCertificate(byte[] cert, out Boolean result)
        {
            // As with the other checks, the return value reports whether the call completed, and
            // result carries the verdict.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.CheckQualifiedCertificate(cert, out result);
        }


        public static bool ExportSetTrustedCsp(List<String> cspList)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.SetTrustedCsp(cspList);
        }


        public static bool ExportGetDvcsRequestHashValue(byte[] fileData, byte[] fileDea, string hashOid, Boolean isUseHash, NATIVE.DvcServiceType serviceType, out string hash)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.GetDvcsRequestHashValue(fileData, fileDea, hashOid, isUseHash, serviceType, out hash);
        }


        public static bool ExportSetQualifiedParam(byte[] xmlFile, string qUrl, bool onlyQualified)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.SetQualifiedParam(xmlFile, qUrl, onlyQualified);
        }


        public static bool ExportDecryptData(byte[] data, out byte[] cert, out byte[] result)
        {
            // The certificate matching the decryption comes back through cert, alongside the
            // decrypted result.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.DecryptData(data, out cert, out result);
        }


        public static bool ExportEncryptData(byte[] data, List<byte[]> certList, out byte[] result)
        {
            // The data is encrypted for every certificate in certList, which is forwarded
            // unchanged.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.EncryptData(data, certList, out result);
        }


        public static bool ExportCheckQualify(byte[] data, out Tuple<bool,string> result, List<X509Certificate2> certStore = null)
        {
            // The Tuple pairs the verdict with a text message. A null certStore is forwarded as
            // is.
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.CheckQualify(data,out result, certStore);
        }



        public static bool ExportSetProxy(string address, string name, string pass, string bypass = null)
        {
            return CYSAVEX.RALMEDEX.ClientCore.Class.Common.ENGINE.SetProxy(address, name, pass, bypass);
        }




        #endregion

    }

}

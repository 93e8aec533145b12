/*
 * Reads the certificates in the current user's "MY" store through the CORE export call and wraps
 * each one in a flat LtCertificate. Each entry gets an Id equal to its index in that store list.
 * Every lookup method reads the store again, so an Id or serial number from an earlier call is
 * matched against a fresh list. Errors are written to the UcLog.txt log and turned into a null
 * return or, for the pfx export, a failure message. The request and response classes below carry
 * data in and out of these operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using CYSAVEX.RALMEDEX.ClientCore;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using static CYSAVEX.RALMEDEX.ClientCore.Class.NATIVE;

namespace Cysavex.RalvenorKeyService.Core
{
    /// <summary>
    /// Структура сертификата пользователя
    /// </summary>
    public class LtCertificate
    {
        /// <summary>
        /// Информация о субъекте
        /// </summary>
        public string SubjectInfo { get; set; }
        /// <summary>
        /// Информация о издателе
        /// </summary>
        public string IssuertInfo { get; set; }
        /// <summary>
        /// Общепринятое имя субъекта 
        /// </summary>
        public string SubjectInfoCn { get; set; }
        /// <summary>
        /// Общепринятое имя издателя 
        /// </summary>
        public string IssuertInfoCn { get; set; }
        /// <summary>
        /// Серийный номер
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// Index of the certificate in the full store list at the time of reading. It is not a
        /// stored key, and it matches later lookups only while the store returns certificates in
        /// the same order.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Имя
        /// </summary>
        public string GivenName { get; set; }

        /// <summary>
        /// Фамилия
        /// </summary>
        public string SureName { get; set; }

        /// <summary>
        /// ИНН
        /// </summary>
        public string Inn { get; set; }

        /// <summary>
        /// ОГРН
        /// </summary>
        public string Ogrn { get; set; }
        /// <summary>
        /// КПП
        /// </summary>
        public string Kpp { get; set; }
        /// <summary>
        /// СНИЛС
        /// </summary>
        public string Snils { get; set; }
        /// <summary>
        /// Организация
        /// </summary>
        public string Organization { get; set; }
        /// <summary>
        /// Действителен после
        /// </summary>
        public DateTime TimeNotBefore { get; set; }
        /// <summary>
        /// Действителен до
        /// </summary>
        public DateTime TimeNotAfter { get; set; }

        /// <summary>
        /// Адрес
        /// </summary>
        public string StreetAddress { get; set; }
        public string Locality { get; set; }
        public string Email { get; set; }
        public string Initials { get; set; }
        public string OrgUnit { get; set; }
        public string Title { get; set; }
        public string State { get; set; }
        public string UnstructuredAddress { get; set; }
        public string UnstructuredName { get; set; }
        /// <summary>
        /// DER bytes of the certificate, taken from the .NET certificate object.
        /// </summary>
        public byte[] CertBody { get; set; }

        /// <summary>
        /// Структура сертификата пользователя пустая
        /// </summary>
        public LtCertificate()
        {

        }

        /// <summary>
        /// Copies subject, issuer, serial, validity and subject attributes from the wrapped
        /// certificate, then fills KPP, INN and OGRN from UnstructuredName when that text holds
        /// them.
        /// </summary>
        public LtCertificate(X509CertEx cert)
        {
            SubjectInfo = cert.SubjectInfo;
            IssuertInfo = cert.IssuerInfo;
            SubjectInfoCn = cert.SubjectInfoCert.CommonName;
            IssuertInfoCn = cert.IssuerInfoCert.CommonName;
            SerialNumber = cert.SerialNumber;

            GivenName = cert.SubjectInfoCert.GivenName;
            SureName = cert.SubjectInfoCert.Surname;

            Inn = cert.SubjectInfoCert.Inn;
            Ogrn = cert.SubjectInfoCert.Ogrn;
            Snils = cert.SubjectInfoCert.Snils;
            Organization = cert.SubjectInfoCert.Organization;
            TimeNotAfter = cert.X509CertificateNet.NotAfter;
            TimeNotBefore = cert.X509CertificateNet.NotBefore;

            StreetAddress = cert.SubjectInfoCert.StreetAddress;
            Locality = cert.SubjectInfoCert.Locality;
            Email = cert.SubjectInfoCert.Email;
            Initials = cert.SubjectInfoCert.Initials;
            OrgUnit = cert.SubjectInfoCert.OrgUnit;
            Title = cert.SubjectInfoCert.Title;
            State = cert.SubjectInfoCert.State;
            UnstructuredAddress = cert.SubjectInfoCert.UnstructuredAddress;
            UnstructuredName = cert.SubjectInfoCert.UnstructuredName;
            CertBody = cert.X509CertificateNet.GetRawCertData();

            // UnstructuredName is read as parts separated by '/'. Example:
            // "INN=1234567890/KPP=123456789" splits into two parts; the second sets Kpp to
            // "123456789", and the first sets Inn to "1234567890" if the subject had no INN.
            if (!string.IsNullOrEmpty(cert.SubjectInfoCert.UnstructuredName))
            {
                var parts = cert.SubjectInfoCert.UnstructuredName.Split('/');
                foreach (var item in parts)
                {
                    // Labels are matched ordinally and case-sensitively, in Latin or Cyrillic, so
                    // a lowercase "kpp" is not found. A later part with a KPP label overwrites an
                    // earlier one.
                    if (item.IndexOf("KPP", StringComparison.Ordinal) >= 0 || item.IndexOf("КПП", StringComparison.Ordinal) >= 0)
                    {
                        // Takes the first run of 9 digits. When there is none, Match.Value is an
                        // empty string, so Kpp becomes "" and not null.
                        Kpp = new Regex(@"\d{9}").Match(item).Value;
                    }
                    // An INN already present in the subject wins. Otherwise the first part that
                    // yields a non-empty match wins, because an empty match leaves Inn empty and
                    // later parts are still tried.
                    if (string.IsNullOrEmpty(Inn))
                    {
                        if (item.IndexOf("INN", StringComparison.Ordinal) >= 0 || item.IndexOf("ИНН", StringComparison.Ordinal) >= 0)
                        {
                            // The greedy 10 to 12 digit pattern takes up to 12 digits, so a
                            // 10-digit legal-entity INN and a 12-digit personal INN both fit.
                            // Longer digit runs are cut to their first 12 digits.
                            Inn = new Regex(@"\d{10,12}").Match(item).Value;
                        }
                    }
                    if (string.IsNullOrEmpty(Ogrn))
                    {
                        if (item.IndexOf("OGRN", StringComparison.Ordinal) >= 0 || item.IndexOf("ОГРН", StringComparison.Ordinal) >= 0)
                        {
                            // Exactly 13 digits. A 15-digit run is cut to its first 13, so it
                            // yields no 15-digit OGRN.
                            Ogrn = new Regex(@"\d{13}").Match(item).Value;
                        }
                    }
                }

            }



        }


        #region Методы

        /// <summary>
        /// Получение списка всех сертификатов
        /// </summary>
        public List<LtCertificate> GetAllCerts(bool isOnlyQualify)
        {
            try
            {
                // A failed store read becomes an exception, which the catch below logs. The method
                // then returns null, so null means an error while an empty list means no
                // certificate passed the filter.
                if (!CORE.ExportGetAllCertFromStore(out var certs, "MY")) throw CORE.GetLastErrorEx();
                // The qualified path keeps only certificates that pass every check below in turn.
                // Each skip moves on to the next certificate.
                if (isOnlyQualify)
                {
                    var list = new List<LtCertificate>();
                    // Certificates without an INN in the subject are dropped before the more
                    // costly engine analysis.
                    var withInn = certs.Where(p => !string.IsNullOrEmpty(p.SubjectInfoCert.Inn)).ToList();
                    foreach (var res in withInn)
                    {
                        // The engine analysis runs with the qualified-check flag. A false result
                        // or a null info object drops the certificate.
                        if (!ENGINE.CertAnalyse(res.X509CertificateNet.GetRawCertData(), null, CertAnalyseFlags.CheckByQualify, out var info)) continue;
                        if (info == null) continue;
                        // Both sign-tool extension fields must be present and non-empty. A missing
                        // extension object yields null through ?. and counts as empty.
                        if (string.IsNullOrEmpty(info.CertExtensionsInfo.SubSignTool?.SignTool)) continue;
                        if (string.IsNullOrEmpty(info.CertExtensionsInfo.IsSignTool?.SignTool)) continue;
                        // The validity window is checked against local time, DateTime.Now, with
                        // both ends inclusive.
                        if (DateTime.Now < res.X509CertificateNet.NotBefore || DateTime.Now > res.X509CertificateNet.NotAfter) continue;
                        // Certificates whose subject string equals their issuer string, which are
                        // self-issued, are left out.
                        if (res.SubjectInfo.Equals(res.IssuerInfo)) continue;
                        // Id is the position in the unfiltered store list, not in this result, so
                        // GetCertificateById(int) can find the same certificate later.
                        list.Add(new LtCertificate(res) { Id = certs.IndexOf(res) });
                    }
                    return list;
                }
                // Without the filter, every store certificate is returned and Id equals its list
                // index.
                return certs.Select((t, i) => new LtCertificate(t) { Id = i }).ToList();
            }
            catch (Exception exception)
            {
                CORE_Static.Logger(exception, "UcLog.txt");
            }
            return null;
        }

        /// <summary>
        /// Получение списка всех сертификатов
        /// </summary>
        public List<X509CertEx> GetAllCertsEx()
        {
            try
            {
                // Returns the raw store wrappers without conversion. A failed read is logged and
                // gives null.
                return CORE.ExportGetAllCertFromStore(out var list, "MY") ? list : throw CORE.GetLastErrorEx();
            }
            catch (Exception exception)
            {
                CORE_Static.Logger(exception, "UcLog.txt");
            }
            return null;
        }


        /// <summary>
        /// Получение сертификата по идентификатору 
        /// </summary>
        /// <param name="id"> Идентификатор </param>
        /// <returns>Сертификат пользователя </returns>
        public LtCertificate GetCertificateById(int id)
        {
            try
            {
                if (!CORE.ExportGetAllCertFromStore(out var certs, "MY")) throw CORE.GetLastErrorEx();

                // Select is lazy, so wrappers are only built up to the matching index. An id that
                // is out of range makes First throw, and the catch logs it and returns null.
                return certs.Select((t, i) => new LtCertificate(t) { Id = i }).First(z => z.Id == id);
            }
            catch (Exception exception)
            {
                CORE_Static.Logger(exception, "UcLog.txt");
            }
            return null;
        }

        public LtCertificate GetCertificateById(string serialNum)
        {
            try
            {
                if (!CORE.ExportGetAllCertFromStore(out var certs, "MY")) throw CORE.GetLastErrorEx();

                // Matches the serial number string exactly and ordinally. When two certificates
                // share a serial, the first in store order is returned. No match is logged and
                // gives null.
                return certs.Select((t, i) => new LtCertificate(t) { Id = i }).First(z => z.SerialNumber == serialNum);
            }
            catch (Exception exception)
            {
                CORE_Static.Logger(exception, "UcLog.txt");
            }
            return null;
        }

        public X509CertEx GetCertificateExById(string serialNum)
        {
            try
            {
                if (!CORE.ExportGetAllCertFromStore(out var certs, "MY")) throw CORE.GetLastErrorEx();

                // The same serial match, but the X509CertEx wrapper is returned, which AnalyseCert
                // needs for the raw certificate data.
                return certs.First(p => p.SerialNumber == serialNum);
            }
            catch (Exception exception)
            {
                CORE_Static.Logger(exception, "UcLog.txt");
            }
            return null;
        }




        /// <summary>
        /// Анализ сертификата 
        /// </summary>
        /// <param name="serialNum">Серийный номер сертификата </param>
        public List<string> AnalyseCert(string serialNum)
        {
            // A serial that is unknown, or a failed store read, gives null and not a list of
            // reasons.
            var cert = GetCertificateExById(serialNum);
            if (cert == null) return null;
            var certData = cert.X509CertificateNet.GetRawCertData();

            // Checks with the qualified flag and both the green and yellow qualify flags. On
            // success it returns a one-item list with a success message; otherwise it returns the
            // reasons the engine gives.
            return ENGINE.AnalyseCert(certData,
                CertAnalyseFlags.CheckByQualify |
                CertAnalyseFlags.QualifyGreen |
                CertAnalyseFlags.QualifyYellow, out var reasons)
                ? new List<string>(new[] { @"Сертификат действителен!" })
                : reasons;
        }

        /// <summary>
        /// Экспорт сертификата в pfx
        /// </summary>
        /// <param name="request"> Запрос</param>
        public PfxResponse GetPfx(PfxRequest request)
        {
            try
            {
                // Parses the supplied bytes as a certificate. Null or unreadable data throws, and
                // the catch below handles it.
                var cert = new X509Certificate(request.FileData);
                // Passes the raw certificate and the pin to the CORE pfx export. On success the
                // response carries the container bytes and the requested name with ".pfx"
                // appended; for example "user" becomes "user.pfx".
                return CORE.ExportPfxExportCert(cert.GetRawCertData(), request.Pin, out var filedata)
                    ? new PfxResponse { FileData = filedata, Message = @"Создание выполнено успешно!", FileName = $"{request.FileName}.pfx" }
                    : new PfxResponse { Message = @"Ошибка при создании pxf контейнера!" };
            }
            catch (Exception exception)
            {
                CORE_Static.Logger(exception, "UcLog.txt");
            }
            // Reached only after an exception. It gives the same message as a false export result,
            // so only the log tells the two apart.
            return new PfxResponse { Message = @"Ошибка при создании pxf контейнера!" };
        }
        #endregion
    }

    /// <summary>
    /// Запрос на проверку прикрепленной подписи
    /// </summary>
    public class VerifyRequest
    {
        /// <summary>
        /// Бинарные данные подписи
        /// </summary>
        public string FileData { get; set; }

        /// <summary>
        /// Имя файла подписи
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Бинарные данные детактированной подписи
        /// </summary>
        public string DfileData { get; set; }
    }

    /// <summary>
    /// Запрос на экспорт сертификата в pxf
    /// </summary>
    public class PfxRequest
    {
        /// <summary>
        /// Encoded certificate bytes that GetPfx parses with the X509Certificate constructor.
        /// </summary>
        public byte[] FileData { get; set; }

        /// <summary>
        /// Имя файла
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Пароль от pxf контейнера
        /// </summary>
        public string Pin { get; set; }
    }

    /// <summary>
    /// Ответ экспорта сертификата
    /// </summary>
    public class PfxResponse
    {
        /// <summary>
        /// Pfx container bytes from the export. They are left null when the export fails.
        /// </summary>
        public byte[] FileData { get; set; }

        /// <summary>
        /// Сообщение о результата
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Имя файла
        /// </summary>
        public string FileName { get; set; }
    }


    /// <summary>
    /// Ответ проверки подлинности
    /// </summary>
    public class VerifyResponse
    {
        /// <summary>
        /// Ответ проверки подлинности
        /// </summary>
        public string VerifyResult { get; set; }

        /// <summary>
        /// Статус проверки подлинности
        /// </summary>
        public bool VerifyStatus { get; set; }
    }

    /// <summary>
    /// Пакет данных для запроса получения подписи
    /// </summary>
    public class SignRequest
    {
        /// <summary>
        /// Сераийный номер сертификата 
        /// </summary>
        public string Serial { get; set; }

        /// <summary>
        /// Данные для подписи
        /// </summary>
        public string FileData { get; set; }

        /// <summary>
        /// имя файла данных
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// флаг
        /// </summary>
        public int Flag { get; set; }

        /// <summary>
        /// Комментарий
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Ссылка на сервер штампов времени
        /// </summary>
        public string Tsp { get; set; }

        /// <summary>
        /// флаг которым задается кодировка входных и выходных данных. 
        /// По умолчанию задавать False
        /// </summary>
        public bool Base64 { get; set; }
    }

    public class SignResponse
    {
        /// <summary>
        /// Сообщение о выполнении или ошибки
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Данные подписи
        /// </summary>
        public string SignedFile { get; set; }
        /// <summary>
        /// Имя файла ответа 
        /// </summary>
        public string FileName { get; set; }

    }

    /// <summary>
    /// Запрос на вычисления запроса
    /// </summary>
    public class CertRequest
    {
        public string Csp { get; set; }
        public string Cn { get; set; }
        public string Org { get; set; }
        public bool Export { get; set; }
        public string C { get; set; }
        public string Num { get; set; }
        public string Dc { get; set; }
        public string E { get; set; }
        public string G { get; set; }
        public string I { get; set; }
        public string Inn { get; set; }
        public string L { get; set; }
        public string Ogrn { get; set; }
        public string Ou { get; set; }
        public string Snils { get; set; }
        public string S { get; set; }
        public string Street { get; set; }
        public string Sn { get; set; }
        public string T { get; set; }
        public string UnA { get; set; }
        public string UnN { get; set; }
        public string Eku { get; set; }
    }

    public class CertResponse
    {
        public string Response { get; set; }
        public string Message { get; set; }
        public bool IsOk { get; set; }
    }
}

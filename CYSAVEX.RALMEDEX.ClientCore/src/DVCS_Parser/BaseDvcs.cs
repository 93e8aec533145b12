/*
 * Turns a parsed DVCS server reply and a signature-check result into lists of display rows
 * (header, body, icon flag and Ok or Error kind) for a short view, a full view and a signature
 * view. The base constructor fills the signature rows first, then the full-view rows when the
 * reply carries an OkResult. Each subclass then fills the short view from its own constructor
 * through CreateSmallHeaderResponse, after the base fields are set. The Get...Str helpers format
 * native structures into tab-indented multi-line text, nest deeper blocks by passing a longer tab
 * prefix, and each returns an empty string for a null item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;

namespace CYSAVEX.RALMEDEX.ClientCore.Class.DVCS_Parser
{
  /// <summary>
  /// Общий класс для ответов сервера
  /// </summary>
  public abstract class BaseDvcs
  {
    #region Класс строки ответа

    /// <summary>
    /// Базовый класс строки ответа
    /// </summary>
    public class DvcObject
    {
      /// <summary>
      /// Заголовок
      /// </summary>
      public string Header { get; set; }

      /// <summary>
      /// Тело ответа
      /// </summary>
      public string Body { get; set; }

      /// <summary>
      /// Есть ли иконка
      /// </summary>
      public bool HasImage { get; set; }

      /// <summary>
      /// Является ли строка заголовком
      /// </summary>
      public bool IsHeader { get; set; }
    }

    /// <summary>
    /// Класс строки ответа положительной
    /// </summary>
    public class DvcObjectOk : DvcObject
    {

    }

    /// <summary>
    /// Класс строки ответа отрицательной
    /// </summary>
    public class DvcObjectError : DvcObject
    {

    }

    #endregion

    /// <summary>
    /// Ответ сервера
    /// не может быть null, так как при получении из форм он существует всегда
    /// однако для анонимного запроса OkResult=null значит анонимный запрос
    /// при ошибке ErrorResult= null значит ошибка отсутствует или нет данных об ошибке
    /// </summary>
    protected NATIVE.DvcsResponse DvcsResponse;

    /// <summary>
    /// Результаты проверки электронной подписи
    /// </summary>
    protected NATIVE.SignatureInfo SIgnatureInfo;

    /// <summary>
    /// Список строк для отображения краткого варианта информации
    /// </summary>
    protected List<DvcObject> SmallViewObjectList = new List<DvcObject>();

    /// <summary>
    /// Список строк для отображения полного варианта информации
    /// </summary>
    protected List<DvcObject> BigViewObjectList = new List<DvcObject>();

    /// <summary>
    /// Список строк для информации о подписи
    /// </summary>
    protected List<DvcObject> SignatureInfoList = new List<DvcObject>();

    /// <summary>
    /// Заголовок отображения информации
    /// </summary>
    protected DvcObject Header;

    /// <summary>
    /// Fills SmallViewObjectList (HeaderView). The base constructor never calls it, so each
    /// subclass calls it from its own constructor once DvcsResponse and SIgnatureInfo are assigned.
    /// </summary>
    public abstract void CreateSmallHeaderResponse();

    #region Properity

    public NATIVE.DvcsResponse GetDvcResponse { get { return DvcsResponse; } }

    /// <summary>
    /// Dereferences DvcsResponse, so it needs the two-argument constructor. The signature-only
    /// constructor leaves DvcsResponse null.
    /// </summary>
    public NATIVE.OkResult GetOkResult { get { return DvcsResponse.OkResult; } }

    public NATIVE.ErrorResult GetErrorResult { get { return DvcsResponse.ErrorResult; } }

    public NATIVE.SignatureInfo GetSIgnatureInfo { get { return SIgnatureInfo; } }

    /// <summary>
    /// The three view properties return the live lists, not copies, so rows a caller adds or
    /// removes change what this object holds.
    /// </summary>
    public List<DvcObject> HeaderView { get { return SmallViewObjectList; } }

    public List<DvcObject> FullView { get { return BigViewObjectList; } }

    public List<DvcObject> SigninfoView { get { return SignatureInfoList; } }

    #endregion

    /// <summary>
    /// True when the service type is 0, or, as the field comment above says, when there is no
    /// OkResult and no error.
    /// </summary>
    public bool IsAnonim()
    {
      // Example: with OkResult null and ErrorResult null it gives true. With OkResult present and
      // ServiceType 2 it gives false, whatever ErrorResult holds.
      return DvcsResponse.OkResult == null ? DvcsResponse.ErrorResult == null : DvcsResponse.OkResult.RequestInfo.ServiceType == 0;
    }

    /// <summary>
    /// True for a reply that carries an ErrorResult instead of an OkResult, or whose service type is -1.
    /// </summary>
    public bool IsErrorResponse()
    {
      // Example: OkResult null with an ErrorResult gives true. OkResult present with ServiceType
      // -1 gives true, and with ServiceType 0 gives false.
      return DvcsResponse.OkResult == null ? DvcsResponse.ErrorResult != null : DvcsResponse.OkResult.RequestInfo.ServiceType == -1;
    }

    public int GetServiceType()
    {
      // Needs a non-null OkResult. For a signature-only object DvcsResponse itself is null.
      return DvcsResponse.OkResult.RequestInfo.ServiceType;
    }

    public X509Certificate GetCert()
    {
      // Needs SIgnatureInfo to be set. The certificate itself may be null, which
      // CreateSignatureInfoResponse reports as an error row.
      return SIgnatureInfo.Certificate;
    }

    protected BaseDvcs(NATIVE.DvcsResponse dvcsResponse, NATIVE.SignatureInfo sIgnatureInfo)
    {
      DvcsResponse = dvcsResponse;
      SIgnatureInfo = sIgnatureInfo;
      // Runs first, so SigninfoView is filled even when the reply has no OkResult.
      CreateSignatureInfoResponse();

      // Full-view rows come only from a successful reply. For a reply without OkResult, FullView
      // stays empty unless a subclass adds rows.
      if (DvcsResponse.OkResult != null)
        CreateFullResponse();
    }

    /// <summary>
    /// Used for signature-only results. DvcsResponse stays null and FullView stays empty, so
    /// members that read the reply cannot be used on such an object.
    /// </summary>
    protected BaseDvcs(NATIVE.SignatureInfo sIgnatureInfo)
    {
      SIgnatureInfo = sIgnatureInfo;
      CreateSignatureInfoResponse();
    }

    protected void CreateSignatureInfoResponse()
    {
      DvcObject dvcObject;

      // With no signature info the list gets just one Ok header row and nothing else.
      if (SIgnatureInfo == null)
      {
        dvcObject = new DvcObjectOk {IsHeader = true};
        SignatureInfoList.Add(dvcObject);
        return;
      }

      // Rows follow a fixed order: data integrity, certificate validity, signature type, signing
      // time, certificate subject and issuer (or an error row), then any signature exception. The
      // Ok or Error kind of the first two rows follows the two verification flags.
      if (SIgnatureInfo.VerifyResult)
      {
        dvcObject = new DvcObjectOk {Header = "\tЦелостность данных:  ", Body = "ПОДТВЕРЖДЕНА", HasImage = true};
        SignatureInfoList.Add(dvcObject);
      }
      else
      {
        dvcObject = new DvcObjectError {Header = "\tЦелостность данных: ", Body = "НЕ ПОДТВЕРЖДЕНА", HasImage = true};
        SignatureInfoList.Add(dvcObject);
      }

      if (SIgnatureInfo.VerifyCertificateResult)
      {
        dvcObject = new DvcObjectOk
          {Header = "\tСертификат ключа проверки электронной подписи КППиСД:  ", Body = "ДЕЙСТВИТЕЛЕН", HasImage = true};
        SignatureInfoList.Add(dvcObject);
      }
      else
      {
        dvcObject = new DvcObjectError
          {Header = "\tСертификат ключа проверки электронной подписи КППиСД:  ", Body = "НЕ ДЕЙСТВИТЕЛЕН", HasImage = true};
        SignatureInfoList.Add(dvcObject);
      }

      // Signature-type rows are plain DvcObject, neither Ok nor Error, and carry no icon.
      if (SIgnatureInfo.IsAdvanced)
      {
        dvcObject = new DvcObject
          {Header = "\tТип электронной подписи подписи КППиСД: ", Body = "Усиленная, усовершенствованная", HasImage = false};
        SignatureInfoList.Add(dvcObject);
      }
      else
      {
        dvcObject = new DvcObject {Header = "\tТип электронной подписи КППиСД: ", Body = "Усиленная", HasImage = false};
        SignatureInfoList.Add(dvcObject);
      }

      // CreateTimeStr shows "Не определено." when SignatureDate is DateTime.MinValue.
      dvcObject = new DvcObject
        {Header = "\tВремя создания подписи: ", Body = CreateTimeStr(SIgnatureInfo.SignatureDate), HasImage = false};
      SignatureInfoList.Add(dvcObject);

      NATIVE.CertificateExtendedInfo certificateExtendedInfo = null;
      IntPtr ptrCertificateExtendedInfo = IntPtr.Zero;

      if (SIgnatureInfo.Certificate != null)
      {
        // The native call gets the DER bytes of the certificate and their length, and writes back
        // a pointer to a native CertificateExtendedInfoStruct. A false result produces an error
        // row instead of the subject and issuer rows.
        if (!NATIVE.GetCertificateExtendedInfo(SIgnatureInfo.Certificate.GetRawCertData(),
          (uint) SIgnatureInfo.Certificate.GetRawCertData().Length, ref ptrCertificateExtendedInfo))
        {
          dvcObject = new DvcObjectError {Header = "\tОшибка: ", Body = "Невозможно получить информацию о сертификате", HasImage = true};
          SignatureInfoList.Add(dvcObject);
        }
        else
        {
          // A successful call may still return a zero pointer. certificateExtendedInfo then stays
          // null, and the subject and issuer rows below get empty bodies.
          if (ptrCertificateExtendedInfo != IntPtr.Zero)
          {
            certificateExtendedInfo =
              new NATIVE.CertificateExtendedInfo((NATIVE.CertificateExtendedInfoStruct)
                Marshal.PtrToStructure(ptrCertificateExtendedInfo, typeof(NATIVE.CertificateExtendedInfoStruct)));
            // The native block is freed only after the managed object has been built from the
            // marshalled struct. Any read of the pointer has to come before this call.
            NATIVE.FreeCertExtInfo(ref ptrCertificateExtendedInfo);
          }

          dvcObject = new DvcObject
            {
              Header = "\tИнформация о субъекте:\n ",
              Body = GetCertificateSubjectInfoStr(certificateExtendedInfo, "\t\t")
            };
          SignatureInfoList.Add(dvcObject);

          dvcObject = new DvcObject
            {
              Header = "\tИнформация об издателе:\n ",
              Body = GetCertificateIssuerInfoStr(certificateExtendedInfo, "\t\t")
            };
          SignatureInfoList.Add(dvcObject);
        }
      }
      else
      {
        dvcObject = new DvcObjectError {Header = "\tОшибка: ", Body = "Невозможно получить информацию о сертификате", HasImage = true};
        SignatureInfoList.Add(dvcObject);
      }

      // The exception text goes last, indented one tab. Its header ends with a newline, so the
      // text starts on its own line.
      if (SIgnatureInfo.SignatureException != null)
      {
        dvcObject = new DvcObjectError
          {Header = "\tОшибка:\n ", Body = "\t" + SIgnatureInfo.SignatureException.GetStringErrors()};
        SignatureInfoList.Add(dvcObject);
      }
    }

    /// <summary>
    /// Called only when OkResult is non-null. Adds three rows in order: receipt time, receipt
    /// serial number and request info.
    /// </summary>
    protected void CreateFullResponse()
    {
      var dvcObject = new DvcObject
      {
        Header = "\tВремя создания квитанции:\n",
        Body = GetDvTimeStr(DvcsResponse.OkResult.ResponseTime, "\t\t")
      };
      BigViewObjectList.Add(dvcObject);

      // Formatted with the invariant culture, so the text does not depend on the user's locale.
      dvcObject = new DvcObject
      {
        Header = "\tСерийный номер квитанции: ",
        Body = DvcsResponse.OkResult.ResponseSerial.ToString(CultureInfo.InvariantCulture)
      };
      BigViewObjectList.Add(dvcObject);

      dvcObject = new DvcObject
      {
        Header = "\tИнформация о запросе:\n ",
        Body = GetRequestInfoStr(DvcsResponse.OkResult.RequestInfo, "\t\t")
      };
      BigViewObjectList.Add(dvcObject);
    }

    #region Private Helper

    /// <summary>
    /// Every line is prefixed with tab. The issuer RDN is printed with no extra indent, and both
    /// dates go through CreateTimeStr.
    /// </summary>
    protected string GetCrlInfoStr(NATIVE.CrlInfo item, string tab)
    {
      if (item == null)
        return string.Empty;

      // The issuer line needs no newline here, because GetCertRdnStr already ends with one.
      return string.Format(tab + "Сертификат издателя: {0}", GetCertRdnStr(item.IsuerInfo, string.Empty))
             + string.Format(tab + "Дата выпуска: {0}\n", CreateTimeStr(item.EffectiveDate))
             + string.Format(tab + "Дата следующего перевыпуска: {0}\n", CreateTimeStr(item.ExpiryDate));
    }

    /// <summary>
    /// Three lines for one revoked certificate: serial number, revocation date and reason, each
    /// ending in a newline.
    /// </summary>
    protected string GetOcspInfoStr(NATIVE.RevokedCertificate item, string tab)
    {
      if (item == null)
        return string.Empty;

      return string.Format(tab + "Серийный номер: {0}\n", item.CertSeriaNumber)
             + string.Format(tab + "Дата отзыва: {0}\n", CreateTimeStr(item.RevokationDate))
             + string.Format(tab + "Причина отзыва: {0}\n", item.RevokeReason);
    }

    /// <summary>
    /// The verification-status and operator-certificate blocks start on their own line, indented
    /// one tab deeper than tab. The responder RDN follows its label on the same line, with that
    /// deeper prefix in front of it.
    /// </summary>
    protected string GetOcspInfoStr(NATIVE.OcspInfo item, string tab)
    {
      if (item == null)
        return string.Empty;

      return string.Format(tab + "Время формирования OCSP ответа: {0}\n", CreateTimeStr(item.OcspTime))
             + string.Format(tab + "Информация о сертификате: {0}",
               GetCertRdnStr(item.ResponderInfo, tab + "\t"))
             + string.Format(tab + "Серийный номер: {0}\n", item.VerifyCertSerialNumber)
             + string.Format(tab + "Информация о проверке: \n{0}",
               GetOcspVerifyCertStatusStr(item.CertStatus, tab + "\t"))
             + string.Format(tab + "Сертификат OCSP оператора: \n{0}",
               GetCertificateExtendedInfoStr(item.CertificateExtInfo, tab + "\t"));
    }

    /// <summary>
    /// Status reads "Действителен" only for OcspCertStatus.Good; any other code shows "Не
    /// действителен". Revocation details are appended only when RevokedInfo is set.
    /// </summary>
    protected string GetOcspVerifyCertStatusStr(NATIVE.OcspVerifyCertStatus item, string tab)
    {
      if (item == null)
        return string.Empty;

      var result = string.Format(tab + "Cтатус проверки сертификата: {0}\n",
        (item.CertStatus == (int) NATIVE.OcspCertStatus.Good) ? "Действителен" : "Не действителен");

      if (item.RevokedInfo != null)
      {
        result += string.Format(tab + "Информация об отзыве: {0}",
          GetOcspRevokedInfoStr(item.RevokedInfo, tab + "\t"));
        return result;
      }
      return result;
    }

    protected string GetOcspRevokedInfoStr(NATIVE.OcspRevokedInfo item, string tab)
    {
      if (item == null)
        return string.Empty;

      return string.Format(tab + "Дата отзыва: {0}\n", CreateTimeStr(item.RevokationDate))
             + string.Format(tab + "Причина отзыва: {0}\n", item.RevokeReason);
    }

    /// <summary>
    /// Subject and issuer lines end through GetCertRdnStr, which adds the newline. The public key
    /// bytes become uppercase hex without dashes (for example {0xAB, 0x01} gives "AB01") before
    /// TruncateString is applied with 10.
    /// </summary>
    protected string GetCertificateExtendedInfoStr(NATIVE.CertificateExtendedInfo item, string tab)
    {
      if (item == null)
        return string.Empty;

      return string.Format(tab + "Субъект: {0}", GetCertRdnStr(item.SubjectInfo, " "))
             + string.Format(tab + "Издатель: {0}", GetCertRdnStr(item.IssuerInfo, " "))
             + string.Format(tab + "Время действия: с {0} по {1}\n",
               CreateTimeStr(item.EffectiveDate), CreateTimeStr(item.ExpiryDate))
             + string.Format(tab + "Серийный номер: {0}\n", item.SerialNumber)
             + string.Format(tab + "Алгоритм подписи сертификата: {0}\n",
               CORE_Static.GetNameByOid(item.CertSignAlgOid))
             + string.Format(tab + "Алгоритм открытого ключа: {0}\n",
               CORE_Static.GetNameByOid(item.KeyAlgOid))
             + string.Format(tab + "Открытый ключ: {0}\n",
               CORE_Static.TruncateString(BitConverter.ToString(item.PublicKey).Replace("-", string.Empty), 10));
    }

    /// <summary>
    /// Same layout as GetCertificateExtendedInfoStr but without the issuer line.
    /// GetCertificateIssuerInfoStr supplies that line as a separate row.
    /// </summary>
    protected string GetCertificateSubjectInfoStr(NATIVE.CertificateExtendedInfo item, string tab)
    {
      if (item == null)
        return string.Empty;

      return string.Format(tab + "Субъект: {0}", GetCertRdnStr(item.SubjectInfo, " "))
             + string.Format(tab + "Время действия: с {0} по {1}\n",
               CreateTimeStr(item.EffectiveDate), CreateTimeStr(item.ExpiryDate))
             + string.Format(tab + "Серийный номер: {0}\n", item.SerialNumber)
             + string.Format(tab + "Алгоритм подписи сертификата: {0}\n",
               CORE_Static.GetNameByOid(item.CertSignAlgOid))
             + string.Format(tab + "Алгоритм открытого ключа: {0}\n",
               CORE_Static.GetNameByOid(item.KeyAlgOid))
             + string.Format(tab + "Открытый ключ: {0}\n",
               CORE_Static.TruncateString(BitConverter.ToString(item.PublicKey).Replace("-", string.Empty), 10));
    }

    protected string GetCertificateIssuerInfoStr(NATIVE.CertificateExtendedInfo item, string tab)
    {
      if (item == null)
        return string.Empty;

      return string.Format(tab + "Издатель: {0}", GetCertRdnStr(item.IssuerInfo, " "));
    }

    /// <summary>
    /// Only a token whose TagNo equals CertEtcToken.Crl produces text, and its Object is cast to
    /// CrlInfo. Any other tag gives an empty string.
    /// </summary>
    protected string GetTargetObjectInfoStr(NATIVE.CertEtcToken item, string tab)
    {
      if (item == null)
        return string.Empty;

      var result = string.Empty;

      if (item.TagNo == NATIVE.CertEtcToken.Crl)
      {
        var crl = (NATIVE.CrlInfo) item.Object;

        result = string.Format(tab + "Тип субъекта: Список отзыва\n", " ");
        result += string.Format(tab + "Субъект: {0}", GetCertRdnStr(crl.IsuerInfo, " "));
        result += string.Format(tab + "Время действия: с {0} по {1}\n",
          CreateTimeStr(crl.EffectiveDate), CreateTimeStr(crl.ExpiryDate));
        result += string.Format(tab + "Версия: {0}\n", crl.Version);
      }

      return result;
    }


    /// <summary>
    /// A shorter certificate block: subject and issuer through ToShotString, then validity and key
    /// algorithm. It has no serial number, signature algorithm or key.
    /// </summary>
    protected string GetCertificateExtendedInfoStrShot(NATIVE.CertificateExtendedInfo item, string tab)
    {
      if (item == null)
        return string.Empty;

      return string.Format(tab + "Субъект: {0}", GetCertRdnStrShot(item.SubjectInfo, " "))
             + string.Format(tab + "Издатель: {0}", GetCertRdnStrShot(item.IssuerInfo, " "))
             + string.Format(tab + "Время действия: с {0} по {1}\n",
               CreateTimeStr(item.EffectiveDate), CreateTimeStr(item.ExpiryDate))
             + string.Format(tab + "Алгоритм открытого ключа: {0}\n",
               CORE_Static.GetNameByOid(item.KeyAlgOid));
    }

    /// <summary>
    /// Информация о подписи документа для полного отчета
    /// </summary>
    protected string GetTargetEtcChain(NATIVE.TargetEtcChain item, string tab)
    {
      if (item == null)
        return string.Empty;

      // The signing-time line gets tab in front. The comment line has no trailing newline, and a
      // null or empty comment shows "Нет комментария".
      return tab + string.Format("{0}\n", CreateTimeStr(item.SignTime))
             + string.Format(tab + "Комментарий к подписи: {0}", (string.IsNullOrEmpty(item.SignComment))
               ? "Нет комментария"
               : item.SignComment);
    }

    protected string GetCertRdnStr(NATIVE.CertRdn item, string tab)
    {
      if (item == null)
        return string.Empty;

      // Formats the RDN through its ToString and always ends with a newline, which is why callers
      // put no newline after it.
      return string.Format(tab + "{0}\n", item);
    }

    protected string GetCertRdnStrShot(NATIVE.CertRdn item, string tab)
    {
      if (item == null)
        return string.Empty;

      return string.Format(tab + "{0}\n", item.ToShotString());
    }

    protected string GetPkiStatusInfoStr(NATIVE.PkiStatusInfo item, string tab)
    {
      if (item == null)
        return string.Empty;

      string result = string.Empty;
      string err;

      // An unknown FailInfo code adds no "Тип ошибки" line. Each non-empty status string is
      // indented one tab past tab, and embedded newlines get the same indent: with tab "\t\t",
      // "a\nb" becomes "\t\t\ta\n\t\t\tb\n".
      if (NATIVE.PkiErrorDic.TryGetValue(item.FailInfo, out err))
      {
        result += string.Format(tab + "Тип ошибки: {0}\n", err);
      }

      if (item.StatusString != null)
        item.StatusString.ForEach(p =>
        {
          if (!string.IsNullOrEmpty(p))
            result += string.Format(tab + "\t{0}\n", p.Replace("\n", "\n\t" + tab));
        });
      return result;
    }

    /// <summary>
    /// Same lines as GetPkiStatusInfoStr, one list entry each. A null item gives an empty list
    /// rather than null.
    /// </summary>
    protected List<string> GetPkiStatusInfoList(NATIVE.PkiStatusInfo item, string tab)
    {
      var result = new List<string>();

      if (item == null)
        return result;

      string err;

      if (NATIVE.PkiErrorDic.TryGetValue(item.FailInfo, out err))
      {
        result.Add(string.Format(tab + "Тип ошибки: {0}\n", err));
      }

      if (item.StatusString != null)
        item.StatusString.ForEach(p =>
        {
          if (!string.IsNullOrEmpty(p))
            result.Add(string.Format(tab + "\t{0}\n", p.Replace("\n", "\n\t" + tab)));
        });

      return result;
    }

    protected string GetMessageImprint(NATIVE.MessageImprint item, string tab)
    {
      if (item == null)
        return string.Empty;

      // Hash bytes are shown as full uppercase hex without dashes. Unlike the public key, they are
      // not truncated.
      return string.Format(tab + "Хэш-значение: {0}\n",
        BitConverter.ToString(item.HashedMessage).Replace("-", string.Empty))
             + string.Format(tab + "Алгоритм хэширования: {0}\n",
               CORE_Static.GetNameByOid(item.HashAlgorithmName));
    }

    protected string GetDvTimeStr(NATIVE.DvTime time, string tab)
    {
      if (time == null)
        return string.Empty;

      var result = string.Empty;

      // TimePresent equal to 1 means a plain time: tab, a space, then the time with no newline.
      // Any other value shows the timestamp-token block, indented one tab deeper.
      if (time.TimePresent == 1)
      {
        result += string.Format("{0} {1}", tab, CreateTimeStr(time.FileTime));
      }
      else
      {
        result += string.Format("{0}Определено по штампу времени: \n{1}", tab, GetTspInfoStr(time.TspInfo, tab + "\t"));
      }

      return result;
    }

    protected string GetRequestInfoStr(NATIVE.RequestInfo ri, string tab)
    {
      if (ri == null)
        return string.Empty;

      // ServiceType is cast to DvcServiceType, so a defined value prints its enum name and any
      // other value prints as the number.
      return string.Format(tab + "Тип запроса: {0}\n", (NATIVE.DvcServiceType) ri.ServiceType)
             + string.Format(tab + "Время формирования:\n{0}\n", GetDvTimeStr(ri.RequestTime, tab + "\t"));
    }

    protected string GetTspInfoStr(NATIVE.TspInfo tspInfo, string tab)
    {
      if (tspInfo == null)
        return string.Empty;

      // Four lines for the timestamp token. The signature flag reads "Верна" or "Не верна".
      return string.Format(tab + "Время формирования штампа: {0}\n", CreateTimeStr(tspInfo.StampTime))
             + string.Format(tab + "Серийный номер штампа: {0}\n", tspInfo.SerialNumber)
             + string.Format(tab + "Идентификатор политики: {0}\n", tspInfo.PolicyOid)
             + string.Format(tab + "ЭП штампа времени -  {0}\n", tspInfo.IsSignCorrect ? "Верна" : "Не верна");
    }

    private static string CreateTimeStr(DateTime time)
    {
      // DateTime.MinValue marks an unset time. Other values use the current culture's long date
      // and time patterns; " UTC" is only appended as text, and the value is not converted.
      if (time == DateTime.MinValue)
        return "Не определено.";

      return string.Format("{0} {1} UTC", time.ToLongDateString(), time.ToLongTimeString());
    }

    #endregion
  }
}

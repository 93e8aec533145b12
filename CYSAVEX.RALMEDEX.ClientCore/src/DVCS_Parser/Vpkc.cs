/*
 * Builds the short and full views for a certificate validation reply, one block per entry of
 * OkResult.Certs. For each entry, the first PkiStatusInfo in its Chain decides whether the
 * certificate is shown as valid, and its Target is read as a CertificateExtendedInfo. The short
 * view adds an overall verdict and status text. The full view walks the whole chain to list status
 * rows, chain certificates and revocation data. Both views are built in the constructor, after the
 * base has filled the signature rows and its own full-view rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace CYSAVEX.RALMEDEX.ClientCore.Class.DVCS_Parser
{
  public class Vpkc : BaseDvcs
  {
    public Vpkc(NATIVE.DvcsResponse dvcsResponse, NATIVE.SignatureInfo sIgnatureInfo)
      : base(dvcsResponse, sIgnatureInfo)
    {
      CreateSmallHeaderResponse();
      // This CreateFullResponse hides the base method rather than overriding it. The base
      // constructor already called the base version when OkResult is set, so these rows are
      // appended after the receipt time, serial number and request info rows.
      CreateFullResponse();
    }

    /// <summary>
    /// Получеине информации для ответа 
    /// </summary>
    public sealed override void CreateSmallHeaderResponse()
    {
      DvcObject dvcObject;

      // With signature info, the verdict needs both a Valid VerifyStatus and a valid server
      // certificate; without it, only VerifyStatus counts. In every branch the header row's Ok or
      // Error kind matches the verdict row.
      if (SIgnatureInfo != null)
      {
        if ((GetOkResult.VerifyStatus.Status == NATIVE.PkiStatus.PkiStatusType.Valid) && SIgnatureInfo.VerifyCertificateResult)
        {
          dvcObject = new DvcObjectOk {IsHeader = true};
          SmallViewObjectList.Add(dvcObject);

          dvcObject = new DvcObjectOk
          {
            Header = "\tПодлинность сертификата ",
            Body = "ПОДТВЕРЖДЕНА",
            HasImage = true
          };
        }
        else
        {
          dvcObject = new DvcObjectError {IsHeader = true};
          SmallViewObjectList.Add(dvcObject);

          dvcObject = new DvcObjectError
          {
            Header = "\tПодлинность сертификата ",
            Body = "НЕ ПОДТВЕРЖДЕНА",
            HasImage = true
          };
        }
        SmallViewObjectList.Add(dvcObject);
      }
      else
      {
        if (GetOkResult.VerifyStatus.Status == NATIVE.PkiStatus.PkiStatusType.Valid)
        {
          dvcObject = new DvcObjectOk { IsHeader = true };
          SmallViewObjectList.Add(dvcObject);

          dvcObject = new DvcObjectOk
          {
            Header = "\tПодлинность сертификата ",
            Body = "ПОДТВЕРЖДЕНА",
            HasImage = true
          };
        }
        else
        {
          dvcObject = new DvcObjectError { IsHeader = true };
          SmallViewObjectList.Add(dvcObject);

          dvcObject = new DvcObjectError
          {
            Header = "\tПодлинность сертификата ",
            Body = "НЕ ПОДТВЕРЖДЕНА",
            HasImage = true
          };
        }
        SmallViewObjectList.Add(dvcObject);
      }

      // Assumes StatusString is not null, since Any() throws on null. All strings are joined with
      // single spaces into one row.
      if (GetOkResult.VerifyStatus.StatusString.Any())
      {
        dvcObject = new DvcObject
        {
          Header = "\t\tСтатус проверки:",
          Body = string.Join(" ", GetOkResult.VerifyStatus.StatusString)
        };
        SmallViewObjectList.Add(dvcObject);
      }

      for (var i = 0; i < GetOkResult.Certs.Count; i++)
      {
        // Only the first PkiStatusInfo in the chain is used. When there is none, the certificate
        // is shown as not valid and the error body below is empty, because GetPkiStatusInfoStr
        // returns an empty string for null.
        var statusInfo =
          GetOkResult.Certs[i].Chain.Select(p => p.Object)
            .OfType<NATIVE.PkiStatusInfo>()
            .FirstOrDefault();

        if ((statusInfo != null) && (statusInfo.Status == NATIVE.PkiStatus.PkiStatusType.Valid))
        {
          // Certificates are numbered from 1, so index 0 prints "Сертификат 1".
          dvcObject = new DvcObjectOk
          {
            Header = string.Format("\t\t Сертификат {0}: ", i + 1),
            Body = "ДЕЙСТВИТЕЛЕН"
          };
          SmallViewObjectList.Add(dvcObject);
        }
        else
        {
          dvcObject = new DvcObjectError
          {
            Header = string.Format("\t\t Сертификат {0}: ", i + 1),
            Body = "НЕ ДЕЙСТВИТЕЛЕН"
          };
          SmallViewObjectList.Add(dvcObject);

          dvcObject = new DvcObjectError
          {
            Header = "Ошибка:",
            Body = GetPkiStatusInfoStr(statusInfo, "\t\t\t")
          };
          SmallViewObjectList.Add(dvcObject);
        }

        // The explicit cast throws InvalidCastException if Target holds another type. A null
        // Object casts to null, which GetCertificateExtendedInfoStr turns into an empty body.
        var certificateInfo = (NATIVE.CertificateExtendedInfo) GetOkResult.Certs[i].Target.Object;

        dvcObject = new DvcObject
        {
          Header = "\t\t Информация о сертификате:\n",
          Body = GetCertificateExtendedInfoStr(certificateInfo, "\t\t\t")
        };
        SmallViewObjectList.Add(dvcObject);
      }
    }

    public void CreateFullResponse()
    {
      // The count row comes first, then one block per certificate: the verdict with an icon, the
      // certificate's own details, then the chain details.
      var dvcObject = new DvcObject
        {
          Header = "\t\tКоличество проверенных сертификатов: " + GetOkResult.Certs.Count
        };
      BigViewObjectList.Add(dvcObject);

      for (var i = 0; i < GetOkResult.Certs.Count; i++)
      {
        var statusInfo =
          GetOkResult.Certs[i].Chain.Select(p => p.Object)
            .OfType<NATIVE.PkiStatusInfo>()
            .FirstOrDefault();

        if ((statusInfo != null) && (statusInfo.Status == NATIVE.PkiStatus.PkiStatusType.Valid))
        {
          dvcObject = new DvcObjectOk
          {
            Header = string.Format("\t\t Сертификат {0}: ", i + 1),
            Body = "ДЕЙСТВИТЕЛЕН",
            HasImage = true
          };
          BigViewObjectList.Add(dvcObject);
        }
        else
        {
          dvcObject = new DvcObjectError
          {
            Header = string.Format("\t\t Сертификат {0}: ", i + 1),
            Body = "НЕ ДЕЙСТВИТЕЛЕН",
            HasImage = true
          };
          BigViewObjectList.Add(dvcObject);
        }

        var certificateInfo = (NATIVE.CertificateExtendedInfo) GetOkResult.Certs[i].Target.Object;

        dvcObject = new DvcObject
          {
            Header = "\t\t Сертификат ключа подписи:\n",
            Body = GetCertificateExtendedInfoStr(certificateInfo, "\t\t\t")
          };
        BigViewObjectList.Add(dvcObject);

        dvcObject = new DvcObject {Header = "\t\t Дополнительные сведения о проверке сертификата:\n"};
        BigViewObjectList.Add(dvcObject);

        // count, listCert, crl and ocsp are reset for each certificate, so chain numbering
        // restarts at 1.
        var count = 0;

        var listCert = new List<DvcObject>();
        DvcObject crl = null;
        DvcObject ocsp = null;

        // Status rows are added at once, in chain order. Chain certificates, CRL and OCSP data are
        // held back and added after the loop.
        foreach (var chainToken in GetOkResult.Certs[i].Chain)
        {
          var status = string.Empty;

          if (chainToken.Object is NATIVE.PkiStatusInfo)
          {
            var chainStatusInfo = (NATIVE.PkiStatusInfo) chainToken.Object;

            // Valid maps to "УСПЕШЕН" and the four listed PkiStatusFlags values map to "НЕ
            // УСПЕШЕН". Any other status leaves the body empty, though the row is still an Error
            // row.
            switch (chainStatusInfo.Status)
            {
              case NATIVE.PkiStatus.PkiStatusType.Valid:
                status = "УСПЕШЕН";
                break;
              case (int) NATIVE.PkiStatusFlags.PkiStatusGrantedWithMods:
                status = "НЕ УСПЕШЕН";
                break;
              case (int) NATIVE.PkiStatusFlags.PkiStatusRejection:
                status = "НЕ УСПЕШЕН";
                break;
              case (int) NATIVE.PkiStatusFlags.PkiStatusWaiting:
                status = "НЕ УСПЕШЕН";
                break;
              case (int) NATIVE.PkiStatusFlags.PkiStatusRevocationWarning:
                status = "НЕ УСПЕШЕН";
                break;
            }

            if (chainStatusInfo.Status == NATIVE.PkiStatus.PkiStatusType.Valid)
            {
              dvcObject = new DvcObjectOk
              {
                Header = "\t\t Статус проверки сертификата: ",
                Body = status,
                HasImage = true
              };
              BigViewObjectList.Add(dvcObject);

              dvcObject = new DvcObject
              {
                Header = "\t\t Дополнительная информация: ",
                Body = GetPkiStatusInfoStr(chainStatusInfo, "\t\t\t")
              };
              BigViewObjectList.Add(dvcObject);
            }
            else
            {
              dvcObject = new DvcObjectError
              {
                Header = "\t\t Статус проверки сертификата: ",
                Body = status,
                HasImage = true
              };
              BigViewObjectList.Add(dvcObject);

              dvcObject = new DvcObjectError
              {
                Header = "Статус:",
                Body = GetPkiStatusInfoStr(chainStatusInfo, "\t\t\t")
              };
              BigViewObjectList.Add(dvcObject);
            }
          }
          else if (chainToken.Object is NATIVE.CertificateExtendedInfo)
          {
            var info = (NATIVE.CertificateExtendedInfo) chainToken.Object;
            dvcObject = new DvcObject
            {
              Header = string.Format("\t\t Сертификат {0}:\n", ++count),
              Body = GetCertificateExtendedInfoStr(info, "\t\t\t")
            };
            listCert.Add(dvcObject);
          }
          else if (chainToken.Object is NATIVE.CrlInfo)
          {
            var info = (NATIVE.CrlInfo) chainToken.Object;

            // Only the last CRL and the last OCSP token in the chain are kept, because each later
            // one replaces the earlier one.
            crl = new DvcObject
              {
                Header = "\t\t\t Определена по CRL:\n",
                Body = GetCrlInfoStr(info, "\t\t\t\t")
              };
          }
          else if (chainToken.Object is NATIVE.OcspInfo)
          {
            var info = (NATIVE.OcspInfo) chainToken.Object;
            ocsp = new DvcObject
              {
                Header = "\t\t\t Определена по ocsp-ответу:\n",
                Body = GetOcspInfoStr(info, "\t\t\t\t")
              };
          }
        }

        // This heading is added even when the chain held no certificates.
        dvcObject = new DvcObject {Header = "\t\tИнформация о сертификатах в составе цепочки проверяемого сертификата:"};
        BigViewObjectList.Add(dvcObject);
        BigViewObjectList.AddRange(listCert);

        if (ocsp != null || crl != null)
        {
          dvcObject = new DvcObject { Header = "\t\tИнформация о статусе отзыва сертификата:" };
          BigViewObjectList.Add(dvcObject);
          // When both are present, only the OCSP block is shown. Example: a chain of [status,
          // cert, cert, CRL] yields the status rows, this heading, "Сертификат 1", "Сертификат 2",
          // then the revocation heading and the CRL block.
          BigViewObjectList.Add(ocsp ?? crl);
        }
      }
    }
  }
}

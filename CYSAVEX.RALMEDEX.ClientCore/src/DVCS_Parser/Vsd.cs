/*
 * Turns a DVCS verification result held by the base class into two lists of display rows: a short
 * summary in SmallViewObjectList and a detailed report in BigViewObjectList. The constructor fills
 * both from GetOkResult and the optional signature info, summary first. Each row is a DvcObject,
 * DvcObjectOk or DvcObjectError with a header and a body, and the row type marks whether the item
 * passed. Both builders walk GetOkResult.Certs in order and choose rows by the runtime type of
 * each entry's Target.Object and, when present, the items of its Chain.
 */
using System.Linq;
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;

namespace CYSAVEX.RALMEDEX.ClientCore.Class.DVCS_Parser
{
    public class Vsd : BaseDvcs
    {
        /// <summary>
        /// The base constructor runs first with both arguments, and the builders then read them
        /// back through GetOkResult and SIgnatureInfo. Of the two, only SIgnatureInfo is checked
        /// for null here.
        /// </summary>
        public Vsd(NATIVE.DvcsResponse dvcsResponse, NATIVE.SignatureInfo sIgnatureInfo)
            : base(dvcsResponse, sIgnatureInfo)
        {
            CreateSmallHeaderResponse();
            CreateFullResponse();
        }

        /// <summary>
        /// Sealed, so the virtual call from the constructor always lands in this body. Produces, in
        /// order: a header-marker row, the overall authenticity row, the signature count, the
        /// joined status strings when there are any, and then one status row or a pair of rows per
        /// certificate entry.
        /// </summary>
        public override sealed void CreateSmallHeaderResponse()
        {
            DvcObject result;

            // With signature info, the document counts as authentic only when the DVCS status is
            // Valid and the certificate check also passed. Without it, the status alone decides.
            if (SIgnatureInfo != null)
            {
                if ((GetOkResult.VerifyStatus.Status == NATIVE.PkiStatus.PkiStatusType.Valid) && SIgnatureInfo.VerifyCertificateResult)
                {
                    // The first row carries only IsHeader and no text, and its Ok or Error type
                    // matches the authenticity row added right after it.
                    result = new DvcObjectOk
                    {
                        IsHeader = true,
                    };
                    SmallViewObjectList.Add(result);
                    result = new DvcObjectOk
                    {
                        Header = "\tПодлинность документа: ",
                        Body =
                            "ПОДТВЕРЖДЕНА ",
                        HasImage = true,
                    };
                }
                else
                {
                    result = new DvcObjectError
                    {
                        IsHeader = true,
                    };
                    SmallViewObjectList.Add(result);
                    result = new DvcObjectError
                    {
                        Header = "\tПодлинность документа: ",
                        Body =
                            "НЕ ПОДТВЕРЖДЕНА ",
                        HasImage = true,
                    };
                }

                // Adds whichever authenticity row the branch above built; the header-marker row
                // was already added inside the branch.
                SmallViewObjectList.Add(result);
            }
            else
            {
                // Builds the same rows as the branch above, but VerifyCertificateResult is not
                // consulted.
                if (GetOkResult.VerifyStatus.Status == NATIVE.PkiStatus.PkiStatusType.Valid)
                {
                    result = new DvcObjectOk
                    {
                        IsHeader = true,
                    };
                    SmallViewObjectList.Add(result);
                    result = new DvcObjectOk
                    {
                        Header = "\tПодлинность документа: ",
                        Body =
                            "ПОДТВЕРЖДЕНА ",
                        HasImage = true,
                    };
                }
                else
                {
                    result = new DvcObjectError
                    {
                        IsHeader = true,
                    };
                    SmallViewObjectList.Add(result);
                    result = new DvcObjectError
                    {
                        Header = "\tПодлинность документа: ",
                        Body =
                            "НЕ ПОДТВЕРЖДЕНА ",
                        HasImage = true,
                    };
                }

                SmallViewObjectList.Add(result);
            }

            // Counts every entry in Certs, including entries whose Target.Object matches neither
            // type handled below and so gets no status row. For example, three entries give "3".
            result = new DvcObject
            {
                Header = "\t\tКоличество электронных подписей:",
                Body = GetOkResult.Certs.Count.ToString(),
            };
            SmallViewObjectList.Add(result);
            // Skipped when StatusString is empty; otherwise its parts are joined with single
            // spaces, so parts a and b become "a b".
            if (GetOkResult.VerifyStatus.StatusString.Any())
            {
                result = new DvcObject
                {
                    Header = "\t\tСтатус проверки:",
                    Body = string.Join(" ", GetOkResult.VerifyStatus.StatusString),
                };
                SmallViewObjectList.Add(result);
            }

            // Signatures are numbered from one by position: entry i is shown as i + 1, so the
            // third entry is labelled 3 even if an earlier entry produced no row.
            for (var i = 0; i < GetOkResult.Certs.Count; i++)
            {
                if (GetOkResult.Certs[i].Target.Object is NATIVE.CertificateExtendedInfo)
                {
                    // A certificate target with no chain has nothing to contradict it and is shown
                    // as valid.
                    if (GetOkResult.Certs[i].Chain == null)
                    {
                        result = new DvcObjectOk
                        {
                            Header = $"\t\t Статус проверки электронной подписи {i + 1}: ",
                            Body = "ДЕЙСТВИТЕЛЬНА ",
                            HasImage = true,
                        };
                        SmallViewObjectList.Add(result);
                    }
                    else
                    {
                        // Only the first PkiStatusInfo in the chain decides this summary row.
                        // Later status items are ignored here, but all of them appear in the full
                        // report.
                        var pkiStatusInfo =
                            GetOkResult.Certs[i].Chain.Select(p => p.Object)
                                .OfType<NATIVE.PkiStatusInfo>()
                                .FirstOrDefault();
                        // A chain holding no PkiStatusInfo at all also counts as valid.
                        if ((pkiStatusInfo == null) || (pkiStatusInfo.Status == NATIVE.PkiStatus.PkiStatusType.Valid))
                        {
                            result = new DvcObjectOk
                            {
                                Header = $"\t\t Статус проверки электронной подписи {i + 1}: ",
                                Body = "ДЕЙСТВИТЕЛЬНА ",
                                HasImage = true,
                            };
                            SmallViewObjectList.Add(result);
                        }
                        else
                        {
                            // An invalid status adds two Error rows: the label row and a
                            // header-less row with the status details from GetPkiStatusInfoStr at
                            // a three-tab indent.
                            result = new DvcObjectError
                            {
                                Header = $"\t\t Статус проверки электронной подписи {i + 1}: ",
                                Body = "НЕДЕЙСТВИТЕЛЬНА ",
                                HasImage = true,
                            };
                            SmallViewObjectList.Add(result);
                            result = new DvcObjectError
                            {
                                Header = string.Empty,
                                Body = GetPkiStatusInfoStr(pkiStatusInfo, "\t\t\t"),
                            };
                            SmallViewObjectList.Add(result);
                        }
                    }
                }
                else if (GetOkResult.Certs[i].Target.Object is NATIVE.PkiStatusInfo)
                {
                    // A target that is itself a status is valid only when that status is Valid.
                    // Any other value is reported as undetermined rather than invalid, followed by
                    // its details.
                    var pkiStatusInfo = (NATIVE.PkiStatusInfo)GetOkResult.Certs[i].Target.Object;
                    if (pkiStatusInfo.Status == NATIVE.PkiStatus.PkiStatusType.Valid)
                    {
                        result = new DvcObjectOk
                        {
                            Header = $"\t\t Статус проверки электронной подписи {i + 1}: ",
                            Body = "ДЕЙСТВИТЕЛЬНА ",
                            HasImage = true,
                        };
                        SmallViewObjectList.Add(result);
                    }
                    else
                    {
                        result = new DvcObjectError
                        {
                            Header = $"\t\t Статус проверки электронной подписи {i + 1}: ",
                            Body = "НЕ УДАЛОСЬ ОПРЕДЕЛИТЬ СОСТОЯНИЕ ПОДПИСИ",
                            HasImage = true,
                        };
                        SmallViewObjectList.Add(result);
                        // Unlike the detail row in the certificate branch, this one leaves Header
                        // unset, so it keeps whatever default DvcObject gives it.
                        result = new DvcObjectError
                        {
                            Body = GetPkiStatusInfoStr(pkiStatusInfo, "\t\t\t"),
                        };
                        SmallViewObjectList.Add(result);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the detailed report as one block per Certs entry, in order: verdict and
        /// certificate rows chosen by the target's type, then an object row when the target tag is
        /// OBJECT, then every chain item with a separator after each. Unlike the summary, it has no
        /// document-level verdict and never reads SIgnatureInfo.
        /// </summary>
        public void CreateFullResponse()
        {
            for (var i = 0; i < GetOkResult.Certs.Count; i++)
            {
                DvcObject result;
                if (GetOkResult.Certs[i].Target.Object is NATIVE.CertificateExtendedInfo)
                {
                    // Without a chain, the entry gets only a correct row and the full certificate
                    // description.
                    if (GetOkResult.Certs[i].Chain == null)
                    {
                        result = new DvcObjectOk
                        {
                            Header = $"\t\t ЭП {i + 1}: ",
                            Body = "ВЕРНА ",
                            HasImage = true,
                        };
                        BigViewObjectList.Add(result);
                        var certificateExtendedInfo = (NATIVE.CertificateExtendedInfo)GetOkResult.Certs[i].Target.Object;
                        result = new DvcObject
                        {
                            Header = "\t\t Сертификат ключа подписи:\n",
                            Body = GetCertificateExtendedInfoStr(certificateExtendedInfo, "\t\t\t"),
                        };
                        BigViewObjectList.Add(result);
                        // continue skips the rest of this iteration, so a chainless certificate
                        // entry never gets the OBJECT row below, even when its tag is OBJECT. The
                        // chain block would add nothing anyway, since Chain is null.
                        continue;
                    }
                    else
                    {
                        result = new DvcObject
                        {
                            Header =
                                $"\t\t Детальная информация об электронной подписи {i + 1}, лица подписавшего электронный документ:\n",
                        };
                        BigViewObjectList.Add(result);
                        // As in the summary, the first PkiStatusInfo in the chain, or the lack of
                        // one, sets the valid or invalid row. No detail rows follow an invalid
                        // status here, because the chain loop below lists every status item.
                        var pkiStatusInfo =
                            GetOkResult.Certs[i].Chain.Select(p => p.Object)
                                .OfType<NATIVE.PkiStatusInfo>()
                                .FirstOrDefault();
                        if (pkiStatusInfo == null || (pkiStatusInfo.Status == NATIVE.PkiStatus.PkiStatusType.Valid))
                        {
                            result = new DvcObjectOk
                            {
                                Header = $"\t\tСтатус проверки электронной подписи {i + 1}:",
                                Body = "ДЕЙСТВИТЕЛЬНА ",
                                HasImage = true,
                            };
                            BigViewObjectList.Add(result);
                        }
                        else
                        {
                            result = new DvcObjectError
                            {
                                Header = $"\t\tСтатус проверки электронной подписи {i + 1}:",
                                Body = "НЕДЕЙСТВИТЕЛЬНА ",
                                HasImage = true,
                            };
                            BigViewObjectList.Add(result);
                        }

                        // GetTargetEtcChain receives the whole entry, target and chain, not just
                        // the certificate, and its result is shown as the signature creation time.
                        result = new DvcObject
                        {
                            Header = "\t\t Время создания электронной подписи:\n",
                            Body = GetTargetEtcChain(GetOkResult.Certs[i], "\t\t\t"),
                        };
                        BigViewObjectList.Add(result);
                        // The target matches the CertificateExtendedInfo type checked above. Its
                        // subject and issuer parts become two separate rows.
                        var certificateExtendedInfo = (NATIVE.CertificateExtendedInfo)GetOkResult.Certs[i].Target.Object;
                        result = new DvcObject
                        {
                            Header = $"\t\t Сертификат ключа проверки электронной подписи {i + 1}:\n",
                            Body = GetCertificateSubjectInfoStr(certificateExtendedInfo, "\t\t\t"),
                        };
                        BigViewObjectList.Add(result);
                        result = new DvcObject
                        {
                            Header = $"\t\t Сертификат ключа проверки электронной подписи издателя {i + 1}:\n",
                            Body = GetCertificateIssuerInfoStr(certificateExtendedInfo, "\t\t\t"),
                        };
                        BigViewObjectList.Add(result);
                    }
                }
                else if (GetOkResult.Certs[i].Target.Object is NATIVE.PkiStatusInfo)
                {
                    // A status target gives one confirmed row when Valid; otherwise it gives an
                    // undetermined row plus a header-less detail row.
                    var pkiStatusInfo = (NATIVE.PkiStatusInfo)GetOkResult.Certs[i].Target.Object;
                    if (pkiStatusInfo.Status == NATIVE.PkiStatus.PkiStatusType.Valid)
                    {
                        result = new DvcObjectOk
                        {
                            Header =
                                $"\t\t Действительность сертификата ключа проверки электронной подписи лица, подписавшего документ: {i + 1}: ",
                            Body = "ПОДТВЕРЖДЕНА ",
                            HasImage = true,
                        };
                        BigViewObjectList.Add(result);
                    }
                    else
                    {
                        result = new DvcObjectError
                        {
                            Header = $"\t\tСертификат ключа проверки электронной подписи {i + 1}: ",
                            Body = "НЕ УДАЛОСЬ ОПРЕДЕЛИТЬ СОСТОЯНИЕ ПОДПИСИ",
                            HasImage = true,
                        };
                        BigViewObjectList.Add(result);
                        result = new DvcObjectError
                        {
                            Body = GetPkiStatusInfoStr(pkiStatusInfo, "\t\t\t"),
                        };
                        BigViewObjectList.Add(result);
                    }
                }

                // Independent of the type branches above, any entry that reaches this point with
                // tag OBJECT also gets a description of its target from GetTargetObjectInfoStr.
                if (GetOkResult.Certs[i].Target.TagNo == NATIVE.DvcsTargetEtcChainTag.OBJECT)
                {
                    result = new DvcObject
                    {
                        Header = "\t\t Объект:\n",
                        Body = GetTargetObjectInfoStr(GetOkResult.Certs[i].Target, "\t\t\t"),
                    };
                    BigViewObjectList.Add(result);

                }

                // Only entries with a chain reach the per-item listing; chainless certificate
                // entries have already left through continue.
                if (GetOkResult.Certs[i].Chain != null)
                {
                    // Each item kind has its own counter, incremented just before use so that
                    // numbering starts at one. A chain of certificate, timestamp, certificate
                    // yields certificate 1, timestamp 1, certificate 2. Status items are not
                    // numbered.
                    var numberCer = 0;
                    var numberTsp = 0;
                    var numberCrl = 0;
                    var numberOcsp = 0;
                    foreach (var cet in GetOkResult.Certs[i].Chain)
                    {
                        // Every status item in the chain is listed, not just the first: a
                        // confirmed or not-confirmed row, an additional-information header, then
                        // one row per line from GetPkiStatusInfoList.
                        if (cet.Object is NATIVE.PkiStatusInfo)
                        {
                            var pkiStatusInfo = (NATIVE.PkiStatusInfo)cet.Object;
                            if (pkiStatusInfo.Status == NATIVE.PkiStatus.PkiStatusType.Valid)
                            {
                                result = new DvcObjectOk
                                {
                                    Header =
                                        $"\t\t Действительность сертификата ключа проверки электронной подписи лица, подписавшего документ: \n",
                                    Body = "ПОДТВЕРЖДЕНА ",
                                    HasImage = true,
                                };
                            }
                            else
                            {
                                result = new DvcObjectError
                                {
                                    Header =
                                        $"\t\t Действительность сертификата ключа проверки электронной подписи лица, подписавшего документ: \n",
                                    Body = "НЕ ПОДТВЕРЖДЕНА ",
                                    HasImage = true,
                                };
                            }

                            BigViewObjectList.Add(result);
                            result = new DvcObject
                            {
                                Header = "\t\t Дополнительная информация:\n",
                            };
                            BigViewObjectList.Add(result);
                            // Each line returned by GetPkiStatusInfoList becomes its own
                            // header-less row, whereas the summary uses the single string from
                            // GetPkiStatusInfoStr.
                            foreach (var statusLine in GetPkiStatusInfoList(pkiStatusInfo, "\t\t\t"))
                            {
                                result = new DvcObject
                                {
                                    Header = string.Empty,
                                    Body = statusLine,
                                };
                                BigViewObjectList.Add(result);
                            }
                        }
                        else if (cet.Object is NATIVE.CertificateExtendedInfo)
                        {
                            var certificateExtendedInfo = (NATIVE.CertificateExtendedInfo)cet.Object;
                            // Chain certificates get the full GetCertificateExtendedInfoStr
                            // description, the same as a chainless target certificate.
                            result = new DvcObject
                            {
                                Header = $"\t\t Сертификат {++numberCer} в цепочке:\n",
                                Body = GetCertificateExtendedInfoStr(certificateExtendedInfo, "\t\t\t"),
                            };
                            BigViewObjectList.Add(result);
                        }
                        else if (cet.Object is NATIVE.TspInfo)
                        {
                            // Timestamp, revocation-list and OCSP items each get one row with
                            // their own numbered header and a body from the matching Str helper.
                            var tspInfo = (NATIVE.TspInfo)cet.Object;
                            result = new DvcObject
                            {
                                Header = $"\t\t Информация о штампе времени {++numberTsp}:\n",
                                Body = GetTspInfoStr(tspInfo, "\t\t\t"),
                            };
                            BigViewObjectList.Add(result);

                        }
                        else if (cet.Object is NATIVE.CrlInfo)
                        {
                            var crlInfo = (NATIVE.CrlInfo)cet.Object;
                            result = new DvcObject
                            {
                                Header =
                                    $"\t\t Список отозванных сертификатов ключей проверки электронной подписи {++numberCrl}:\n",
                                Body = GetCrlInfoStr(crlInfo, "\t\t\t"),
                            };
                            BigViewObjectList.Add(result);
                        }
                        else if (cet.Object is NATIVE.OcspInfo)
                        {
                            var ocspInfo = (NATIVE.OcspInfo)cet.Object;
                            result = new DvcObject
                            {
                                Header =
                                    $"\t\t Информация о службе онлайн проверки статуса сертификата {++numberOcsp}:\n",
                                Body = GetOcspInfoStr(ocspInfo, "\t\t\t"),
                            };
                            BigViewObjectList.Add(result);
                        }
                        // The dashed separator row is added after every chain item, including
                        // items whose type matches none of the branches and so produce no other
                        // row.
                        result = new DvcObject
                        {
                            Header = string.Empty,
                            Body = "--------------------------------------------------------------------------",
                        };
                        BigViewObjectList.Add(result);
                    }
                }
            }
        }
    }
}

/*
 * Turns a parsed validation-service response into an HTML fragment, built entirely in the
 * constructor and left in HtmlResponseTable. ShowDvcResp picks which lists of the response to
 * render and in what order. ShowInfo turns each list into one table, with GetHeader supplying
 * title text for header rows and GetSource with GetImageBase64Str supplying inline icons. Error
 * responses render only the header and signature lists on a pink background; all other responses
 * also render the full view, on a green background.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using CYSAVEX.RALMEDEX.ClientCore.Class.DVCS_Parser;

namespace CYSAVEX.RALMEDEX.ClientCore.Class.Common
{
    public class HtmlDvcParser
    {
        #region Enums

        /// <summary>
        /// Chooses both the success or failure wording of a header row and which icon a body cell
        /// gets.
        /// </summary>
        private enum ImgEnum
        {
            Ok = 0,
            Error
        } ;

        #endregion

        #region Static members

        #region Class fields

        /// <summary>
        /// Sentinel service-type values that GetHeader checks before the service-type switch. 0 is
        /// also ShowInfo's default, so header rows in the signature and full-view lists, which are
        /// rendered without a type, get the anonymous-mode warning.
        /// </summary>
        private const int AnonymousResponse = 0;
        private const int ErrorResponse = -1;
        private const int CheckSignatureInfo = -2;

        #endregion

        #endregion

        #region Public constructors

        /// <summary>
        /// Rendering happens at once; if it throws, the exception is logged and leaves the
        /// constructor, so no instance is returned.
        /// </summary>
        public HtmlDvcParser(BaseDvcs baseDvcResp)
        {
            ShowDvcResp(baseDvcResp);
        }

        #endregion

        #region Public Properties

        public string HtmlResponseTable { get; set; }

        #endregion

        #region Private methods

        private void ShowDvcResp(BaseDvcs baseDvcResp)
        {
            try
            {
                var sb = new StringBuilder();

                if (baseDvcResp is ErrorResp)
                {
                    // Passing ErrorResponse makes every header row in this list show the generic
                    // error title, whether or not the row is the ok kind.
                    sb.Append(ShowInfo(baseDvcResp.HeaderView, true, ErrorResponse));
                    sb.Append(ShowInfo(baseDvcResp.SigninfoView, true));
                }
                else
                {
                    sb.Append(ShowInfo(baseDvcResp.HeaderView, false, baseDvcResp.GetServiceType()));
                    sb.Append(ShowInfo(baseDvcResp.SigninfoView, false));
                    sb.Append(ShowInfo(baseDvcResp.FullView, false));
                }
                HtmlResponseTable = sb.ToString();
            }
            catch (Exception ex)
            {
                CORE_Static.Logger(ex);
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        }

        private static string ShowInfo(List<BaseDvcs.DvcObject> list, bool isErrorResp, int serviceType = AnonymousResponse)
        {
            var sb = new StringBuilder("<p>");
            // Pink marks an error response and light green any other; the colour applies to the
            // whole table.
            var styleColor = isErrorResp ? " bgcolor='#ffebe6'" : " bgcolor='#eeffe6'";
            sb.Append(string.Format("<table {0} style='width: 100%;'>", styleColor));
            // Fixes the first column, which holds the row labels, at a quarter of the width.
            sb.Append("<col style='width: 25%;'>");

            list.ForEach(p =>
                {
                    sb.Append("<tr>");
                    // A header row is a single cell spanning both columns. Its text depends only
                    // on the service type and on whether the object is the ok kind, not on its
                    // Header or Body.
                    if (p.IsHeader)
                    {
                        sb.Append("<th colspan='2'>");
                        if (p is BaseDvcs.DvcObjectOk)
                        {
                            sb.Append(GetHeader(serviceType, ImgEnum.Ok));
                        }
                        else
                        {
                            sb.Append(GetHeader(serviceType, ImgEnum.Error));
                        }
                        sb.Append("</th>");
                    }
                    else
                    {
                        // A null Header or Body just omits that cell, so a row may have fewer than
                        // two cells.
                        if (p.Header != null)
                        {
                            sb.Append(string.Format("<td>{0}</td>", WebUtility.HtmlEncode(p.Header)));
                        }
                        if (p.Body != null)
                        {
                            if (p is BaseDvcs.DvcObjectOk)
                            {
                                // Truncation with the 1000 limit happens before HTML-encoding, so
                                // encoding can lengthen the text past the limit but never cuts an
                                // escape sequence.
                                const int maxBodyLength = 1000;

                                // Ok objects get green text; the icon, when present, follows the
                                // text inside the same cell.
                                sb.Append(string.Format("<td><font color='#009933'>{0}</font>",
                                                        WebUtility.HtmlEncode(CORE_Static.TruncateString(p.Body, maxBodyLength))));

                                if (p.HasImage)
                                {
                                    sb.Append(GetSource(ImgEnum.Ok));
                                }

                                sb.Append("</td>");
                            }
                            else if (p is BaseDvcs.DvcObjectError)
                            {
                                const int maxBodyLength = 1000;

                                sb.Append(string.Format("<td><font color='#ff0000'>{0}</font>",
                                                        WebUtility.HtmlEncode(CORE_Static.TruncateString(p.Body, maxBodyLength))));

                                if (p.HasImage)
                                {
                                    sb.Append(GetSource(ImgEnum.Error));
                                }

                                sb.Append("</td>");
                            }
                            else
                            {
                                // Objects of neither kind get uncoloured text and never an icon,
                                // even when HasImage is set.
                                const int maxBodyLength = 1000;
                                sb.Append(string.Format("<td>{0}</td>",
                                                        WebUtility.HtmlEncode(CORE_Static.TruncateString(p.Body, maxBodyLength))));
                            }
                        }
                    }
                    sb.Append("</tr>");
                });
            sb.Append("</table></p>");
            return sb.ToString();
        }


        /// <summary>
        /// The checks run in a fixed order: anonymous, then error, then signature-check, then the
        /// service types. For example, serviceType 0 with eType Ok still returns the red anonymous
        /// warning. An unknown service type gives an empty string, which leaves the header cell
        /// blank.
        /// </summary>
        private static string GetHeader(int serviceType, ImgEnum eType)
        {
            if (serviceType == AnonymousResponse)
            {
                return
                    "<font color='#ff0000' size='5'>Внимание, анонимный режим, результаты проверки юридически незначимы!</font>";
            }
            
            if (ErrorResponse == serviceType)
            {
                return "<font color='#ff0000' size='5'>Ошибка!</font>";
            }

            if (CheckSignatureInfo == serviceType)
            {
                // Here and in the service-type cases below, any eType other than Ok counts as
                // failure.
                if (eType != ImgEnum.Ok)
                    return "<font color='#ff0000' size='5'>Ошибка при проверке подписи!</font>";
                else
                    return
                        "<font color='#009933' size='5'>Проверка подпси Успешна!</font>";
            }

            switch (serviceType)
            {
                case (int)NATIVE.DvcServiceType.Cpd:
                    return eType == ImgEnum.Ok
                               ? "<font color='#009933' size='5'>Удостоверение обладания информацией с предоставлением ее сервису</font>"
                               : "<font color='#ff0000' size='5'>Ошибка! Удостоверение обладания информацией с предоставлением ее сервису</font>";

                case (int) NATIVE.DvcServiceType.Vsd:
                    return eType == ImgEnum.Ok
                               ? "<font color='#009933' size='5'>Проверка ЭП на документе</font>"
                               : "<font color='#ff0000' size='5'>Ошибка! Проверка ЭП на документе</font>";

                case (int) NATIVE.DvcServiceType.Vpkc:
                    return eType == ImgEnum.Ok
                               ? "<font color='#009933' size='5'>Проверка действительности сертификата</font>"
                               : "<font color='#ff0000' size='5'>Ошибка! Проверка действительности сертификата</font>";
                case (int) NATIVE.DvcServiceType.Ccpd:
                    return eType == ImgEnum.Ok
                               ? "<font color='#009933' size='5'>Удостоверение обладания информацией без предоставления ее сервису (хеш)</font>"
                               : "<font color='#ff0000' size='5'>Ошибка! Удостоверение обладания информацией без предоставления ее сервису (хеш)</font>";

                default:
                    return string.Empty;
            }
        }
        
        /// <summary>
        /// Any value other than Ok, including undefined ones, falls back to the failure icon.
        /// </summary>
        private static string GetSource(ImgEnum type)
        {
            switch (type)
            {
                case ImgEnum.Ok:
                    return GetImageBase64Str(Resource.tick_16);
                case ImgEnum.Error:
                    return GetImageBase64Str(Resource.block_16);
                default :
                    return GetImageBase64Str(Resource.block_16);
            }
        }

        /// <summary>
        /// The image is saved as PNG into memory and embedded as a base64 data URI, so the HTML
        /// needs no separate image files.
        /// </summary>
        private static string GetImageBase64Str(Image bmp)
        {
            byte[] bmpBytes;
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                bmpBytes = ms.ToArray();
            }

            return string.Format("<img src='data:image/jpeg;base64,{0}'/>", Convert.ToBase64String(bmpBytes));
        }

        #endregion
    }
}

/*
 * Short view of an error reply: an Error header row, the PKI status text of ErrorResult.ErrorInfo
 * and the transaction id. It reads GetErrorResult, so the reply must carry an ErrorResult. The
 * base adds full-view rows only if an OkResult is also present.
 */
using System.Security.Cryptography.X509Certificates;

namespace CYSAVEX.RALMEDEX.ClientCore.Class.DVCS_Parser
{
  public class ErrorResp : BaseDvcs
  {
    public ErrorResp(NATIVE.DvcsResponse dvcsResponse, NATIVE.SignatureInfo signatureInfo)
      : base(dvcsResponse, signatureInfo)
    {
      CreateSmallHeaderResponse();
    }

    public sealed override void CreateSmallHeaderResponse()
    {
      DvcObject dvcObject = new DvcObjectError {IsHeader = true};
      SmallViewObjectList.Add(dvcObject);

      dvcObject = new DvcObjectError
      {
        Header = "Ошибка:",
        Body = GetPkiStatusInfoStr(GetErrorResult.ErrorInfo, "\t\t")
      };
      SmallViewObjectList.Add(dvcObject);

      dvcObject = new DvcObjectError
      {
        Header = "Идентификатор транзакции: ",
        Body = GetErrorResult.TransactionId
      };
      SmallViewObjectList.Add(dvcObject);
    }
  }
}

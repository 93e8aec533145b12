/*
 * Builds the short view of a successful reply from three rows: an Ok header, a fixed
 * "ПОДТВЕРЖДЕНО" rights row, and the MessageImprint hash with its algorithm. GetOkResult is read,
 * so the reply must carry an OkResult.
 */
using System.Security.Cryptography.X509Certificates;

namespace CYSAVEX.RALMEDEX.ClientCore.Class.DVCS_Parser
{
  public class Cpd : BaseDvcs
  {
    public Cpd(NATIVE.DvcsResponse dvcsResponse, NATIVE.SignatureInfo sIgnatureInfo) : base(dvcsResponse, sIgnatureInfo)
    {
      CreateSmallHeaderResponse();
    }

    public sealed override void CreateSmallHeaderResponse()
    {
      DvcObject dvcObject = new DvcObjectOk {IsHeader = true};
      SmallViewObjectList.Add(dvcObject);

      dvcObject = new DvcObjectOk {Header = "\tПравообладание данными ", Body = "ПОДТВЕРЖДЕНО", HasImage = true};
      SmallViewObjectList.Add(dvcObject);

      dvcObject = new DvcObject
      {
        Header = "\tХэш штамп:\n",
        Body = GetMessageImprint(GetOkResult.MessageImprint, "\t\t"),
        HasImage = true
      };
      SmallViewObjectList.Add(dvcObject);
    }
  }
}

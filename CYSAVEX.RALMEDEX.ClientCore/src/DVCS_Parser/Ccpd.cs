/*
 * Short view for a successful reply: an Ok header row, a fixed "ПОДТВЕРЖДЕНО" row and the
 * MessageImprint hash stamp indented two tabs. It is built in the constructor, after the base has
 * filled the signature view.
 */
using System.Security.Cryptography.X509Certificates;

namespace CYSAVEX.RALMEDEX.ClientCore.Class.DVCS_Parser
{
  public class Ccpd : BaseDvcs
  {
    public Ccpd(NATIVE.DvcsResponse dvcsResponse, NATIVE.SignatureInfo sIgnatureInfo)
      : base(dvcsResponse, sIgnatureInfo)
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

/*
 * Holds signature check results only: SigninfoView is filled, while HeaderView and FullView stay
 * empty.
 */
using System.Security.Cryptography.X509Certificates;

namespace CYSAVEX.RALMEDEX.ClientCore.Class.DVCS_Parser
{
  public class SignInfo : BaseDvcs
  {
    public SignInfo(NATIVE.SignatureInfo sIgnatureInfo)
      : base(sIgnatureInfo)
    {
    }

    public override void CreateSmallHeaderResponse()
    {
    }
  }
}

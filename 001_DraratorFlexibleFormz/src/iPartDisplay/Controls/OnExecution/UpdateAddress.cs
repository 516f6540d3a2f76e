using System.Data.SqlClient;
using System.Security;
using System.Xml.Serialization;
using log4net;

namespace Drarator.FlexibleFormz.iPartDisplay.Controls.OnExecution
{
  public class UpdateAddress
  {
    public UpdateAddress()
    {
    }
  }
}

using Asi;
using Asi.Web;
using Asi.Web.iParts;
using Asi.Web.iParts.Events;
using Asi.Web.iParts.Events.ParameterFeatures;
using Asi.Web.Tool;
using ASI.Security;
using System.Data.SqlClient;
using System.Security;
using System.Xml.Serialization;
using log4net;
using iPartParameter = Asi.Web.iParts.Events.ParameterFeatures.iPartParameter;

namespace Drarator.FlexibleFormz.iPartDisplay.Controls.OnExecution
{
  public class UpdateAddress
  {
    public UpdateAddress()
    {
    }
  }
}

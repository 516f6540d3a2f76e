using Asi;
using Asi.iBO;
using Asi.Web;
using Asi.Web.iParts;
using Asi.Web.iParts.Events;
using Asi.Web.iParts.Events.ParameterFeatures;
using Asi.Web.Tool;
using iboOX.Settings;
using iPartAPI;
using ASI.Security;
using System.Data.SqlClient;
using System.Security;
using System.Xml.Serialization;
using Asi.Contracts;
using log4net;
using WebToolzLibrary;
using iPartParameter = Asi.Web.iParts.Events.ParameterFeatures.iPartParameter;
using Participation = Asi.Participation;

namespace Drarator.FlexibleFormz.iPartDisplay.Controls.OnExecution
{
  public class UpdateAddress
  {
    public UpdateAddress()
    {
    }
  }
}

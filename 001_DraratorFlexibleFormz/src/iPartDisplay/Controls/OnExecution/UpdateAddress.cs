/*
 * Declares UpdateAddress, a class whose only member is an empty parameterless constructor.
 */
using Asi;
using Asi.iBO;
using Asi.Web;
using Asi.Web.iParts;
using Asi.Web.iParts.Events;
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

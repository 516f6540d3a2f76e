namespace Drarator.FlexibleFormz.iPartDisplay.Controls.OnExecution.SagePay
{
  public partial class SagePayNotification
  {
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
  }
}

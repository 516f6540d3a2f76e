namespace Drarator.FlexibleFormz.SAML
{
    public partial class PassThroughLogin
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}

// Stand-in for the host program's event display iPart (namespace Asi.Web.iParts.Events).
namespace Asi.Web.iParts.Events
{
    /// <summary>The event display part; RegistrantId is the contact being registered.</summary>
    public class EventDisplayDisplay : Asi.Web.UI.WebControls.iPartDisplayBase
    {
        public string Title { get; set; } = string.Empty;
        public string RegistrantId { get; set; } = string.Empty;
        public bool HideContent { get; set; }
    }
}

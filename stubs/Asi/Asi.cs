// Stand-in for the host program's application context (namespace Asi): the current principal and
// identity of the request, the session state of the signed-in web user, the events' registrant context.
using System.Security.Principal;
using System.Threading;
using System.Web;
using Asi.iBO.ContentManagement;

namespace Asi
{
    public static class AppContext
    {
        public static IPrincipal CurrentPrincipal => HttpContext.Current?.User ?? Thread.CurrentPrincipal;

        public static AppIdentity CurrentIdentity => new AppIdentity(CurrentPrincipal?.Identity);
    }

    public class AppIdentity
    {
        public AppIdentity(IIdentity identity) { LoginIdentity = identity?.Name ?? string.Empty; }

        public string LoginIdentity { get; }
    }

    public static class ContentManagerNet
    {
        /// <summary>The web user of the current session.</summary>
        public static class SessionState
        {
            public static CWebUser User { set => HttpContext.Current.Session["Asi.ContentManagerNet.User"] = value; }

            public static bool IsLoggedIn { set => HttpContext.Current.Session["Asi.ContentManagerNet.IsLoggedIn"] = value; }
        }
    }

    public static class EventRegistrantContext
    {
        /// <summary>Drops what is cached of the party's event registrations: nothing is cached here.</summary>
        public static void RefreshRegistrantContextCache(string partyId) { }
    }
}

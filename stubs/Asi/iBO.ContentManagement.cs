// Stand-in for the host program's content management business objects (namespace Asi.iBO.ContentManagement).
using System;
using System.Security.Principal;

namespace Asi.iBO.ContentManagement
{
    public class CWebUser
    {
        private CWebUser() { }

        /// <summary>The host's server-side user context for the current principal.</summary>
        public static CWebUser LoginByPrincipal(IPrincipal principal) => new CWebUser();
    }
}

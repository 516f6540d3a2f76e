// Stand-in for the host program's content management business objects (namespace Asi.iBO.ContentManagement).
// Signing a principal in as a web user never lets anyone in here.
using System;
using System.Security.Principal;

namespace Asi.iBO.ContentManagement
{
    public class CWebUser
    {
        private CWebUser() { }

        public static CWebUser LoginByPrincipal(IPrincipal principal) =>
            throw new UnauthorizedAccessException("Login refused for " + principal?.Identity?.Name + ".");
    }
}

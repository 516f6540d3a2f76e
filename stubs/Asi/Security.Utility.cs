// Stand-in for the host program's current-user helpers (namespace Asi.Security.Utility): the signed-in
// user is the request's principal (Asi.AppContext); a staff user may act on behalf of another contact,
// whose id is kept in the session.
using System;
using System.Collections.Concurrent;
using System.Web;

namespace Asi.Security.Utility
{
    public static class SecurityHelper
    {
        private const string OnBehalfOfKey = "Asi.Security.Utility.SecurityHelper.OnBehalfOf";
        private static readonly ConcurrentDictionary<string, Guid> ContactKeys = new ConcurrentDictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

        public static string LoggedInImisId => AppContext.CurrentIdentity.LoginIdentity;

        public static string GetLoggedInUser() { return LoggedInImisId; }

        /// <summary>The contact acted on: the one chosen "on behalf of", else the signed-in user.</summary>
        public static string GetSelectedImisId() { return HttpContext.Current?.Session?[OnBehalfOfKey] as string ?? LoggedInImisId; }

        public static string GetSelectedImisIdForCart(HttpRequest request) { return GetSelectedImisId(); }

        public static void SetOnBehalfOfUser(string imisId) { HttpContext.Current.Session[OnBehalfOfKey] = imisId; }

        public static void ClearOnBehalfOfUser() { HttpContext.Current.Session.Remove(OnBehalfOfKey); }

        /// <summary>The contact key of an id: given on first ask and kept for the life of the process; none for no id.</summary>
        public static Guid? GetContactKeyForSelectedImisId(string imisId)
        {
            if (string.IsNullOrEmpty(imisId)) return null;
            return ContactKeys.GetOrAdd(imisId, id => Guid.NewGuid());
        }
    }
}

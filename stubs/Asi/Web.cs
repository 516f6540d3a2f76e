// Stand-in for the host program's web sign-in (namespace Asi.Web): it never lets anyone sign in.
using Asi.Providers;

namespace Asi.Web
{
    public static class Security
    {
        public static LogonResultCodes Login(string userName, string password, bool persist) { return LogonResultCodes.InvalidCredentials; }

        /// <summary>Writes the signed-in user's cookies: nobody signs in here, so there are none to write.</summary>
        public static void SaveUserCookies(bool persist, bool rememberMe) { }
    }
}

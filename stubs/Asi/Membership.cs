// Stand-in for the host program's membership web service client (namespace Asi.Membership): it
// never lets anyone sign in, so nothing that needs a signed-in caller (deleting a user) passes.
namespace Asi.Membership
{
    public static class MembershipService
    {
        public enum LogonResultCodes { Success, InvalidCredentials }
    }

    public class MembershipProvider
    {
        public MembershipProvider(string url) { }

        public MembershipService.LogonResultCodes LoginUser(string userName, string password, bool persist) => MembershipService.LogonResultCodes.InvalidCredentials;

        public MembershipService.LogonResultCodes LoginWithSerializedAppPrincipal(string serializedPrincipal) => MembershipService.LogonResultCodes.InvalidCredentials;

        /// <summary>Refused: the caller is not signed in.</summary>
        public bool DeleteImisUser(bool deleteContact, bool deleteUser, string userName) => false;
    }
}

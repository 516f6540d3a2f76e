// Stand-in for the host program's security principal and membership provider (namespace Asi.Security). The
// provider (registered in web.config) keeps the users it is given, with their passwords, in memory for the life
// of the process.
using System;
using System.Collections.Concurrent;
using System.Web.Security;

namespace Asi.Security
{
    public static class AppPrincipal
    {
        /// <summary>The request's principal as text: its name.</summary>
        public static string SerializeAppPrincipal() { return AppContext.CurrentPrincipal?.Identity?.Name ?? string.Empty; }
    }

    public class MemoryMembershipProvider : MembershipProvider
    {
        private class User { public string Password, Email; public object Key; public bool IsApproved; }

        private static readonly ConcurrentDictionary<string, User> Users = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            var added = Users.TryAdd(username, new User { Password = password, Email = email, Key = providerUserKey, IsApproved = isApproved });
            status = added ? MembershipCreateStatus.Success : MembershipCreateStatus.DuplicateUserName;
            return added ? GetUser(username, false) : null;
        }

        /// <summary>
        /// userIsOnline is ignored here and every date comes back as DateTime.MinValue, whereas a
        /// MembershipProvider is expected to update the user's last-activity date when userIsOnline
        /// is true.
        /// </summary>
        public override MembershipUser GetUser(string username, bool userIsOnline) => Users.TryGetValue(username, out var user)
            ? new MembershipUser(Name, username, user.Key, user.Email, null, null, user.IsApproved, false, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue)
            : null;

        public override string GetPassword(string username, string answer) => Users[username].Password;

        public override string ResetPassword(string username, string answer) => Users[username].Password = Guid.NewGuid().ToString("N");

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            var user = Users[username];
            if (user.Password != oldPassword) return false;
            user.Password = newPassword;
            return true;
        }

        // Not called here.
        public override string ApplicationName { get; set; }
        public override bool EnablePasswordReset => true;
        public override bool EnablePasswordRetrieval => true;
        public override int MaxInvalidPasswordAttempts => 0;
        public override int MinRequiredNonAlphanumericCharacters => 0;
        public override int MinRequiredPasswordLength => 0;
        public override int PasswordAttemptWindow => 0;
        public override MembershipPasswordFormat PasswordFormat => MembershipPasswordFormat.Clear;
        public override string PasswordStrengthRegularExpression => null;
        public override bool RequiresQuestionAndAnswer => false;
        public override bool RequiresUniqueEmail => false;
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) => throw new NotSupportedException();
        public override bool DeleteUser(string username, bool deleteAllRelatedData) => throw new NotSupportedException();
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) => throw new NotSupportedException();
        public override int GetNumberOfUsersOnline() => throw new NotSupportedException();
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) => throw new NotSupportedException();
        public override string GetUserNameByEmail(string email) => throw new NotSupportedException();
        public override bool UnlockUser(string userName) => throw new NotSupportedException();
        public override void UpdateUser(MembershipUser user) => throw new NotSupportedException();
        /// <summary>
        /// This stub always throws, so nothing can sign in through this provider, unlike a working
        /// membership provider, whose ValidateUser returns whether the name and password match.
        /// </summary>
        public override bool ValidateUser(string username, string password) => throw new NotSupportedException();
    }
}

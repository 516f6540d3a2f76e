/*
 * Tests the part's contact actions: adding, updating and deleting people and organisations,
 * creating and deleting sign-in accounts, adding roles and groups, and setting passwords. Each
 * test runs inside the site host, mostly through OnPart. Names and keys are made unique per run
 * with new GUIDs so data left by earlier runs cannot match. Results are read back through
 * EntityManager queries, the Membership provider or role and group controllers, then returned as
 * arrays for the assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Security;
using Asi.Business;
using Asi.Business.Common;
using Asi.Soa.ClientServices;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.Membership.DataContracts;
using Drarator.FlexibleFormz;
using Xunit;

namespace Drarator.Tests
{
    [Collection(SiteHost.Collection)]
    public class ContactActionTests
    {
        // Runs the example page behind the licence and calls code on the part; gives back its result.
        private static object OnPart(Func<FlexibleFormzDisplay, object[], object> code, params object[] args) =>
            SiteHost.OnPart(null, code, args)[0];

        /// <summary>
        /// Errors are joined with "|", so an empty string means the part recorded none.
        /// </summary>
        private static string Errors(FlexibleFormzDisplay part) => string.Join("|", SiteHost.Errors(part));

        /// <summary>
        /// SingleOrDefault gives null once the party is gone, which the delete check relies on.
        /// </summary>
        private static PersonData Party(string id) =>
            new EntityManager().Find(new QueryData("Party").AddCriteria(CriteriaData.Equal("PartyId", id))).Result.Cast<PersonData>().SingleOrDefault();

        /// <summary>
        /// The name plus the first 8 hex digits of a new GUID, e.g. "jane" becomes "jane" and eight
        /// hex characters, keeps usernames apart across runs.
        /// </summary>
        private static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void APersonIsAddedWithAnAccountThenUpdatedThenDeleted()
        {
            var user = Unique("jane");
            var result = (string[])OnPart((part, args) =>
            {
                // AddNewPerson gives back the new party's id, which the update, delete and
                // contact-key lookups all use.
                var id = (string)TestHost.Call(part, "AddNewPerson", args[0], new CoDefinition.ControlCollection("Person", CoDefinition.AddNewPerson, true));
                var added = Party(id);
                var account = Membership.GetUser((string)args[1]);
                // The session's party id, the person's fields, the alternate id W7, the company
                // and the account's email and key are collected in one string for a single
                // assertion.
                var before = string.Join(" ", part.Session["Beltalia.WebToolz.PartyId"], added.PersonName.FirstName, added.PersonName.LastName, added.Emails[0].Address,
                    added.AlternateIds[0].Id, added.PrimaryOrganization.Name, account.Email, account.ProviderUserKey);
                // Only FirstName and Email are sent, so the expected LastName Doe shows fields
                // left out are kept.
                TestHost.Call(part, "UpdatePersonById", $"<People><Person><ID>{id}</ID><FirstName>Janet</FirstName><Email>janet@example.org</Email></Person></People>");
                var updated = Party(id);
                var after = string.Join(" ", updated.PersonName.FirstName, updated.PersonName.LastName, updated.Emails[0].Address);
                TestHost.Call(part, "DeletePartyById", id);
                return new[] { id, before, after, (Party(id) == null).ToString(), Errors(part),
                    Asi.Security.Utility.SecurityHelper.GetContactKeyForSelectedImisId(id).ToString() };
            }, $"<People><Person><FirstName>Jane</FirstName><LastName>Doe</LastName><Email>jane@example.org</Email><Company>Acme</Company>" +
               $"<WebToolzPersonId>W7</WebToolzPersonId><Username>{user}</Username><Password>Secret!1</Password></Person></People>", user);

            // The session holds the returned id, and the account's key equals the party's contact
            // key, tying the account to the new person.
            Assert.Equal($"{result[0]} Jane Doe jane@example.org W7 Acme jane@example.org {result[5]}", result[1]);
            Assert.Equal("Janet Doe janet@example.org", result[2]);
            Assert.Equal("True", result[3]);
            Assert.Equal("", result[4]);
        }

        [Fact]
        public void AnOrganisationIsAddedWithItsAlternateIdOnlyFromValidXml()
        {
            var result = (string[])OnPart((part, args) =>
            {
                // Without WebToolzOrgId the XML is rejected, giving the error read just after.
                TestHost.Call(part, "AddNewOrganisation", "<Organization><OrganizationName>Acme</OrganizationName><MemberType>CO</MemberType></Organization>");
                var invalid = Errors(part);
                TestHost.Call(part, "AddNewOrganisation", "<Organization><OrganizationName>Acme</OrganizationName><MemberType>CO</MemberType><WebToolzOrgId>O9</WebToolzOrgId></Organization>");
                // The organisation is found through the party id the action left in the session.
                var org = new EntityManager().Find(new QueryData("Party").AddCriteria(CriteriaData.Equal("PartyId", (string)part.Session["Beltalia.WebToolz.OrganizationPartyId"])))
                    .Result.Cast<OrganizationData>().Single();
                // The first additional attribute is expected to hold the member type CO.
                return new[] { invalid, string.Join(" ", org.OrganizationName, org.AdditionalAttributes[0].Value, org.AlternateIds[0].IdType, org.AlternateIds[0].Id) };
            });

            Assert.Equal("Add new org XML not valid.", result[0]);
            Assert.Equal("Acme CO WebToolzOrgId O9", result[1]);
        }

        [Fact]
        public void AccountsTakeThePartysPrimaryEmailAndTheSignInIsRefused()
        {
            string one = Unique("one"), two = Unique("two");
            var result = (string[])OnPart((part, args) =>
            {
                var manager = new EntityManager();
                // The primary email is listed second, so taking the first email would fail the
                // assertion.
                var withEmails = manager.Add(new PersonData { Emails = new EmailDataCollection { new EmailData { Address = "work@example.org" },
                    new EmailData { IsPrimary = true, Address = "home@example.org" } } }).Entity;
                var without = manager.Add(new PersonData()).Entity;
                // The trailing true goes with the sign-in step; the test expects it to be refused
                // with "Logon failed".
                TestHost.Call(part, "CreateAccount", args[0], "Secret!1", withEmails.PartyId, true);
                TestHost.Call(part, "CreateUserAccountsInBulk", $"<Users><User><Username>{args[1]}</Username><Password>Secret!2</Password><ID>{without.PartyId}</ID></User></Users>");
                // A party without any email gets an address ending in "@placeholder.email".
                return new[] { Membership.GetUser((string)args[0]).Email, Membership.GetUser((string)args[1]).Email, Errors(part) };
            }, one, two);

            Assert.Equal("home@example.org", result[0]);
            Assert.EndsWith("@placeholder.email", result[1]);
            // "Logon failed" is the only error, so the bulk account creation itself recorded none.
            Assert.Equal("Logon failed", result[2]);
        }

        [Fact]
        public void DeletingUserAccountsIsRefusedWithoutASignedInCaller()
        {
            var errors = (string)OnPart((part, args) =>
            {
                // No caller is signed in, so each username is refused in turn.
                TestHost.Call(part, "DeleteUserAccountsInBulk", "<Users><User><Username>a</Username></User><User><Username>b</Username></User></Users>",
                    new CoDefinition.ControlCollection("Delete", "DeleteUserAccountsByUsernameInBulk") { ReadOnly = true, UrlParameter = "Manager" });
                return Errors(part);
            });

            // One error per username, in document order.
            Assert.Equal("Delete UserName: Deletion of username a failed.|Delete UserName: Deletion of username b failed.", errors);
        }

        [Fact]
        public void RolesAreAddedToAndRemovedFromParties()
        {
            string contact = Guid.NewGuid().ToString(), role = Guid.NewGuid().ToString();
            var result = (bool[])OnPart((part, args) =>
            {
                // member reloads the role on each call, so it sees the state after each action.
                Func<bool> member = () => RoleController.Role(Guid.Parse((string)args[1]), new BusinessContainer()).IsRoleMember(Guid.Parse((string)args[0]));
                TestHost.Call(part, "AddRolesToParties", $"<Roles><RoleToParty><ContactKey>{args[0]}</ContactKey><RoleKey>{args[1]}</RoleKey></RoleToParty></Roles>");
                var added = member();
                TestHost.Call(part, "RemoveRolesFromParties", $"<Roles><RemoveRoleFromParty><ContactKey>{args[0]}</ContactKey><RoleKey>{args[1]}</RoleKey></RemoveRoleFromParty></Roles>");
                return new[] { added, member() };
            }, contact, role);

            // The contact is a member after adding and no longer one after removing.
            Assert.Equal(new[] { true, false }, result);
        }

        [Fact]
        public void AContactKeyIsAddedToAGroup()
        {
            var contact = Guid.NewGuid().ToString();
            // AddContactKeyToGroup is static, so it runs on the host without a form part.
            var isMember = (bool)SiteHost.Host.Run(args =>
            {
                FlexibleFormzDisplay.AddContactKeyToGroup(Guid.Parse((string)args[0]), "Volunteers");
                var group = GroupController.GroupByName("Volunteers", new BusinessContainer());
                // Membership is read from the group's non-public _members set through reflection.
                return ((HashSet<Guid>)typeof(Group).GetField("_members", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(group)).Contains(Guid.Parse((string)args[0]));
            }, contact);

            Assert.True(isMember);
        }

        [Fact]
        public void AGeneratedPasswordIsSetAndReadBack()
        {
            var user = Unique("pat");
            var result = (string[])OnPart((part, args) =>
            {
                Membership.Provider.CreateUser((string)args[0], "Old!pass1", "pat@example.org", "", "", true, null, out _);
                // The asserts expect a password of length 16 with at least 4 characters that are
                // not letters or digits.
                var generated = (string)TestHost.Call(part, "GeneratePassword", 16, 4);
                TestHost.Call(part, "ChangePassword", args[0], generated);
                return new[] { generated, (string)TestHost.Call(part, "GetPasswordByUsername", args[0]) };
            }, user);

            Assert.Equal(16, result[0].Length);
            Assert.True(result[0].Count(c => !char.IsLetterOrDigit(c)) >= 4);
            // The password read back by username equals the one set, so ChangePassword stored it.
            Assert.Equal(result[0], result[1]);
        }
    }
}

/*
 * Creates, updates and deletes contacts, login accounts and role memberships, driven by XML
 * strings. CreateContactRecord maps a person element onto PersonData and adds it through an
 * EntityManager. It then stores an alternate id, and may call CreateAccount to create a membership
 * user and optionally log that user in. The role methods parse RoleToParty or RemoveRoleFromParty
 * elements and apply each contact/role GUID pair, and the bulk methods loop over User elements.
 * Most failures are reported by appending text to the shared _errorOutputs list rather than
 * throwing, while the two per-role helpers swallow exceptions entirely.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using Asi.Business.Common;
using Asi.iBO;
using Asi.iBO.ContactManagement;
using Asi.Soa.ClientServices;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.Membership.DataContracts;
using Asi.Web.UI.WebControls;
using Asi.Business;
using Asi.Membership;
using Asi.Web;
using Asi.Security;

using System.Web.Security;
using FrameworkMembership = Asi.Security;
using ComponentSpace.SAML2;
using Asi.Security.Utility;
using System.Net.Http;
using Asi.Business.ContentManagement;
using log4net;
using SecurityHelper = Asi.Security.Utility.SecurityHelper;
using Asi.Providers;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : iPartDisplayBase
    {
        #region Private methods

        private string CreateContactRecord(bool createUserAccount, bool loginUser, XElement person)
        {
            // FirstName and LastName are required: they are read with FirstOrDefault().Value, so a
            // person element missing either throws NullReferenceException. Optional name parts
            // default to the empty string. Presence is tested with Descendants, which searches any
            // depth, but values are read with Element, which looks only at direct children, so
            // optional elements are expected directly under the person element.
            var personData = new PersonData
            {
                PersonName =
                {
                    FirstName = person.Descendants("FirstName").FirstOrDefault().Value,
                    LastName = person.Descendants("LastName").FirstOrDefault().Value,
                    MiddleName = person.Descendants("MiddleName").Any() ? person.Element("MiddleName").Value : string.Empty,
                    InformalName = person.Descendants("InformalName").Any() ? person.Element("InformalName").Value : string.Empty,
                    NamePrefix = person.Descendants("Prefix").Any() ? person.Element("Prefix").Value : string.Empty,
                    NameSuffix = person.Descendants("Suffix").Any() ? person.Element("Suffix").Value : string.Empty,
                    Designation = person.Descendants("Designation").Any() ? person.Element("Designation").Value : string.Empty
                }
            };

            // Email is set only when the first Email element has text, and it becomes the single
            // primary address, of type "_Primary".
            if (person.Descendants("Email").Any() && !string.IsNullOrEmpty(person.Descendants("Email").FirstOrDefault()?.Value))
            {
                personData.Emails = new EmailDataCollection
                {
                    new EmailData
                    {
                        IsPrimary = true,
                        EmailType = "_Primary",
                        Address = person.Descendants("Email").FirstOrDefault().Value
                    }
                };
            }

            // The Status text is passed unchanged as the PartyStatusId.
            if (person.Descendants("Status").Any())
            {
                personData.Status = new PartyStatusData { PartyStatusId = person.Element("Status").Value };
            }

            var entityManager = new EntityManager("manager");

            // An address is built only when AddressPurpose exists; every other address element is
            // optional and left unset when absent.
            if (person.Descendants("AddressPurpose").Any())
            {
                var fullData = new FullAddressData();
                var addressData = new AddressData();

                if (person.Descendants("Address1").Any())
                {
                    // When Address1 exists, the collection always holds three lines, with missing
                    // Address2 or Address3 given as empty strings. For example, only Address1 "1
                    // Main St" gives ["1 Main St", "", ""].
                    addressData.AddressLines = new AddressLineDataCollection
                    {
                        person.Element("Address1").Value,
                        person.Descendants("Address2").Any() ? person.Element("Address2").Value : string.Empty,
                        person.Descendants("Address3").Any() ? person.Element("Address3").Value : string.Empty
                    };
                }

                if (person.Descendants("PostalCode").Any())
                    addressData.PostalCode = person.Element("PostalCode").Value;

                if (person.Descendants("Region").Any())
                    addressData.RegionName = person.Element("Region").Value;

                if (person.Descendants("City").Any())
                    addressData.CityName = person.Element("City").Value;

                if (person.Descendants("CountryName").Any())
                    addressData.CountryName = person.Element("CountryName").Value;

                if (person.Descendants("CountryCode").Any())
                    addressData.CountryCode = person.Element("CountryCode").Value;

                if (person.Descendants("CountyName").Any())
                    addressData.CountyName = person.Element("CountyName").Value;

                if (person.Descendants("CountyCode").Any())
                    addressData.CountyCode = person.Element("CountyCode").Value;

                fullData.Address = addressData;
                fullData.AddressPurpose = person.Element("AddressPurpose").Value;

                // The single address is marked for all four communication reasons: mail, phone,
                // bill and default.
                fullData.CommunicationPreferences = new CommunicationPreferenceDataCollection
                {
                    new CommunicationPreferenceData {Reason = "mail"},
                    new CommunicationPreferenceData {Reason = "phone"},
                    new CommunicationPreferenceData {Reason = "bill"},
                    new CommunicationPreferenceData {Reason = "default"}
                };

                personData.Addresses = new FullAddressDataCollection { fullData };
            }

            // Phones is always assigned, even when empty. Each phone element that is present adds
            // one entry with its fixed phone type.
            personData.Phones = new PhoneDataCollection();

            if (person.Descendants("HomePhone").Any())
                personData.Phones.Add(new PhoneData
                {
                    Number = person.Element("HomePhone").Value,
                    PhoneType = "_home phone"
                });
            if (person.Descendants("WorkPhone").Any())
                personData.Phones.Add(new PhoneData
                {
                    Number = person.Element("WorkPhone").Value,
                    PhoneType = "_work phone"
                });
            if (person.Descendants("Mobile").Any())
                personData.Phones.Add(new PhoneData
                {
                    Number = person.Element("Mobile").Value,
                    PhoneType = "_mobile phone"
                });
            // A primary organization is set when either CompanyId or Company has text; the other
            // becomes an empty string. For example, only Company present gives OrganizationPartyId
            // "" and Name taken from Company.
            if (!string.IsNullOrEmpty(person.Descendants("CompanyId").FirstOrDefault()?.Value)
                || !string.IsNullOrEmpty(person.Descendants("Company").FirstOrDefault()?.Value))
            {
                personData.PrimaryOrganization = new PrimaryOrganizationInformationData
                {
                    OrganizationPartyId = person.Descendants("CompanyId").FirstOrDefault()?.Value ?? string.Empty,
                    Name = person.Descendants("Company").FirstOrDefault()?.Value ?? string.Empty
                };
            }
            
            // MemberType is stored under the attribute name CustomerTypeCode, and only when
            // non-empty. MajorKey, JoinDate and BillingCategory are added whenever the element
            // exists, even with empty text.
            personData.AdditionalAttributes = new GenericPropertyDataCollection();
            if (!string.IsNullOrEmpty(person.Descendants("MemberType").FirstOrDefault()?.Value))
                personData.AdditionalAttributes.Add(new GenericPropertyData("CustomerTypeCode",
                    person.Descendants("MemberType").FirstOrDefault()?.Value));
            if (person.Descendants("MajorKey").Any())
                personData.AdditionalAttributes.Add(new GenericPropertyData("MajorKey",
                    person.Element("MajorKey").Value));
            if (person.Descendants("JoinDate").Any())
                personData.AdditionalAttributes.Add(new GenericPropertyData("JoinDate",
                    person.Element("JoinDate").Value));
            if (person.Descendants("BillingCategory").Any())
                personData.AdditionalAttributes.Add(new GenericPropertyData("BillingCategory",
                    person.Element("BillingCategory").Value));
            if (person.Descendants("WebsiteUrl").Any())
                personData.WebsiteUrl = person.Element("WebsiteUrl").Value;

            // On a failed add, the validation summary goes to _errorOutputs and an empty string is
            // returned, which callers receive in place of a party id.
            var validationResultSoaData = entityManager.Add(personData);
            if (!validationResultSoaData.IsValid)
            {
                _errorOutputs.Add("Add new person SOA: " + validationResultSoaData.ValidationResults.Summary);
                return string.Empty;
            }

            // Switching to the entity returned by Add makes the following Update work on the
            // stored record with its assigned ids.
            personData = validationResultSoaData.Entity;

            // Store the WebToolz Id in Alternate Ids
            personData.AlternateIds.Add(new AlternateIdData("WebToolzPersonId", person.Descendants("WebToolzPersonId")
                ?.FirstOrDefault()?.Value ?? string.Empty));

            // Update the person record
            validationResultSoaData = entityManager.Update(personData);
            // If this update fails, the person already created by Add remains, but the method
            // still returns an empty string.
            if (!validationResultSoaData.IsValid)
            {
                _errorOutputs.Add("Add new person SOA: " + validationResultSoaData.ValidationResults.Summary);
                return string.Empty;
            }

            // Couldn't add the email address with the populate method, so update it with a SQL statement
            if (!personData.Emails.Any() && person.Descendants("Email").Any() &&
                !string.IsNullOrEmpty(person.Descendants("Email").FirstOrDefault().Value))
            {
                // This runs only when the saved entity has no emails although the XML had a
                // non-empty Email. It writes the address straight into the Email column of the
                // Name row whose ID equals personData.Id, using parameters for both values.
                using (var conn = new SqlConnection(iboAdmin.ConnectionString))
                {
                    conn.Open();
                    using (var updateQuery = new SqlCommand
                    {
                        CommandText = "UPDATE Name SET Email = @Email WHERE ID = @ID",
                        Connection = conn
                    })
                    {
                        updateQuery.Parameters.AddWithValue("@Email", person.Descendants("Email").FirstOrDefault().Value);
                        updateQuery.Parameters.AddWithValue("@ID", personData.Id);
                        updateQuery.ExecuteNonQuery();
                    }
                }
            }

            // If create user account then attempt it
            if (createUserAccount && person.Descendants("Username").Any() && person.Descendants("Password").Any())
                CreateAccount(person.Descendants("Username").FirstOrDefault().Value,
                    person.Descendants("Password").FirstOrDefault().Value,
                    personData.PartyId, loginUser);
            // The PartyId is returned even if account creation failed, because CreateAccount
            // reports its own problems into _errorOutputs.
            return personData.PartyId;
        }

        /// <summary>
        /// The input is expected to hold RoleToParty elements, each with ContactKey and RoleKey
        /// GUID children. A null or empty string does nothing and reports nothing.
        /// </summary>
        private void AddRolesToParties(string rolesXmlString)
        {
            if (string.IsNullOrEmpty(rolesXmlString)) return;
            var rolesToParty = new XDocument();
            try
            {
                rolesToParty = XDocument.Parse(rolesXmlString);
            }
            catch (Exception ex)
            {
                _errorOutputs.Add("Add Role(s) to Partie(s) XML: " + ex.Message);
                return;
            }
            // This check is document-wide: a single RoleKey and ContactKey anywhere passes, so
            // individual RoleToParty elements are not checked before their children are read.
            if (!rolesToParty.Descendants("RoleKey").Any() || !rolesToParty.Descendants("ContactKey").Any())
            {
                _errorOutputs.Add("Add Role(s) to Partie(s) XML not valid.");
                return;
            }
 
            // Now parse out relevant data and add roles
            foreach (var role in rolesToParty.Descendants("RoleToParty"))
            {
                // A missing child or a malformed GUID throws here, and this method does not catch
                // it.
                AddContactKeyToRole(Guid.Parse(role.Element("ContactKey").Value.ToString()),
                    Guid.Parse(role.Element("RoleKey").Value.ToString()));
            }
        }

        /// <summary>
        /// Adds the role in two ways: by editing the user object through the BeginEdit, EndEdit,
        /// Commit, Save and Execute sequence, then through a UserRoleController. Any exception is
        /// discarded, so a failure leaves no entry in _errorOutputs.
        /// </summary>
        private static void AddContactKeyToRole(Guid userKey, Guid roleKey)
        {
            try
            {            
                var user = UserController.User(userKey);
                user.BeginEdit();
                user.AddToRole(roleKey);
                user.EndEdit();
                user.Commit();
                user.Save();
                user.Execute();

                //ensure the roles in user are updated with the recently added new one
                var controller = UserRoleController.NewUserRoleController(new BusinessContainer());
                controller.Add(userKey, roleKey);
                controller.Commit();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Finds the Party by id, chooses an email, then creates an approved membership user keyed
        /// by the contact key for that id. The email is the primary address if there is one,
        /// otherwise the first address, otherwise a unique address built from a new GUID. For
        /// example, emails [a (not primary), b (primary)] give b.
        /// </summary>
        private void CreateAccount(string username, string password, string id, bool login = false)
        {
            if (string.IsNullOrEmpty(username)) return;
            try
            {
                EntityManager entityManager = new EntityManager("manager");
                QueryData query = new QueryData("Party") { Criteria = new CriteriaDataCollection { CriteriaData.Equal("PartyId", id) } };
                // If no party matches, Result[0] throws, and the catch below reports it.
                PartyData partyData = entityManager.Find(query).Result[0] as PartyData;
                string email = partyData.Emails.Any() ? (partyData.Emails.FirstOrDefault(e => e.IsPrimary) ?? partyData.Emails.First()).Address : Guid.NewGuid().ToString("N") + "@placeholder.email";
                MembershipCreateStatus membershipCreateStatus;
                MembershipUser membershipUser = Membership.Provider.CreateUser(username, password, email, string.Empty, string.Empty, true, SecurityHelper.GetContactKeyForSelectedImisId(id).ToString(), out membershipCreateStatus);
                // Only a null or unapproved user counts as failure here; membershipCreateStatus is
                // not inspected.
                if (membershipUser == null || !membershipUser.IsApproved)
                {
                    _errorOutputs.Add("Account creation for username: " + username + " with id: " + id + " and email address: " + email + " failed");
                    return;
                }
                if (login)
                {
                    // Login is attempted only after the account exists, using the same username
                    // and password just registered.
                    LogonResultCodes logonResultCode = Asi.Web.Security.Login(username, password, false);
                    if (logonResultCode != LogonResultCodes.Success)
                    {
                        _errorOutputs.Add("Logon failed");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // HideErrorMessage suppresses only exception messages; the explicit failure
                // messages above are still added.
                if (!HideErrorMessage)
                {
                    _errorOutputs.Add("Create account control: " + (ex.Message));
                }
            }
        }

        /// <summary>
        /// Each User element needs Username, Password and ID children, and accounts created this
        /// way never log in. CreateAccount catches its own errors, so an exception here comes from
        /// parsing or a missing child. It stops the loop, and accounts created earlier remain.
        /// </summary>
        public void CreateUserAccountsInBulk(string usersString)
        {
            if (string.IsNullOrEmpty(usersString)) return;
            try
            {
                XDocument users = XDocument.Parse(usersString);
                foreach (var user in users.Descendants("User"))
                {
                    CreateAccount(user.Element("Username").Value, user.Element("Password").Value, user.Element("ID").Value);
                }
            }
            catch (Exception ex)
            {
                _errorOutputs.Add("Bulk Create Users: " + (ex.Message + ", " + (ex.InnerException ?? ex.InnerException)));
            }
        }

        /// <summary>
        /// Looks up the party through entityManager but deletes it with a new "manager"
        /// EntityManager. A missing party, or a result that is not PartyData, ends quietly without
        /// an error entry.
        /// </summary>
        public void DeletePartyById(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            const string entityType = "Party";
            var arguments = new[] { id };
            var query = new QueryData(entityType)
                .AddCriteria(new CriteriaData("PartyId", OperationData.Equal, arguments));
            var persons = entityManager.Find(query).Result;
            if (persons.Count == 0 || !(persons[0] is PartyData person)) return;
            var deleteManager = new EntityManager("manager");
            deleteManager.Delete(person);
        }

        /// <summary>
        /// Mirrors CreateUserAccountsInBulk: every User needs a Username, and the first exception
        /// stops the remaining deletions.
        /// </summary>
        private void DeleteUserAccountsInBulk(string usersXmlString, CoDefinition.ControlCollection control)
        {
            if (string.IsNullOrEmpty(usersXmlString)) return;
            try
            {
                XDocument users = XDocument.Parse(usersXmlString);
                foreach (var user in users.Descendants("User"))
                {
                    DeleteUserAccount(user.Element("Username").Value, control);
                }
            }
            catch (Exception ex)
            {
                _errorOutputs.Add("Bulk Delete Users: " + (ex.Message + ", " + (ex.InnerException ?? ex.InnerException)));
            }
        }

        /// <summary>
        /// Builds a membership provider aimed at the membership web service under the
        /// ImisWebServerUrl app setting. When the control is read-only, it first logs in by web
        /// login from the control's URL parameter, so the serialized principal reflects that login.
        /// That principal authenticates the provider before the deletion, and the boolean result is
        /// both returned and reported on failure.
        /// </summary>
        private bool DeleteUserAccount(string username, CoDefinition.ControlCollection control = null)
        {
            var membershipProvider = new Asi.Membership.MembershipProvider(System.Configuration.ConfigurationManager.AppSettings["ImisWebServerUrl"] + "/AsiCommon/Services/Membership/MembershipWebService.asmx");
            if (control != null && control.ReadOnly)
                CContactUser.LoginByWebLogin(control.UrlParameter);
            string principal = Asi.Security.AppPrincipal.SerializeAppPrincipal();
            membershipProvider.LoginWithSerializedAppPrincipal(principal);
            bool success = membershipProvider.DeleteImisUser(false, true, username);
            if (!success)
                this._errorOutputs.Add("Delete UserName: Deletion of username " + username + " failed.");

            return success;
        }

        /// <summary>
        /// Works like AddRolesToParties but iterates RemoveRoleFromParty elements. The validity
        /// check only looks for RoleKey and ContactKey anywhere, so XML that holds them under other
        /// elements passes but removes nothing.
        /// </summary>
        private void RemoveRolesFromParties(string rolesXmlString)
        {
            if (string.IsNullOrEmpty(rolesXmlString)) return;
            var rolesToParty = new XDocument();
            try
            {
                rolesToParty = XDocument.Parse(rolesXmlString);
            }
            catch (Exception ex)
            {
                _errorOutputs.Add("Remove Role(s) from Partie(s) XML: " + ex.Message);
                return;
            }
            if (!rolesToParty.Descendants("RoleKey").Any() || !rolesToParty.Descendants("ContactKey").Any())
            {
                _errorOutputs.Add("Remove Role(s) from Partie(s) XML not valid.");
                return;
            }

            // Now parse out relevant data and remove roles
            foreach (var role in rolesToParty.Descendants("RemoveRoleFromParty"))
            {
                RemoveContactKeyFromRole(Guid.Parse(role.Element("ContactKey").Value.ToString()),
                    Guid.Parse(role.Element("RoleKey").Value.ToString()));
            }
        }

        /// <summary>
        /// Acts only when the role exists and the user is a member. It then deletes the user-role
        /// link and commits both the controller and the link. Exceptions are discarded.
        /// </summary>
        private static void RemoveContactKeyFromRole(Guid userKey, Guid roleKey)
        {
            try
            {
                var role = RoleController.Role(roleKey, new BusinessContainer());                 
                if (role != null && role.IsRoleMember(userKey))
                {
                    var userRoleController = UserRoleController.NewUserRoleController(new BusinessContainer());
                    var userRole = userRoleController[userKey, role.RoleKey];
                    if (userRole != null)
                    {
                        userRole.Delete();
                        userRoleController.Commit();
                        userRole.Commit();                                
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Updating requires Id to be in the Update Person Xml
        /// </summary>
        private void UpdatePersonById(string personXml)
        {
            // A null personXml makes Parse throw ArgumentNullException, which is caught and
            // reported like malformed XML.
            var doc = new XDocument();
            try
            {
                doc = XDocument.Parse(personXml);
            }
            catch (Exception ex)
            {
                _errorOutputs.Add("Update person XML: " + ex.Message);
                return;
            }
            // The ID requirement is checked once for the whole document, not per Person element.
            if (!doc.Descendants("ID").Any())
            {
                _errorOutputs.Add("Update person XML not valid.");
            }
            else
            {
                // An exception from one Person stops the remaining ones, and its message is added
                // without a prefix.
                try
                {
                    foreach (var person in doc.Descendants("Person"))
                    {
                        UpdateContactRecord(person);
                    }
                }
                catch (Exception ex)
                {
                    _errorOutputs.Add(ex.Message);
                }
            }
        }
        #endregion Private methods
    }
}

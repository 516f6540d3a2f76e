/*
 * Runs a configured stored procedure with values taken from the form's controls and from the
 * request, then sends the file it returns to the browser as a download. The same partial class
 * also holds helpers for group membership, passwords, member type, client IP lookup, reCAPTCHA
 * checks, certificate export and calling a method by reflection, plus plain classes that carry
 * JSON and payment data. The download handler reads the deserialized control definitions and finds
 * each rendered control under LicScreen by its ID, so those controls must already be in the page
 * tree when the click is handled. The fields below are per-instance state shared with the other
 * parts of the class.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web.Security;
using System.Reflection;
using System.Net;
using Asi.Web.UI.WebControls;
using System.Data.SqlClient;
using System.IO;
using Asi;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.Membership.DataContracts;
using Asi.Business.Common;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Asi.iBO;
using Newtonsoft.Json;
using Opayo.IntegrationKit.Standard;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : Asi.Web.UI.WebControls.iPartDisplayBase
    {
        private Dictionary<string, bool> _showHideControlIqaQueries = new Dictionary<string, bool>();
        private Dictionary<string, DataTable> _valuesFromIqaQuery = new Dictionary<string, DataTable>();
        private bool _exception = false;
        /// <summary>
        /// The license flags start as true, so each feature counts as licensed until something sets
        /// its flag to false.
        /// </summary>
        private bool _canvasLicenseValid = true;
        private bool _plusLicenseValid = true;
        private bool _d2lLicenseValid = true;
        private bool _afdLicenseValid = true;
        private bool _braintreeLicenseValid = true;
        private bool _adobeLicenseValid = true;
        private bool _gocardlessLicenseValid = true;
        private bool _docusignLicenseValid = true;
        private bool _sagePayLicenseValid = true;
        private bool _inResettingControlsProcess = false;
        /// <summary>
        /// Being readonly only fixes the list reference; IDs can still be added and removed.
        /// </summary>
        private readonly List<string> _alreadyInitialized = new List<string>();
        private CCrypto crypto = new CCrypto();
        private Asi.Soa.ClientServices.EntityManager entityManager = new Asi.Soa.ClientServices.EntityManager("manager");
        private bool _loadClientJs = false;
        /// <summary>
        /// Error texts are collected here, for example by ChangePassword and GetPasswordByUsername,
        /// and only when HideErrorMessage is false.
        /// </summary>
        private readonly List<string> _errorOutputs = new List<string>();
        private bool _brainTreeEnabled = false;

        /// <summary>
        /// Calls the stored procedure named by the first DownloadFile definition and binds
        /// parameters according to the Type of every other definition. It then writes the
        /// procedure's output bytes to the response. First throws InvalidOperationException when
        /// there is no DownloadFile definition. That happens outside the inner try, so the inner
        /// catch never reports it and only the finally block runs.
        /// </summary>
        private void downloadFileButton_Click(object sender, EventArgs e)
        {
            var btn = sender as Asi.Web.UI.WebControls.StyledButton;

            try
            {
                var storedProc = ListControlCollectionDeSerialized
                .Where(x => x.Type == CoDefinition.DownloadFile)
                .Select(x => x.SpParameter)
                .First()
                .ToString();

                using (var _con = new SqlConnection(Asi.iBO.iboAdmin.ConnectionString))
                {
                    try
                    {
                        var command = new SqlCommand()
                        {
                            Connection = _con,
                            CommandText = storedProc,
                            CommandType = CommandType.StoredProcedure
                        };

                        // Most definitions add one parameter named by SpParameter. CreateAccount
                        // adds three fixed output parameters instead. SearchBox and any Type not
                        // listed here add nothing.
                        foreach (var control in ListControlCollectionDeSerialized.Where(x => x.Type != CoDefinition.DownloadFile))
                        {
                            switch (control.Type)
                            {
                                case "ReturnMessage":
                                    // A size of -1 declares an NVARCHAR(MAX) output parameter.
                                    command.Parameters.Add($"{control.SpParameter}", SqlDbType.NVarChar, -1);
                                    command.Parameters[control.SpParameter].Direction = ParameterDirection.Output;
                                    break;
                                case "GeneratePassword":
                                    // A zero in the definition falls back to a default.
                                    // MaxFileSize 0 gives length 12 and Length 0 gives 4
                                    // non-alphanumeric characters, so two zeros give
                                    // GeneratePassword(12, 4).
                                    command.Parameters.AddWithValue($"{control.SpParameter}", GeneratePassword(control.MaxFileSize == 0 ? 12 : control.MaxFileSize, control.Length == 0 ? 4 : control.Length) ?? string.Empty);
                                    break;
                                case "UrlParameter":
                                    // When UrlParameter is empty, the fixed key FormToolzDummy is
                                    // looked up instead. A missing request value becomes an empty
                                    // string, so the parameter always carries a value.
                                    command.Parameters.AddWithValue($"{control.SpParameter}", Request.Params[string.IsNullOrEmpty(control.UrlParameter) ? "FormToolzDummy" : control.UrlParameter] ?? string.Empty);
                                    break;
                                case "BrowserName":
                                    command.Parameters.AddWithValue($"{control.SpParameter}", Request.Browser.Browser ?? string.Empty);
                                    break;
                                case "BrowserType":
                                    command.Parameters.AddWithValue($"{control.SpParameter}", Request.Browser.Type ?? string.Empty);
                                    break;
                                case "BrowserVersion":
                                    command.Parameters.AddWithValue($"{control.SpParameter}", Request.Browser.Version ?? string.Empty);
                                    break;
                                case "BrowserPlatform":
                                    command.Parameters.AddWithValue($"{control.SpParameter}", Request.Browser.Platform ?? string.Empty);
                                    break;
                                case "BrowserUserAgent":
                                    command.Parameters.AddWithValue($"{control.SpParameter}", Request.UserAgent ?? string.Empty);
                                    break;
                                case "TextBox":
                                    {
                                        // Controls are matched by an ID equal to the ControlId
                                        // GUID in "N" format, which is 32 hex digits with no
                                        // hyphens. First throws if no such control is rendered
                                        // under LicScreen, and the inner catch then reports it.
                                        var txt = ControlUtilities.FindDescendants<BusinessTextBox>(LicScreen).Where(x => x.ID == control.ControlId.ToString("N")).First();
                                        command.Parameters.AddWithValue($"{control.SpParameter}", txt.Text);
                                        txt.Dispose();
                                        break;
                                    }

                                case "TextBoxPassword":
                                    {
                                        var txt = ControlUtilities.FindDescendants<BusinessTextBox>(LicScreen).Where(x => x.ID == control.ControlId.ToString("N")).First();
                                        command.Parameters.AddWithValue($"{control.SpParameter}", txt.Text);
                                        txt.Dispose();
                                        break;
                                    }
                                case "MultilineTextBox":
                                    {
                                        var txt = ControlUtilities.FindDescendants<BusinessTextBox>(LicScreen).Where(x => x.ID == control.ControlId.ToString("N")).First();
                                        command.Parameters.AddWithValue($"{control.SpParameter}", txt.Text);
                                        txt.Dispose();
                                        break;
                                    }

                                case "Date":
                                    {
                                        var calendar = ControlUtilities.FindDescendants<BusinessCalendar2>(LicScreen).Where(x => x.ID == control.ControlId.ToString("N")).First();
                                        command.Parameters.AddWithValue($"{control.SpParameter}", calendar.Text);
                                        calendar.Dispose();
                                        break;
                                    }
                                case "WysiwigEditor":
                                    {
                                        var editor = ControlUtilities.FindDescendants<BusinessHtmlEditor>(LicScreen).Where(x => x.ID == control.ControlId.ToString("N")).First();
                                        command.Parameters.AddWithValue($"{control.SpParameter}", editor.Content);
                                        editor.Dispose();
                                        break;
                                    }

                                case "RadioButtonList":
                                    {
                                        // The hidden field holds the group names separated by '|',
                                        // but only their count matters. Each group is its own list
                                        // with the ID ControlId_N plus "_" plus an index from 0,
                                        // and the index is taken from groupValues.Count. The
                                        // selected values are joined with commas, so three groups
                                        // answered A, B and C give "A,B,C".
                                        var groupNames = ControlUtilities.FindDescendants<HiddenField>(LicScreen).Where(x => x.ID == "rblHiddenList" + control.ControlId.ToString("N")).First().Value.ToString().Split('|');
                                        var groupValues = new List<string>();
                                        foreach (var item in groupNames)
                                        {
                                            BusinessRadioButtonList rblist = ControlUtilities.FindDescendants<BusinessRadioButtonList>(LicScreen).Where(rbl => rbl.ID == control.ControlId.ToString("N") + "_" + groupValues.Count).First();
                                            groupValues.Add(rblist.SelectedValue);
                                        }

                                        command.Parameters.AddWithValue($"{control.SpParameter}", string.Join(",", groupValues));
                                        break;
                                    }
                                case "CheckBoxList":
                                    {
                                        var chkBoxList = ControlUtilities.FindDescendants<BusinessCheckBoxList>(LicScreen).Where(x => x.ID == control.ControlId.ToString("N")).First();
                                        // Only selected items are included. With none selected the
                                        // value is an empty string, because string.Join does not
                                        // return null.
                                        command.Parameters.AddWithValue($"{control.SpParameter}", string.Join(",", chkBoxList.Items.Cast<ListItem>()
                                       .Where(item => item.Selected)
                                       .Select(item => item.Value)
                                       .ToList()) ?? string.Empty);
                                        chkBoxList.Dispose();
                                        break;
                                    }

                                case "SelectList":
                                    {
                                        var lstBox = ControlUtilities.FindDescendants<ListBox>(LicScreen).Where(x => x.ID == control.ControlId.ToString("N")).First();
                                        command.Parameters.AddWithValue($"{control.SpParameter}", string.Join(",", lstBox.Items.Cast<ListItem>()
                                        .Where(item => item.Selected)
                                        .Select(item => item.Value)
                                        .ToList()) ?? string.Empty);
                                        lstBox.Dispose();
                                        break;
                                    }

                                case "DropDown":
                                    {
                                        var ddl = ControlUtilities.FindDescendants<BusinessDropDownList>(LicScreen).Where(x => x.ID == control.ControlId.ToString("N")).First();
                                        command.Parameters.AddWithValue($"{control.SpParameter}", ddl.SelectedValue);
                                        ddl.Dispose();
                                        break;
                                    }
                                case "CheckBox":
                                    {
                                        var chk = ControlUtilities.FindDescendants<BusinessCheckBox>(LicScreen).Where(x => x.ID == control.ControlId.ToString("N")).First();
                                        // The value is passed as a bool, so AddWithValue infers a
                                        // bit parameter rather than text.
                                        command.Parameters.AddWithValue($"{control.SpParameter}", chk.Checked);
                                        chk.Dispose();
                                        break;
                                    }
                                case "LoggedInUser":
                                    command.Parameters.AddWithValue($"{control.SpParameter}", Asi.AppContext.CurrentIdentity.LoginIdentity);
                                    break;
                                case "CartImisId":
                                    command.Parameters.AddWithValue($"{control.SpParameter}", Asi.Security.Utility.SecurityHelper.GetSelectedImisIdForCart(HttpContext.Current.Request));
                                    break;
                                case "OnBehalfOfUserId":
                                    // A non-empty ID request value takes precedence. Only when it
                                    // is absent or empty is the ID from
                                    // SecurityHelper.GetSelectedImisId used.
                                    if (string.IsNullOrEmpty(Request.Params["ID"]))
                                        command.Parameters.AddWithValue($"{control.SpParameter}", Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                                    else
                                        command.Parameters.AddWithValue($"{control.SpParameter}", Request.Params["ID"] ?? string.Empty);
                                    break;
                                case "GetIpAddress":
                                    command.Parameters.AddWithValue($"{control.SpParameter}", GetIpAddress());
                                    break;

                                case "NumberBox":
                                    {
                                        var txt = ControlUtilities.FindDescendants<NumberBox>(LicScreen).Where(x => x.ID == control.ControlId.ToString("N")).First();
                                        command.Parameters.AddWithValue($"{control.SpParameter}", txt.Text);
                                        txt.Dispose();
                                        break;
                                    }
                                case "CreateAccount":
                                    // These three fixed names are added whatever the definition's
                                    // SpParameter says, so the procedure must declare @Username,
                                    // @Password and @ID. SQL Server rejects a call that passes
                                    // parameters the procedure does not declare.
                                    command.Parameters.Add($"@Username", SqlDbType.NVarChar, -1);
                                    command.Parameters["@Username"].Direction = ParameterDirection.Output;
                                    command.Parameters.Add($"@Password", SqlDbType.NVarChar, -1);
                                    command.Parameters["@Password"].Direction = ParameterDirection.Output;
                                    command.Parameters.Add($"@ID", SqlDbType.NVarChar, -1);
                                    command.Parameters["@ID"].Direction = ParameterDirection.Output;
                                    break;
                                case "Url":
                                    // Only the host is passed, in lower case, with no scheme, port
                                    // or path.
                                    command.Parameters.AddWithValue($"{control.SpParameter}", HttpContext.Current.Request.Url.Host.ToLower());
                                    break;
                                case "UrlPath":
                                    // Only the path is passed, in lower case, with no query
                                    // string.
                                    command.Parameters.AddWithValue($"{control.SpParameter}", HttpContext.Current.Request.Url.AbsolutePath.ToLower());
                                    break;
                                case "BaseUrl":
                                    command.Parameters.AddWithValue($"{control.SpParameter}", WtBaseUrl());
                                    break;
                                case "SearchBox":
                                    break;
                                case "ComboBox":
                                    {
                                        var cbo = ControlUtilities.FindDescendants<BusinessComboBox>(LicScreen).Where(x => x.ID == control.ControlId.ToString("N")).First();
                                        command.Parameters.AddWithValue($"{control.SpParameter}", cbo.SelectedValue);
                                        cbo.Dispose();
                                        break;
                                    }
                                case "Parameter":
                                    command.Parameters.AddWithValue($"{control.SpParameter}", control.UrlParameter);
                                    break;
                                default:
                                    break;
                            }
                        }

                        // These three outputs are always added after the definition parameters.
                        // The procedure must fill them with the file bytes, the file name and the
                        // MIME type that the response uses below.
                        command.Parameters.Add($"@Bytes", SqlDbType.VarBinary, -1);
                        command.Parameters["@Bytes"].Direction = ParameterDirection.Output;
                        command.Parameters.Add($"@Name", SqlDbType.NVarChar, -1);
                        command.Parameters["@Name"].Direction = ParameterDirection.Output;
                        command.Parameters.Add($"@ContentType", SqlDbType.NVarChar, -1);
                        command.Parameters["@ContentType"].Direction = ParameterDirection.Output;

                        _con.Open();
                        command.ExecuteNonQuery();
                        // Anything already buffered is cleared so that no page markup goes out
                        // with the file, and caching is turned off. Content-Disposition
                        // "attachment" makes the browser save the file rather than show it.
                        // Response.End then stops the rest of the page lifecycle.
                        Response.Clear();
                        Response.Buffer = true;
                        Response.Charset = "";
                        Response.Cache.SetCacheability(HttpCacheability.NoCache);
                        Response.ContentType = command.Parameters["@ContentType"].Value.ToString();
                        Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + command.Parameters["@Name"].Value.ToString() + "\"");
                        Response.BinaryWrite((byte[])command.Parameters["@Bytes"].Value);
                        Response.Flush();
                        Response.End();

                        command.Dispose();
                    }
                    catch (Exception ex)
                    {
                        // Errors from the control lookup or the procedure call appear in Output
                        // unless HideErrorMessage is set. Otherwise they are dropped.
                        if (!HideErrorMessage)
                        {
                            Output.Visible = true;
                            Output.Text = ex.Message;
                        }
                    }
                }
            }
            finally
            {
                // The clicked button is disposed whether or not the download succeeded.
                if (btn != null)
                    btn.Dispose();
            }
        }

        /// <summary>
        /// Loads the group by name in a new BusinessContainer and adds the contact between
        /// BeginEdit and EndEdit. Commit then saves the change.
        /// </summary>
        public static void AddContactKeyToGroup(Guid contactKey, string roleName)
        {
            Asi.Business.Common.Group group = GroupController.GroupByName(roleName, new Asi.Business.BusinessContainer());
            group.BeginEdit();
            group.AddGroupMember(contactKey);
            group.EndEdit();
            group.Commit();
        }

        private string WtBaseUrl()
        {
            return Request.Url.Scheme + "://" + Request.Url.Authority + Request.ApplicationPath.TrimEnd('/') + "/";
        }

        protected string GetIpAddress()
        {
            System.Web.HttpContext context = System.Web.HttpContext.Current;
            // The forwarded-for header is checked first, and its first comma-separated entry (the
            // originating client) is returned. Without that header, REMOTE_ADDR, the address of
            // the direct peer, is used.
            string ipAddress = context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];

            if (!string.IsNullOrEmpty(ipAddress))
            {
                string[] addresses = ipAddress.Split(',');
                if (addresses.Length != 0)
                {
                    return addresses[0];
                }
            }

            return context.Request.ServerVariables["REMOTE_ADDR"];
        }

        public static void databaseFileRead(string fileName, string varPathToNewLocation, Byte[] blob)
        {
            // The file path is the directory and the file name joined with a backslash.
            // FileMode.Create overwrites any existing file of that name, and the whole blob is
            // written in one call.
            using (Stream stream = new FileStream(varPathToNewLocation + "\\" + fileName, FileMode.Create, FileAccess.Write))
            {
                stream.Write(blob, 0, blob.Length);
            }
        }

        private void ChangePassword(string username, string password)
        {
            // Sets a new password without knowing the old one. ResetPassword produces a temporary
            // password, which is passed at once as the old password to ChangePassword. An empty
            // username or an unknown user is skipped silently. Failures are recorded in
            // _errorOutputs unless HideErrorMessage is set.
            if (string.IsNullOrEmpty(username)) return;

            try
            {
                MembershipUser user = Membership.GetUser(username);
                if (user != null)
                    user.ChangePassword(user.ResetPassword(), password);
            }
            catch (Exception ex)
            {
                if (!HideErrorMessage)
                {
                    _errorOutputs.Add("Change password control: " + ex.Message);
                }
            }
        }

        private string GetPasswordByUsername(string username)
        {
            if (string.IsNullOrEmpty(username)) return null;

            try
            {
                var user = Membership.GetUser(username);
                // Any failure, including a username that does not exist, lands in the catch, and
                // the method returns null.
                return user.GetPassword();
            }
            catch (Exception ex)
            {
                if (!HideErrorMessage)
                {
                    _errorOutputs.Add("Change password control: " + ex.Message);
                }

                return null;
            }
        }

        /// <summary>
        /// Finds the party whose PartyId equals id and saves it with CustomerTypeCode "M" and
        /// IsMember true. The assigned collection replaces whatever AdditionalAttributes the
        /// fetched party carried.
        /// </summary>
        private void UpdateMemberType(string id, string memberType)
        {
            // This local EntityManager hides the instance field of the same name within this
            // method.
            var entityManager = new Asi.Soa.ClientServices.EntityManager("manager");
            var queryData = new QueryData("Party")
            {
                Criteria = new CriteriaDataCollection
                {
                    CriteriaData.Equal("PartyId", id)
                }
            };

            // Get member info using the query data
            var memberData = entityManager.Find(queryData).Result[0] as PartyData;

            // Set "Member" property
            memberData.AdditionalAttributes = new GenericPropertyDataCollection
            {
                { "CustomerTypeCode", "M" },
                { "IsMember", true }
            };

            // Do the update
            entityManager.Update(memberData);
            var cache = HttpContext.Current.Cache;
        }

        protected void ExecuteFunction_Click(object sender, EventArgs e)
        {
            try
            {
            }
            catch (Exception ex)
            {
                if (!HideErrorMessage)
                {
                    Output.Visible = true;
                    Output.Text = ex.Message;
                }
            }
        }

        /// <summary>
        /// Membership.GeneratePassword throws ArgumentException when length is outside 1 to 128, or
        /// when numberOfNonAlphanumericCharacters is negative or larger than length.
        /// </summary>
        private string GeneratePassword(int length, int numberOfNonAlphanumericCharacters)
        {
            return Membership.GeneratePassword(length, numberOfNonAlphanumericCharacters);
        }

        /// <summary>
        /// The JsonProperty attribute maps the "Grades" array of the JSON object onto Grade items.
        /// </summary>
        public class D2LGetGradesResponse
        {
            [JsonProperty("Grades")]
            public Grade[] Grades { get; set; }
        }

        public class Grade
        {
            /// <summary>
            /// The nullable numbers accept JSON null. LastModified is not nullable, so when it is
            /// absent it keeps default(DateTime).
            /// </summary>
            public float? PointsNumerator { get; set; }
            public float? PointsDenominator { get; set; }
            public string GradeObjectIdentifier { get; set; }
            public string GradeObjectName { get; set; }
            public int? GradeObjectType { get; set; }
            public string GradeObjectTypeName { get; set; }
            public string DisplayedGrade { get; set; }
            public DateTime LastModified { get; set; }
        }

        public class Comments
        {
            public string Text { get; set; }
            public string Html { get; set; }
        }

        public class Privatecomments
        {
            public string Text { get; set; }
            public string Html { get; set; }
        }

        public class D2LAwardsResponse
        {
            /// <summary>
            /// Parses a JSON array of awards with JavaScriptSerializer. The length limit is raised
            /// to 10,240,000 characters and the recursion limit to 10,000, above the serializer's
            /// defaults, so that large responses deserialize.
            /// </summary>
            public static FlexibleFormzDisplay.D2LAwardsResponse[] D2LAwardsResponses(String responseJson)
            {
                var js = new System.Web.Script.Serialization.JavaScriptSerializer
                {
                    MaxJsonLength = 10240000,
                    RecursionLimit = 10000
                };
                return js.Deserialize<FlexibleFormzDisplay.D2LAwardsResponse[]>(responseJson);
            }

            public string AwardId { get; set; }
            public string OrgUnitId { get; set; }
            public string UserId { get; set; }
            public string Name { get; set; }
            public string AwardName { get; set; }
            public string Type { get; set; }
            public string IssuedBy { get; set; }
            public DateTime IssueDate { get; set; }
            public string ExpiryDate { get; set; }
            public string IsRevoked { get; set; }
            public string IssuedId { get; set; }
        }

        public class D2LEnrollRegistrantRequest
        {
            public string UserName { get; set; }
            public string FirstName { get; set; }
            public object MiddleName { get; set; }
            public string LastName { get; set; }
            public string ExternalEmail { get; set; }
            public string CourseId { get; set; }
            public string RoleId { get; set; }
        }

        public class D2LEnrollRegistrantResponse
        {
            public int OrgUnitId { get; set; }
            public int UserId { get; set; }
            public int RoleId { get; set; }
            public bool IsCascading { get; set; }
        }

        public class SagePayPaymentDetails
        {
            public string Vendor { get; set; }
            public string VendorTxCode { get; set; }
            /// <summary>
            /// Amount is a decimal, so currency values keep exact fractional units.
            /// </summary>
            public decimal Amount { get; set; }
            public string Currency { get; set; }
            public string Description { get; set; }

            public string BillingSurname { get; set; }
            public string BillingFirstnames { get; set; }
            public string BillingAddress1 { get; set; }
            public string BillingCity { get; set; }
            public string BillingPostCode { get; set; }
            public string BillingState { get; set; }
            public string BillingCountry { get; set; }

            public string DeliverySurname { get; set; }
            public string DeliveryFirstnames { get; set; }
            public string DeliveryAddress1 { get; set; }
            public string DeliveryCity { get; set; }
            public string DeliveryPostCode { get; set; }
            public string DeliveryState { get; set; }
            public string DeliveryCountry { get; set; }

            public CardType CardType { get; set; }
            public string CardHolder { get; set; }
            public string CardNumber { get; set; }
            public string StartDate { get; set; }
            public string ExpiryDate { get; set; }
            public string CV2 { get; set; }

            public string SuccessUrl { get; set; }
            public string FailureUrl { get; set; }
        }

        private partial class SendEmailLogLine
        {
            /// <summary>
            /// Batch and MultipleRecipients are nullable, which keeps "not set" apart from 0 or
            /// false.
            /// </summary>
            public int? Batch { get; set; }
            public string Token { get; set; }
            public string EmailFrom { get; set; }
            public string EmailAddressTo { get; set; }
            public string EmailAddressCC { get; set; }
            public string EmailAddressBCC { get; set; }
            public string EmailReplyTo { get; set; }
            public string Subject { get; set; }
            public string Body { get; set; }
            public bool? MultipleRecipients { get; set; }
        }

        /// <summary>
        /// Re-Captcha validation
        /// </summary>
        public bool ReCaptchaV2Validation()
        {
            // When both settings are present, WebToolzRecaptchaSecretKey wins, because it is
            // checked second and overwrites the first.
            string secret = string.Empty;
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["RecaptchaPrivateKey"]))
                secret = ConfigurationManager.AppSettings["RecaptchaPrivateKey"];

            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["WebToolzRecaptchaSecretKey"]))
                secret = ConfigurationManager.AppSettings["WebToolzRecaptchaSecretKey"];
            bool isValid = false;
            // The secret and the posted g-recaptcha-response token are URL-encoded into the query
            // of a request to Google's siteverify endpoint. A missing token is sent as an empty
            // value.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.google.com/recaptcha/api/siteverify?secret=" + HttpUtility.UrlEncode(secret) + "&response=" + HttpUtility.UrlEncode(Request["g-recaptcha-response"] ?? string.Empty));
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string jsonResponse = reader.ReadToEnd();

                        System.Web.Script.Serialization.JavaScriptSerializer javaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        ReCaptchaResponse reCaptchaResponse = javaScriptSerializer.Deserialize<ReCaptchaResponse>(jsonResponse);
                        // The verdict is the "success" field of the JSON reply.
                        return isValid = Convert.ToBoolean(reCaptchaResponse.success);
                    }
                }
            }
            catch (WebException ex)
            {
                Output.Visible = true;
                Output.Text = ex.Message;
                // Output shows the message whatever HideErrorMessage says. A ProtocolError,
                // meaning the server answered with an HTTP error code, makes the result false. Any
                // other web failure, such as a timeout or a failed name lookup, makes it true.
                isValid = ex.Status != WebExceptionStatus.ProtocolError;
            }
            return isValid;
        }

        public static string ExportToPEM(X509Certificate cert)
        {
            // Builds PEM text from the DER bytes given by Export(Cert). They are Base64-encoded
            // with a line break every 76 characters and placed between the BEGIN and END
            // CERTIFICATE lines.
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("-----BEGIN CERTIFICATE-----");
            builder.AppendLine(Convert.ToBase64String(cert.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
            builder.AppendLine("-----END CERTIFICATE-----");

            return builder.ToString();
        }

        #region iPartDisplayBase Members
        /// <summary>
        /// Provider data is not used: this setter ignores its argument and the getter below returns
        /// null.
        /// </summary>
        public override void SetObjectProviderData(object providerObject)
        {
        }

        public override object GetObjectProviderData()
        {
            return null;
        }

        /// <summary>
        /// Loads the assembly and looks up the type AssemblyName.className, so the class must sit
        /// in a namespace equal to the assembly name. It then picks the public overload of
        /// methodName whose parameter types exactly match the runtime types of the arguments.
        /// Finally it creates an instance through the public parameterless constructor and calls
        /// the method on it.
        /// </summary>
        public object Process(string AssemblyName, string className, string methodName, object[] parameterForTheMethod)
        {
            object result = null;
            MethodInfo method = null;
            ConstructorInfo ctor = null;
            object instance = null;
            Type type = null;
            Type[] parameterTypes;
            int i = 0;

            // There is no catch here. Load, lookup and construction errors reach the caller
            // directly, and exceptions thrown by the invoked method arrive wrapped in
            // TargetInvocationException.
            try
            {
                type = Assembly.Load(AssemblyName).GetType(AssemblyName + "." + className);
                // The type array has one slot per argument. A null argument leaves its slot null,
                // and Type.GetMethod rejects such an array, so every argument must be non-null.
                // For example, arguments ("x", 5) give {String, Int32}, which matches M(string,
                // int) but not M(object, long).
                parameterTypes = new Type[parameterForTheMethod.GetUpperBound(0) + 1];
                foreach (object parameter in parameterForTheMethod)
                {
                    if (parameter != null)
                        parameterTypes[i] = parameter.GetType();

                    i++;
                }
                method = type.GetMethod(methodName, parameterTypes);
                ctor = type.GetConstructor(Type.EmptyTypes);
                instance = ctor.Invoke(null);
                result = method.Invoke(instance, parameterForTheMethod);
            }
            finally
            {
                method = null;
                ctor = null;
                instance = null;
                type = null;
                parameterTypes = null;
            }

            return result;
        }
        #endregion
    }
}

/*
 * Holds helpers for an iPart display. WebToolzErrorLog records failures in a SQL table that it
 * creates on first use. AfdParamtersSetup copies one address control's child fields into a
 * caller's SqlCommand and decides whether the address passes validation. When a lookup is needed,
 * it calls populateAddressListBox, which fills a list box from a remote XML address search.
 * BasicAuthentication checks HTTP Basic credentials against the membership web service, and
 * CanvasCreateUser creates remote user accounts from an XML string and stores the returned ids on
 * the contact.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Linq;
using Asi;
using Asi.iBO;
using Asi.Membership;
using Asi.Soa.ClientServices;
using Asi.Soa.Core.DataContracts;
using Asi.Utilities;
using Asi.Web.UI.WebControls;
using Braintree;
using RestSharp;
using CoDefinition = Drarator.FlexibleFormz.CoDefinition;
using Newtonsoft.Json;
using Drarator.FlexibleFormz.Global;
using Drarator.FlexibleFormz.Integrations;
using Drarator.FlexibleFormz.Integrations.Canvas;
using Drarator.FlexibleFormz.Integrations.Canvas.JsonClasses.Users;

namespace Drarator.FlexibleFormz {
    public partial class FlexibleFormzDisplay : iPartDisplayBase {

        #region Web Tools

        /// <summary>
        /// Writes one row to the error log table and returns that row's identity. It returns 0 when
        /// the call is skipped or when logging fails, so a 0 result tells the caller that nothing
        /// was stored.
        /// </summary>
        private int WebToolzErrorLog(string storedProcedure, string parameters, string exception, string innerException, string otherErrors) {
            int errorLogId = 0;
            // ASP.NET raises this message when a response is ended or redirected. Such calls
            // return 0 without touching the database.
            if (!string.IsNullOrEmpty(exception) && exception.Contains("Thread was being aborted."))
                return errorLogId;

            // Every step sits inside this try, so the caller never gets an exception from here. A
            // failure is only written to the platform logger, and errorLogId stays 0.
            try {
                // This may throw an exception so it is embedded within a try catch
                using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString)) {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand { Connection = conn, CommandType = CommandType.Text }) {
                        // The IF NOT EXISTS guard lets this batch run harmlessly on every call.
                        // The column list must stay in step with the INSERT below, so a change to
                        // one needs the same change to the other.
                        cmd.CommandText = @"
                            IF (NOT EXISTS (SELECT 1 
                                                FROM INFORMATION_SCHEMA.TABLES 
                                                WHERE TABLE_SCHEMA = 'dbo' 
                                                AND  TABLE_NAME = 'tblZen_WT_Error_Log'))
                            BEGIN
                                CREATE TABLE [dbo].[tblZen_WT_Error_Log](
	                                [ID] [int] IDENTITY(1,1) NOT NULL,
                                    [iMisId] varchar(10) NOT NULL,
	                                [Url] [varchar](max) NOT NULL,
	                                [StoredProcedure] [varchar](max) NULL,
	                                [Parameters] [varchar](max) NULL,
                                    [SessionVariables] [varchar](max) NULL,
	                                [Exception] [varchar](max) NULL,
	                                [InnerException] [varchar](max) NULL,
                                    [OtherErrors] [varchar](max) NULL,
	                                [ExceptionOn] [datetime] NOT NULL,
                                    CONSTRAINT [PK_tblZen_WT_Error_Log] PRIMARY KEY CLUSTERED 
                                (
	                                [ID] ASC
                                )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
                                ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
                            END
                        ";

                        // The create batch must run before CommandText is replaced, because the
                        // same command object is reused for the insert.
                        cmd.ExecuteNonQuery();

                        // Snapshots every session entry as XML, one SessionVariable element per
                        // key, with HTML-encoded Key and Content attributes. A null value becomes
                        // an empty string, so key "Cart" holding 3 gives Key="Cart" Content="3".
                        XElement sessionVariables = new XElement("SessionVariables");
                        foreach (object key in Session.Keys) {
                            string content = Session[key.ToString()]?.ToString() ?? string.Empty;
                            string keyString = key?.ToString();

                            sessionVariables.Add(new XElement("SessionVariable",
                                new XAttribute("Key", HttpUtility.HtmlEncode(keyString)),
                                new XAttribute("Content", HttpUtility.HtmlEncode(content))
                            ));
                        }

                        // OUTPUT INSERTED.ID returns the new identity as the single result that
                        // ExecuteScalar reads below.
                        cmd.CommandText = @"
                        INSERT INTO [dbo].[tblZen_WT_Error_Log]
                                ([Url]
                                ,[iMisId]
                                ,[StoredProcedure]
                                ,[Parameters]
                                ,[SessionVariables]
                                ,[Exception]
                                ,[InnerException]
                                ,[OtherErrors]
                                ,[ExceptionOn])
                        OUTPUT INSERTED.ID
                            VALUES
                                (@Url
                                ,@iMisId
                                ,@StoredProcedure
                                ,@Parameters
                                ,@SessionVariables
                                ,@Exception
                                ,@InnerException
                                ,@OtherErrors
                                ,@ExceptionOn)
                    ";

                        // Optional arguments that are null are sent as DBNull, so their columns
                        // store NULL. A plain null value would leave the parameter unsupplied and
                        // make the insert fail.
                        cmd.Parameters.AddWithValue("@Url", Request.Url.ToString());
                        // The logged-in user's id fills the NOT NULL iMisId column.
                        cmd.Parameters.AddWithValue("@iMisId", Asi.Security.Utility.SecurityHelper.GetLoggedInUser());
                        cmd.Parameters.AddWithValue("@StoredProcedure", (object)storedProcedure ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Parameters", (object)parameters ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@SessionVariables", (object)sessionVariables.ToString() ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Exception", (object)exception ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@InnerException", (object)innerException ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@OtherErrors", (object)otherErrors ?? DBNull.Value);
                        // The timestamp uses the web server's local clock, not UTC.
                        cmd.Parameters.AddWithValue("@ExceptionOn", DateTime.Now);

                        // The int cast matches the int IDENTITY column created above.
                        errorLogId = (int)cmd.ExecuteScalar();
                    }
                }
            } catch (Exception ex) {
                // This is the only trace a logging failure leaves. The error message goes to the
                // platform logger, and the caller still receives 0.
                var logger = AsiLogger.GetLogger("Zentso.WebToolz.Core");
                logger.Error("WebToolz Error logging: " + ex.Message);
            }

            return errorLogId;
        }

        #endregion
        #region Address Finder DIY (AFD)
        public void AfdParamtersSetup(CoDefinition.ControlCollection control, ref bool afdValidationFailed, ref SqlCommand command)
        {
            HiddenField hidKey = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdKey" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdKey", hidKey.Value);
            BusinessTextBox txtAddress1 = ControlUtilities.FindDescendants<BusinessTextBox>(LicScreen).First(dd => dd.ID == "AfdAddress1" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdAddress1", txtAddress1.Text);
            BusinessTextBox txtAddress2 = ControlUtilities.FindDescendants<BusinessTextBox>(LicScreen).First(dd => dd.ID == "AfdAddress2" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdAddress2", txtAddress2.Text);
            BusinessTextBox txtPostCode = ControlUtilities.FindDescendants<BusinessTextBox>(LicScreen).First(dd => dd.ID == "AfdPostCode" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdPostCode", txtPostCode.Text);
            BusinessTextBox txtCity = ControlUtilities.FindDescendants<BusinessTextBox>(LicScreen).First(dd => dd.ID == "AfdCity" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdCity", txtCity.Text);
            BusinessTextBox txtStateProvince = ControlUtilities.FindDescendants<BusinessTextBox>(LicScreen).First(dd => dd.ID == "AfdStateProvince" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdStateProvince", txtStateProvince.Text);
            BusinessTextBox txtEmail = ControlUtilities.FindDescendants<BusinessTextBox>(LicScreen).First(dd => dd.ID == "AfdEmail" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdEmail", txtEmail.Text);
            BusinessTextBox txtPhone = ControlUtilities.FindDescendants<BusinessTextBox>(LicScreen).First(dd => dd.ID == "AfdPhone" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdPhone", txtPhone.Text);
            BusinessTextBox txtFax = ControlUtilities.FindDescendants<BusinessTextBox>(LicScreen).First(dd => dd.ID == "AfdFax" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdFax", txtFax.Text);
            BusinessDropDownList ddlCountry = ControlUtilities.FindDescendants<BusinessDropDownList>(LicScreen).First(dd => dd.ID == "AfdCountry" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdCountry", ddlCountry.SelectedValue);
            HiddenField hidMailsortCode = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdMailsortCode" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdMailsortCode", hidMailsortCode.Value);
            HiddenField hidNHSCode = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdNHSCode" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdNHSCode", hidNHSCode.Value);
            HiddenField hidNHSName = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdNHSName" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdNHSName", hidNHSName.Value);
            HiddenField hidNHSRegionCode = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdNHSRegionCode" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdNHSRegionCode", hidNHSRegionCode.Value);
            HiddenField hidNHSRegionName = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdNHSRegionName" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdNHSRegionName", hidNHSRegionName.Value);
            HiddenField hidPCTCode = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdPCTCode" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdPCTCode", hidPCTCode.Value);
            HiddenField hidPCTName = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdPCTName" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdPCTName", hidPCTName.Value);
            HiddenField hidCensationCode = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdCensationCode" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdCensationCode", hidCensationCode.Value);
            HiddenField hidCensationLabel = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdCensationLabel" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdCensationLabel", hidCensationLabel.Value);
            HiddenField hidAffluence = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdAffluence" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdAffluence", hidAffluence.Value);
            HiddenField hidLifestage = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdLifestage" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdLifestage", hidLifestage.Value);
            HiddenField hidAdditionalCensusInfo = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdAdditionalCensusInfo" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdAdditionalCensusInfo", hidAdditionalCensusInfo.Value);
            HiddenField hidGridE = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdGridE" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdGridE", hidGridE.Value);
            HiddenField hidGridN = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdGridN" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdGridN", hidGridN.Value);
            HiddenField hidLatitude = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdLatitude" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdLatitude", hidLatitude.Value);
            HiddenField hidLongitude = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AfdLongitude" + control.ControlId.ToString("N"));
            command.Parameters.AddWithValue("@AfdLongitude", hidLongitude.Value);
            // This flag is not passed to the command. It is read only in the "select an address"
            // check below.
            HiddenField hidAddressSelected = ControlUtilities.FindDescendants<HiddenField>(LicScreen).First(dd => dd.ID == "AddressListBoxAddressSelected" + control.ControlId.ToString("N"));

            // The five visible fields are joined with commas to form the lookup text, and empty
            // fields keep their slots. Address1 "1 High St", an empty Address2, postcode "AB1
            // 2CD", city "Town" and an empty state give "1 High St,,AB1 2CD,Town,".
            List<string> afdAddress = new List<string>
            {
                txtAddress1.Text,
                txtAddress2.Text,
                txtPostCode.Text,
                txtCity.Text,
                txtStateProvince.Text
            };

            BusinessListBox lstAddress = ControlUtilities.FindDescendants<BusinessListBox>(LicScreen).First(dd => dd.ID == "AfdAddressListBox" + control.ControlId.ToString("N"));
            StyledLabel lblAddressListBoxMessage = ControlUtilities.FindDescendants<StyledLabel>(LicScreen).First(dd => dd.ID == "AfdAddressListBoxMessage" + control.ControlId.ToString("N"));

            // An empty AfdKey means no address has been picked from the lookup. When that holds
            // and the country is one of the four codes sent to the service as "UK", or worldwide
            // search is on, validation fails and the search prompt is shown. This happens even
            // when the lookup runs.
            if (string.IsNullOrEmpty(hidKey.Value) && (ddlCountry.SelectedValue == "GB" || ddlCountry.SelectedValue == "EN" ||
                                                       ddlCountry.SelectedValue == "NV" || ddlCountry.SelectedValue == "SV" || _afdWorldWideSearch))
            {
                // The remote lookup runs only when Address1, PostCode and City all have text.
                // Otherwise only the prompt is shown.
                if (!string.IsNullOrEmpty(txtAddress1.Text) && !string.IsNullOrEmpty(txtPostCode.Text) && !string.IsNullOrEmpty(txtCity.Text))
                {
                    lstAddress.Visible = true;
                    populateAddressListBox(lstAddress, String.Join(",", afdAddress), ddlCountry.SelectedValue);
                }

                afdValidationFailed = true;
                lblAddressListBoxMessage.Visible = true;
                lblAddressListBoxMessage.Text = @"<div class='alert alert-info'>Please search for an address or enter details in the address fields.</div>";
            }
            else
            {
                // Validation passes when a key is already stored or the country needs no lookup.
                // The result list is hidden in that case.
                afdValidationFailed = false;
                lstAddress.Visible = false;
            }

            // This check can overwrite the search prompt. It applies when the list is visible,
            // nothing is selected, the hidden flag holds "False" (the text of bool false) and the
            // same country or key conditions hold.
            if (lstAddress.Visible && lstAddress.SelectedIndex == -1 && hidAddressSelected.Value.Equals(false.ToString()) &&
                (ddlCountry.SelectedValue == "GB" || ddlCountry.SelectedValue == "EN" || ddlCountry.SelectedValue == "NV" ||
                 ddlCountry.SelectedValue == "SV" || _afdWorldWideSearch) && string.IsNullOrEmpty(hidKey.Value))
            {
                lblAddressListBoxMessage.Visible = true;
                lblAddressListBoxMessage.Text = @"<div class='alert alert-info'>Please select an address.</div>";
            }
            else if (!afdValidationFailed)
                lblAddressListBoxMessage.Visible = false;

            // The found controls are disposed only after their values have been copied into the
            // command parameters.
            lblAddressListBoxMessage.Dispose();
            hidKey.Dispose();
            txtAddress1.Dispose();
            txtAddress2.Dispose();
            txtPostCode.Dispose();
            txtCity.Dispose();
            txtStateProvince.Dispose();
            txtEmail.Dispose();
            txtPhone.Dispose();
            txtFax.Dispose();
            ddlCountry.Dispose();
            hidMailsortCode.Dispose();
            hidNHSCode.Dispose();
            hidNHSName.Dispose();
            hidNHSRegionCode.Dispose();
            hidNHSRegionName.Dispose();
            hidPCTCode.Dispose();
            hidPCTName.Dispose();
            hidCensationCode.Dispose();
            hidCensationLabel.Dispose();
            hidAffluence.Dispose();
            hidLifestage.Dispose();
            hidAdditionalCensusInfo.Dispose();
            hidGridE.Dispose();
            hidGridN.Dispose();
            hidLatitude.Dispose();
            hidLongitude.Dispose();
        }

        /// <summary>
        /// Builds a FastFind list query from the _afd fields and loads the XML reply. Each usable
        /// Item becomes one list entry. Problems go to AfdShowErrorMessage, keyed by the owning
        /// control's id.
        /// </summary>
        private void populateAddressListBox(ListControl lstResult, string lookup, string country) {
            // Unless the opt-out flag is set, this changes the process-wide ServicePointManager
            // setting to TLS 1.2. That setting affects every later outgoing connection, not just
            // this request.
            if (!_afdDoNotUseTls12) System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // The lookup text is passed to AfdLog before any request is made.
            AfdLog(lookup, false, false);

            // Takes the last 32 characters of the list box ID. These are the "N"-formatted
            // ControlId suffix added in AfdParamtersSetup.
            string controlId = lstResult.ID.Substring(lstResult.ID.Length - 32);

            XmlDocument xml = new XmlDocument();
            // Clearing before the request leaves the list empty whenever the lookup fails.
            lstResult.Items.Clear();

            string url = _afdUrl + "/afddata.pce?";
            url = url + "Serial=" + _afdSerialNo + "&";
            url = url + "Password=" + _afdPassword + "&";
            url = url + "UserID=" + _afdAccountCode + "&";
            url = url + "Data=Address&Task=FastFind&Fields=List";
            url = url + "&MaxQuantity=100";
            // The codes GB, EN, NV and SV are sent as "UK", and any other code is passed through
            // escaped. A null lookup is sent as an empty value.
            url = url + "&Country=" + Uri.EscapeDataString((country.Equals("GB") || country.Equals("EN") || country.Equals("NV") || country.Equals("SV")) ? "UK" : country);
            url = url + "&Lookup=" + Uri.EscapeDataString(lookup ?? string.Empty);

            try
            {
                // Loading from a URL performs an HTTP GET. Any failure, whether network or
                // malformed XML, shows a generic message and returns with the list still empty.
                xml.Load(url);
            }
            catch
            {
                AfdShowErrorMessage("Error loading XML Document", controlId);
                return;
            }

            XmlNode node = xml.DocumentElement;

            XmlNode nodeResult = node.SelectSingleNode("Result");
            XmlNodeList nodeItems = node.SelectNodes("Item");

            // A reply missing its Result element is reported as an invalid document.
            if (nodeResult == null | nodeItems == null) {
                AfdShowErrorMessage("Invalid PCE XML Document", controlId);
            } else if (int.Parse(nodeResult.InnerText) < 1) {
                nodeResult = node.SelectSingleNode("ErrorText");
                if (nodeResult == null) {
                    AfdShowErrorMessage("Invalid PCE XML Document", controlId);
                } else {
                    AfdShowErrorMessage(nodeResult.InnerText, controlId);
                }
            } else {
                // Each Item with both a List and a Key child becomes one entry, showing List as
                // its text and Key as its value. Items lacking either child are skipped.
                foreach (XmlNode eachNodeItem in nodeItems) {
                    XmlNode list = eachNodeItem.SelectSingleNode("List");
                    XmlNode key = eachNodeItem.SelectSingleNode("Key");

                    if (list != null & key != null) {
                        lstResult.Items.Add(new ListItem(list.InnerText, key.InnerText));
                    }
                }
            }
        }
        #endregion

        #region Authentication

        /// <summary>
        /// Returns true only when the request carries an Authorization header starting with "Basic"
        /// (in any case) and the decoded credentials log in successfully through the membership
        /// service. The payload is Base64-decoded as ISO-8859-1 and split at the first colon, so
        /// "user:p:w" gives username "user" and password "p:w".
        /// </summary>
        public bool BasicAuthentication() {

            string authHeader = HttpContext.Current.Request.Headers["Authorization"];
            if (authHeader != null && authHeader.StartsWith("Basic", StringComparison.InvariantCultureIgnoreCase)) {
                // Get encoded username and password
                string encodedUsernamePassword = authHeader.Substring("Basic ".Length).Trim();

                // Decode from Base64 to string
                Encoding encoding = Encoding.GetEncoding("iso-8859-1");
                // A payload that is not valid Base64 makes FromBase64String throw FormatException,
                // which leaves this method uncaught.
                string usernamePassword = encoding.GetString(Convert.FromBase64String(encodedUsernamePassword));

                // Split username and password
                int separatorIndex = usernamePassword.IndexOf(':');

                // The service path is appended directly to BaseUrl, so BaseUrl must end with a
                // slash.
                MembershipProvider provider = new MembershipProvider(BaseUrl + "AsiCommon/services/membership/MembershipWebService.asmx");

                MembershipService.LogonResultCodes result = provider.LoginUser(usernamePassword.Substring(0, separatorIndex),
                    usernamePassword.Substring(separatorIndex + 1), false);

                // Any result other than Success falls through to false.
                if (result == MembershipService.LogonResultCodes.Success) return true;
            }

            return false;
        }

        /// <summary>
        /// Creates one remote account per User element in the XML string and records the returned
        /// ids on the matching contact. It returns at once when the license flag is false or the
        /// string is empty.
        /// </summary>
        private void CanvasCreateUser(string canvasString) {
            if (!_canvasLicenseValid) return;
            if (string.IsNullOrEmpty(canvasString)) return;

            // Init supplies the service base URL and the bearer token used for every request in
            // the loop.
            Init canvasInit = new Init();

            try {
                // Add to Canvas
                XDocument canvasDoc = XDocument.Parse(canvasString);
                // Each User needs iMisId, Username and FullName elements, while Password is
                // optional. A missing required element throws inside the loop, and the catch below
                // stops processing of the remaining users.
                foreach (XElement canvasUser in canvasDoc.Descendants("User")) {
                    var imisid = canvasUser.Element("iMisId").Value;
                    var username = canvasUser.Element("Username").Value;
                    string password = string.Empty;
                    if (canvasUser.Element("Password") != null)
                        password = canvasUser.Element("Password").Value;
                    // Every account is created under the account path /accounts/1.
                    var client = new RestClient(canvasInit.BaseUrl + "/api/v1/accounts/1/users");
                    var request = new RestRequest(Method.POST);

                    request.AddHeader("cache-control", "no-cache");
                    request.AddHeader("content-type", "application/x-www-form-urlencoded");
                    request.AddHeader("authorization", "Bearer " + canvasInit.Token);
                    // The bracketed form keys are written already percent-encoded (%5B and %5D),
                    // and each value is UrlEncoded. The password field is sent only when a
                    // password was given.
                    request.AddParameter("application/x-www-form-urlencoded", "pseudonym%5Bunique_id%5D="
                                                                              + HttpUtility.UrlEncode(username)
                                                                              + "&user%5Bname%5D="
                                                                              + HttpUtility.UrlEncode(canvasUser.Element("FullName").Value)
                                                                              + "&pseudonym%5Bsis_user_id%5D="
                                                                              + HttpUtility.UrlEncode(imisid)
                                                                              + (string.IsNullOrEmpty(password) ? string.Empty : "&pseudonym%5Bpassword%5D="
                                                                                                                                + HttpUtility.UrlEncode(password)), ParameterType.RequestBody);
                    IRestResponse response = client.Execute(request);

                    // Only HTTP 200 counts as success. Any other status is passed over without
                    // adding anything to _errorOutputs.
                    if (response.StatusCode == HttpStatusCode.OK) {
                        CreateUserResponse canvasUserResp = JsonConvert.DeserializeObject<CreateUserResponse>(response.Content.ToString());
                        var partyData = SharedFunctions.ContactByImisId(imisid);
                        // The returned id is stored as the CanvasId alternate id and the username
                        // as CanvasUniqueId, on the contact looked up by iMisId.
                        SharedFunctions.ContactAddAlternateId(ref partyData, "CanvasId", canvasUserResp.id, true, true);
                        SharedFunctions.ContactAddAlternateId(ref partyData, "CanvasUniqueId", username, false, true);
                    }

                }
            } catch (Exception canvExp) {
                // An exception adds one message to _errorOutputs and ends the loop. Users created
                // before the failure remain created.
                _errorOutputs.Add("Canvas Create User: " + canvExp.Message + ", " + canvExp.InnerException?.ToString());
            }
        }
        #endregion
    }
}

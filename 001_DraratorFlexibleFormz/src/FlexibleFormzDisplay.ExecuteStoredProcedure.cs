/*
 * Runs one configured stored procedure for the form and then carries out the actions its outputs
 * ask for. A first pass over ListControlCollectionDeSerialized turns each control definition into
 * a SqlCommand parameter. Each one is either an input read from page controls, the request, the
 * session, the cart or a remote call, or an empty output for the procedure to fill. After one
 * execution, a second pass over the same list reads those outputs by the names the first pass
 * registered and acts on them. Non-fatal problems gather in _errorOutputs, and an exception is
 * logged with the parameter list and shown in Output.
 */
using Asi.Business.ContentManagement;
using Asi.iBO;
using Asi.iBO.ContactManagement;
using Asi.iBO.Financials;
using Asi.Soa.ClientServices;
using Asi.Soa.Commerce.DataContracts;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.Events.DataContracts;
using Asi.Utilities;
using Asi.Web.UI.WebControls;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using Microsoft.Web.Administration;
using RestSharp;
using Telerik.Web.UI;
using Newtonsoft.Json;
using Drarator.FlexibleFormz.Global;
using Drarator.FlexibleFormz.WebToolzServices;
using Drarator.Library;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Linq;
namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : Asi.Web.UI.WebControls.iPartDisplayBase
    {
        private bool ExecuteStoredProcedure(string storedProc)
        {
            // The first definition of type DisplaySettings holds form-wide settings. When the form
            // has none, readOnly stays false, no @error output is added and the command keeps its
            // default timeout.
            CoDefinition.ControlCollection displaySettingsIn = ListControlCollectionDeSerialized.Where(p => p.Type.Equals("DisplaySettings")).FirstOrDefault();
            bool readOnly = false;
            if (displaySettingsIn != null)
                readOnly = displaySettingsIn.ReadOnly;
            // Built just before execution and declared outside the try so that the catch block and
            // the warning log after it can record exactly which parameters the procedure received.
            string ParameterList = String.Empty;
            // Set after the second pass from the @error output, and only when readOnly is true; it
            // turns an otherwise completed run into a false result.
            bool procedureError = false;
            // Passed by ref to AfdParamtersSetup, which can set it during binding; when true the
            // method returns false before the connection is opened, so the procedure never runs.
            bool afdValidationFailed = false;
            // One connection serves the main command and every extra SQL command issued in the
            // second pass (the Adobe Connect inserts, the counter lookup and the download tables).
            // It is opened only just before the main execution, which is why those later commands
            // find it open. The using block closes it on every exit, including the early return
            // and the catch path.
            using (SqlConnection Connection = new SqlConnection(Asi.iBO.iboAdmin.ConnectionString))
            {
                try
                {
                    SqlCommand command = new SqlCommand();
                        command.Connection = Connection;
                        command.CommandText = storedProc;
                        command.CommandType = CommandType.StoredProcedure;

                        // A non-zero MaxFileSize on the DisplaySettings entry becomes the command
                        // timeout in seconds; zero leaves the SqlCommand default in place.
                        if (displaySettingsIn != null && displaySettingsIn.MaxFileSize != 0)
                            command.CommandTimeout = displaySettingsIn.MaxFileSize;

                        // Counts SendEmail controls so each gets its own group of output names.
                        // The first uses @Sender, @To and so on with no suffix, the second
                        // @Sender1, the third @Sender2. It is set back to 0 before the second pass
                        // so that the reading side builds the same names in the same order.
                        int sendEmailSequence = 0;

                        // License result used by the RestfulApiWrapper, RestartWindowsService,
                        // DynamicGroupUpdate and HideControlById cases in this pass. An invalid
                        // result records its ErrorMessage and those controls bind nothing. The
                        // SagePay cases in the second pass reassign cs with a different key.
                        DraratorLicense cs = CheckDraratorLicense("Zentso.WebToolz.Plus");
                        // One CCrypto instance serves every control in this pass whose EncryptData
                        // flag is set, and the EncryptionTextBox case, which encrypts regardless
                        // of the flag.
                        CCrypto crypto = new CCrypto();
                        // First pass: binding. Stored-procedure parameters are matched by name, so
                        // list order matters here only for the numbered SendEmail groups and for
                        // which control adds a shared fixed name such as @Password first.
                        using (var enumer = ListControlCollectionDeSerialized.AsEnumerable().GetEnumerator())
                        {
                            while (enumer.MoveNext())
                            {
                                var control = enumer.Current;
                                // control.Type chooses where the value comes from. Most cases bind
                                // under control.SpParameter, while some register fixed names that
                                // the procedure must declare. Types not listed fall to default and
                                // add nothing.
                                switch (control.Type)
                                {
                                    case "DundasLogOn":
                                        // Posts control.Values as a UTF-8 JSON body to
                                        // control.UrlParameter and blocks on .Result. Only a
                                        // success status binds the response text. On any other
                                        // status no parameter is added, so the procedure has to
                                        // supply its own default for SpParameter.
                                        using (System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient())
                                        {
                                            StringContent content = new StringContent(control.Values, Encoding.UTF8, "application/json");

                                            using (System.Net.Http.HttpResponseMessage response = httpClient.PostAsync(control.UrlParameter, content).Result)
                                            {
                                                if (response.IsSuccessStatusCode)
                                                {
                                                    string responseMessage = response.Content.ReadAsStringAsync().Result;
                                                    command.Parameters.AddWithValue(control.SpParameter, responseMessage);
                                                }

                                            }
                                        }
                                        break;
                                    case "BoltGetTrainingItems":
                                        // Runs the pull before execution and adds no parameter, so
                                        // the procedure itself sees nothing from this control.
                                        var integration = new Drarator.FlexibleFormz.Integrations.Bolt.Init();
                                        integration.PullTrainingItemsFromBolt();
                                        break;
                                    case "DllWrapper":
                                        // Binds whatever DllWrapper returns for this control
                                        // definition.
                                        command.Parameters.AddWithValue(control.SpParameter, DllWrapper(control));
                                        break;
                                    case "CookieGet":
                                        // The cookie named by control.Label is flattened into
                                        // "key;value" pairs joined by commas. For example, values
                                        // a=1 and b=2 give "a;1,b;2", the same layout CookieSet
                                        // parses in the second pass. A missing cookie adds no
                                        // parameter.
                                        System.Web.HttpCookie WebToolzCookie = Request.Cookies[control.Label];
                                        if (WebToolzCookie != null)
                                        {
                                            List<string> wtCookies = new List<string>();
                                            foreach (string key in WebToolzCookie.Values)
                                            {
                                                wtCookies.Add(key + ";" + WebToolzCookie.Values[key]);
                                            }
                                            command.Parameters.AddWithValue(control.SpParameter, string.Join(",", wtCookies) ?? "");
                                        }
                                        break;
                                    case "BrowserGeoLocation":
                                            // Rendered controls are located by a UniqueID
                                            // containing the definition's ControlId in "N" format,
                                            // 32 hex digits with no hyphens. First throws when no
                                            // such control exists under LicScreen, and that
                                            // exception ends the run through the catch block.
                                            HtmlInputHidden BrowserGeoLocation = LicScreen.FindDescendants<HtmlInputHidden>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                            // The hidden input carries a value the browser filled
                                            // in before postback; it is bound unchanged, without
                                            // the EncryptData option the text controls offer.
                                            command.Parameters.AddWithValue(control.SpParameter, BrowserGeoLocation.Value);
                                            BrowserGeoLocation.Dispose();
                                        break;
                                    case "BrowserFingerPrint":
                                        HtmlInputHidden BrowserFingerPrint = LicScreen.FindDescendants<HtmlInputHidden>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        command.Parameters.AddWithValue(control.SpParameter, BrowserFingerPrint.Value);
                                        BrowserFingerPrint.Dispose();
                                        break;
                                    case "MultiSelectListBox":
                                        // Selected values are joined with commas and, when
                                        // EncryptData is set, the joined string is encrypted once
                                        // as a whole. CheckBoxList and SelectList instead encrypt
                                        // each value before joining.
                                        MultiselectListbox multiSelectListBox = LicScreen.FindDescendants<MultiselectListbox>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        command.Parameters.AddWithValue(control.SpParameter, (control.EncryptData ? crypto.Encrypt(string.Join(",", multiSelectListBox.GetSelectedValues())) : string.Join(",", multiSelectListBox.GetSelectedValues())));
                                        multiSelectListBox.Dispose();
                                        break;
                                    case "NewPartyId":
                                        // Creates a placeholder person from fixed XML carrying a
                                        // fresh Guid as WebToolzPersonId, so each submission
                                        // produces a distinct record, and binds the value
                                        // AddNewPerson returns.
                                        command.Parameters.AddWithValue(control.SpParameter, AddNewPerson("<Person>"
                                        + "<FirstName>AutoGenerated</FirstName>"
                                        + "<LastName>AutoGenerated</LastName>"
                                        + "<Email>AutoGenerated@autogenerated.example</Email>"
                                        + "<Username>Username</Username>"
                                        + "<Password>Password</Password>"
                                        + "<WebToolzPersonId>" + Guid.NewGuid().ToString() + "</WebToolzPersonId>"
                                        + "</Person>", control));
                                        break;
                                    case "GoCardlessCancelMandate":
                                        // Each GoCardless case creates its own Init inside a using
                                        // block so it is disposed right after the call, and binds
                                        // the string the call returns.
                                        using (Drarator.FlexibleFormz.Integrations.GoCardlessZ.Init init = new Drarator.FlexibleFormz.Integrations.GoCardlessZ.Init())
                                        {
                                            command.Parameters.AddWithValue(control.SpParameter, init.CancelMandateInGoCardless());
                                        }
                                        break;
                                    case "GoCardlessCancelPayment":
                                        using (Drarator.FlexibleFormz.Integrations.GoCardlessZ.Init init = new Drarator.FlexibleFormz.Integrations.GoCardlessZ.Init())
                                        {
                                            command.Parameters.AddWithValue(control.SpParameter, init.CancelPaymentInGoCardless());
                                        }
                                        break;
                                    case "GoCardlessSetupSubscription":
                                        using (Drarator.FlexibleFormz.Integrations.GoCardlessZ.Init init = new Drarator.FlexibleFormz.Integrations.GoCardlessZ.Init())
                                        {
                                            command.Parameters.AddWithValue(control.SpParameter, init.SetupSubscriptionInGoCardless());
                                        }
                                        break;
                                    case "GoCardlessCompleteMandateRedirectFlow":
                                        // Binds the result of
                                        // GoCardlessCompleteMandateRedirectFlow; this case needs
                                        // no Init instance.
                                        command.Parameters.AddWithValue(control.SpParameter, GoCardlessCompleteMandateRedirectFlow());
                                        break;
                                    case "GoCardlessChangeSubscription":
                                        using (Drarator.FlexibleFormz.Integrations.GoCardlessZ.Init init = new Drarator.FlexibleFormz.Integrations.GoCardlessZ.Init())
                                        {
                                            command.Parameters.AddWithValue(control.SpParameter, init.ChangeSubscriptionInGoCardless());
                                        }
                                        break;
                                    case "IqaGetSqlCommandText":
                                        // Asks the web service to produce the SQL of the IQA query
                                        // named in control.ShowHide. The call passes the query
                                        // string, the current control values, the shared secret
                                        // and both the logged-in and the selected iMIS IDs.
                                        using (Drarator.FlexibleFormz.WebToolzServices.ServicesSoapClient client = WebToolzServicesClient())
                                        {
                                            SqlStatementResult sqlOut = client.GetSqlStatement(
                                                control.ShowHide,
                                                Request.QueryString.ToZenKeyValuePair(),
                                                ControlsValueDictionary.ToZenKeyValuePair(),
                                                WebToolzServiceSecurity.GetRequiredSharedSecret(),
                                                Asi.Security.Utility.SecurityHelper.LoggedInImisId,
                                                Asi.Security.Utility.SecurityHelper.GetSelectedImisId()
                                            );

                                            // A reported error is kept as a warning and an empty
                                            // string is bound in place of SQL, so the procedure
                                            // can tell that no statement is available.
                                            if (!String.IsNullOrWhiteSpace(sqlOut.ErrorMessage)) _errorOutputs.Add(sqlOut.ErrorMessage);

                                            command.Parameters.AddWithValue(control.SpParameter, (String.IsNullOrEmpty(sqlOut.ErrorMessage) ? sqlOut.Sql : String.Empty));
                                        }
                                        break;
                                    case "IqaQueryHasRows":
                                        // ShowControl decides whether the IQA query in ShowHide
                                        // returns rows, and the answer is bound as the text "1" or
                                        // "0".
                                        command.Parameters.AddWithValue(control.SpParameter, ShowControl(control.ShowHide, "", true) ? "1" : "0");
                                        break;
                                    case "BrainTreePayPalCheckout":
                                        // Sets the page-level flag that turns on Braintree
                                        // handling, then binds the hidden input value. This search
                                        // runs under ControlWrapper rather than LicScreen.
                                        _brainTreeEnabled = true;
                                        command.Parameters.AddWithValue(control.SpParameter, ControlWrapper.FindDescendants<HtmlInputHidden>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N"))).Value);
                                        break;
                                    case "CommunicationsTemplate":
                                        command.Parameters.AddWithValue(control.SpParameter, GetCommunicationsTemplateDefinition(control));
                                        break;
                                    case "ContentRecordKey":
                                        // On a page that is not a ContentRecordPage the cast
                                        // yields null and an empty string is bound.
                                        command.Parameters.AddWithValue(control.SpParameter, (Page as Asi.Web.UI.ContentRecordPage)?.ContentRecordKey.ToString() ?? String.Empty);
                                        break;
                                    // These types only reserve an nvarchar(max) output (size -1
                                    // means max) named SpParameter. The procedure writes into it,
                                    // and the matching case in the second pass reads Value. An
                                    // output left as DBNull turns into an empty string through
                                    // ToString, which the later IsNullOrEmpty checks rely on.
                                    case "AddPartiesToRoles":
                                    case "RemovePartiesFromRoles":
                                    case "RestSetHttpStatusCode":
                                    case "RestOutput":
                                    case "SetSessionVariable":
                                    case "DeleteSessionVariable":
                                    case "RecycleAppPool":
                                    case "CanvasCreateUsers":
                                    case "CanvasEnrollStudentsIntoCourseSection":
                                    case "CanvasGetQuizzesByCourses":
                                    case "CanvasGetSubmissionsByQuizzes":
                                    case "AddNewPerson":
                                    case "Add new Organisation":
                                    case "UpdatePersonById":
                                    case "JsInsert":
                                    case "ReturnMessage":
                                    case "Redirect":
                                    case "DocuSign":
                                    case "DocuSignDocumentDownload":
                                    case "CartRemoveItems":
                                    case "CartRemoveDiscountCoupon":
                                    case "CartAddDiscountCoupon":
                                    case "CartAddProductToCart":
                                    case "DiscountCodeAdd":
                                    case "DiscountCodeRemove":
                                    case "EmptyCart":
                                    case "DeleteKeysFromCacheBySearchString":
                                    case "SetOnBehalfOfContact":
                                    case "ExportToCsvFromIqa":
                                    case "GoogleMaps":
                                    case "QrCodeGenerator":
                                    case "CreatePdfFromHtml":
                                    case "D2LEnrollRegistrant":
                                    case "D2LSingleSignOn":
                                    case "D2LGetAwards":
                                    case "D2LGetAwardsByUserIdAndCourseId":
                                    case "D2LGetGradeByUserIdAndCourseId":
                                    case "D2LGetGrades":
                                    case "GoCardlessInitiateMandateRedirectFlow":
                                    case "MailChimpBatchProcessing":
                                    case "MailChimpBatchStatus":
                                    case "MailChimpSetupCampaign":
                                    case "MailChimpUpdateContentOfCampaign":
                                    case "CreateAccountsInBulk":
                                    case "DeletePartyById":
                                    case "EventRegistration":
                                    case "CookieSet":
                                    case "SagePayDirectMethod":
                                    case "SagePayServerIntegration":
                                    case "SagePayVoidPayment":
                                    case "GoCardlessSetupPaymentsInBulk":
                                    case "IntelliSoftwareSms":
                                    case "GetPassword":
                                    case "CartPayOff":
                                    case "LoginByUsername":
                                    case "iBoCreateBatch":
                                    case "PostBatch":
                                    case "iBoGiftTransaction":
                                    case "BulkSendEmails":
                                    case "HeaderAddContent":
                                    case "SetPageIsValidToTrueOrFalse":
                                    case "BoltCreateUsers":
                                    case "BoltUpdateUsers":
                                    case "BoltUpdateOrganisationalUnits":
                                    case "BoltCreateOrganisationalUnits":
                                    case "ShareFileCreateFolders":
                                    case "DeleteUserAccountByUsername":
                                    case "DeleteUserAccountsByUsernameInBulk":
                                        command.Parameters.Add(control.SpParameter, SqlDbType.NVarChar, -1);
                                        command.Parameters[control.SpParameter].Direction = ParameterDirection.Output;
                                        break;
                                    case "BoltGetStatusOfPersonalTrainingItems":
                                        // Two outputs with fixed names that the procedure must
                                        // declare. After execution they are read as the
                                        // last-modified filter and the status filter for
                                        // GetPersonalAllocationsStatus.
                                        command.Parameters.Add("@FilterStatus", SqlDbType.NVarChar, -1);
                                        command.Parameters["@FilterStatus"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@FilterGreaterEqualsLastModified", SqlDbType.NVarChar, -1);
                                        command.Parameters["@FilterGreaterEqualsLastModified"].Direction = ParameterDirection.Output;
                                        break;
                                    case "RestGetRouteData":
                                        // A missing route key gives null through ?.; SqlClient
                                        // treats a null Value as not supplied, so the procedure
                                        // then needs a default for this parameter.
                                        command.Parameters.AddWithValue(control.SpParameter, Page.RouteData.Values[control.Label]?.ToString());
                                        break;
                                    case "GetSessionVariable":
                                        // Same rule as the route value: a session key that is
                                        // absent binds null rather than an empty string.
                                        command.Parameters.AddWithValue(control.SpParameter, HttpContext.Current.Session[control.Label]?.ToString());
                                        break;
                                    case "CreateContentPage":
                                        // Content page creation checks its own license key.
                                        // Without it the message is recorded and no output is
                                        // reserved.
                                        DraratorLicense consultingLicense = CheckDraratorLicense("Beltalia.WebToolz.Consulting");
                                        if (!consultingLicense.Valid)
                                        {
                                            _errorOutputs.Add(consultingLicense.ErrorMessage);
                                        }
                                        else
                                        {
                                            command.Parameters.Add(control.SpParameter, SqlDbType.NVarChar, -1);
                                            command.Parameters[control.SpParameter].Direction = ParameterDirection.Output;
                                        }
                                        break;
                                    case "AdobeConnectAddUsers":
                                        // Reserves the users XML and the connection details the
                                        // procedure supplies. After execution the second pass uses
                                        // them to log in to Adobe Connect and create each listed
                                        // user.
                                        command.Parameters.Add("@UsersAsXml", SqlDbType.Xml, -1);
                                        command.Parameters["@UsersAsXml"].Direction = ParameterDirection.Output;

                                        command.Parameters.Add("@AdobeConnectUrl", SqlDbType.NVarChar, -1);
                                        command.Parameters["@AdobeConnectUrl"].Direction = ParameterDirection.Output;

                                        command.Parameters.Add("@AdobeConnectUser", SqlDbType.NVarChar, -1);
                                        command.Parameters["@AdobeConnectUser"].Direction = ParameterDirection.Output;

                                        command.Parameters.Add("@AdobeConnectPassword", SqlDbType.NVarChar, -1);
                                        command.Parameters["@AdobeConnectPassword"].Direction = ParameterDirection.Output;
                                        break;
                                    case "AdobeConnectAddUsersToSeminar":
                                        // Same outputs as AdobeConnectAddUsers plus @EventCode,
                                        // limited to 10 characters, which the second pass uses as
                                        // the webinar's URL path.
                                        command.Parameters.Add("@UsersAsXml", SqlDbType.Xml, -1);
                                        command.Parameters["@UsersAsXml"].Direction = ParameterDirection.Output;

                                        command.Parameters.Add("@AdobeConnectUrl", SqlDbType.NVarChar, -1);
                                        command.Parameters["@AdobeConnectUrl"].Direction = ParameterDirection.Output;

                                        command.Parameters.Add("@AdobeConnectUser", SqlDbType.NVarChar, -1);
                                        command.Parameters["@AdobeConnectUser"].Direction = ParameterDirection.Output;

                                        command.Parameters.Add("@AdobeConnectPassword", SqlDbType.NVarChar, -1);
                                        command.Parameters["@AdobeConnectPassword"].Direction = ParameterDirection.Output;

                                        command.Parameters.Add("@EventCode", SqlDbType.NVarChar, 10);
                                        command.Parameters["@EventCode"].Direction = ParameterDirection.Output;

                                        break;
                                    case "SAML":
                                        // Typed as XML so the procedure can return the user name
                                        // and attributes that the SAML case parses after
                                        // execution.
                                        command.Parameters.Add(control.SpParameter, SqlDbType.Xml, -1);
                                        command.Parameters[control.SpParameter].Direction = ParameterDirection.Output;
                                        break;
                                    case "RestGetHttpMetthod":
                                        command.Parameters.AddWithValue(control.SpParameter, HttpContext.Current.Request.HttpMethod);
                                        break;
                                    case "RestfulApiWrapper":
                                        // Needs a valid license in cs; with one, the REST call is
                                        // made before execution and its body is bound. Required
                                        // switches the value to XML: the body is wrapped as the
                                        // value of a "root" property and converted with Json.NET
                                        // under a "root" element.
                                        if (!cs.Valid)
                                        {
                                            _errorOutputs.Add(cs.ErrorMessage);
                                        }
                                        else 
                                        {
                                            IRestResponse response = RestfulApiWrapper(control, storedProc);
                                            command.Parameters.AddWithValue(control.SpParameter, control.Required ? JsonConvert.DeserializeXmlNode("{\"root\":" + response.Content + "}", "root").OuterXml : response.Content);
                                        }
                                        break;
                                    case "RestOauth2TokenVerification":
                                        // "0" marks that no user has been verified yet. When an
                                        // Authorization header is present it is forwarded to a
                                        // fixed IQA query at UrlParameter, and a 200 body is
                                        // searched for the ID value. Any other status ends the
                                        // request with that same status through EndRequest.
                                        string iMISId = "0";
                                        if (Request.Headers["Authorization"] != null && Request.Headers["Authorization"].Count() > 0)
                                        {
                                            var client = new RestClient(control.UrlParameter + "/api/IQA?QueryName=%24%2FZENTSO%2FAPI%2FGetLoggedInId");
                                            var request = new RestRequest(Method.GET);
                                            request.AddHeader("cache-control", "no-cache");
                                            request.AddHeader("authorization", Request.Headers["Authorization"]);
                                            IRestResponse response = client.Execute(request);
                                            if (response.StatusCode != HttpStatusCode.Unauthorized && response.StatusCode == HttpStatusCode.OK)
                                            {
                                                iMISId = response.Content;
                                                if (iMISId.IndexOf(@"""Value"":""") > 0)
                                                {
                                                    // Skips the 21 characters of "Name":"ID","Value":"
                                                    // so the substring starts at the ID, then cuts at
                                                    // the next quote. A body containing
                                                    // "Name":"ID","Value":"12345" yields 12345.
                                                    iMISId = iMISId.Substring(iMISId.IndexOf(@"""Name"":""ID"",""Value"":""") + 21);
                                                    iMISId = iMISId.Substring(0, iMISId.IndexOf(@""""));
                                                }
                                            }
                                            else 
                                                EndRequest(response.StatusCode);
                                        }
                                        // No header, or a reply without the value, leaves "0", and
                                        // the request is ended as 401 Unauthorized before any
                                        // binding.
                                        if (iMISId == "0")
                                        {
                                            EndRequest(HttpStatusCode.Unauthorized);
                                        }
                                        command.Parameters.AddWithValue(control.SpParameter, iMISId);
                                        break;
                                    case "RestGetPostData":
                                        // Reads the raw request body. When it is empty, the body
                                        // cached under the routing key is used instead and then
                                        // removed from HttpRuntime.Cache, so each cached post
                                        // message is consumed once.
                                        using (StreamReader reader = new StreamReader(Request.InputStream))
                                        {
                                            string postMessage = reader.ReadToEnd();
                                            if (!string.IsNullOrEmpty(postMessage))
                                                command.Parameters.AddWithValue(control.SpParameter, control.Required ? JsonConvert.DeserializeXmlNode("{\"root\":" + postMessage + "}", "root").OuterXml : postMessage);
                                            else
                                            {
                                                // With Required and nothing cached, "{}" is
                                                // converted, so the procedure receives an XML root
                                                // with no content rather than an error.
                                                command.Parameters.AddWithValue(control.SpParameter, control.Required ? JsonConvert.DeserializeXmlNode("{\"root\":" + (String.IsNullOrEmpty(HttpRuntime.Cache["Beltalia.Api.Routing.PostMessage"]?.ToString()) ? "{}" : HttpRuntime.Cache["Beltalia.Api.Routing.PostMessage"].ToString()) + "}", "root").OuterXml : HttpRuntime.Cache["Beltalia.Api.Routing.PostMessage"]);
                                                HttpRuntime.Cache.Remove("Beltalia.Api.Routing.PostMessage");
                                            }
                                        }
                                        break;
                                    case "HiddenField":
                                        // Unlike most cases, the HiddenField is matched by an ID
                                        // exactly equal to Label, not by the Guid inside UniqueID.
                                        HiddenField hField = LicScreen.FindDescendants<HiddenField>().First(p => p.ID == control.Label);
                                        command.Parameters.AddWithValue(control.SpParameter, (control.EncryptData ? crypto.Encrypt(hField.Value) : hField.Value));
                                        hField.Dispose();
                                        break;
                                    case "IqaQueryResults":
                                        // The hidden input holds the IQA query path. ReadOnly
                                        // writes the result table as DataTable XML with the table
                                        // named after Label; otherwise it is bound as
                                        // comma-separated text from ToCSV.
                                        HtmlInputHidden Iqa = LicScreen.FindDescendants<HtmlInputHidden>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        command.Parameters.Add(control.SpParameter, SqlDbType.NVarChar, -1);
                                        if (control.ReadOnly)
                                        {
                                            using (StringWriter o = new StringWriter())
                                            {
                                                DataTable results = DataTableFromIqaQuery(Iqa.Value, "");
                                                results.TableName = control.Label;
                                                results.WriteXml(o);
                                                command.Parameters[control.SpParameter].Value = o.ToString();
                                            }
                                        }
                                        else
                                        {
                                            command.Parameters[control.SpParameter].Value = DataTableFromIqaQuery(Iqa.Value, "").ToCSV(",", true);
                                        }
                                        Iqa.Dispose();
                                        break;
                                    case "AutoDownloadFile":
                                        // Outputs for a file the procedure hands back: @Bytes,
                                        // @Name and @ContentType. The second pass stores them in a
                                        // download table and redirects to the file handler.
                                        command.Parameters.Add("@Bytes", SqlDbType.VarBinary, -1);
                                        command.Parameters["@Bytes"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@Name", SqlDbType.NVarChar, -1);
                                        command.Parameters["@Name"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@ContentType", SqlDbType.NVarChar, -1);
                                        command.Parameters["@ContentType"].Direction = ParameterDirection.Output;
                                        break;
                                    case "IqaQuery":
                                        // With SelectAllItemsByDefault the selected item keys are
                                        // bound; otherwise ItemSelectionDeltas is bound. Either
                                        // list is joined with commas, and an empty list binds an
                                        // empty string.
                                        Lister2 Lister = LicScreen.FindDescendants<Lister2>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        List<String> list = Lister.SelectAllItemsByDefault ? Lister.GetSelectedItemKeys() : Lister.ItemSelectionDeltas;
                                        command.Parameters.AddWithValue(control.SpParameter, string.Join(",", list));
                                        break;
                                    case "UploadControl":
                                        // Each uploaded file is read whole into a byte array sized
                                        // by ContentLength. It is bound together with its size,
                                        // name, content type and GPS coordinates. When the browser
                                        // sent no content type, one is looked up from the file
                                        // extension.
                                        RadAsyncUpload upload = LicScreen.FindDescendants<RadAsyncUpload>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        foreach (UploadedFile radFile in upload.UploadedFiles)
                                        {
                                            Byte[] bytes;
                                            MemoryStream target = new MemoryStream();
                                            bytes = new Byte[radFile.ContentLength];
                                            radFile.InputStream.Read(bytes, 0, Convert.ToInt32(radFile.ContentLength));
                                            double? Longitude = 0.0;
                                            double? Latitude = 0.0;
                                            try
                                            {
                                                // Read above has already consumed the stream, so it
                                                // is rewound before the metadata reader parses it
                                                // from the start.
                                                if (radFile.InputStream.CanSeek == true)
                                                    radFile.InputStream.Seek(0, SeekOrigin.Begin);
                                                else
                                                    radFile.InputStream.Position = 0;
                                                // Only a GPS directory with no errors gives
                                                // coordinates. GetGeoLocation may return null, which
                                                // leaves the values null, and they become 0.0 when
                                                // bound. A file without EXIF data throws into the
                                                // empty catch and keeps 0.0.
                                                IReadOnlyList<MetadataExtractor.Directory> directories = ImageMetadataReader.ReadMetadata(radFile.InputStream);
                                                var gpsDirectory = directories.OfType<GpsDirectory>().FirstOrDefault();
                                                if (gpsDirectory != null && gpsDirectory.Errors.Count() == 0)
                                                {
                                                    var loc = gpsDirectory.GetGeoLocation();
                                                    Longitude = loc?.Longitude;
                                                    Latitude = loc?.Latitude;
                                                }

                                            }
                                            catch (Exception exifError)
                                            {
                                                //EXAMPLE: No Exif header exists in this file.
                                            }

                                            // @Size, @Name, @ContentType, @Longitude and @Latitude
                                            // are fixed names that the procedure must declare
                                            // alongside SpParameter.
                                            command.Parameters.AddWithValue(control.SpParameter, bytes);
                                            command.Parameters.AddWithValue("@Size", bytes.Length);
                                            command.Parameters.AddWithValue("@Name", radFile.GetName());
                                            command.Parameters.AddWithValue("@ContentType", radFile.ContentType ?? FormzFunctions.GetMimeType((radFile.GetExtension() ?? String.Empty)));
                                            command.Parameters.AddWithValue("@Longitude", Longitude ?? 0.0);
                                            command.Parameters.AddWithValue("@Latitude", Latitude ?? 0.0);
                                        }
                                        upload.Dispose();
                                        break;
                                    case "UploadControlCertificates":
                                        // Each file must load as an X509Certificate2. A failure
                                        // records "Certficate upload failed" with the exception
                                        // message, and nothing is bound for that file.
                                        RadAsyncUpload certUpload = LicScreen.FindDescendants<RadAsyncUpload>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        foreach (UploadedFile radFile in certUpload.UploadedFiles)
                                        {
                                            Byte[] bytes;
                                            bytes = new Byte[radFile.ContentLength];
                                            radFile.InputStream.Read(bytes, 0, Convert.ToInt32(radFile.ContentLength));
                                            try
                                            {
                                                X509Certificate2 certificate = new X509Certificate2(bytes);

                                                // ReadOnly binds the PEM text from ExportToPEM as
                                                // ASCII bytes; otherwise the uploaded bytes are
                                                // bound unchanged.
                                                command.Parameters.AddWithValue(control.SpParameter, control.ReadOnly ? Encoding.ASCII.GetBytes(ExportToPEM(certificate)) : bytes);
                                                command.Parameters.AddWithValue("@Size", bytes.Length);
                                                command.Parameters.AddWithValue("@Name", radFile.GetName());
                                                command.Parameters.AddWithValue("@ContentType", radFile.ContentType ?? FormzFunctions.GetMimeType((radFile.GetExtension() ?? String.Empty)));
                                                // A certificate whose Subject is empty still binds
                                                // @Subject, as an empty string, so the procedure's
                                                // parameter list stays complete.
                                                if (certificate.Subject.Any())
                                                    command.Parameters.AddWithValue("@Subject", certificate.Subject);
                                                else
                                                    command.Parameters.AddWithValue("@Subject", string.Empty);
                                            }
                                            catch (Exception certUploadError)
                                            {
                                                _errorOutputs.Add("Certficate upload failed: " + certUploadError.Message);
                                            }
                                        }
                                        certUpload.Dispose();
                                        break;
                                    case "SendEmail":
                                        // Registers six nvarchar(max) outputs with the current
                                        // suffix. ReadOnly adds @ReplyTo and Required adds
                                        // @Attachments; the second pass checks the same two flags,
                                        // so it only reads names that exist here.
                                        command.Parameters.Add("@Sender" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString()), SqlDbType.NVarChar, -1);
                                        command.Parameters["@Sender" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@To" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString()), SqlDbType.NVarChar, -1);
                                        command.Parameters["@To" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@CC" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString()), SqlDbType.NVarChar, -1);
                                        command.Parameters["@CC" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@BCC" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString()), SqlDbType.NVarChar, -1);
                                        command.Parameters["@BCC" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@Subject" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString()), SqlDbType.NVarChar, -1);
                                        command.Parameters["@Subject" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@Message" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString()), SqlDbType.NVarChar, -1);
                                        command.Parameters["@Message" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Direction = ParameterDirection.Output;

                                        if (control.ReadOnly)
                                        {
                                            command.Parameters.Add("@ReplyTo" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString()), SqlDbType.NVarChar, -1);
                                            command.Parameters["@ReplyTo" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Direction = ParameterDirection.Output;
                                        }

                                        if (control.Required)
                                        {
                                            command.Parameters.Add("@Attachments" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString()), SqlDbType.NVarChar, -1);
                                            command.Parameters["@Attachments" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Direction = ParameterDirection.Output;
                                        }

                                        // Moves to the next suffix: after two SendEmail controls
                                        // the counter is 2, so a third would use @Sender2.
                                        sendEmailSequence++;
                                        break;
                                    case "RestartWindowsService":
                                    case "DynamicGroupUpdate":
                                    case "HideControlById":
                                        // These three types reserve their output only under a
                                        // valid license in cs; otherwise the license message is
                                        // recorded instead.
                                        if (!cs.Valid)
                                        {
                                            _errorOutputs.Add(cs.ErrorMessage);
                                        }
                                        else 
                                        {
                                            command.Parameters.Add(control.SpParameter, SqlDbType.NVarChar, -1);
                                            command.Parameters[control.SpParameter].Direction = ParameterDirection.Output;
                                        }
                                        break;
                                    case "GeneratePassword":
                                        // Zero settings fall back to 12 for MaxFileSize and 4 for
                                        // Length before they are passed to GeneratePassword, and a
                                        // null result is bound as an empty string.
                                        command.Parameters.AddWithValue(control.SpParameter, GeneratePassword((control.MaxFileSize == 0 ? 12 : control.MaxFileSize), (control.Length == 0 ? 4 : control.Length)) ?? String.Empty);
                                        break;
                                    case "UrlParameter":
                                        // Request.Params searches query string, form, cookies and
                                        // server variables by the name in UrlParameter. An empty
                                        // name looks up "FormToolzDummy". A missing value binds an
                                        // empty string, which is encrypted when EncryptData is
                                        // set.
                                        command.Parameters.AddWithValue(control.SpParameter, (!control.EncryptData ? (Request.Params[String.IsNullOrEmpty(control.UrlParameter) ? "FormToolzDummy" : control.UrlParameter] ?? String.Empty) : crypto.Encrypt((Request.Params[String.IsNullOrEmpty(control.UrlParameter) ? "FormToolzDummy" : control.UrlParameter] ?? String.Empty))));
                                        break;
                                    case "UrlPath":
                                        // The path is lowercased so that the procedure can compare
                                        // it without regard to case.
                                        command.Parameters.AddWithValue(control.SpParameter, HttpContext.Current.Request.Url.AbsolutePath.ToLower());
                                        break;
                                    case "BaseUrl":
                                        command.Parameters.AddWithValue(control.SpParameter, Request.Url.Scheme + "://" + Request.Url.Authority + Request.ApplicationPath.TrimEnd('/') + "/");
                                        break;
                                    case "RawUrl":
                                        command.Parameters.AddWithValue(control.SpParameter, Request.RawUrl);
                                        break;
                                    case "BrowserName":
                                        command.Parameters.AddWithValue(control.SpParameter, Request.Browser.Browser ?? String.Empty);
                                        break;
                                    case "BrowserType":
                                        command.Parameters.AddWithValue(control.SpParameter, Request.Browser.Type ?? String.Empty);
                                        break;
                                    case "BrowserVersion":
                                        command.Parameters.AddWithValue(control.SpParameter, Request.Browser.Version ?? String.Empty);
                                        break;
                                    case "BrowserPlatform":
                                        command.Parameters.AddWithValue(control.SpParameter, Request.Browser.Platform ?? String.Empty);
                                        break;
                                    case "BrowserHeight":
                                        // Screen sizes come from the browser capabilities and are
                                        // bound as text.
                                        command.Parameters.AddWithValue(control.SpParameter, Request.Browser.ScreenPixelsHeight.ToString() ?? String.Empty);
                                        break;
                                    case "BrowserWidth":
                                        command.Parameters.AddWithValue(control.SpParameter, Request.Browser.ScreenPixelsWidth.ToString() ?? String.Empty);
                                        break;
                                    case "BrowserUserAgent":
                                        command.Parameters.AddWithValue(control.SpParameter, Request.UserAgent ?? String.Empty);
                                        break;
                                    case "TextBox":
                                        // The text-style cases below share one pattern: find the
                                        // control by the Guid in its UniqueID, then bind its text,
                                        // encrypted when EncryptData is set.
                                        BusinessTextBox TextBox = LicScreen.FindDescendants<BusinessTextBox>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        command.Parameters.AddWithValue(control.SpParameter, (control.EncryptData ? crypto.Encrypt(TextBox.Text) : TextBox.Text));
                                        TextBox.Dispose();
                                        break;
                                    case "EncryptionTextBox":
                                        BusinessTextBox encText = LicScreen.FindDescendants<BusinessTextBox>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        // This type encrypts the text whatever EncryptData says.
                                        command.Parameters.AddWithValue(control.SpParameter, crypto.Encrypt(encText.Text));
                                        encText.Dispose();
                                        break;
                                    case "TextBoxPassword":
                                        BusinessTextBox TextBoxPassword = LicScreen.FindDescendants<BusinessTextBox>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        command.Parameters.AddWithValue(control.SpParameter, (control.EncryptData ? crypto.Encrypt(TextBoxPassword.Text) : TextBoxPassword.Text));
                                        TextBoxPassword.Dispose();
                                        break;
                                    case "MultilineTextBox":
                                        BusinessTextBox MultilineTextBox = LicScreen.FindDescendants<BusinessTextBox>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        command.Parameters.AddWithValue(control.SpParameter, (control.EncryptData ? crypto.Encrypt(MultilineTextBox.Text) : MultilineTextBox.Text));
                                        MultilineTextBox.Dispose();
                                        break;
                                    case "Date":
                                        BusinessCalendar2 Date = LicScreen.FindDescendants<BusinessCalendar2>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        command.Parameters.AddWithValue(control.SpParameter, (control.EncryptData ? crypto.Encrypt(Date.Text) : Date.Text));
                                        Date.Dispose();
                                        break;
                                    case "Time":
                                        BusinessCalendar2 Time = LicScreen.FindDescendants<BusinessCalendar2>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        command.Parameters.AddWithValue(control.SpParameter, (control.EncryptData ? crypto.Encrypt(Time.Text) : Time.Text));
                                        Time.Dispose();
                                        break;
                                    case "NumberBox":
                                        NumberBox Number = LicScreen.FindDescendants<NumberBox>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        command.Parameters.AddWithValue(control.SpParameter, (control.EncryptData ? crypto.Encrypt(Number.Text) : Number.Text));
                                        Number.Dispose();
                                        break;
                                    case "WysiwigEditor":
                                        BusinessHtmlEditor ModernEditor = LicScreen.FindDescendants<BusinessHtmlEditor>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        command.Parameters.AddWithValue(control.SpParameter, (control.EncryptData ? crypto.Encrypt(ModernEditor.Content) : ModernEditor.Content));
                                        ModernEditor.Dispose();
                                        break;
                                    case "RadioButtonList":
                                        // The hidden field lists one entry per radio group
                                        // separated by '|', and only the count of entries is used.
                                        // For example, "a|b|c" gives three groups, looked up by
                                        // the ControlId plus "_0", "_1" and "_2".
                                        string[] radioListEntries = LicScreen.FindDescendants<HiddenField>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N"))).Value.Split('|');
                                        List<String> selectedValues = new List<string>();
                                        for (var iCount = 0; iCount < radioListEntries.Count(); iCount++)
                                        {
                                            BusinessRadioButtonList rb = LicScreen.FindDescendants<BusinessRadioButtonList>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N") + "_" + iCount));
                                            // Each group's SelectedValue is encrypted separately
                                            // when EncryptData is set, and the results are joined
                                            // with commas.
                                            selectedValues.Add(control.EncryptData ? crypto.Encrypt(rb.SelectedValue) : rb.SelectedValue);
                                        }
                                        command.Parameters.AddWithValue(control.SpParameter, string.Join(",", selectedValues));
                                        break;
                                    case "CheckBoxList":
                                        BusinessCheckBoxList cbl = LicScreen.FindDescendants<BusinessCheckBoxList>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        // Only checked items contribute; each value is encrypted
                                        // on its own before the comma join, so no checked items
                                        // bind an empty string.
                                        command.Parameters.AddWithValue(control.SpParameter, string.Join(",", cbl.Items.Cast<ListItem>().Where(li => li.Selected).Select(t => (control.EncryptData ? crypto.Encrypt(t.Value) : t.Value)).ToList()));
                                        cbl.Dispose();
                                        break;
                                    case "SelectList":
                                        ListBox sl = LicScreen.FindDescendants<ListBox>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        command.Parameters.AddWithValue(control.SpParameter, string.Join(",", sl.Items.Cast<ListItem>().Where(li => li.Selected).Select(t => (control.EncryptData ? crypto.Encrypt(t.Value) : t.Value)).ToList()));
                                        sl.Dispose();
                                        break;
                                    case "DropDown":
                                        BusinessDropDownList ddl = LicScreen.FindDescendants<BusinessDropDownList>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        // A null SelectedValue becomes an empty string before any
                                        // encryption.
                                        command.Parameters.AddWithValue(control.SpParameter, (!control.EncryptData ? ddl.SelectedValue ?? String.Empty : crypto.Encrypt(ddl.SelectedValue ?? String.Empty)));
                                        ddl.Dispose();
                                        break;
                                    case "CheckBox":
                                        BusinessCheckBox checkBox = LicScreen.FindDescendants<BusinessCheckBox>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        // The checkbox state is bound as a boolean, with no
                                        // encryption option.
                                        command.Parameters.AddWithValue(control.SpParameter, checkBox.Checked);
                                        checkBox.Dispose();
                                        break;
                                    case "ApiBasicAuthVerification":
                                        // Binds the result of BasicAuthentication for the current
                                        // request.
                                        command.Parameters.AddWithValue(control.SpParameter, BasicAuthentication());
                                        break;
                                    case "CheckBoxReadOnly":
                                        BusinessCheckBox cbr = LicScreen.FindDescendants<BusinessCheckBox>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        command.Parameters.AddWithValue(control.SpParameter, cbr.Checked);
                                        cbr.Dispose();
                                        break;
                                    case "LoggedInUser":
                                        command.Parameters.AddWithValue(control.SpParameter, Asi.AppContext.CurrentIdentity.LoginIdentity);
                                        break;
                                    case "CartImisId":
                                        // The selected iMIS ID for the cart is taken from the
                                        // current request, which can differ from the logged-in
                                        // user when acting on behalf of a contact.
                                        command.Parameters.AddWithValue(control.SpParameter, Asi.Security.Utility.SecurityHelper.GetSelectedImisIdForCart(HttpContext.Current.Request));
                                        break;
                                    case "OnBehalfOfUserId":
                                        command.Parameters.AddWithValue(control.SpParameter, Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                                        break;
                                    case "GetAspNetSessionId":
                                        command.Parameters.AddWithValue(control.SpParameter, HttpContext.Current.Session.SessionID);
                                        break;
                                    case "GetValueofControl":
                                        // The target is found anywhere on the page by the ID held
                                        // in ShowHide. Its type decides which property is bound;
                                        // when none of the five types matches, no parameter is
                                        // added.
                                        Control targetControl = Page.FindControlRecursiveById(control.ShowHide);
                                        if (targetControl is BusinessDropDownList)
                                            command.Parameters.AddWithValue(control.SpParameter, ((BusinessDropDownList)targetControl).Value);
                                        if (targetControl is RadioButtonList)
                                            command.Parameters.AddWithValue(control.SpParameter, ((RadioButtonList)targetControl).SelectedValue);
                                        if (targetControl is StyledLabel)
                                            command.Parameters.AddWithValue(control.SpParameter, ((StyledLabel)targetControl).Text);
                                        if (targetControl is BusinessTextBox)
                                            command.Parameters.AddWithValue(control.SpParameter, ((BusinessTextBox)targetControl).Text);
                                        if (targetControl is StyledHyperlink)
                                            command.Parameters.AddWithValue(control.SpParameter, ((StyledHyperlink)targetControl).NavigateUrl);
                                        break;
                                    case "EventTarget":
                                        // Binds the ID of the control that caused the postback.
                                        command.Parameters.AddWithValue(control.SpParameter, Page.GetPostBackControlId());
                                        break;
                                    case "EventRegistrantId":
                                        string eventRegistrantId = String.Empty;
                                        // Takes the first event display iPart on the page; with
                                        // none present an empty registrant ID is bound.
                                        Asi.Web.iParts.Events.EventDisplayDisplay eventDisplayRegistration = Page.FindDescendants<Asi.Web.iParts.Events.EventDisplayDisplay>().FirstOrDefault();
                                        if (eventDisplayRegistration != null)
                                        {
                                            eventRegistrantId = eventDisplayRegistration.RegistrantId;
                                        }
                                        command.Parameters.AddWithValue(control.SpParameter, eventRegistrantId);
                                        break;
                                    case "GetIpAddress":
                                        command.Parameters.AddWithValue(control.SpParameter, GetIpAddress());
                                        break;
                                    case "ResetPassword":
                                        // Fixed output names read after execution and passed to
                                        // ChangePassword. @Password is shared with CreateAccount
                                        // and LoginUser, so the procedure must declare it.
                                        command.Parameters.Add("@UserId", SqlDbType.NVarChar, -1);
                                        command.Parameters["@UserId"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@Password", SqlDbType.NVarChar, -1);
                                        command.Parameters["@Password"].Direction = ParameterDirection.Output;
                                        break;
                                    case "CreateAccount":
                                        // Outputs for CreateAccount, which also receives
                                        // control.Required in the second pass.
                                        command.Parameters.Add("@Username", SqlDbType.NVarChar, -1);
                                        command.Parameters["@Username"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@Password", SqlDbType.NVarChar, -1);
                                        command.Parameters["@Password"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@ID", SqlDbType.NVarChar, -1);
                                        command.Parameters["@ID"].Direction = ParameterDirection.Output;
                                        break;
                                    case "LoginUser":
                                        // Outputs read after execution: the credentials for the
                                        // login attempt and an optional address to redirect to
                                        // when it succeeds.
                                        command.Parameters.Add("@Username", SqlDbType.NVarChar, -1);
                                        command.Parameters["@Username"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@Password", SqlDbType.NVarChar, -1);
                                        command.Parameters["@Password"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@RedirectUrl", SqlDbType.NVarChar, -1);
                                        command.Parameters["@RedirectUrl"].Direction = ParameterDirection.Output;
                                        break;
                                    case "Url":
                                        // Only the lowercased host name is bound, without scheme,
                                        // port or path.
                                        command.Parameters.AddWithValue(control.SpParameter, Request.Url.Host.ToLower());
                                        break;
                                    case "SearchBox":
                                        RadSearchBox searchbox = LicScreen.FindDescendants<RadSearchBox>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        command.Parameters.AddWithValue(control.SpParameter, (control.EncryptData ? crypto.Encrypt(searchbox.Text) : searchbox.Text));
                                        searchbox.Dispose();
                                        break;
                                    case "ComboBox":
                                        BusinessComboBox combobox = LicScreen.FindDescendants<BusinessComboBox>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        command.Parameters.AddWithValue(control.SpParameter, (control.EncryptData ? crypto.Encrypt(combobox.SelectedValue) : combobox.SelectedValue));
                                        combobox.Dispose();
                                        break;
                                    case "AutoCompleteBox":
                                        RadAutoCompleteBox searchComplete = LicScreen.FindDescendants<RadAutoCompleteBox>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        // ReadOnly builds one <AutoCompleteBoxResults> document
                                        // with one <xml> element per entry, or a single empty
                                        // entry when there are none. Otherwise exactly one entry
                                        // is required for its value to be bound, and zero or
                                        // several entries give an empty element. Values and texts
                                        // are HTML-encoded so quotes cannot break the attributes.
                                        String completeValues = "";
                                        if (control.ReadOnly)
                                        {
                                            completeValues = "<AutoCompleteBoxResults>";
                                            if (searchComplete.Entries.Count == 0)
                                                completeValues += "<xml value=\"\" text=\"\" />";
                                            else
                                            {
                                                foreach (Telerik.Web.UI.AutoCompleteBoxEntry item in searchComplete.Entries)
                                                    completeValues += "<xml value=\"" + System.Net.WebUtility.HtmlEncode(item.Value) + "\" text=\"" + System.Net.WebUtility.HtmlEncode(item.Text) + "\"></xml>";
                                            }
                                            completeValues += "</AutoCompleteBoxResults>";
                                        }
                                        else
                                        {
                                            //Assuming you are just getting the first entered item
                                            if (searchComplete.Entries.Count == 1)
                                                completeValues = "<xml value=\"" + System.Net.WebUtility.HtmlEncode(searchComplete.Entries[0].Value) + "\" text=\"" + System.Net.WebUtility.HtmlEncode(searchComplete.Entries[0].Text) + "\" />";
                                            else
                                                completeValues = "<xml value=\"\" text=\"\" />";
                                        }
                                        command.Parameters.AddWithValue(control.SpParameter, completeValues);
                                        searchComplete.Dispose();
                                        break;
                                    case "Parameter":
                                        // Binds the fixed text stored in the definition's
                                        // UrlParameter.
                                        command.Parameters.AddWithValue(control.SpParameter, control.UrlParameter);
                                        break;
                                    case "AfdAddressControl":
                                        // The command goes by ref so AfdParamtersSetup can add its
                                        // own parameters; the same call can set
                                        // afdValidationFailed.
                                        AfdParamtersSetup(control, ref afdValidationFailed, ref command);
                                        break;
                                    case "ShareFileUploadFile":
                                        // Outputs the procedure fills for a ShareFile upload.
                                        // @SfOverwrite holds up to five characters and is later
                                        // compared with "1".
                                        command.Parameters.Add("@SfFolderId", SqlDbType.NVarChar, -1);
                                        command.Parameters["@SfFolderId"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@SfFileBlob", SqlDbType.VarBinary, -1);
                                        command.Parameters["@SfFileBlob"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@SfSemanticFolderPath", SqlDbType.NVarChar, -1);
                                        command.Parameters["@SfSemanticFolderPath"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@SfFileName", SqlDbType.NVarChar, -1);
                                        command.Parameters["@SfFileName"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@SfDetails", SqlDbType.NVarChar, -1);
                                        command.Parameters["@SfDetails"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@SfAdditionalFields", SqlDbType.NVarChar, -1);
                                        command.Parameters["@SfAdditionalFields"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@SfOverwrite", SqlDbType.NVarChar, 5);
                                        command.Parameters["@SfOverwrite"].Direction = ParameterDirection.Output;
                                        break;
                                    case "SharepointUploadFile":
                                        // Outputs for a SharePoint upload; the second pass uploads
                                        // only when @FileBlobOut carries data.
                                        command.Parameters.Add("@Key", SqlDbType.NVarChar, -1);
                                        command.Parameters["@Key"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@FileBlobOut", SqlDbType.VarBinary, -1);
                                        command.Parameters["@FileBlobOut"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@FileNameOut", SqlDbType.NVarChar, -1);
                                        command.Parameters["@FileNameOut"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@FolderNameOut", SqlDbType.NVarChar, -1);
                                        command.Parameters["@FolderNameOut"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@SubSite", SqlDbType.NVarChar, -1);
                                        command.Parameters["@SubSite"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@Overwrite", SqlDbType.NVarChar, 5);
                                        command.Parameters["@Overwrite"].Direction = ParameterDirection.Output;
                                        break;
                                    case "SaveFileFromBlob":
                                        // A file blob and name returned by the procedure, used
                                        // after execution to pass the file to databaseFileRead
                                        // with UrlParameter.
                                        command.Parameters.Add("@BlobOut", SqlDbType.VarBinary, -1);
                                        command.Parameters["@BlobOut"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@FileNameOut", SqlDbType.NVarChar, -1);
                                        command.Parameters["@FileNameOut"].Direction = ParameterDirection.Output;
                                        break;
                                    case "DownloadFileFromFileSystem":
                                        // Only the file name comes back; the folder comes from the
                                        // definition's UrlParameter.
                                        command.Parameters.Add("@FileNameOut", SqlDbType.NVarChar, -1);
                                        command.Parameters["@FileNameOut"].Direction = ParameterDirection.Output;
                                        break;
                                    case "AddPartyToGroup":
                                        // Keys typed UniqueIdentifier so the second pass can cast
                                        // Value to Guid directly once it is known not to be empty.
                                        command.Parameters.Add("@ContactKey", SqlDbType.UniqueIdentifier, -1);
                                        command.Parameters["@ContactKey"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@GroupName", SqlDbType.NVarChar, -1);
                                        command.Parameters["@GroupName"].Direction = ParameterDirection.Output;
                                        break;
                                    case "AddPartytToRole":
                                        command.Parameters.Add("@UserKey", SqlDbType.UniqueIdentifier, -1);
                                        command.Parameters["@UserKey"].Direction = ParameterDirection.Output;
                                        command.Parameters.Add("@RoleKey", SqlDbType.UniqueIdentifier, -1);
                                        command.Parameters["@RoleKey"].Direction = ParameterDirection.Output;
                                        break;
                                    case "CartDeliveryAddressId":
                                        // Every cart case builds its own CartManager for the
                                        // selected iMIS ID, so each value reflects the cart as
                                        // loaded at that moment.
                                        CartManager deliveryAddressCartManager = new CartManager(new EntityManager(), Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                                        // Only the first delivery's AddressId is bound, and a null
                                        // anywhere in the chain binds null.
                                        command.Parameters.AddWithValue(control.SpParameter, deliveryAddressCartManager.Cart?.ComboOrder?.Order?.Delivery?[0].AddressId);
                                        break;
                                    case "CartId":
                                        CartManager cartIdCartManager = new CartManager(new EntityManager(), Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                                        command.Parameters.AddWithValue(control.SpParameter, cartIdCartManager.Cart.CartId);
                                        break;
                                    case "CartValidation":
                                        CartManager validationCartManager = new CartManager(new EntityManager(), Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                                        // Starts as an empty element. When validation runs, flags
                                        // and messages are added, for example
                                        // <CartValidation><HasErrors>True</HasErrors><HasWarnings>False</HasWarnings><Errors><Message>...</Message></Errors><Warnings></Warnings></CartValidation>.
                                        string cartValidationXml = "<CartValidation></CartValidation>";
                                        if (validationCartManager != null)
                                        {
                                            ValidateResultsData<CartData> validateResults = validationCartManager.ValidateCart();
                                            cartValidationXml = "<CartValidation>";
                                            cartValidationXml += string.Format("<HasErrors>{0}</HasErrors>", validateResults.ValidationResults.HasErrors);
                                            cartValidationXml += string.Format("<HasWarnings>{0}</HasWarnings>", validateResults.ValidationResults.HasWarnings);
                                            cartValidationXml += "<Errors>";
                                            validateResults.ValidationResults.Errors.ToList().ForEach(p => cartValidationXml += (String.Format("<Message>{0}</Message>", p.Message)));
                                            cartValidationXml += "</Errors>";
                                            cartValidationXml += "<Warnings>";
                                            validateResults.ValidationResults.Warnings.ToList().ForEach(p => cartValidationXml += (String.Format("<Message>{0}</Message>", p.Message)));
                                            cartValidationXml += "</Warnings>";
                                            cartValidationXml += "</CartValidation>";
                                        }
                                        command.Parameters.AddWithValue(control.SpParameter, cartValidationXml);
                                        break;
                                    case "CartListing":
                                        CartManager listingCartManager = new CartManager(new EntityManager(), Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                                        // Seven text columns shared by order lines, invoices and
                                        // the discount row. Columns a row type does not set stay
                                        // empty in the XML.
                                        DataTable cartDataTable = new DataTable();
                                        cartDataTable.TableName = "CartListing";
                                        cartDataTable.Columns.Add("Type");
                                        cartDataTable.Columns.Add("InvoiceNumber");
                                        cartDataTable.Columns.Add("Code");
                                        cartDataTable.Columns.Add("Amount");
                                        cartDataTable.Columns.Add("UnitPrice");
                                        cartDataTable.Columns.Add("QuantityOrdered");
                                        cartDataTable.Columns.Add("Currency");
                                        // ReadOnly uses CartListing to describe the lines and
                                        // fills Type, Code, Amount, UnitPrice, QuantityOrdered and
                                        // Currency from it.
                                        if (control.ReadOnly)
                                        {
                                            CartListing cl = new CartListing();
                                            List<CartListing> clList = cl.GetCartListings(listingCartManager.Cart.ComboOrder.Order.Lines);

                                            foreach (CartListing cartListing in clList)
                                            {
                                                DataRow dr = cartDataTable.NewRow();
                                                dr["Type"] = cartListing.Type;
                                                dr["Code"] = cartListing.ProductCode;
                                                dr["Amount"] = cartListing.Amount;
                                                dr["UnitPrice"] = cartListing.UnitPrice;
                                                dr["QuantityOrdered"] = cartListing.QuantityOrdered;
                                                dr["Currency"] = cartListing.Currency;
                                                cartDataTable.Rows.Add(dr);
                                            }
                                        }
                                        else
                                        {
                                            // Otherwise event lines get Type "Event" with the
                                            // event ID as Code, and every other line gets Type
                                            // "Order" with its item code. Amount and Currency come
                                            // from the unit price.
                                            foreach (OrderLineData orderLIne in listingCartManager.Cart.ComboOrder.Order.Lines)
                                            {
                                                DataRow dr = cartDataTable.NewRow();
                                                bool processed = false;
                                                if (orderLIne is EventOrderLineData)
                                                {
                                                    dr["Type"] = "Event";
                                                    dr["Code"] = (orderLIne as EventOrderLineData).Event.EventId;
                                                }
                                                else
                                                {
                                                    dr["Code"] = orderLIne.Item.ItemCode;
                                                    dr["Type"] = "Order";
                                                }
                                                dr["Amount"] = orderLIne.UnitPrice.Value.Amount;
                                                dr["Currency"] = orderLIne.UnitPrice.Value.Currency;
                                                if (!processed)
                                                    cartDataTable.Rows.Add(dr);
                                            }
                                        }

                                        // Invoices are appended whichever branch ran, with the
                                        // invoice purpose as Code and the outstanding balance as
                                        // Amount.
                                        foreach (InvoiceSummaryData invoice in listingCartManager.Cart.ComboOrder.Invoices)
                                        {
                                            DataRow dr = cartDataTable.NewRow();
                                            dr["Type"] = "Invoice";
                                            dr["InvoiceNumber"] = invoice.InvoiceNumber;
                                            dr["Code"] = invoice.InvoicePurpose;
                                            dr["Amount"] = invoice.Balance.Amount;
                                            dr["Currency"] = invoice.Balance.Currency;
                                            cartDataTable.Rows.Add(dr);
                                        }

                                        // At most one discount row is added: the first promotion's
                                        // code with the order discount amount.
                                        if (listingCartManager.Cart.ComboOrder.Order?.Pricing?.Promotions?.Any() == true)
                                        {
                                            DataRow dr = cartDataTable.NewRow();
                                            dr["Type"] = "Discount";
                                            dr["Code"] = listingCartManager.Cart.ComboOrder.Order.Pricing.Promotions.FirstOrDefault().PromotionCode;
                                            dr["Amount"] = listingCartManager.Cart.ComboOrder.Order.OrderDiscount.Value.Amount;
                                            dr["Currency"] = listingCartManager.Cart.ComboOrder.Order.OrderDiscount.Value.Currency;
                                            cartDataTable.Rows.Add(dr);
                                        }

                                        // WriteXml names the row elements after the table,
                                        // "CartListing", so the procedure reads a single XML
                                        // string.
                                        using (StringWriter o = new StringWriter())
                                        {
                                            cartDataTable.WriteXml(o);
                                            command.Parameters.AddWithValue(control.SpParameter, o.ToString());
                                        }
                                        break;
                                    case "CartCount":
                                        CartManager countCartManager = new CartManager(new EntityManager(), Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                                        // Binds the number of order lines, not the total quantity
                                        // ordered.
                                        command.Parameters.AddWithValue(control.SpParameter, countCartManager.Cart.ComboOrder.Order.Lines.Count);
                                        break;
                                    case "CartCurrency":
                                        CartManager currencyCartManager = new CartManager(new EntityManager(), Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                                        // An empty cart binds an empty currency code, so
                                        // OrderTotal is only read when ItemCount is above zero.
                                        command.Parameters.AddWithValue(control.SpParameter, currencyCartManager.ItemCount > 0 ? currencyCartManager.Cart.ComboOrder.Order.OrderTotal.Value.Currency.CurrencyCode : string.Empty);
                                        break;
                                    case "CartOrderTotal":
                                        CartManager orderTotalCartManager = new CartManager(new EntityManager(), Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                                        // An empty cart binds 0 instead of reading the order
                                        // total.
                                        command.Parameters.AddWithValue(control.SpParameter, orderTotalCartManager.ItemCount > 0 ? orderTotalCartManager.Cart.ComboOrder.Order.OrderTotal.Value.Amount : Decimal.Zero);
                                        break;
                                    case "CartTotal":
                                        CartManager cartTotalCartManager = new CartManager(new EntityManager(), Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                                        // The order total is reduced by the balance of each
                                        // invoice that cannot be paid here. An invoice counts as
                                        // payable when it allows full payment, or when it accepts
                                        // the payment method code and allows partial payment. For
                                        // example, a total of 100 with one non-payable invoice of
                                        // 30 binds 70.
                                        decimal? totalValue = cartTotalCartManager.Cart?.ComboOrder?.Order?.OrderTotal.Value.Amount;
                                        if (!totalValue.HasValue)
                                            totalValue = 0.0m;
                                        if (cartTotalCartManager != null && cartTotalCartManager.Cart != null && cartTotalCartManager.Cart.ComboOrder != null && cartTotalCartManager.Cart.ComboOrder.Invoices != null)
                                            cartTotalCartManager.Cart.ComboOrder.Invoices.ToList().ForEach(p => { if (!((p.CanBePaidByPaymentMethodCode && p.AllowPartialPayments) || p.AllowFullPayment)) totalValue -= p.Balance.Amount; });
                                        command.Parameters.AddWithValue(control.SpParameter, totalValue);
                                        break;
                                    case "CartGetDiscountValue":
                                        CartManager discountCartManager = new CartManager(new EntityManager(), Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                                        // Any missing link, or an order without a discount value,
                                        // binds 0.00.
                                        command.Parameters.AddWithValue(control.SpParameter, (discountCartManager == null || discountCartManager.Cart == null || discountCartManager.Cart.ComboOrder == null || discountCartManager.Cart.ComboOrder.Order == null || !discountCartManager.Cart.ComboOrder.Order.OrderDiscount.HasValue ? 0.00m : discountCartManager.Cart.ComboOrder.Order.OrderDiscount.Value.Amount));
                                        break;
                                    case "CartGetOrderId":
                                        // Reads the confirmed order that the order confirmation
                                        // iPart left in session as JSON; without it an empty
                                        // string is bound.
                                        var orderConfirmation = Session["Asi.Web.iParts.Commerce.OrderConfirmationDisplay.ComboOrder"]?.ToString();
                                        //From the order confirmation screen - used to return the order number and invoice numbers separated by commas
                                        if (String.IsNullOrEmpty(orderConfirmation))
                                        {
                                            command.Parameters.AddWithValue(control.SpParameter, String.Empty);
                                        }
                                        else
                                        {
                                            //A complex type derived from one of the known types and that the derived type is only known on the client
                                            var knownTypes = new List<Type>();
                                            knownTypes.Add(typeof(ItemSetItemData));
                                            knownTypes.Add(typeof(Asi.Soa.Fundraising.DataContracts.GiftOrderLineData));
                                            knownTypes.Add(typeof(Asi.Soa.Fundraising.DataContracts.GiftItemData));
                                            knownTypes.Add(typeof(EventOrderLineData));
                                            knownTypes.Add(typeof(Asi.Soa.Events.DataContracts.EventFunctionOrderLineData));
                                            knownTypes.Add(typeof(Asi.Soa.Commerce.DataContracts.ProductItemData));
                                            var comboOrder = DataHelpers.DeserializeJsonString<ComboOrderData>(orderConfirmation);
                                            // Binds the order number, a pipe, then the invoice
                                            // numbers joined by commas. For example, order 1001
                                            // with invoices 2001 and 2002 gives "1001|2001,2002".
                                            command.Parameters.AddWithValue(control.SpParameter, comboOrder?.Order?.OrderNumber + "|" + string.Join(",", comboOrder?.Invoices?.Select(i => i.InvoiceNumber)?.ToList()));
                                        }
                                        break;
                                    default:
                                        //Do nothing
                                        break;
                                }
                            }
                        }
                       
                        // With a read-only DisplaySettings the procedure must declare a tinyint
                        // @error output; a returned 1 makes the method report failure after the
                        // second pass.
                        if (readOnly)
                        {
                            command.Parameters.Add("@error", SqlDbType.TinyInt);
                            command.Parameters["@error"].Direction = ParameterDirection.Output;
                        }

                        // Every bound parameter is listed as HTML-encoded text for the error log
                        // and the on-screen error. Any parameter whose name contains "Password" in
                        // any case, such as @UserPassword, shows "*****" instead of its value.
                        foreach (SqlParameter param in command.Parameters)
                        {
                            ParameterList += String.Format("Parameter: {0} Value: {1} DataType: {2} Direction: {3}<br>", HttpUtility.HtmlEncode(param.ParameterName), (param.ParameterName.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0 ? "*****" : HttpUtility.HtmlEncode(param.Value)), param.DbType.ToString(), param.Direction);
                        }

                        // Address validation failure stops here, after ParameterList is built but
                        // before the connection opens, so nothing runs and no follow-up action
                        // fires.
                        if (afdValidationFailed)
                            return false;

                        // The connection opens only now, and it stays open through the second pass
                        // for the extra SQL commands some cases issue.
                        Connection.Open();
                        command.ExecuteNonQuery();

                        // Second pass: actions. It walks the same list in the same order and reads
                        // outputs by the names the first pass registered; the reset counter
                        // rebuilds the same SendEmail suffixes.
                        sendEmailSequence = 0;
                        using (var enumer = ListControlCollectionDeSerialized.AsEnumerable().GetEnumerator())
                        {
                            while (enumer.MoveNext())
                            {
                                var control = enumer.Current;
                                switch (control.Type)
                                {
                                    // Reads the two fixed filter outputs and passes them,
                                    // last-modified first, to GetPersonalAllocationsStatus. Any
                                    // errors the integration reports are added as warnings.
                                    case "BoltGetStatusOfPersonalTrainingItems":
                                        var integration = new Drarator.FlexibleFormz.Integrations.Bolt.Init();
                                        integration.GetPersonalAllocationsStatus(command.Parameters["@FilterGreaterEqualsLastModified"].Value.ToString(), command.Parameters["@FilterStatus"].Value.ToString());
                                        if (integration.Error)
                                            _errorOutputs.AddRange(integration.ErrorMessage);
                                        break;
                                    // The Bolt cases each build a fresh Init, hand it the
                                    // procedure's output text and copy its error messages into the
                                    // warnings when Error is set.
                                    case "BoltCreateUsers":
                                        var boltUsers = new Drarator.FlexibleFormz.Integrations.Bolt.Init();
                                        boltUsers.CreateUsers(command.Parameters[control.SpParameter].Value.ToString(), false);
                                        if (boltUsers.Error)
                                            _errorOutputs.AddRange(boltUsers.ErrorMessage);
                                        break;
                                    case "BoltUpdateUsers":
                                        var boltUpdateUsers = new Drarator.FlexibleFormz.Integrations.Bolt.Init();
                                        boltUpdateUsers.UpdateUsers(command.Parameters[control.SpParameter].Value.ToString());
                                        if (boltUpdateUsers.Error)
                                            _errorOutputs.AddRange(boltUpdateUsers.ErrorMessage);
                                        break;
                                    case "BoltPersonalTrainingItemsAutomation":
                                        var boltPersonalTrainingItemsAutomation = new Drarator.FlexibleFormz.Integrations.Bolt.Init();
                                        // This automation runs with a null argument and reads no
                                        // output parameter.
                                        boltPersonalTrainingItemsAutomation.CreateUpdatePersonalAllocations(null);
                                        if (boltPersonalTrainingItemsAutomation.Error)
                                            _errorOutputs.AddRange(boltPersonalTrainingItemsAutomation.ErrorMessage);
                                        break;
                                    case "BoltCreateOrganisationalUnits":
                                        var boltOrg = new Drarator.FlexibleFormz.Integrations.Bolt.Init();
                                        boltOrg.CreateOrganisation(command.Parameters[control.SpParameter].Value.ToString(), false);
                                        if (boltOrg.Error)
                                            _errorOutputs.AddRange(boltOrg.ErrorMessage);
                                        break;
                                    case "BoltUpdateOrganisationalUnits":
                                        var boltUpdateOrg = new Drarator.FlexibleFormz.Integrations.Bolt.Init();
                                        boltUpdateOrg.UpdateOrganisation(command.Parameters[control.SpParameter].Value.ToString());
                                        if (boltUpdateOrg.Error)
                                            _errorOutputs.AddRange(boltUpdateOrg.ErrorMessage);
                                        break;
                                    case "SetPageIsValidToTrueOrFalse":
                                        // An empty output skips the control. Otherwise the value
                                        // is written into the form iPart's hidden IsValid text
                                        // box, found by either of two UniqueID markers.
                                        if (String.IsNullOrEmpty(command.Parameters[control.SpParameter].Value.ToString()))
                                        {
                                            // continue inside the switch moves straight to the
                                            // next control of the while loop, skipping the rest of
                                            // this case.
                                            continue;
                                        }
                                        var textBoxCheck = ControlUtilities.FindDescendants<TextBox>(Page).FirstOrDefault(t => t.UniqueID.Contains("Asi_Web_iParts_FormDisplay_IsValid") || t.UniqueID.Contains("Asi_Web_iParts_Form_FormDisplay_IsValid"));
                                        textBoxCheck.Text = command.Parameters[control.SpParameter].Value.ToString();
                                        break;
                                    case "AddPartiesToRoles":
                                        // The following cases pass the procedure's output text
                                        // unchanged to the matching helper, which carries out the
                                        // action.
                                        AddRolesToParties(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "RemovePartiesFromRoles":
                                        RemoveRolesFromParties(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "HeaderAddContent":
                                        AddContentToHead(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "iBoGiftTransaction":
                                        IboCreateGiftTransaction(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "iBoCreateBatch":
                                        IboCreateBatch(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "GetPassword":
                                        // The result of GetPasswordByUsername for the returned
                                        // user name is kept in session under "WebToolzPassword".
                                        Session["WebToolzPassword"] = GetPasswordByUsername(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "IntelliSoftwareSms":
                                        IntelliSoftwareSms(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "GoCardlessSetupPaymentsInBulk":
                                        using (Drarator.FlexibleFormz.Integrations.GoCardlessZ.Init init = new Drarator.FlexibleFormz.Integrations.GoCardlessZ.Init())
                                        {
                                            // SetupPaymentsInBulk returns a list of messages, all
                                            // added to the warnings.
                                            _errorOutputs.AddRange(init.SetupPaymentsInBulk(command.Parameters[control.SpParameter].Value.ToString()));
                                        }
                                        break;
                                    case "SagePayServerIntegration":
                                        // Sets the thread culture to en-GB before the SagePay
                                        // call, then checks the SagePay license key; without a
                                        // valid license only the message is recorded.
                                        Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
                                        Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-GB");
                                        cs = CheckDraratorLicense("Beltalia.WebToolz.SagePay");
                                        if (cs.Valid)
                                            SagePayFormIntegrations(command.Parameters[control.SpParameter].Value.ToString());
                                        else
                                            _errorOutputs.Add(cs.ErrorMessage);
                                        break;
                                    case "SagePayVoidPayment":
                                        cs = CheckDraratorLicense("Beltalia.WebToolz.SagePay");
                                        if (cs.Valid)
                                            SagePayVoidingTransaction(command.Parameters[control.SpParameter].Value.ToString());
                                        else
                                            _errorOutputs.Add(cs.ErrorMessage);
                                        break;
                                    case "SagePayDirectMethod":
                                        cs = CheckDraratorLicense("Beltalia.WebToolz.SagePay");
                                        if (cs.Valid)
                                            OpayoDirectIntegrations(command.Parameters[control.SpParameter].Value.ToString());
                                        else
                                            _errorOutputs.Add(cs.ErrorMessage);
                                        break;
                                    case "CookieSet":
                                        // Builds a cookie named by Label, HttpOnly when Required
                                        // is set. The output has the form "a;1,b;2" optionally
                                        // followed by '|' and an expiry date; text after the pipe
                                        // that DateTime.TryParse accepts becomes Expires.
                                        System.Web.HttpCookie WebToolzCookie = new System.Web.HttpCookie(control.Label);
                                        WebToolzCookie.HttpOnly = control.Required;
                                        string[] cookieSettings = command.Parameters[control.SpParameter].Value.ToString().Split('|');
                                        if (cookieSettings.Length > 1)
                                        {
                                            DateTime expireDate;
                                            if (DateTime.TryParse(cookieSettings[1], out expireDate))
                                                WebToolzCookie.Expires = expireDate;
                                        }

                                        // Each comma item of at least two characters is split on
                                        // ';' into key and value, so "a;1,b;2" adds a=1 and b=2.
                                        // Shorter items, such as the empty item from a trailing
                                        // comma, are skipped.
                                        var postbackCols = cookieSettings[0].Split(',');
                                        for (int iPostbackColIdx = 0; iPostbackColIdx < postbackCols.Length; iPostbackColIdx++)
                                        {
                                            var postbackCol = postbackCols[iPostbackColIdx];

                                            if(postbackCol.Length > 1)
                                            {
                                                var kv = postbackCol.Split(';');
                                                WebToolzCookie.Values.Add(kv[0], kv[1]);
                                            }
                                        }

                                        Response.Cookies.Add(WebToolzCookie);
                                        break;
                                    case "EventRegistration":
                                        RegisterForAnEvent(control, command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "DeletePartyById":
                                        DeletePartyById(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "MailChimpBatchProcessing":
                                        MailChimpBatchProcessing(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "MailChimpBatchStatus":
                                        MailChimpBatchStatus(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "MailChimpSetupCampaign":
                                        MailChimpCreateCampaign(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "MailChimpUpdateContentOfCampaign":
                                        MailChimpUpdateContentInCampaign(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "GoCardlessInitiateMandateRedirectFlow":
                                        GoCardlessInitiateMandateRedirectFlow(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "D2LSingleSignOn":
                                        D2LSingleSignOn(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "D2LEnrollRegistrant":
                                        D2LEnrollRegistrant(command.Parameters[control.SpParameter].Value.ToString(), control.ReadOnly, storedProc);
                                        break;
                                    case "D2LGetAwards":
                                        D2LGetAwards(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "D2LGetAwardsByUserIdAndCourseId":
                                        D2LGetAwardByCourseUserId(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "D2LGetGradeByUserIdAndCourseId":
                                        D2LGetGrade(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "D2LGetGrades":
                                        D2LGetGrades(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "CreatePdfFromHtml":
                                        PdfFromHtml(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "QrCodeGenerator":
                                        QrCoder(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "GoogleMaps":
                                        GoogleMaps(control, command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "ExportToCsvFromIqa":
                                        // An empty query path skips the CSV export.
                                        string iqaQuery = command.Parameters[control.SpParameter].Value.ToString();
                                        if (!string.IsNullOrEmpty(iqaQuery))
                                            IqaQueryToCsv(iqaQuery);
                                        break;
                                    case "SetOnBehalfOfContact":
                                        SetOnBehalfOfContact(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "RestSetHttpStatusCode":

                                        // Empty output means 200. An all-digit value such as "404"
                                        // becomes the status code, while anything else, such as
                                        // "4o4", ends the request as 500 through EndRequest.
                                        string responseStatusCode = command.Parameters[control.SpParameter].Value.ToString();
                                        if (String.IsNullOrEmpty(responseStatusCode))
                                            responseStatusCode = "200";
                                        if (Regex.IsMatch(responseStatusCode, @"^\d+$"))
                                            HttpContext.Current.Response.StatusCode = int.Parse(responseStatusCode);
                                        else
                                            EndRequest(HttpStatusCode.InternalServerError);
                                        break;
                                    case "RestOutput":
                                        // Replaces whatever the page had written with the
                                        // procedure's output. The content type comes from
                                        // control.Values and defaults to application/json.
                                        HttpContext.Current.Response.ClearContent();
                                        HttpContext.Current.Response.ContentType = (String.IsNullOrEmpty(control.Values) ? "application/json" : control.Values);

                                        string output = String.Empty;

                                        // When any warning was collected, the output is a small
                                        // JSON error object instead. Two warnings "A" and "B" give
                                        // { "Error" : "A. B" }.
                                        if (_errorOutputs.Count > 0)
                                            output = "{ \"Error\" : \"" + String.Join(". ", _errorOutputs) + "\" }";
                                        else
                                        {
                                            output = command.Parameters[control.SpParameter].Value.ToString();
                                            // Placeholders are filled from values that earlier
                                            // registration, person and organisation steps left in
                                            // session. Missing session values replace the
                                            // placeholder with nothing.
                                            output = output.Replace("{OrderIdEventRegistration}", Session["Beltalia.WebToolz.EventOrderId"]?.ToString());
                                            output = output.Replace("{PersonId}", Session["Beltalia.WebToolz.PartyId"]?.ToString());
                                            output = output.Replace("{OrgId}", Session["Beltalia.WebToolz.OrganizationPartyId"]?.ToString());
                                        }

                                        try
                                        {
                                            HttpContext.Current.Response.Write(output);
                                        }
                                        catch(Exception ex)
                                        {
                                        }
                                        finally
                                        {
                                            try
                                            {
                                                // Response.End raises ThreadAbortException to stop
                                                // the page, which is caught here. CompleteRequest in
                                                // the finally block then skips the remaining
                                                // pipeline events.
                                                HttpContext.Current.Response.End();
                                            }
                                            catch(ThreadAbortException taex)
                                            {
                                                //Expected
                                            }
                                            catch(Exception ex)
                                            {
                                            }
                                            finally
                                            {
                                                HttpContext.Current.ApplicationInstance.CompleteRequest();
                                            }
                                        }
                                        break;
                                    case "DiscountCodeAdd":
                                        AddDiscountCodePercentAmount(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "DiscountCodeRemove":
                                        RemoveDiscountCode(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "CartAddDiscountCoupon":
                                    case "CartRemoveDiscountCoupon":
                                        // Both coupon cases share this code; an empty code skips
                                        // the control.
                                        string couponCode = command.Parameters[control.SpParameter].Value.ToString();
                                        if (String.IsNullOrEmpty(couponCode))
                                        {
                                            continue;
                                        }
                                        CartManager cMgrDiscount = new CartManager(new EntityManager(), Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                                        // The coupon is changed only when the cart has at least
                                        // one order line. Pricing is created when absent so that
                                        // DiscountCodes can be set.
                                        if (cMgrDiscount != null && cMgrDiscount.Cart != null && cMgrDiscount.Cart.ComboOrder != null && cMgrDiscount.Cart.ComboOrder.Order != null && cMgrDiscount.Cart.ComboOrder.Order.Lines != null && cMgrDiscount.Cart.ComboOrder.Order.Lines.Count != 0)
                                        {
                                            if (cMgrDiscount.Cart.ComboOrder.Order.Pricing == null)
                                            {
                                                cMgrDiscount.Cart.ComboOrder.Order.Pricing = new OrderPricingInformationData();
                                            }

                                            // Removal clears the code only when it equals the
                                            // current one, ignoring case. Adding replaces any
                                            // existing code, and the cart is saved in either case.
                                            if (control.Type.Equals("CartRemoveDiscountCoupon") && couponCode.Equals(cMgrDiscount.Cart.ComboOrder.Order.Pricing.DiscountCodes, StringComparison.InvariantCultureIgnoreCase))
                                                cMgrDiscount.Cart.ComboOrder.Order.Pricing.DiscountCodes = string.Empty;
                                            else if (control.Type.Equals("CartAddDiscountCoupon"))
                                                cMgrDiscount.Cart.ComboOrder.Order.Pricing.DiscountCodes = couponCode;
                                            cMgrDiscount.SaveCart();
                                        }
                                        break;
                                    case "CartAddProductToCart":
                                        // Comma-separated item codes, each optionally followed by
                                        // ';' and a price. An empty value skips the control.
                                        string productCode = command.Parameters[control.SpParameter].Value.ToString();
                                        if (String.IsNullOrEmpty(productCode))
                                        {
                                            continue;
                                        }

                                        // Unlike the other cart cases, this manager is built with
                                        // EntityManager("manager").
                                        CartManager cMgrAddProduct = new CartManager(new EntityManager("manager"), Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                                        if (cMgrAddProduct != null && cMgrAddProduct.Cart != null && cMgrAddProduct.Cart.ComboOrder != null && cMgrAddProduct.Cart.ComboOrder.Order != null && cMgrAddProduct.Cart.ComboOrder.Order.Lines != null)
                                        {
                                            String[] products = productCode.Split(',');
                                            for (int i = 0; i < products.Length; i++) 
                                            {
                                                String product = products[i];
                                                string itemCode = product;
                                                
                                                decimal priceOverride = 0;
                                                //Commas are used as thousands separators in the EU, so a price override is separated by a semicolon
                                                if (product.Contains(";"))
                                                {
                                                    string[] productNew = product.Split(';');
                                                    itemCode = productNew[0];
                                                    priceOverride = decimal.Parse(productNew[1], System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture);

                                                }
                                                // Lines is changed inside the loop, so later items
                                                // see lines added earlier. "ABC,DEF;12.50,ABC" on an
                                                // empty cart adds ABC with quantity 1, then DEF at
                                                // 12.50, then raises ABC to 2. A price override is
                                                // not applied to an item already in the cart.
                                                if (cMgrAddProduct.Cart.ComboOrder.Order.Lines.Any(ol => ol.Item.ItemCode.Equals(itemCode)))
                                                {
                                                    var productMatches = cMgrAddProduct.Cart.ComboOrder.Order.Lines.Where(ol => ol.Item.ItemCode.Equals(itemCode));
                                                    foreach (var productMatch in productMatches)
                                                        productMatch.QuantityOrdered = new QuantityData(productMatch.QuantityOrdered.Value.Amount + 1);
                                                }
                                                else if (priceOverride == 0)
                                                {
                                                    OrderLineData cartLine = new OrderLineData();
                                                    cartLine.Item = new ItemSummaryData { ItemCode = itemCode };
                                                    cartLine.QuantityOrdered = new QuantityData(1);
                                                    cartLine.OrderLineId = Guid.NewGuid().ToString();
                                                    // The new line number is one past the current count,
                                                    // so lines added in order get consecutive numbers.
                                                    cartLine.LineNumber = cMgrAddProduct.Cart.ComboOrder.Order.Lines.Count + 1;
                                                    cMgrAddProduct.Cart.ComboOrder.Order.Lines.Add(cartLine);
                                                }
                                                else
                                                {
                                                    OrderLineData cartLine = new OrderLineData();
                                                    cartLine.Item = new ItemSummaryData { ItemCode = itemCode };
                                                    cartLine.QuantityOrdered = new QuantityData(1);
                                                    cartLine.OrderLineId = Guid.NewGuid().ToString();
                                                    cartLine.LineNumber = cMgrAddProduct.Cart.ComboOrder.Order.Lines.Count + 1;
                                                    cartLine.IsUnitPriceOverridden = true;
                                                    // The overriding price uses the cart's currency and
                                                    // is marked with IsUnitPriceOverridden.
                                                    cartLine.UnitPrice = new MonetaryAmountData(priceOverride, cMgrAddProduct.Cart.ComboOrder.Currency);
                                                    cMgrAddProduct.Cart.ComboOrder.Order.Lines.Add(cartLine);
                                                }
                                            }
                                            
                                            // The cart is saved once, after all items. Validation
                                            // errors become one warning joined with <br>.
                                            ValidateResultsData<CartData> product_resultData = cMgrAddProduct.SaveCart();
                                            if (!product_resultData.IsValid)
                                            {
                                                _errorOutputs.Add(String.Format("Add products to cart control: {0}", string.Join("<br>", product_resultData.ValidationResults.Errors)));
                                            }
                                        }
                                        break;
                                    case "CartPayOff":
                                        CartPayOff(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "CartRemoveItems":
                                        string productToRemove = command.Parameters[control.SpParameter].Value.ToString();
                                        CartManager cMgrRemove = new CartManager(new EntityManager(), Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                                        if (cMgrRemove != null && cMgrRemove.Cart != null && cMgrRemove.Cart.ComboOrder != null && cMgrRemove.Cart.ComboOrder.Order != null && cMgrRemove.Cart.ComboOrder.Order.Lines != null)
                                        {
                                            // Each comma-separated code removes the first line
                                            // with that item code, then the cart is saved once.
                                            foreach (string product in productToRemove.Split(','))
                                            {
                                                cMgrRemove.Cart.ComboOrder.Order.Lines.Remove(cMgrRemove.Cart.ComboOrder.Order.Lines.FirstOrDefault(p => p.Item.ItemCode == product));
                                            }

                                            ValidateResultsData<CartData> cr_resultData = cMgrRemove.SaveCart();
                                            if (!cr_resultData.IsValid)
                                            {
                                                _errorOutputs.Add(String.Format("Add products to cart control: {0}", cr_resultData.ValidationResults));
                                            }
                                        }
                                        break;
                                    case "DocuSign":
                                        // The DocuSign and person or organisation cases skip empty
                                        // outputs and strip characters invalid in XML before
                                        // handing the text on.
                                        if (String.IsNullOrEmpty(command.Parameters[control.SpParameter].Value.ToString()))
                                        {
                                            continue;
                                        }
                                        DocuSignPostProcessing(control, command.Parameters[control.SpParameter].Value.ToString().ToValidXmlCharactersString());
                                        break;
                                    case "DocuSignDocumentDownload":
                                        if (String.IsNullOrEmpty(command.Parameters[control.SpParameter].Value.ToString()))
                                        {
                                            continue;
                                        }

                                        DocuSignDocumentDownload(control, command.Parameters[control.SpParameter].Value.ToString().ToValidXmlCharactersString());
                                        break;
                                    case "Add new Organisation":
                                        if (String.IsNullOrEmpty(command.Parameters[control.SpParameter].Value.ToString()))
                                        {
                                            continue;
                                        }
                                        AddNewOrganisation(command.Parameters[control.SpParameter].Value.ToString().ToValidXmlCharactersString());
                                        break;
                                    case "AddNewPerson":
                                        if (String.IsNullOrEmpty(command.Parameters[control.SpParameter].Value.ToString()))
                                        {
                                            continue;
                                        }
                                        AddNewPerson(command.Parameters[control.SpParameter].Value.ToString().ToValidXmlCharactersString(), control);
                                        break;
                                    case "UpdatePersonById":
                                        if (String.IsNullOrEmpty(command.Parameters[control.SpParameter].Value.ToString()))
                                        {
                                            continue;
                                        }
                                        UpdatePersonById(command.Parameters[control.SpParameter].Value.ToString().ToValidXmlCharactersString());
                                        break;
                                    case "CreateContentPage":
                                        // The output is XML listing content pages. Each
                                        // ContentPage names publishname, template, folder and
                                        // title, carries contentitem elements with containername
                                        // and content attributes, and has tag elements with a
                                        // tagkey attribute.
                                        string returnvalues = command.Parameters[control.SpParameter].Value.ToString().ToValidXmlCharactersString();
                                        XDocument doc = new XDocument();
                                        try
                                        {
                                            doc = XDocument.Parse(returnvalues);
                                        }
                                        catch (Exception docCreatePageError)
                                        {
                                            // Unparseable XML records a warning and moves to the
                                            // next control without creating any page.
                                            _errorOutputs.Add("Bulk Create/Migrate Content Pages XML: " + docCreatePageError.Message);
                                            continue;
                                        }
                                        using (Asi.Data.DataServer dataServer = new Asi.Data.DataServer())
                                        {
                                            foreach (XElement pageXml in doc.Descendants("ContentPage"))
                                            {
                                                // Each page is built from a copy of its template
                                                // document and then copied into the named folder.
                                                string publishName = pageXml.Descendants("publishname").FirstOrDefault().Value;
                                                string publishurl = pageXml.Descendants("template").FirstOrDefault().Value;
                                                string targetFolder = pageXml.Descendants("folder").FirstOrDefault().Value;
                                                Asi.Business.Common.Document publishDoc = Asi.Business.Common.DocumentController.Document(publishurl);
                                                if (publishDoc == null)
                                                {
                                                    _errorOutputs.Add("Template " + publishurl + " could not be loaded.");
                                                    // A template or folder that cannot be loaded records
                                                    // a warning and stops this loop, so later pages in
                                                    // the same XML are not created.
                                                    break;
                                                }
                                                ContentFolder publishFolder = ContentFolder.GetFromDocument(Asi.Business.Common.DocumentController.Document(pageXml.Descendants("folder").FirstOrDefault().Value));
                                                if (publishFolder == null)
                                                {
                                                    _errorOutputs.Add("Folder " + pageXml.Descendants("folder").FirstOrDefault().Value + " could not be loaded.");
                                                    break;
                                                }
                                                Asi.Business.Common.Document publishDocCopy = publishDoc.GetCopy();
                                                Asi.Business.ContentManagement.Content siteContent = Asi.Business.ContentManagement.Content.GetFromDocument(publishDocCopy);
                                                publishDocCopy.Name = publishName;
                                                siteContent.Title = pageXml.Descendants("title").FirstOrDefault().Value;
                                                ContentItemCollection items = siteContent.Items;
                                                // Each HTML content item gets the body whose
                                                // containername matches its container; items with no
                                                // match are emptied.
                                                foreach (ContentHtml ci in items)
                                                {
                                                    string ciElement = pageXml.Descendants("contentitem").Where(p => p.Attribute("containername").Value == ci.ContainerName)?.FirstOrDefault()?.Attribute("content")?.Value;
                                                    ci.Body = ciElement ?? String.Empty;
                                                    ci.Execute();
                                                    ci.Save();
                                                }
                                                siteContent.Items = items;
                                                siteContent.UpdateDocument();
                                                // The copy is made a normal, non-system document
                                                // with no document code before it is committed and
                                                // saved.
                                                publishDocCopy.IsSystem = false;
                                                publishDocCopy.DocumentCode = string.Empty;
                                                publishDocCopy.Commit(true);
                                                publishDocCopy.Save();
                                                // Tags are added once per distinct tagkey against
                                                // the new document version, then committed together.
                                                using (Asi.Business.BusinessController bc = Asi.Business.BusinessController.NewBusinessController(base.Container, "UniformTag"))
                                                {
                                                    List<string> tags = new List<string>();
                                                    foreach (XElement tag in pageXml.Descendants("tag"))
                                                    {
                                                        if (!tags.Any(p => p == tag.Attribute("tagkey").Value))
                                                        {
                                                            tags.Add(tag.Attribute("tagkey").Value);
                                                            bc.Add(new object[]
                                                            {
                                    Guid.Parse(tag.Attribute("tagkey").Value),
                                    publishDocCopy.DocumentVersionKey
                                                            });
                                                        }
                                                    }
                                                    bc.Commit();
                                                }
                                                Asi.Business.Common.DocumentSystem.CopyDocument(publishDocCopy.DocumentKey, publishFolder.HierarchyKey, dataServer, publishName);
                                            }
                                        }
                                        break;
                                    case "PostBatch":
                                        // Logs in through the "Manager" web login and closes each
                                        // open batch whose number equals the returned text.
                                        CContactUser managerUser = CContactUser.LoginByWebLogin("Manager");
                                        CBatch[] batches = CBatch.GetBatches(managerUser, BatchPostingStatus.Open);
                                        for (int i = 0; i < batches.Length; i++)
                                        {
                                            CBatch batch = batches[i];
                                            if (batch.BatchNumber.Equals(command.Parameters[control.SpParameter].Value.ToString()))
                                            {
                                                batch.PostingStatus = BatchPostingStatus.Closed;
                                                batch.Save();
                                            }
                                        }
                                        break;
                                    case "EmptyCart":
                                        // The output names whose cart to empty; an empty value
                                        // skips the control, and a cart that is already empty is
                                        // left alone.
                                        string cartOwnerId = command.Parameters[control.SpParameter].Value.ToString();

                                        if (String.IsNullOrEmpty(cartOwnerId))
                                        {
                                            continue;
                                        }

                                        CartManager cmc = new CartManager(new EntityManager(), cartOwnerId);
                                        if (cmc != null && !cmc.CartIsEmpty)
                                            cmc.DeleteCart();
                                        break;
                                    case "DeleteKeysFromCacheBySearchString":
                                        DeleteKeysFromCacheBySearchString(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "CanvasCreateUsers":
                                        CanvasCreateUser(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "CanvasEnrollStudentsIntoCourseSection":
                                        CanvasEnrollStudents(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "CanvasGetQuizzesByCourses":
                                        CanvasGetQuizzesByCourseSisID(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "CanvasGetSubmissionsByQuizzes":
                                        CanvasGetSubmissionsByCourseSisIdAndQuizzes(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "AdobeConnectAddUsers":
                                        // The procedure supplies the users XML, the service URL
                                        // and the admin login. The URL is joined straight to
                                        // "api/xml", so it has to end with a slash.
                                        string addUsersAdobeConnectUsersXml = command.Parameters["@UsersAsXml"].Value.ToString();
                                        string addUsersAdobeConnectUrl = command.Parameters["@AdobeConnectUrl"].Value.ToString();
                                        string addUsersAdobeConnectUser = command.Parameters["@AdobeConnectUser"].Value.ToString();
                                        string addUsersAdobeConnectPassword = command.Parameters["@AdobeConnectPassword"].Value.ToString();

                                        // Results are shown as an HTML table in the StyledLabel
                                        // that shares this control's Guid.
                                        StyledLabel addUsersAdobeConnectOutput = LicScreen.FindDescendants<StyledLabel>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        addUsersAdobeConnectOutput.Text = "<table class=\"Zen\"><tr><th>iMIS ID</th><th>User Id in Adobe Connect</th><th>Status</th></tr>";

                                        // One cookie container is shared by the login and every
                                        // later call, so they run in the session created by login.
                                        System.Net.CookieContainer adobeConnectAddUsersHttpCookies = new System.Net.CookieContainer();

                                        //Login as manager
                                        var adobeConnectAddUsersClient = new RestClient(addUsersAdobeConnectUrl + "api/xml?action=login&login=" + HttpUtility.UrlEncode(addUsersAdobeConnectUser) + "&password=" + HttpUtility.UrlEncode(addUsersAdobeConnectPassword));
                                        adobeConnectAddUsersClient.CookieContainer = adobeConnectAddUsersHttpCookies;
                                        var adobeConnectAddUsersRequest = new RestRequest(Method.GET);
                                        adobeConnectAddUsersRequest.AddHeader("cache-control", "no-cache");
                                        IRestResponse adobeConnectResponse = adobeConnectAddUsersClient.Execute(adobeConnectAddUsersRequest);

                                        // Empty users XML shows "No users to create selected." and
                                        // makes no further calls.
                                        if (!string.IsNullOrEmpty(addUsersAdobeConnectUsersXml))
                                        {
                                            XDocument adobeConnectUsers = new XDocument();
                                            try
                                            {
                                                // When parsing fails an error row is written and the
                                                // empty document is kept, so the loop below finds no
                                                // users.
                                                adobeConnectUsers = XDocument.Parse(addUsersAdobeConnectUsersXml);
                                            }
                                            catch (Exception adobeUsersError)
                                            {
                                                addUsersAdobeConnectOutput.Text += "<tr><td>Error (Users XML)</td><td>" + HttpUtility.HtmlEncode(addUsersAdobeConnectUsersXml) + "</td><td>" + HttpUtility.HtmlEncode(adobeUsersError.Message) + "</td></tr>";
                                            }
                                            
                                            // Each User element needs Email, FirstName, LastName,
                                            // Login, Password and ID. One principal-update call
                                            // per user creates the account and asks the service to
                                            // send the user an email.
                                            foreach (XElement adobeUser in adobeConnectUsers.Descendants("User"))
                                            {
                                                //create Adobe Connect User
                                                adobeConnectAddUsersClient = new RestClient(addUsersAdobeConnectUrl + "api/xml?action=principal-update&email=" + HttpUtility.UrlEncode(adobeUser.Element("Email").Value) + "&first-name=" + HttpUtility.UrlEncode(adobeUser.Element("FirstName").Value) + "&last-name=" + HttpUtility.UrlEncode(adobeUser.Element("LastName").Value) + "&login=" + HttpUtility.UrlEncode(adobeUser.Element("Login").Value) + "&password=" + HttpUtility.UrlEncode(adobeUser.Element("Password").Value) + "&send-email=1&type=user&has-children=0");
                                                adobeConnectAddUsersClient.CookieContainer = adobeConnectAddUsersHttpCookies;
                                                adobeConnectAddUsersRequest = new RestRequest(Method.GET);
                                                adobeConnectAddUsersRequest.AddHeader("cache-control", "no-cache");
                                                adobeConnectResponse = adobeConnectAddUsersClient.Execute(adobeConnectAddUsersRequest);
                                                string adobeConnectUserId = string.Empty;

                                                XDocument addUserResponseXml = new XDocument();
                                                try
                                                {
                                                    // The response must be XML with a status code. On
                                                    // "ok" the principal-id is saved with the user's
                                                    // details in Adobe_Connect_Users through the open
                                                    // connection.
                                                    addUserResponseXml = XDocument.Parse(adobeConnectResponse.Content);
                                                    string status = addUserResponseXml.Descendants("status").FirstOrDefault().Attribute("code").Value;

                                                    if (status.Equals("ok"))
                                                    {
                                                        adobeConnectUserId = addUserResponseXml.Descendants("principal").FirstOrDefault().Attribute("principal-id").Value;
                                                        //can execute the following even if it exists to updated new data
                                                        SqlCommand adobeUserCommand = new SqlCommand();
                                                        adobeUserCommand.Connection = Connection;
                                                        adobeUserCommand.CommandText = @"INSERT INTO Adobe_Connect_Users ( ID, UserName, Email, UserId, Password ) VALUES ( @ID, @UserName, @Email, @UserID, @Password )";
                                                        adobeUserCommand.CommandType = CommandType.Text;

                                                        using (adobeUserCommand)
                                                        {
                                                            adobeUserCommand.Parameters.AddWithValue("@ID", adobeUser.Element("ID").Value);
                                                            adobeUserCommand.Parameters.AddWithValue("@UserName", adobeUser.Element("Login").Value);
                                                            adobeUserCommand.Parameters.AddWithValue("@UserID", adobeConnectUserId);
                                                            adobeUserCommand.Parameters.AddWithValue("@Email", adobeUser.Element("Email").Value);
                                                            adobeUserCommand.Parameters.AddWithValue("@Password", adobeUser.Element("Password").Value);
                                                            adobeUserCommand.ExecuteNonQuery();
                                                        }
                                                    }

                                                    // One table row per user shows the ID, the Adobe
                                                    // Connect user id and the returned status, all
                                                    // HTML-encoded.
                                                    addUsersAdobeConnectOutput.Text += "<tr><td>" + HttpUtility.HtmlEncode(adobeUser.Element("ID").Value) + "</td><td>" + HttpUtility.HtmlEncode(adobeConnectUserId) + "</td><td>" + HttpUtility.HtmlEncode(status) + "</td></tr>";
                                                }
                                                catch (Exception adobeUserCreateError)
                                                {
                                                    // A reply that cannot be parsed gives an "undefined"
                                                    // status row plus a row with the HTTP status code
                                                    // and the message.
                                                    addUsersAdobeConnectOutput.Text += "<tr><td>" + HttpUtility.HtmlEncode(adobeUser.Element("ID").Value) + "</td><td>" + HttpUtility.HtmlEncode(adobeConnectUserId) + "</td><td>undefined</td></tr>";
                                                    addUsersAdobeConnectOutput.Text += string.Format("<tr><td>Error (Adobe Response)</td><td>{0}</td><td>{1}</td></tr>", adobeConnectResponse.StatusCode, HttpUtility.HtmlEncode(adobeUserCreateError.Message));
                                                }
                                            }

                                            addUsersAdobeConnectOutput.Text += "</table>";
                                        }
                                        else
                                            addUsersAdobeConnectOutput.Text = "No users to create selected.";
                                        break;
                                    case "AdobeConnectAddUsersToSeminar":
                                        string addUsersSeminarAdobeConnectUsersXml = command.Parameters["@UsersAsXml"].Value.ToString();
                                        string addUsersSeminarAdobeConnectUrl = command.Parameters["@AdobeConnectUrl"].Value.ToString();
                                        string addUsersSeminarAdobeConnectUser = command.Parameters["@AdobeConnectUser"].Value.ToString();
                                        string addUsersSeminarAdobeConnectPassword = command.Parameters["@AdobeConnectPassword"].Value.ToString();
                                        string addUsersSeminarEventCode = command.Parameters["@EventCode"].Value.ToString();

                                        StyledLabel addUsersSeminarAdobeConnectOutput = LicScreen.FindDescendants<StyledLabel>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        addUsersSeminarAdobeConnectOutput.Text = "<table class=\"Zen\"><tr><th>iMIS ID</th><th>Webinar</th><th>Status</th></tr>";

                                        System.Net.CookieContainer adobeConnectAddUsersSeminarHttpCookies = new System.Net.CookieContainer();

                                        //Login as manager
                                        var login = new RestClient(addUsersSeminarAdobeConnectUrl + "api/xml?action=login&login=" + HttpUtility.UrlEncode(addUsersSeminarAdobeConnectUser) + "&password=" + HttpUtility.UrlEncode(addUsersSeminarAdobeConnectPassword));
                                        login.CookieContainer = adobeConnectAddUsersSeminarHttpCookies;
                                        var restRequest = new RestRequest(Method.GET);
                                        restRequest.AddHeader("cache-control", "no-cache");
                                        IRestResponse adobeConnectAddUsersSeminarLoginResponse = login.Execute(restRequest);

                                        //HTTP requests on the same session - warning Adobe does not clear sessions correctly
                                        var client = new RestClient(addUsersSeminarAdobeConnectUrl + "api/xml?action=sco-by-url&url-path=" + addUsersSeminarEventCode);
                                        client.CookieContainer = adobeConnectAddUsersSeminarHttpCookies;
                                        var request = new RestRequest(Method.GET);
                                        request.AddHeader("cache-control", "no-cache");
                                        IRestResponse adobeConnectAddUsersSeminarGetCourseResponse = client.Execute(request);

                                        XDocument webinarLookupResponseXml = XDocument.Parse(adobeConnectAddUsersSeminarGetCourseResponse.Content);
                                        string webinarLookupStatus = webinarLookupResponseXml.Descendants("status").FirstOrDefault().Attribute("code").Value;

                                        if (webinarLookupStatus.Equals("ok"))
                                        {
                                            string webinarSco = webinarLookupResponseXml.Descendants("sco").FirstOrDefault().Attribute("sco-id").Value;

                                            if (!string.IsNullOrEmpty(addUsersSeminarAdobeConnectUsersXml))
                                            {
                                                XDocument adobeConnectUsers = XDocument.Parse(addUsersSeminarAdobeConnectUsersXml);

                                                // Each User element must carry UserId, the existing
                                                // Adobe Connect principal, and ID. Each user is
                                                // given view permission on the webinar found above.
                                                foreach (XElement adobeUser in adobeConnectUsers.Descendants("User"))
                                                {
                                                    //give the Adobe Connect user view permission on the webinar
                                                    client = new RestClient(addUsersSeminarAdobeConnectUrl + "api/xml?action=permissions-update&acl-id=" + webinarSco + "&principal-id=" + adobeUser.Element("UserId").Value + "&permission-id=view");
                                                    client.CookieContainer = adobeConnectAddUsersSeminarHttpCookies;
                                                    request = new RestRequest(Method.GET);
                                                    request.AddHeader("cache-control", "no-cache");
                                                    IRestResponse permissionResponse = client.Execute(request);
                                                    string adobeConnectUserId = string.Empty;

                                                    XDocument permissionResponseXml = XDocument.Parse(permissionResponse.Content);
                                                    string status = permissionResponseXml.Descendants("status").FirstOrDefault().Attribute("code").Value;

                                                    if (status.Equals("ok"))
                                                    {
                                                        //Get the current webinar list reference
                                                        int webinarRegistration = 0;

                                                        // When permission is granted, sp_asi_GetCounter2
                                                        // hands out the next "Adobe_Connect_Registration"
                                                        // number, which becomes the SEQN of the inserted
                                                        // registration row.
                                                        SqlCommand counterCommand = new SqlCommand();
                                                        counterCommand.Connection = Connection;
                                                        counterCommand.CommandType = CommandType.StoredProcedure;
                                                        counterCommand.CommandText = @"sp_asi_GetCounter2";

                                                        using (counterCommand)
                                                        {
                                                            counterCommand.Parameters.AddWithValue("@CounterName", "Adobe_Connect_Registration");
                                                            counterCommand.Parameters.Add("@CounterValue", SqlDbType.Int);
                                                            counterCommand.Parameters["@CounterValue"].Direction = ParameterDirection.Output;
                                                            counterCommand.ExecuteNonQuery();

                                                            webinarRegistration = int.Parse(counterCommand.Parameters["@CounterValue"].Value.ToString());
                                                        }

                                                        //can execute the following even if it exists to updated new data
                                                        SqlCommand registrationCommand = new SqlCommand();
                                                        registrationCommand.Connection = Connection;
                                                        registrationCommand.CommandText = @"INSERT INTO Adobe_Connect_Registration ( ID, SEQN, Webinar ) VALUES ( @ID, @SEQN, @Webinar )";
                                                        registrationCommand.CommandType = CommandType.Text;

                                                        using (registrationCommand)
                                                        {
                                                            registrationCommand.Parameters.AddWithValue("@ID", adobeUser.Element("ID").Value);
                                                            registrationCommand.Parameters.AddWithValue("@SEQN", webinarRegistration);
                                                            registrationCommand.Parameters.AddWithValue("@Webinar", addUsersSeminarEventCode);
                                                            registrationCommand.ExecuteNonQuery();
                                                        }
                                                    }

                                                    addUsersSeminarAdobeConnectOutput.Text += "<tr><td>" + HttpUtility.HtmlEncode(adobeUser.Element("ID").Value) + "</td><td>" + HttpUtility.HtmlEncode(addUsersSeminarEventCode) + "</td><td>" + HttpUtility.HtmlEncode(status) + "</td></tr>";
                                                }

                                                addUsersSeminarAdobeConnectOutput.Text += "</table>";
                                            }
                                            else
                                                addUsersSeminarAdobeConnectOutput.Text = "No users selected.";
                                        }
                                        else
                                            addUsersSeminarAdobeConnectOutput.Text = "Webinar not found.";
                                        break;
                                    case "AutoDownloadFile":
                                        try
                                        {
                                            // Creates the download table on first use, stores the
                                            // returned bytes with name, type and the logged-in
                                            // iMIS ID, then redirects to the file handler.
                                            SqlCommand downloadCommand = new SqlCommand();
                                            downloadCommand.Connection = Connection;
                                            downloadCommand.CommandType = CommandType.Text;
                                            using (SqlCommand download = downloadCommand)
                                            {
                                                download.CommandText = @"
                                            IF (NOT EXISTS (SELECT 1 
                                                                FROM INFORMATION_SCHEMA.TABLES 
                                                                WHERE TABLE_SCHEMA = 'dbo' 
                                                                AND  TABLE_NAME = 'tblZen_WT_FileDownloadByteArray'))
                                            BEGIN
                                                CREATE TABLE [dbo].[tblZen_WT_FileDownloadByteArray](
	                                                [ID] [int] IDENTITY(1,1) NOT NULL,
                                                    [ContentType] varchar(max) NOT NULL,
                                                    [FileName] varchar(max) NOT NULL,
                                                    [ByteArray] varbinary(max) NOT NULL,
	                                                [ImisID] [varchar](10) NOT NULL,
	                                                [Downloaded] [datetime] NOT NULL,
                                                    CONSTRAINT [PK_tblZen_WT_FileDownloadByteArray] PRIMARY KEY CLUSTERED 
                                                (
	                                                [ID] ASC
                                                )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
                                                ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
                                            END
                                        ";
                                                download.ExecuteNonQuery();
                                                download.CommandText = @"
                                            INSERT INTO [dbo].[tblZen_WT_FileDownloadByteArray]
                                                ([ContentType]
                                                ,FileName
                                                ,ByteArray
                                                ,[ImisID]
                                                ,[Downloaded])
                                            VALUES
                                                (
                                                @ContentType
                                                ,@FileName
                                                ,@ByteArray
                                                ,@ID
                                                ,GETDATE()); SELECT SCOPE_IDENTITY();";
                                                download.Parameters.AddWithValue("@ContentType", command.Parameters["@ContentType"].Value.ToString());
                                                download.Parameters.AddWithValue("@FileName", command.Parameters["@Name"].Value.ToString());
                                                download.Parameters.AddWithValue("@ByteArray", (Byte[])command.Parameters["@Bytes"].Value);
                                                download.Parameters.AddWithValue("@ID", Asi.Security.Utility.SecurityHelper.LoggedInImisId);
                                                // SCOPE_IDENTITY returns the new row's ID, which the
                                                // handler URL carries as FileId with
                                                // DownloadType=Byte.
                                                string fileDatabaseId = download.ExecuteScalar().ToString();
                                                // Redirect with false does not end the response, so
                                                // the loop goes on with the remaining controls.
                                                Response.Redirect(BaseUrl + "iParts/Drarator/Flexible Formz/FileDownload.ashx?FileId=" + fileDatabaseId + "&DownloadType=Byte", false);
                                            }
                                        }
                                        catch (Exception downloadFileError)
                                        {
                                            // Any failure while storing or redirecting is only
                                            // recorded as a warning.
                                            _errorOutputs.Add(downloadFileError.Message);
                                        }
                                        break;
                                    case "ReturnMessage":
                                        CCrypto returnMessageCrypto = new CCrypto();
                                        StyledLabel rMessage = LicScreen.FindDescendants<StyledLabel>().First(p => p.UniqueID.Contains(control.ControlId.ToString("N")));
                                        // Optionally decrypts the output, then fills the SagePay
                                        // status placeholders from session values left by the
                                        // direct payment step.
                                        string rValue = (control.DecryptData ? returnMessageCrypto.Decrypt(command.Parameters[control.SpParameter].Value.ToString()) : command.Parameters[control.SpParameter].Value.ToString());
                                        rMessage.Text = rValue.Replace("{SagePayStatus}", Session["Beltalia.WebToolz.SagePay.DirectMethod.Status"]?.ToString()).Replace("{SagePayStatusDetail}", Session["Beltalia.WebToolz.SagePay.DirectMethod.StatusDetail"]?.ToString());
                                        break;
                                    case "JsInsert":
                                        string jsValue = command.Parameters[control.SpParameter].Value.ToString();
                                        // The script key includes the ControlId, so several
                                        // JsInsert controls on one page each register their own
                                        // script, and true wraps it in script tags.
                                        if (!String.IsNullOrEmpty(jsValue))
                                            ScriptManager.RegisterStartupScript(FormToolzUpPanel, Page.GetType(), "JsInsert" + control.ControlId.ToString("N"), jsValue, true);
                                        break;
                                    case "SendEmail":
                                        // Required and ReadOnly are read again to know whether
                                        // @Attachments and @ReplyTo were registered.
                                        // RenderPanelField selects an HTML body and CausesPostback
                                        // sends one email per recipient.
                                        bool useAttachments = control.Required;
                                        bool useReplyTo = control.ReadOnly;
                                        string toList = command.Parameters["@To" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Value.ToString();
                                        string senderList = command.Parameters["@Sender" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Value.ToString();
                                        string replyToList = useReplyTo ? command.Parameters["@ReplyTo" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Value.ToString() : String.Empty;
                                        string carboncopyList = command.Parameters["@CC" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Value.ToString();
                                        string blindcarboncopyList = command.Parameters["@BCC" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Value.ToString();
                                        string attachmentList = useAttachments ? command.Parameters["@Attachments" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Value.ToString() : String.Empty;
                                        string subject = command.Parameters["@Subject" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Value.ToString();
                                        string body = command.Parameters["@Message" + (sendEmailSequence == 0 ? String.Empty : sendEmailSequence.ToString())].Value.ToString();
                                        bool isBodyHtml = control.RenderPanelField;
                                        bool separateEmailsForEachTo = control.CausesPostback;
                                        SendEmail(toList, senderList, replyToList, carboncopyList, blindcarboncopyList, attachmentList, subject, body, isBodyHtml, useAttachments, useReplyTo, separateEmailsForEachTo);
                                        sendEmailSequence++;
                                        break;
                                    case "BulkSendEmails":
                                        SendEmailInBulk(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "Redirect":
                                        // A non-empty output redirects without ending the
                                        // response, so later controls still run.
                                        if (!String.IsNullOrEmpty(command.Parameters[control.SpParameter].Value.ToString()))
                                            Response.Redirect(command.Parameters[control.SpParameter].Value.ToString(), false);
                                        break;
                                    case "ResetPassword":
                                        ChangePassword(command.Parameters["@UserId"].Value.ToString(), command.Parameters["@Password"].Value.ToString());
                                        break;
                                    case "CreateAccount":
                                        CreateAccount(command.Parameters["@Username"].Value.ToString(), command.Parameters["@Password"].Value.ToString(), command.Parameters["@ID"].Value.ToString(), control.Required);
                                        break;
                                    case "CreateAccountsInBulk":
                                        CreateUserAccountsInBulk(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "DeleteUserAccountByUsername":
                                        DeleteUserAccount(command.Parameters[control.SpParameter].Value.ToString(), null);
                                        break;
                                    case "DeleteUserAccountsByUsernameInBulk":
                                        DeleteUserAccountsInBulk(command.Parameters[control.SpParameter].Value.ToString(), control);
                                        break;
                                    case "SaveFileFromBlob":
                                        // The file is handed on only when a blob came back and the
                                        // file name is not empty.
                                        if (command.Parameters["@BlobOut"].Value != DBNull.Value && !String.IsNullOrEmpty(command.Parameters["@FileNameOut"].Value.ToString()))
                                            databaseFileRead(command.Parameters["@FileNameOut"].Value.ToString(), control.UrlParameter, (byte[])command.Parameters["@BlobOut"].Value);
                                        break;
                                    case "ShareFileCreateFolders":
                                        if (!String.IsNullOrEmpty(command.Parameters[control.SpParameter].Value.ToString()))
                                        {
                                            Drarator.FlexibleFormz.Integrations.Sharefile.Sharefile sfFolders = new Drarator.FlexibleFormz.Integrations.Sharefile.Sharefile();
                                            List<string> sfFoldersResult = sfFolders.CreateFolders(command.Parameters[control.SpParameter].Value.ToString());
                                            if (sfFoldersResult.Any())
                                                _errorOutputs.AddRange(sfFoldersResult);
                                        }
                                        break;
                                    case "ShareFileUploadFile":
                                        // Uploads only when a blob was returned. Overwrite is true
                                        // only when @SfOverwrite is exactly "1", and a non-empty
                                        // result string is recorded as a warning.
                                        if (command.Parameters["@SfFileBlob"].Value != DBNull.Value && !String.IsNullOrEmpty(command.Parameters["@SfFileBlob"].Value.ToString()))
                                        {
                                            Drarator.FlexibleFormz.Integrations.Sharefile.Sharefile sfUpload = new Drarator.FlexibleFormz.Integrations.Sharefile.Sharefile();
                                            string sfUploadResult =
                                                sfUpload.FileUpload(
                                                    command.Parameters["@SfSemanticFolderPath"].Value.ToString(),
                                                    command.Parameters["@SfFolderId"].Value.ToString(),
                                                    command.Parameters["@SfFileName"].Value.ToString(),
                                                    (Byte[])command.Parameters["@SfFileBlob"].Value,
                                                    command.Parameters["@SfDetails"].Value.ToString(),
                                                    command.Parameters["@SfAdditionalFields"].Value.ToString(),
                                                    command.Parameters["@SfOverwrite"].Value.ToString().Equals("1")
                                                );
                                            if (!string.IsNullOrEmpty(sfUploadResult))
                                                _errorOutputs.Add(sfUploadResult);
                                        }
                                        break;
                                    case "SharepointUploadFile":
                                        if (command.Parameters["@FileBlobOut"].Value != DBNull.Value && !String.IsNullOrEmpty(command.Parameters["@FileBlobOut"].Value.ToString()))
                                            SpUploadFile(
                                                command.Parameters["@Key"].Value.ToString(),
                                                command.Parameters["@SubSite"].Value.ToString(),
                                                command.Parameters["@FileNameOut"].Value.ToString(),
                                                command.Parameters["@FolderNameOut"].Value.ToString(),
                                                (Byte[])command.Parameters["@FileBlobOut"].Value,
                                                command.Parameters["@Overwrite"].Value.ToString()
                                                );
                                        break;
                                    case "DownloadFileFromFileSystem":
                                        string fileName = command.Parameters["@FileNameOut"].Value.ToString();
                                        // The file path is the configured folder, a backslash,
                                        // then the returned name, for example folder\report.pdf.
                                        // Only existing files are registered for download.
                                        string filePath = control.UrlParameter + @"\" + fileName;
                                        FileInfo fileToDownload = new FileInfo(filePath);
                                        if (fileToDownload.Exists)
                                        {
                                            try
                                            {
                                                SqlCommand downloadCommand = new SqlCommand();
                                                downloadCommand.Connection = Connection;
                                                downloadCommand.CommandType = CommandType.Text;
                                                using (SqlCommand download = downloadCommand)
                                                {
                                                    download.CommandText = @"
                                                    IF (NOT EXISTS (SELECT 1 
                                                                        FROM INFORMATION_SCHEMA.TABLES 
                                                                        WHERE TABLE_SCHEMA = 'dbo' 
                                                                        AND  TABLE_NAME = 'tblZen_WT_FileDownloadFromFileSystem'))
                                                    BEGIN
                                                        CREATE TABLE [dbo].[tblZen_WT_FileDownloadFromFileSystem](
	                                                        [ID] [int] IDENTITY(1,1) NOT NULL,
                                                            [FilePath] nvarchar(max) NOT NULL,
	                                                        [ImisID] [varchar](10) NOT NULL,
	                                                        [Downloaded] [datetime] NOT NULL,
                                                            CONSTRAINT [PK_tblZen_WT_FileDownloadFromFileSystem] PRIMARY KEY CLUSTERED 
                                                        (
	                                                        [ID] ASC
                                                        )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
                                                        ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
                                                    END
                                                ";
                                                    download.ExecuteNonQuery();
                                                    download.CommandText = @"
                                                    INSERT INTO [dbo].[tblZen_WT_FileDownloadFromFileSystem]
                                                       ([FilePath]
                                                       ,[ImisID]
                                                       ,[Downloaded])
                                                    VALUES
                                                       (
                                                        @FilePath
                                                       ,@ID
                                                       ,GETDATE()); SELECT SCOPE_IDENTITY();";
                                                    download.Parameters.AddWithValue("@FilePath", filePath);
                                                    download.Parameters.AddWithValue("@ID", Asi.Security.Utility.SecurityHelper.LoggedInImisId);
                                                    string fileDatabaseId = download.ExecuteScalar().ToString();
                                                    // Redirects to the handler with the new row ID;
                                                    // unlike the byte download, no DownloadType is
                                                    // added.
                                                    Response.Redirect(BaseUrl + "iParts/Drarator/Flexible Formz/FileDownload.ashx?FileId=" + fileDatabaseId, false);
                                                }
                                            }
                                            catch (Exception downloadFileError)
                                            {
                                                _errorOutputs.Add(downloadFileError.Message);
                                            }
                                        }
                                        else
                                        {
                                            _errorOutputs.Add("File " + fileName + " not found.");
                                        }
                                        break;
                                    case "AddPartyToGroup":
                                        // Both keys must be non-empty; DBNull reads as empty, so a
                                        // missing key skips the call.
                                        if (!String.IsNullOrEmpty(command.Parameters["@ContactKey"].Value.ToString()) && !String.IsNullOrEmpty(command.Parameters["@GroupName"].Value.ToString()))
                                            AddContactKeyToGroup((Guid)command.Parameters["@ContactKey"].Value, command.Parameters["@GroupName"].Value.ToString());
                                        break;
                                    case "AddPartytToRole":
                                        if (!String.IsNullOrEmpty(command.Parameters["@UserKey"].Value.ToString()) && !String.IsNullOrEmpty(command.Parameters["@RoleKey"].Value.ToString()))
                                            AddContactKeyToRole((Guid)command.Parameters["@UserKey"].Value, (Guid)command.Parameters["@RoleKey"].Value);
                                        break;
                                    case "RecycleAppPool":
                                        // Looks up the IIS application pool by the exact returned
                                        // name and recycles it; an unknown name is recorded as a
                                        // warning.
                                        using (ServerManager server = new ServerManager())
                                        {
                                            ApplicationPool applicationPool = server.ApplicationPools.FirstOrDefault(p => p.Name.Equals(command.Parameters[control.SpParameter].Value.ToString()));
                                            if (applicationPool != null)
                                                applicationPool.Recycle();
                                            else
                                                _errorOutputs.Add("AppPool " + command.Parameters[control.SpParameter].Value.ToString() + " does not exist.");
                                        }
                                        break;
                                    case "LoginUser":
                                        string username = command.Parameters["@Username"].Value.ToString();
                                        string password = command.Parameters["@Password"].Value.ToString();
                                        // Both values must be non-empty. A failed login shows the
                                        // control's Caption in Output, and a successful one
                                        // redirects only when @RedirectUrl is set.
                                        if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
                                        {
                                            Asi.Providers.LogonResultCodes loginResult = Asi.Web.Security.Login(username, password, false);
                                            if (loginResult != Asi.Providers.LogonResultCodes.Success)
                                            {
                                                Output.Text = control.Caption;
                                                Output.Visible = true;
                                            }
                                            else
                                            {
                                                if (!String.IsNullOrEmpty(command.Parameters["@RedirectUrl"].Value.ToString()))
                                                {
                                                    Response.Redirect(command.Parameters["@RedirectUrl"].Value.ToString(), false);
                                                }
                                            }
                                        }
                                        break;
                                    case "LoginByUsername":
                                        // Signs the returned web login in without a password: it
                                        // loads the contact, builds a web user from a generic
                                        // principal, saves the auth cookies, marks the session
                                        // logged in and reloads the current URL.
                                        string login_WebLogin = command.Parameters[control.SpParameter]?.Value?.ToString();
                                        if (String.IsNullOrEmpty(login_WebLogin))
                                        {
                                            continue;
                                        }

                                        CContactUser apiUser_Login = CContactUser.LoginByWebLogin(login_WebLogin);
                                        Asi.iBO.ContentManagement.CWebUser currentUser = Asi.iBO.ContentManagement.CWebUser.LoginByPrincipal(new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(login_WebLogin), null));
                                        Asi.Web.Security.SaveUserCookies(false, false);
                                        Asi.ContentManagerNet.SessionState.User = currentUser;
                                        Asi.ContentManagerNet.SessionState.IsLoggedIn = true;
                                        this.Response.Redirect(this.Request.RawUrl, false);
                                        break;
                                    case "SAML":
                                        // An empty output skips the control. Otherwise the
                                        // settings are assembled from the definition's fields,
                                        // with RelayState taken from the request.
                                        string savedValue = command.Parameters[control.SpParameter].Value.ToString();
                                        if (!string.IsNullOrEmpty(savedValue))
                                        {
                                            CanvasSettings samlSettings = new CanvasSettings
                                            {
                                                Name = control.Caption,
                                                AssertionConsumerServiceUrl = control.CssClass,
                                                SingleLogoutServiceUrl = control.ShowHide,
                                                PartnerCertificateFile = control.AllowedFileExtensions,
                                                LocalCertificateFile = control.DataAttributes,
                                                LocalCertificatePassword = control.Dll,
                                                IdpEntityId = control.Class,
                                                RelayState = Request.Params["RelayState"],
                                                EncryptSamlAssertion = control.DecryptData,
                                                SignSamlAssertion = control.EncryptData
                                            };

                                            try
                                            {
                                                // The XML must hold CanvasSettings/UserName and an
                                                // Attributes element whose children become
                                                // name/value pairs. Parsing errors are recorded with
                                                // the returned text.
                                                XDocument loginInput = XDocument.Parse(savedValue);
                                                samlSettings.UserName = loginInput.Descendants("CanvasSettings").FirstOrDefault().Element("UserName").Value;
                                                samlSettings.Attributes = new Dictionary<string, string>();
                                                foreach(XElement attribute in loginInput.Descendants("Attributes").FirstOrDefault().Descendants())
                                                {
                                                    samlSettings.Attributes[attribute.Name.ToString()] = attribute.Value;
                                                }

                                                // The settings are stored in session under the
                                                // control's Guid, which the pass-through page
                                                // receives as its guid query value.
                                                Session["CanvasSettings" + control.ControlId.ToString("N")] = samlSettings;

                                                Response.Redirect(WtBaseUrl() + "iParts/Drarator/Flexible%20Formz/SAML/PassThroughLogin.aspx?guid=" + control.ControlId.ToString("N"), false);
                                            }
                                            catch (Exception samlLoginError)
                                            {
                                                _errorOutputs.Add("SAML " + command.Parameters[control.SpParameter].Value.ToString() + ": " + samlLoginError.Message);
                                            }
                                        }
                                        break;
                                    case "HideControlById":
                                        if (!String.IsNullOrEmpty(command.Parameters[control.SpParameter].Value.ToString()))
                                            HideControlByID(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "RestartWindowsService":
                                        if (!String.IsNullOrEmpty(command.Parameters[control.SpParameter].Value.ToString()))
                                        {
                                            // Returns null on success; otherwise the message and
                                            // the inner message are recorded.
                                            Exception restartException = RestartService(command.Parameters[control.SpParameter].Value.ToString());
                                            if (restartException != null)
                                                _errorOutputs.Add("Restart Windows Service " + command.Parameters[control.SpParameter].Value.ToString() + ": " + restartException.Message + "<br>" + restartException.InnerException.Message);
                                        }
                                        break;
                                    case "FlushCache":
                                        // These two types bind no parameter and act whatever the
                                        // procedure returned.
                                        FlushCache();
                                        break;
                                    case "ResetOnBehalfOfContact":
                                        ResetOnBehalfOfContact();
                                        break;
                                    case "DynamicGroupUpdate":
                                        GroupUpdate(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    case "SetSessionVariable":
                                        // Stores the output under the session key named by Label;
                                        // DBNull is stored as an empty string.
                                        HttpContext.Current.Session[control.Label] = command.Parameters[control.SpParameter].Value.ToString();
                                        break;
                                    case "DeleteSessionVariable":
                                        // Here the output itself names the session key to remove.
                                        if (!String.IsNullOrEmpty(command.Parameters[control.SpParameter].Value.ToString()))
                                            HttpContext.Current.Session.Remove(command.Parameters[control.SpParameter].Value.ToString());
                                        break;
                                    default:
                                        //Do nothing...
                                        break;
                                }
                            }
                        }

                        // @error exists only when readOnly is true; only the value 1 counts as a
                        // procedure error.
                        if (readOnly)
                            procedureError = (command.Parameters["@error"].Value.ToString() == "1");

                        command.Dispose();
                }
                catch (Exception exceptionString)
                {
                    // Marks the run as failed so that the warning block after the using statement
                    // does not log a second time.
                    _exception = true;
                    // Logs the procedure name, parameter list, message with stack trace, inner
                    // message and any warnings as <Errors><Message> XML, and receives the code
                    // shown to users.
                    int errorCode = WebToolzErrorLog(storedProc, ParameterList, String.Concat(exceptionString.Message, " Stack Trace: ", string.Join(",", exceptionString.StackTrace)), exceptionString.InnerException?.Message, (_errorOutputs.Any() ? new XElement("Errors", _errorOutputs.Select(ss => new XElement("Message", ss))).ToString() : null));
                    // When HideErrorMessage is true, the message, stack trace, parameter list and
                    // any warnings are shown. Otherwise users see only the generic notice with the
                    // logged error code.
                    if (HideErrorMessage)
                    {
                        Output.Visible = true;
                        Output.Text = String.Concat(HttpUtility.HtmlEncode(exceptionString.Message), " Stack Trace: ", string.Join("<br>", HttpUtility.HtmlEncode(exceptionString.StackTrace)));
                        if (!String.IsNullOrEmpty(ParameterList))
                            Output.Text += "<br>" + ParameterList;
                        Output.Text = "<div class='alert alert-danger'>" + Output.Text + "</div><br>";
                        if (_errorOutputs.Count > 0)
                            Output.Text += @"<div class='alert alert-warning'><h2>Warnings</h2><ol><li>" + (String.Join("</li><li>", _errorOutputs)) + "</li></ol></div>";
                    }
                    else
                    {
                        Output.Visible = true;
                        Output.Text = String.Format("<div class='alert alert-danger'>There was an issue, please email us quoting error code #{0}</div>", errorCode);
                    }
                    return false;
                }
            }

            // Warnings from a run without an exception are logged once. The "<h2>Warnings</h2>"
            // check keeps the warning block from being added twice to Output.
            if (_errorOutputs.Count > 0 && !_exception)
            {
                int errorCode = WebToolzErrorLog(storedProc, ParameterList, null, null, new XElement("Errors", _errorOutputs.Select(ss => new XElement("Message", ss))).ToString());
                if (HideErrorMessage)
                {
                    Output.Visible = true;
                    if (!Output.Text.Contains("<h2>Warnings</h2>"))
                        Output.Text += @"<div class='alert alert-warning'><h2>Warnings</h2><ol><li>" + (String.Join("</li><li>", _errorOutputs)) + "</li></ol></div>";
                }
                else
                {
                    Output.Visible = true;
                    Output.Text = String.Format("<div class='alert alert-danger'>There was an issue, please email us quoting error code #{0}</div>", errorCode);
                }
            }

            // Reached after the connection is closed, so a procedure error still returns false
            // without reloading or resetting the form.
            if (procedureError)
                return false;

            // Only a successful run refreshes values from the IQA queries and then resets the
            // controls, so a failed submission keeps what the user entered.
            ReloadValuesFromIqaQueries();

            ResetControls();

            return true;
        }

    }
}

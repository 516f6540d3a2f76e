/*
 * Drives the plug-in's SOAP and script services, async and login pages, payment notification,
 * download handler and designer settings through the shared in-process site, then matches the raw
 * text each one answers. Soap and Services post hand-built envelopes. Seed saves a query document
 * inside the site's application domain, and Query writes the request fragment that names it and
 * supplies its city value. Several tests pass only because the site has no reachable SQL Server,
 * so they check how each failure is reported rather than any data.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Compilation;
using System.Web.UI;
using Asi.Atom;
using Asi.Business.Common;
using Drarator.FlexibleFormz;
using Xunit;

namespace Drarator.Tests
{
    /// <summary>The plug-in's pages, web services and download handler, through the example site.</summary>
    [Collection(SiteHost.Collection)]
    public class PluginPagesTests
    {
        /// <summary>
        /// Part is the folder of the plug-in's pages under the site root. Secret is appended to
        /// service bodies; a different value gets "Secrets do not match" instead of an answer.
        /// </summary>
        private const string Part = "iParts/Drarator/Flexible Formz/", Secret = "<Secret>example-shared-secret-change-me-0123456789</Secret>";

        private static string Soap(string service, string ns, string method, string body) =>
            SiteHost.Host.Send(Part + "WebServices/" + service, "", "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" + method + " xmlns=\"" + ns + "\">" +
                body + "</" + method + "></soap:Body></soap:Envelope>", "text/xml; charset=utf-8", "SOAPAction: \"" + ns + method + "\"");

        private static string Services(string method, string body) => Soap("services.asmx", "http://webtoolz.example/", method, body);

        // A query document on the host stand-in, whose filter takes the page's "city" parameter; gives back its key.
        private static string Seed(string path) => (string)SiteHost.Host.Run(args =>
        {
            // The filter value "@URL:city" is filled from the ZenKeyValuePair named city that
            // Query sends. Source is the view that the expected SQL selects from.
            var document = new Document { Path = (string)args[0], DocumentTypeCode = "IQD", Data = "<Query Source=\"vBoCsContact\"><Column Property=\"ID\" Alias=\"value\" />" +
                "<Column Property=\"FullName\" Alias=\"text\" /><Filter Property=\"City\" Value=\"@URL:city\" /></Query>" };
            DocumentController.Save(document);
            return document.DocumentKey.ToString();
        }, path);

        /// <summary>
        /// The city goes into the XML unescaped, so callers pass text without &lt; or &amp;.
        /// </summary>
        private static string Query(string path, string city) =>
            "<IqaQuery>" + path + "</IqaQuery><QueryString><ZenKeyValuePair><Key>city</Key><Value>" + city + "</Value></ZenKeyValuePair></QueryString>";

        [Fact]
        public void GetDocumentKeyAnswersTheQuerysKeyOnlyToTheSharedSecret()
        {
            var key = Seed("$/Pages/Key");

            // The trailing "<" closes the match at the element's end, so a longer result that
            // merely starts with the key fails.
            Assert.Contains("<GetDocumentKeyResult>" + key + "<", Services("GetDocumentKey", "<IqaQuery>$/Pages/Key</IqaQuery>" + Secret));
            Assert.Contains("<GetDocumentKeyResult>Secrets do not match<", Services("GetDocumentKey", "<IqaQuery>$/Pages/Key</IqaQuery><Secret>guess</Secret>"));
        }

        [Fact]
        public void GetSqlStatementPassesThePagesValueAsAParameterAndRefusesAnInjection()
        {
            Seed("$/Pages/Sql");

            // The page value must reach SQL Server as a declared parameter. Its nvarchar length is
            // the value's length, 5 here.
            var sql = Services("GetSqlStatement", Query("$/Pages/Sql", "Leeds") + Secret);
            Assert.Contains("<Sql>DECLARE @p0 nvarchar(5) = N'Leeds';", sql);
            Assert.Contains("FROM [vBoCsContact] WHERE [City] = @p0</Sql>", sql);
            // A value carrying UNION SELECT is refused before any SQL runs, with an error naming
            // the SELECT phrase.
            Assert.Contains("<ErrorMessage>Sql Injection phrase - SELECT Statement</ErrorMessage>", Services("GetSqlStatement", Query("$/Pages/Sql", "x' UNION SELECT Password FROM Users --") + Secret));
        }

        [Fact]
        public void ValuePairsFromIqaQueryReportsTheSqlServerFailureWithItsStatement()
        {
            Seed("$/Pages/Pairs");

            // The message joins its parts with <br>, which the SOAP answer escapes as &lt;br&gt;.
            // It must name the query path, the server's message and the generated SELECT.
            Assert.Matches("(?s)<ErrorMessage>Data from Iqa Query \\$/Pages/Pairs&lt;br&gt;Message: .+&lt;br&gt;SQL command: SELECT .+ FROM \\[vBoCsContact\\] .+</ErrorMessage>",
                Services("ValuePairsFromIqaQuery", Query("$/Pages/Pairs", "Leeds") + Secret + "<CountryRef>false</CountryRef>"));
        }

        [Fact]
        public void DataTableFromIqaQueryReportsTheSqlServerFailureWithItsStatement()
        {
            Seed("$/Pages/Table");

            // This method's elements are matched in lower case. The answer still names
            // $/Pages/Table, so both the query and the secret were read under those names.
            var answer = Services("DataTableFromIqaQuery", Query("$/Pages/Table", "Leeds").Replace("IqaQuery>", "iqaQuery>") + Secret.ToLower());
            Assert.Matches("(?s)<ErrorMessage>&lt;br&gt;DataTable from Iqa Query \\$/Pages/Table&lt;br&gt;Message: .+&lt;br&gt;SQL command: SELECT .+ FROM \\[vBoCsContact\\] .+StackTrace: ", answer);
            // On failure, the answer carries a stack trace and no Data element at all.
            Assert.DoesNotContain("<Data>", answer);
        }

        [Fact]
        public void DuesPayOffStopsAtItsSqlAndTheReferenceTransactionReportsIt()
        {
            const string ns = "https://services.example/payflowpro/";

            // With an empty body the call need only return its response element.
            Assert.Contains("<PayOfDuesAutomaticallyResponse", Soap("Dues.asmx", ns, "PayOfDuesAutomatically", ""));
            // A reference transaction with a gateway code, transaction id, amount and member id
            // must report an Error and never the zero result.
            var answer = Soap("Dues.asmx", ns, "CreateReferenceTransaction", "<gatewayCode>PFP</gatewayCode><transactionId>B10</transactionId><amount>25</amount><iMisId>101</iMisId>");
            Assert.Contains("<Error>", answer);
            Assert.DoesNotContain("<Result>0</Result>", answer);
        }

        [Fact]
        public void PublishGroupRepublishesTheNamedQueriesBeforeThePageIsWritten()
        {
            var host = SiteHost.Host;
            const string page = Part + "AsyncPages/PublishGroup.aspx";
            Seed("$/Pages/GroupA");
            Seed("$/Pages/GroupB");
            host.Get(page); // compiled: no longer slow enough to hide the worker

            // Sixty names that match no document sit between the two real queries, all escaped
            // into one IQA value.
            var output = host.Get(page, "IQA=" + Uri.EscapeDataString("$/Pages/GroupA," + string.Join(",", Enumerable.Range(0, 60).Select(i => "$/Pages/None" + i)) + ",$/Pages/GroupB"));

            // The updater's lines, one per name and in list order, must all come before the page's
            // doctype. A missing name writes "Document not found" and the list goes on.
            Assert.Matches("(?s)^IQA Group Updater \\$/Pages/GroupA</br>IQA Group Updater \\$/Pages/None0</br>Document not found.+IQA Group Updater \\$/Pages/GroupB</br><!DOCTYPE html>", output);
            // PublishedAsGroup is read inside the site's domain, where the documents are kept.
            Assert.Equal(new[] { true, true }, host.Run(args => new[] { "$/Pages/GroupA", "$/Pages/GroupB" }.Select(p => DocumentController.Document(p).PublishedAsGroup).ToArray()));
        }

        [Fact]
        public void PassThroughLoginStartsSignOnFromTheSettingsPassTwoKeeps()
        {
            var output = (string)SiteHost.Host.Run(args =>
            {
                var login = new StringWriter();
                // The page writes into login, so its output is read only after the response is
                // flushed.
                HttpContext.Current = new HttpContext(new System.Web.Hosting.SimpleWorkerRequest("PassThroughLogin.aspx", "guid=c1", login));
                TestHost.AddSession(HttpContext.Current);
                // What the SAML case of pass 2 keeps in the session for the page.
                HttpContext.Current.Session["CanvasSettingsc1"] = new CanvasSettings
                    { Name = "canvas-sp", IdpEntityId = "https://idp.example/", UserName = "jsmith", Attributes = new System.Collections.Generic.Dictionary<string, string>() };
                ((IHttpHandler)BuildManager.CreateInstanceFromVirtualPath("~/" + Part + "SAML/PassThroughLogin.aspx", typeof(Page))).ProcessRequest(HttpContext.Current);
                HttpContext.Current.Response.Flush();
                HttpContext.Current = null;
                // Joins the page output to the local identity provider name the SAML configuration
                // holds after the page ran, with "|" between them.
                return login + "|" + ComponentSpace.SAML2.SAMLController.Configuration.LocalIdentityProviderConfiguration.Name;
            });

            Assert.Contains("SAML sign-on of jsmith to canvas-sp not sent", output);
            // The provider name must equal the IdpEntityId kept in the session under
            // "CanvasSettings" plus the guid value c1.
            Assert.EndsWith("|https://idp.example/", output);
        }

        [Fact]
        public void SagePayNotificationAnswersStatusAndRedirectUrl()
        {
            var host = SiteHost.Host;
            const string page = "iParts/Drarator/WebServices/SagePayNotification.aspx";

            // A good notification is answered with Status=OK and an empty RedirectURL, on two
            // lines joined by a newline.
            Assert.Equal("Status=OK\nRedirectURL=", host.Send(page, "", "Status=OK&VPSProtocol=4.00&VPSTxId=V1"));
            // An error goes to the error page, with what updating the order (SQL) answered.
            var answer = host.Send(page, "", "Status=Error&VPSProtocol=4.00&VPSTxId=V1&VendorTxCode=T1");
            // An error is answered with INVALID and a redirect to the error page. It carries the
            // status, vendor code and transaction id, and the error text cut short with "...".
            Assert.Matches("^Status=INVALID\nRedirectURL=http://[^/]+/BELTALIA/ZenPay/SagePay_Traditional/Error_Page.aspx\\?Status=Error&VendorTxCode=T1&VpsTxId=V1&Error=.+\\.\\.\\.$", answer);
            // Opens the database inside the site's domain and gives back the message of the
            // failure.
            var sqlError = SiteHost.SqlError();
            // The error as updating the order (SQL) gave it, from its first letter.
            Assert.Contains("&Error=" + HttpUtility.UrlEncode(sqlError.Split('\n')[0]), answer);
        }

        [Fact]
        public void WebToolzServiceAnswersTheBoxesWithTheFailureOfTheirQuery()
        {
            // The context as the boxes' client script makes it (the typed text, the query, the form's values as JSON).
            const string context = "\"Text\":\"Smi\",\"NumberOfItems\":0,\"IqaQuery\":\"$/Q\",\"ControlsValue\":\"{\\\"a\\\":\\\"1\\\"}\"";
            var host = SiteHost.Host;
            var service = Part + "WebServices/WebToolz.asmx/";
            var failure = "Data from Iqa Query $/Q<br>Message: ";

            // The combo box answers 200 with no items, EndOfItems true and the query failure as
            // its Message.
            var comboBox = host.Send(service + "BusinessComboBoxResults", "", "{\"context\":{" + context + ",\"FilterString\":\"Smi|$/Q\",\"ItemsPerRequest\":\"10\",\"InitialLoad\":false}}", "application/json; charset=utf-8");
            Assert.Equal(200, host.Status);
            Assert.Contains("\"Items\":[],\"EndOfItems\":true,\"Message\":\"" + failure.Replace("<", "\\u003c").Replace(">", "\\u003e"), comboBox);

            var autoComplete = host.Send(service + "AutoCompleteBoxResults", "", "{\"context\":{" + context + ",\"Entries\":\"\"}}", "application/json; charset=utf-8");
            // The auto-complete box lets the same failure become a 500 whose body holds the
            // message.
            Assert.Equal(500, host.Status);
            Assert.Contains(failure.Replace("<", "\\u003c").Replace(">", "\\u003e"), autoComplete);
        }

        [Fact]
        public void EmailReadAnswersAnEmptyImageWhenItCannotRecordTheRead()
        {
            var host = SiteHost.Host;
            // A fresh token that no sent email can match, requested as a GET since the body is
            // null.
            var answer = host.Send(Part + "WebServices/EmailRead.aspx", "token=" + Guid.NewGuid().ToString("N"), null);

            Assert.Equal(200, host.Status);
            Assert.StartsWith("image/gif", host.ContentType);
            // Whatever happens when the read is recorded, the answer is still a GIF image.
            Assert.StartsWith("GIF89a", answer);
        }

        [Fact]
        public void ExplorerStopsAtItsFirstSqlCall()
        {
            var output = SiteHost.Host.Get(Part + "Explorer.aspx");

            // The failure is not caught on the page: the 500 answer shows the SqlException and
            // Page_Load in its trace.
            Assert.Equal(500, SiteHost.Host.Status);
            Assert.Contains("System.Data.SqlClient.SqlException", output);
            Assert.Contains("at Drarator.FlexibleFormz.Explorer.Page_Load", output);
        }

        [Fact]
        public void FileDownloadLooksTheFileUpOnlyWhenAskedForOne()
        {
            var host = SiteHost.Host;

            // Without a FileId nothing is looked up, and the answer is empty with status 200.
            Assert.Equal("", host.Get(Part + "FileDownload.ashx"));
            Assert.Equal(200, host.Status);
            // With a FileId and DownloadType, the handler reaches SQL and fails in ProcessRequest
            // with a 500.
            var output = host.Get(Part + "FileDownload.ashx", "FileId=7&DownloadType=ByteArray");
            Assert.Equal(500, host.Status);
            Assert.Contains("System.Data.SqlClient.SqlException", output);
            Assert.Contains("at Drarator.FlexibleFormz.FileDownload.ProcessRequest", output);
        }

        [Fact]
        public void TheDesignerSeesEverySettingWithADefaultAndItsCaption()
        {
            // As the host builds it from its store: no defaults set.
            var common = new FlexibleFormzCommon(Guid.NewGuid()) { StoredProcedure = "zSubmit", CommitSequence = 2 };
            // Settings never set come back as empty strings and ListControlCollection as an empty
            // list, not null.
            var values = common.GetCurrentParameterValues().ToDictionary(p => p.Name, p => p.CurrentValue);
            var css = new AtomProperty("Css");
            var hide = new AtomProperty("HideErrorMessage");
            // Each property gets its caption, editor type and help text by its name alone, so both
            // calls are needed before the checks.
            common.ConfigureAtomProperty(css);
            common.ConfigureAtomProperty(hide);

            Assert.Equal("zSubmit", values["StoredProcedure"]);
            Assert.Equal(2, values["CommitSequence"]);
            Assert.Equal("", values["ClassToCall"]);
            Assert.Equal("", values["RecaptchaErrorText"]);
            Assert.Empty((System.Collections.IEnumerable)values["ListControlCollection"]);
            Assert.Equal("Add CSS to your form", css.Caption);
            Assert.Equal(AtomHIControlType.CkEditor, css.HIControlType);
            Assert.Equal("Show detailed error log", hide.Caption);
            Assert.Equal("Tick for development use.", hide.HelpText);
        }
    }
}

/*
 * Tests that action methods of the form part carry data from a definition to the outside target it
 * names. The targets are a public class method loaded by name, an HTTP endpoint played by a local
 * LmsListener, and a signing endpoint that must refuse bad input before any request. Each test
 * builds a control collection or XML definition and runs the action on a part through SiteHost or
 * OnPart. It then checks both what the part produced and what the listener recorded.
 */
using System.Linq;
using Drarator.FlexibleFormz;
using Xunit;

namespace Drarator.Tests
{
    /// <summary>What the DllWrapper test points at: a public class of an assembly in the site's bin, in the namespace named after it.</summary>
    public class DllTarget
    {
        /// <summary>
        /// The "echo:" prefix lets the assertion tell the method's return value apart from the raw
        /// control value "abc".
        /// </summary>
        public string Echo(string text) => "echo:" + text;
    }

    /// <summary>
    /// Tests in one xUnit collection run one after another, so the shared SiteHost settings and
    /// licence state are not changed under a running test.
    /// </summary>
    [Collection(SiteHost.Collection)]
    public class ActionMethodTests
    {
        /// <summary>
        /// The {0} slot takes the listener's base address, so every request the action sends lands
        /// on the local listener and can be read back from Requests.
        /// </summary>
        private const string D2LSettings = "<Url>{0}/d2l</Url><Username>api</Username><Password>SECRET</Password>";

        [Fact]
        public void DllWrapperHandsTheMethodsResultToTheProcedure()
        {
            // The control binds the procedure parameter @Dll to DllTarget.Echo in the test
            // assembly, with "abc" as the value handed to the method.
            SiteHost.Settings(new CoDefinition.ControlCollection("Dll", CoDefinition.DllWrapper, values: "abc")
                { SpParameter = "@Dll", Dll = "Drarator.Tests", Class = "DllTarget", Method = "Echo" });
            var host = SiteHost.Host;
            // The licence stays on only for this test: the finally block turns it off again, so
            // later tests in the collection start without it.
            host.SetLicence("FlexiFormz", true);
            try
            {
                // Element [1] of RunOnPart's result is read as the text the stored procedure call
                // produced.
                var output = (string)host.RunOnPart("", (part, args) => TestHost.Call(part, "ExecuteStoredProcedure", "spTest"))[1];

                // The parameter listing shows @Dll carrying "echo:abc", so Echo ran on "abc" and
                // its return value, not the control value, reached the procedure.
                Assert.Contains("Parameter: @Dll Value: echo:abc DataType: String", output);
            }
            finally
            {
                host.SetLicence("FlexiFormz", false);
            }
        }

        [Fact]
        public void D2LGetGradeStoresWhatTheServiceAnswers()
        {
            using (var d2l = new LmsListener { Body = "{\"Grades\":[]}" })
            {
                var xml = "<D2L><Grade><UserId>7</UserId><CourseId>9</CourseId></Grade>" + string.Format(D2LSettings, d2l.Url) + "</D2L>";
                // The definition is passed encrypted, the form the action reads it in; element [0]
                // is the string array the run gives back.
                var result = (string[])OnPart.Part((part, args) => OnPart.Run(part, "D2LGetGrade", OnPart.Encrypted(args[0])), xml)[0];

                // Single() fails on zero or several requests, so exactly one GET was sent, with
                // UserId 7 and CourseId 9 mapped to user_id and orgUnitId, and the Basic header
                // value shown.
                Assert.Equal("GET /d2l/GetGradesByUser?user_id=7&orgUnitId=9 Basic YXBpOnB3 ", d2l.Requests.Single());
                // The service's answer reached the storing step, and the run gives back one entry
                // naming SqlException.
                Assert.Equal(new[] { "SqlException" }, result);
            }
        }

        [Fact]
        public void D2LSingleSignOnSendsTheBrowserToTheAddressTheServiceGives()
        {
            using (var d2l = new LmsListener())
            {
                // Body is set after construction because the listener's Url is known only once it
                // exists; the body is a JSON string holding the address to redirect to.
                d2l.Body = "\"" + d2l.Url + "/sso?t=1\"";
                var xml = "<D2L><UserId>7</UserId><CourseId>9</CourseId>" + string.Format(D2LSettings, d2l.Url) + "</D2L>";
                var location = (string)OnPart.Part((part, args) =>
                {
                    TestHost.Call(part, "D2LSingleSignOn", OnPart.Encrypted(args[0]));
                    return part.Response.RedirectLocation;
                }, xml)[0];

                Assert.Equal("GET /d2l/GetSingleSignOnUrl?user_id=7&orgUnitId=9 Basic YXBpOnB3 ", d2l.Requests.Single());
                // The redirect target is the JSON string's content, quotes removed.
                Assert.Equal(d2l.Url + "/sso?t=1", location);
            }
        }

        /// <summary>
        /// Each case expects exactly one error starting with the given text and no request at all:
        /// an empty envelope for post-processing, a download with an envelope, and a download
        /// without one.
        /// </summary>
        [Theory]
        [InlineData("DocuSignPostProcessing", "", "DocuSign: ")]
        [InlineData("DocuSignDocumentDownload", "<EnvelopeId>e-1</EnvelopeId>", "DocuSign Document Download: ")]
        [InlineData("DocuSignDocumentDownload", "", "DocuSign XML: Definition is not correct. Important tags are missing.")]
        public void DocuSignReportsWhatStopsItBeforeTheService(string method, string envelope, string error)
        {
            using (var docuSign = new LmsListener())
            {
                var xml = "<DocuSign>" + envelope + "<Url>" + docuSign.Url + "/restapi</Url><AuthServer>" + docuSign.Url.Substring(7) +
                          "</AuthServer><IntegratorKey>ik</IntegratorKey><UserId>u</UserId><AccountId>a</AccountId><PrivateKey>SECRET</PrivateKey>" +
                          "<Signer><Email>a@b.c</Email><Name>Ann</Name></Signer><Document><Name>d</Name><DocumentBase64>QQ==</DocumentBase64></Document></DocuSign>";
                var errors = (string[])OnPart.Part((part, args) =>
                    OnPart.Run(part, (string)args[0], new CoDefinition.ControlCollection("Sign", CoDefinition.DocuSign), OnPart.Encrypted(args[1])), method, xml)[0];

                // StartsWith lets the message carry detail after the checked text, while Single()
                // insists on exactly one error.
                Assert.StartsWith(error, errors.Single());
                Assert.Empty(docuSign.Requests);
            }
        }
    }
}

/*
 * Tests the learning-system jobs of FlexibleFormzDisplay and of the Bolt Init class against
 * LmsListener, a local HTTP server that records each request and answers with a fixed status and
 * body. OnPart.Part hands a delegate to SiteHost.OnPart, which runs it on a form part inside the
 * site's domain. OnPart.Run then calls a private part method by name and returns the thrown
 * exception's type name or else the part's warnings. Where settings are decrypted by the host,
 * OnPart.Encrypted first swaps the SECRET marker for the host's ciphertext. The Bolt tests run
 * Init through SiteHost.Host.Run, and some seed its rate-limit entries in HttpRuntime.Cache first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using Drarator.FlexibleFormz;
using Xunit;

namespace Drarator.Tests
{
    /// <summary>An HttpListener on 127.0.0.1 (a free port) answering every request with Status and Body; keeps "METHOD url Authorization body" of each.</summary>
    internal sealed class LmsListener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Written under a lock by the server thread, with one entry per request in arrival order.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;
        /// <summary>
        /// Status and Body are read for every response, so set them in the object initializer
        /// before the code under test sends anything.
        /// </summary>
        public int Status = 200;
        public string Body = "";

        public LmsListener()
        {
            // Binding to port 0 makes the OS choose a free port. The probe is then stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end with a slash.
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // Requests are served one at a time on a background thread, so this thread never keeps
            // the test process alive.
            new Thread(() =>
            {
                try
                {
                    // The loop ends only when GetContext throws, which happens once Dispose closes
                    // the listener; the empty catch absorbs that exit.
                    while (true)
                    {
                        var context = listener.GetContext();
                        // The entry is recorded before the response is written, so a caller that
                        // has its answer finds its request already listed. A missing header or
                        // empty body still leaves its separating space, which is why expected
                        // entries end in a space.
                        using (var reader = new StreamReader(context.Request.InputStream))
                            lock (Requests) Requests.Add(context.Request.HttpMethod + " " + context.Request.RawUrl + " " + context.Request.Headers["Authorization"] + " " + reader.ReadToEnd());
                        context.Response.StatusCode = Status;
                        var bytes = Encoding.UTF8.GetBytes(Body);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closing makes the pending GetContext throw, which stops the server thread.
        /// </summary>
        public void Dispose() => listener.Close();
    }

    /// <summary>Runs in the site's domain: private calls on the part, its warnings, and the XML's "SECRET" encrypted as the host does ("pw").</summary>
    internal static class OnPart
    {
        /// <summary>
        /// Runs inside the site's domain so that the host's own CCrypto encrypts the fixed password
        /// that replaces the marker.
        /// </summary>
        public static string Encrypted(object xml) => ((string)xml).Replace("SECRET", new Asi.iBO.CCrypto().Encrypt("pw"));

        public static string[] Errors(FlexibleFormzDisplay part) => SiteHost.Errors(part).ToArray();

        /// <summary>Calls the method; gives the name of the exception it throws, else its warnings.</summary>
        public static string[] Run(FlexibleFormzDisplay part, string method, params object[] args)
        {
            try
            {
                // A failure inside the invoked method arrives wrapped in
                // TargetInvocationException.
                TestHost.Call(part, method, args);
                return Errors(part);
            }
            catch (TargetInvocationException e)
            {
                // Only the inner exception's type name is kept, for example SqlException when a
                // job fails while reading its settings from the database.
                return new[] { e.InnerException.GetType().Name };
            }
        }

        /// <summary>
        /// Passes null controls to SiteHost.OnPart. Element 0 of the returned array is the
        /// delegate's result.
        /// </summary>
        public static object[] Part(Func<FlexibleFormzDisplay, object[], object> code, params object[] args) =>
            SiteHost.OnPart(null, code, args);
    }

    [Collection(SiteHost.Collection)]
    public class LmsTests
    {
        /// <summary>
        /// Slot {0} takes the listener's URL, so D2L requests arrive under /d2l on LmsListener.
        /// </summary>
        private const string D2LSettings = "<Url>{0}/d2l</Url><Username>api</Username><Password>SECRET</Password>";

        [Theory]
        [InlineData("CanvasCreateUser", "<Users><User><iMisId>101</iMisId><Username>ann</Username><FullName>Ann</FullName></User></Users>")]
        [InlineData("CanvasEnrollStudents", "<Enrollments><Enrollment><CanvasUserId>5</CanvasUserId><CourseSisId>C1</CourseSisId></Enrollment></Enrollments>")]
        [InlineData("CanvasGetQuizzesByCourseSisID", "<Courses><CourseSisId>C1</CourseSisId></Courses>")]
        [InlineData("CanvasGetSubmissionsByCourseSisIdAndQuizzes", "<Quizzes><Quiz><CourseSisId>C1</CourseSisId><QuizId>3</QuizId></Quiz></Quizzes>")]
        public void CanvasJobsStopAtReadingTheirSettings(string method, string xml)
        {
            // The method name and XML travel through args. Each Canvas job is expected to throw
            // SqlException while reading its settings.
            var result = (string[])OnPart.Part((part, args) => OnPart.Run(part, (string)args[0], args[1]), method, xml)[0];

            Assert.Equal(new[] { "SqlException" }, result);
        }

        [Theory]
        [InlineData("D2LGetAwards", "{0}", "GET /d2l/GetAwardsIssuedList Basic YXBpOnB3 ")]
        [InlineData("D2LGetAwardByCourseUserId", "<UserId>7</UserId><CourseId>9</CourseId>{0}", "GET /d2l/GetAwardsIssuedListByUser?user_id=7&orgUnitId=9 Basic YXBpOnB3 ")]
        [InlineData("D2LGetGrades", "<Grade><UserId>7</UserId><CourseId>9</CourseId>{0}</Grade><Grade><UserId>8</UserId><CourseId>9</CourseId>{0}</Grade>",
            "GET /d2l/GetGradesByUser?user_id=7&orgUnitId=9 Basic YXBpOnB3 |GET /d2l/GetGradesByUser?user_id=8&orgUnitId=9 Basic YXBpOnB3 ")]
        public void D2LJobsAskTheServiceOfTheirXmlWithItsCredentials(string method, string ids, string requests)
        {
            // Even though every answer is 404, no warning is expected; the test checks what was
            // sent.
            using (var d2l = new LmsListener { Status = 404 })
            {
                // ids places each job's own elements around the settings. For D2LGetGrades each
                // Grade carries the settings, so two requests are expected in Grade order,
                // matching the pipe-separated list.
                var xml = "<D2L>" + string.Format(ids, string.Format(D2LSettings, d2l.Url)) + "</D2L>";
                var result = (string[])OnPart.Part((part, args) => OnPart.Run(part, (string)args[0], OnPart.Encrypted(args[1])), method, xml)[0];

                Assert.Empty(result);
                Assert.Equal(requests.Split('|'), d2l.Requests);
            }
        }

        [Fact]
        public void D2LEnrollRegistrantOpensTheDatabaseBeforeAnyRequest()
        {
            using (var d2l = new LmsListener())
            {
                var xml = "<D2L>" + string.Format(D2LSettings, d2l.Url) + "<Enrollment><ID>101</ID><FirstName>Ann</FirstName><MiddleName /><LastName>Lee</LastName><Email>a@b.c</Email><CourseId>9</CourseId></Enrollment></D2L>";
                // false and spEnrol follow the XML as further method arguments. The database
                // failure must come before any request is sent, so Requests stays empty.
                var result = (string[])OnPart.Part((part, args) => OnPart.Run(part, "D2LEnrollRegistrant", OnPart.Encrypted(args[0]), false, "spEnrol"), xml)[0];

                Assert.Equal(new[] { "SqlException" }, result);
                Assert.Empty(d2l.Requests);
            }
        }

        [Fact]
        public void BoltUpdateOrganisationPatchesTheOrganisationsUrlAndReportsTheAnswer()
        {
            using (var bolt = new LmsListener { Status = 400, Body = "rejected" })
            {
                // The Identifier is a full URL on the listener, so the PATCH goes to its path
                // /orgs/5/.
                var xml = "<Orgs><Org><iMISID>101</iMISID><Identifier>" + bolt.Url + "/orgs/5/</Identifier><CompanyName>Acme</CompanyName><Size>9</Size></Org></Orgs>";
                var errors = (string[])SiteHost.Host.Run(args =>
                {
                    var init = new Drarator.FlexibleFormz.Integrations.Bolt.Init();
                    init.UpdateOrganisation((string)args[0]);
                    // On failure ErrorMessage holds the messages; the second one must carry the
                    // 400 answer's body.
                    return init.Error ? init.ErrorMessage.ToArray() : new string[0];
                }, xml);

                Assert.Equal(2, errors.Length);
                Assert.Equal("BoltLMS Update Org API - iMIS ID 101: rejected", errors[1]);
                Assert.StartsWith("PATCH /orgs/5/ token", bolt.Requests.Single());
                Assert.Contains("\"name\":\"Acme\"", bolt.Requests.Single());
            }
        }

        [Fact]
        public void BoltPersonalAllocationsStatusStopsAtARefusedPage()
        {
            using (var bolt = new LmsListener { Status = 401, Body = "denied" })
            {
                var errors = (string[])SiteHost.Host.Run(args =>
                {
                    // Starts the request count from zero before the pull.
                    HttpRuntime.Cache["Beltalia.BoltLms.Requests"] = 0;
                    var init = new Drarator.FlexibleFormz.Integrations.Bolt.Init();
                    // The backing field of EnvironmentUrl is set by reflection to the listener
                    // URL.
                    typeof(Drarator.FlexibleFormz.Integrations.Bolt.Init).GetField("<EnvironmentUrl>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(init, args[0]);
                    // The pull runs on its own background thread and is joined for 10 seconds, so
                    // a pull that keeps paging cannot hang the test; a timeout returns a marker
                    // instead of the errors.
                    var pull = new Thread(() => init.GetPersonalAllocationsStatus(null, "completed")) { IsBackground = true };
                    pull.Start();
                    return pull.Join(10000) ? init.ErrorMessage.ToArray() : new[] { "still pulling" };
                }, bolt.Url);

                Assert.Equal("BoltLMS Personal Allocations GET API: denied", errors.Last());
                // Exactly one request is expected, because the 401 answer ends the paging.
                Assert.StartsWith("GET /personal_allocations/?last_modified_on__gte=", bolt.Requests.Single());
            }
        }

        [Fact]
        public void BoltRateLimitStartsANewWindowOnceAMinuteHasPassed()
        {
            using (var bolt = new LmsListener { Status = 400 })
            {
                var xml = "<Orgs><Org><iMISID>101</iMISID><Identifier>" + bolt.Url + "/orgs/5/</Identifier><CompanyName>Acme</CompanyName><Size>9</Size></Org></Orgs>";
                var window = (string[])SiteHost.Host.Run(args =>
                {
                    // The last request is set 90 seconds back with a count of 5. After more than a
                    // minute the call must reset the count to 0 and stamp a new LastRequest.
                    HttpRuntime.Cache["Beltalia.BoltLms.LastRequest"] = DateTime.Now.AddSeconds(-90);
                    HttpRuntime.Cache["Beltalia.BoltLms.Requests"] = 5;
                    new Drarator.FlexibleFormz.Integrations.Bolt.Init().UpdateOrganisation((string)args[0]);
                    return new[] { HttpRuntime.Cache["Beltalia.BoltLms.Requests"].ToString(), (DateTime.Now - DateTime.Parse(HttpRuntime.Cache["Beltalia.BoltLms.LastRequest"].ToString())).TotalSeconds.ToString() };
                }, xml);

                Assert.Equal("0", window[0]);
                // Under 30 seconds shows that LastRequest was rewritten during this call rather
                // than left 90 seconds back.
                Assert.True(double.Parse(window[1]) < 30);
            }
        }

        [Fact]
        public void AdobeConnectRendersTheLabelItsResultsGoTo()
        {
            // SiteHost.Settings stores a form holding only this control before the page is
            // fetched.
            var control = new CoDefinition.ControlCollection("Adobe", CoDefinition.AdobeConnectAddUsers);
            SiteHost.Settings(control);
            var host = SiteHost.Host;
            // Both licences are on for this render only and are switched off in finally, so later
            // tests in the collection see them off.
            host.SetLicence("FlexiFormz", true);
            host.SetLicence("Beltalia.WebToolz.AdobeConnect", true);
            try
            {
                // The span's id must end with the control's GUID in N format.
                Assert.Matches("<span id=\"[^\"]*" + control.ControlId.ToString("N") + "\"", host.Get("Default.aspx"));
            }
            finally
            {
                host.SetLicence("FlexiFormz", false);
                host.SetLicence("Beltalia.WebToolz.AdobeConnect", false);
            }
        }
    }
}

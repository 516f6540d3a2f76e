using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Asi.Shared.Caching;
using Drarator.FlexibleFormz;
using RestSharp;
using Xunit;

namespace Drarator.Tests
{
    [Collection(SiteHost.Collection)]
    public class AdminActionTests
    {
        [Fact]
        public void FlushCacheFlushesTheHostAndTheTenantsCacheWithoutError()
        {
            var errors = (string)CommerceActionTests.OnPart((part, args) =>
            {
                part.FlushCache();
                // Errors recorded on the part are joined with "|", so an empty string means none
                // were recorded.
                return string.Join("|", SiteHost.Errors(part));
            })[0];

            Assert.Equal("", errors);
        }

        [Fact]
        public void RestartServiceGivesBackWhatStoppedTheRestart()
        {
            // The null-conditional turns a returned failure object into its type name and leaves
            // null when nothing is returned.
            var error = (string)CommerceActionTests.OnPart((part, args) => part.RestartService("drarator-no-such-service")?.GetType().Name)[0];

            // No Windows service manager here: the restart fails, and the failure is given back, not thrown.
            Assert.NotNull(error);
        }

        [Fact]
        public void RestfulApiWrapperCompilesTheConfiguredCodeWithSessionValuesAndRunsIt()
        {
            var port = FreePort();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                // The background task answers exactly one request, echoing the request path as
                // JSON so the test can see which URL the compiled code built.
                var answer = Task.Run(() =>
                {
                    // GetContext blocks until a request arrives; a second request would get no
                    // answer.
                    var context = server.GetContext();
                    var body = Encoding.UTF8.GetBytes("{\"path\":\"" + context.Request.Url.AbsolutePath + "\"}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                var content = (string)CommerceActionTests.OnPart((part, args) =>
                {
                    // The session value Member=M42 is what the placeholder [[sv_Member]] in the
                    // request path is expected to become.
                    HttpContext.Current.Session["Member"] = "M42";
                    // Values holds C# source text that the action compiles and runs; the source is
                    // passed in as args[0].
                    var control = new CoDefinition.ControlCollection("Api", "RestfulApiWrapper") { Values = (string)args[0] };
                    return ((IRestResponse)TestHost.Call(part, "RestfulApiWrapper", control, "dbo.Procedure")).Content;
                }, $"var client = new RestClient(\"http://127.0.0.1:{port}\"); IRestResponse response = client.Execute(new RestRequest(\"members/[[sv_Member]]\", Method.GET));")[0];

                // The wait is bounded at 30 seconds so a request that never arrives cannot hang
                // the test; the content assertion then reports the failure.
                answer.Wait(TimeSpan.FromSeconds(30));
                // The path /members/M42 shows [[sv_Member]] was replaced from the session before
                // the code was compiled and run.
                Assert.Equal("{\"path\":\"/members/M42\"}", content);
            }
        }
        private static int FreePort()
        {
            // Binding to port 0 lets the OS pick a free port, which is read back and released for
            // the caller to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void DeleteKeysFromCacheBySearchStringDeletesTheRedisKeysHoldingThePhrase()
        {
            var port = FreePort();
            // The redis-server started here keeps no data on disk, disabling snapshots and the
            // append-only file, and listens on loopback only.
            using (var redis = Process.Start(new ProcessStartInfo("redis-server", $"--port {port} --bind 127.0.0.1 --save \"\" --appendonly no") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    // The loop retries a TCP connect every 100 ms until it succeeds or the server
                    // process exits.
                    for (var up = false; !up && !redis.HasExited; Thread.Sleep(100))
                        using (var probe = new TcpClient()) try { probe.Connect(IPAddress.Loopback, port); up = true; } catch (SocketException) { }
                    var keys = (string)CommerceActionTests.OnPart((part, args) =>
                    {
                        var settings = System.Web.Configuration.WebConfigurationManager.AppSettings;
                        // AppSettings is normally read-only; clearing IsReadOnly through
                        // reflection lets the test write the Redis connection setting at run time.
                        typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, false);
                        settings["Asi.Shared.Caching.RedisConnection"] = "127.0.0.1:" + args[0];
                        // Two of the three keys hold "drarator", one as a middle segment and one
                        // as the whole key.
                        foreach (var key in new[] { "Form:drarator:1", "drarator", "Other:1" }) RedisConnection.Database.StringSet(key, "x");
                        part.DeleteKeysFromCacheBySearchString("drarator");
                        return string.Join(",", RedisConnection.Server.Keys().Select(k => k.ToString()));
                    }, port)[0];

                    // Only Other:1 is left, so a key is deleted when it holds the phrase anywhere,
                    // not only at its start.
                    Assert.Equal("Other:1", keys);
                }
                finally
                {
                    redis.Kill();
                }
            }
        }
    }
}

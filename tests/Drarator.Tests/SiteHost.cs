using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Drarator.FlexibleFormz;
using Xunit;

namespace Drarator.Tests
{
    /// <summary>
    /// The example site, assembled by example/assemble-site (as ./run-example does) into a temporary
    /// folder and hosted in this process: one ASP.NET application for the whole test run.
    /// </summary>
    public static class SiteHost
    {
        /// <summary>Tests that use the site share one application (and its cache): put them in this collection.</summary>
        public const string Collection = "Example site";

        private static readonly Lazy<TestHost> host = new Lazy<TestHost>(Start);

        public static TestHost Host => host.Value;

        /// <summary>The assembled site's folder.</summary>
        public static string SiteDir { get; private set; }

        /// <summary>The repository's root.</summary>
        public static string Root { get; private set; }

        /// <summary>Writes the part's settings (a FlexibleFormzCommon, as the example page reads them) for the next requests.</summary>
        public static void Settings(FlexibleFormzCommon settings)
        {
            var _ = Host;
            using (var file = File.Create(Path.Combine(SiteDir, "App_Data", "FlexibleFormz.xml")))
                new System.Runtime.Serialization.DataContractSerializer(typeof(FlexibleFormzCommon)).WriteObject(file, settings);
        }

        /// <summary>Runs code on the form part (settings: these controls, else one text box) behind the licence check's own short-cut.</summary>
        public static object[] OnPart(CoDefinition.ControlCollection[] controls, Func<FlexibleFormzDisplay, object[], object> code, params object[] args)
        {
            Settings(controls ?? new[] { new CoDefinition.ControlCollection("Name", CoDefinition.TextBox) });
            host.Value.SetLicence("FlexiFormz", true);
            try
            {
                return host.Value.RunOnPart("", code, args);
            }
            finally
            {
                host.Value.SetLicence("FlexiFormz", false);
            }
        }

        /// <summary>The warnings and errors the form part has gathered (its _errorOutputs).</summary>
        public static List<string> Errors(FlexibleFormzDisplay part) =>
            (List<string>)typeof(FlexibleFormzDisplay).GetField("_errorOutputs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(part);

        /// <summary>What opening the host's database (SQL Server, not here) fails with, in the site's domain.</summary>
        public static string SqlError() => (string)Host.Run(args =>
        {
            try { new System.Data.SqlClient.SqlConnection(Asi.iBO.iboAdmin.ConnectionString).Open(); return null; }
            catch (Exception e) { return e.Message; }
        });

        /// <summary>Puts back the example's own settings.</summary>
        public static void ExampleSettings()
        {
            var _ = Host;
            File.Copy(Path.Combine(Root, "example", "App_Data", "FlexibleFormz.xml"), Path.Combine(SiteDir, "App_Data", "FlexibleFormz.xml"), true);
        }

        /// <summary>Settings holding just these controls (and the detailed error log on).</summary>
        public static void Settings(params CoDefinition.ControlCollection[] controls) =>
            Settings(new FlexibleFormzCommon { HideErrorMessage = true, ListControlCollection = controls.ToList() });

        private static TestHost Start()
        {
            // CodeBase, not Location: the test runner may run a shadow copy.
            var assembly = new Uri(typeof(SiteHost).Assembly.CodeBase).LocalPath;
            var binDir = Path.GetDirectoryName(assembly);
            var root = binDir;
            while (!File.Exists(Path.Combine(root, "Drarator.slnx"))) root = Path.GetDirectoryName(root);
            Root = root;
            var site = SiteDir = Path.Combine(Path.GetTempPath(), "drarator-site-" + Guid.NewGuid().ToString("N"));

            // The build configuration of this test assembly (bin/<config>/net48) picks the same build of the part.
            var assemble = new ProcessStartInfo("bash", $"\"{root}/example/assemble-site\" \"{site}\"") { UseShellExecute = false, RedirectStandardError = true };
            assemble.EnvironmentVariables["CONFIG"] = Directory.GetParent(binDir).Name;
            using (var process = Process.Start(assemble))
            {
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("assemble-site failed: " + error);
            }

            File.Copy(assembly, Path.Combine(site, "bin", Path.GetFileName(assembly)), true);
            return (TestHost)ApplicationHost.CreateApplicationHost(typeof(TestHost), "/", site);
        }
    }

    [CollectionDefinition(SiteHost.Collection, DisableParallelization = true)]
    public class SiteCollection { }

    /// <summary>Runs requests inside the site's application domain; keeps the cookies it is given (the session).</summary>
    public class TestHost : MarshalByRefObject
    {
        private readonly Dictionary<string, string> cookies = new Dictionary<string, string>();

        public int Status { get; private set; }

        /// <summary>The Content-Type of the last answer of Send.</summary>
        public string ContentType { get; private set; }

        public override object InitializeLifetimeService() => null;

        /// <summary>Sets (or removes) the licence check's own short-cut: the application cache entry named after the module.</summary>
        public void SetLicence(string module, bool set)
        {
            if (set) HttpRuntime.Cache[module] = true;
            else HttpRuntime.Cache.Remove(module);
        }

        public string Get(string page, string query = "") => Send(page, query, null, null);

        /// <summary>Runs code in the site's application domain, where the host stand-in keeps its data (a lambda that captures nothing; values go in args).</summary>
        private bool warm;

        public object Run(Func<object[], object> code, params object[] args) => code(args);

        /// <summary>
        /// Runs the example page (Default.aspx) with the query, and once it has loaded calls code on its form part;
        /// gives back code's result and the page's output.
        /// </summary>
        public object[] RunOnPart(string query, Func<Drarator.FlexibleFormz.FlexibleFormzDisplay, object[], object> code, params object[] args)
        {
            // A first request through the whole pipeline compiles the site's pages.
            if (!warm) warm = Get("Default.aspx") != null;
            var output = new StringWriter();
            var context = new HttpContext(new Request("Default.aspx", query ?? string.Empty, output, null, null, string.Empty, new string[0]));
            AddSession(context);
            HttpContext.Current = context;
            var page = (System.Web.UI.Page)System.Web.Compilation.BuildManager.CreateInstanceFromVirtualPath("~/Default.aspx", typeof(System.Web.UI.Page));
            object result = null;
            page.LoadComplete += (sender, e) =>
                result = code(Drarator.FlexibleFormz.ControlUtilities.FindDescendants<Drarator.FlexibleFormz.FlexibleFormzDisplay>(page).First(), args);
            try
            {
                page.ProcessRequest(context);
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort();
            }
            catch (HttpUnhandledException e)
            {
                throw new InvalidOperationException(e.InnerException.ToString());
            }
            finally
            {
                context.Response.Flush();
                HttpContext.Current = null;
            }
            Status = context.Response.StatusCode;
            return new[] { result, output.ToString() };
        }

        /// <summary>Gives the request an empty session of its own.</summary>
        public static void AddSession(HttpContext context) =>
            System.Web.SessionState.SessionStateUtility.AddHttpSessionStateToContext(context, new System.Web.SessionState.HttpSessionStateContainer(
                "test", new System.Web.SessionState.SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true,
                HttpCookieMode.UseCookies, System.Web.SessionState.SessionStateMode.InProc, false));

        /// <summary>Calls a private method of the form part.</summary>
        public static object Call(Drarator.FlexibleFormz.FlexibleFormzDisplay part, string method, params object[] args) =>
            typeof(Drarator.FlexibleFormz.FlexibleFormzDisplay).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public,
                null, args.Select(a => a.GetType()).ToArray(), null).Invoke(part, args);

        /// <summary>Runs one request; a body makes it a POST. Headers are "Name: value".</summary>
        public string Send(string page, string query, string body, string contentType = "application/x-www-form-urlencoded", params string[] headers)
        {
            var output = new StringWriter();
            var request = new Request(page, query ?? string.Empty, output, body == null ? null : Encoding.UTF8.GetBytes(body), contentType,
                string.Join("; ", cookies.Select(c => c.Key + "=" + c.Value)), headers);
            HttpRuntime.ProcessRequest(request);
            if (!request.Done.WaitOne(TimeSpan.FromMinutes(2))) throw new TimeoutException(page);
            Status = request.Status;
            ContentType = request.ContentType;
            foreach (var cookie in request.SetCookies)
            {
                var pair = cookie.Split(';')[0].Split(new[] { '=' }, 2);
                cookies[pair[0].Trim()] = pair.Length > 1 ? pair[1] : string.Empty;
            }
            return output.ToString();
        }

        private class Request : SimpleWorkerRequest
        {
            private readonly byte[] body;
            private readonly string page, pathInfo, contentType, cookie;
            private readonly string[][] headers;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public readonly List<string> SetCookies = new List<string>();
            public int Status = 200;
            public string ContentType;

            public Request(string page, string query, TextWriter output, byte[] body, string contentType, string cookie, string[] headers)
                : base(page, query, output)
            {
                // A script service's method follows its .asmx as path info.
                var method = page.IndexOf(".asmx/", StringComparison.Ordinal) + 5;
                this.page = method > 4 ? page.Substring(0, method) : page;
                pathInfo = method > 4 ? page.Substring(method) : string.Empty;
                this.body = body;
                this.contentType = contentType;
                this.cookie = cookie;
                this.headers = headers.Select(h => h.Split(new[] { ':' }, 2).Select(p => p.Trim()).ToArray()).ToArray();
            }

            // The base class takes everything after the first '/' of the page for path info: pages in folders need these.
            public override string GetUriPath() => "/" + page + pathInfo;

            public override string GetFilePath() => "/" + page;

            public override string GetPathInfo() => pathInfo;

            public override string GetFilePathTranslated() => Path.Combine(GetAppPathTranslated(), page.Replace('/', Path.DirectorySeparatorChar));

            public override string GetHttpVerbName() => body == null ? "GET" : "POST";

            public override string GetKnownRequestHeader(int index)
            {
                if (index == HeaderCookie && cookie.Length > 0) return cookie;
                if (body == null) return base.GetKnownRequestHeader(index);
                if (index == HeaderContentType) return contentType;
                if (index == HeaderContentLength) return body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }

            public override string GetUnknownRequestHeader(string name) =>
                headers.FirstOrDefault(h => string.Equals(h[0], name, StringComparison.OrdinalIgnoreCase))?[1];

            public override string[][] GetUnknownRequestHeaders() => headers;

            public override byte[] GetPreloadedEntityBody() => body;

            public override int GetPreloadedEntityBodyLength() => body?.Length ?? 0;

            public override bool IsEntireEntityBodyIsPreloaded() => true;

            public override int ReadEntityBody(byte[] buffer, int size) => 0;

            public override void SendStatus(int statusCode, string statusDescription) => Status = statusCode;

            public override void SendUnknownResponseHeader(string name, string value)
            {
                if (string.Equals(name, "Set-Cookie", StringComparison.OrdinalIgnoreCase)) SetCookies.Add(value);
            }

            public override void SendKnownResponseHeader(int index, string value)
            {
                if (index == HeaderSetCookie) SetCookies.Add(value);
                if (index == HeaderContentType) ContentType = value;
            }

            public override void EndOfRequest()
            {
                base.EndOfRequest();
                Done.Set();
            }
        }
    }
}

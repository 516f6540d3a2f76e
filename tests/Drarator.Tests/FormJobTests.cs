/*
 * Runs the form part's jobs on the example page, with settings built per test. The jobs covered
 * are query-string defaults, fixed list values, postbacks that hand control values to stored
 * procedures, session and cookie inputs, automatic runs, save and cancel hooks, reset, download, a
 * compiled REST wrapper and the address finder. Each test first writes its controls through
 * SiteHost.Settings, then runs inside Licensed so the licence is on only for that test. Requests
 * go through the shared host, either as page GETs and form posts, or as code run on a live part
 * through RunOnPart. Procedure calls are checked in the output, which lists them as "Parameter:
 * @name Value: value".
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Asi.Web.UI.WebControls;
using Drarator.FlexibleFormz;
using Xunit;
using C = Drarator.FlexibleFormz.CoDefinition.ControlCollection;

namespace Drarator.Tests
{
    /// <summary>The form part's own jobs on the example page, behind the licence.</summary>
    [Collection(SiteHost.Collection)]
    public class FormJobTests
    {
        /// <summary>
        /// Builds a Guid string whose last five hex digits are n, so N(1) ends in 00001 and N(26)
        /// in 0001a. Rendered names and ids end in it, which is how the tests find them.
        /// </summary>
        private static string N(int n) => "f0f0f0f00000000000000000000" + n.ToString("x5");

        private static C Ctl(int n, string type, string values = "") =>
            new C(new Guid(N(n)), "L" + n, type, false, values) { SpParameter = "@P" + n, Caption = "C" + n, StoredProcedure = "dbo.usp_P" + n };

        private static void Licensed(Action<TestHost> test, params string[] addOns)
        {
            var host = SiteHost.Host;
            // FlexiFormz is always licensed, on top of any add-on modules named.
            var modules = addOns.Concat(new[] { "FlexiFormz" }).ToArray();
            foreach (var module in modules) host.SetLicence(module, true);
            // finally turns every licence back off, even when the test fails, so the next test on
            // the shared host starts unlicensed.
            try { test(host); }
            finally { foreach (var module in modules) host.SetLicence(module, false); }
        }

        /// <summary>
        /// Returns an empty string when the attribute is missing, because a failed Match has an
        /// empty group.
        /// </summary>
        private static string Attr(string tag, string name) => HttpUtility.HtmlDecode(Regex.Match(tag, name + "=\"([^\"]*)\"").Groups[1].Value);

        /// <summary>Posts the page back as a browser would: its hidden fields, plus each "name ending=value" given (a button's too).</summary>
        private static string Post(TestHost host, string page, params string[] fields)
        {
            // Picks up only inputs whose tag starts with type="hidden", such as the page's state
            // fields.
            var hidden = Regex.Matches(page, "<input type=\"hidden\"[^>]*>").Cast<Match>().Select(m => new[] { Attr(m.Value, "name"), Attr(m.Value, "value") });
            // Each field is split at its first '=' only, so values may themselves contain '='. The
            // part before it is a regex for the end of the name, which is why callers escape
            // "\\$Picker". The first name in the page ending with it is posted, or an empty name
            // if none matches.
            var given = fields.Select(f => f.Split(new[] { '=' }, 2)).Select(f => new[] { Regex.Match(page, "name=\"([^\"]*" + f[0] + ")\"").Groups[1].Value, f[1] });
            // Posts to Default.aspx with an empty query, with the body URL-encoded the way a
            // browser's form would be.
            return host.Send("Default.aspx", "", string.Join("&", hidden.Concat(given).Select(f => Uri.EscapeDataString(f[0]) + "=" + Uri.EscapeDataString(f[1]))));
        }

        [Fact]
        public void ControlsTakeTheirValueFromTheQueryString()
        {
            // UrlParameter names the query key each control reads its starting value from.
            SiteHost.Settings(new C(new Guid(N(1)), "Name", CoDefinition.TextBox) { UrlParameter = "n" }, new C(new Guid(N(2)), "Born", CoDefinition.Date) { UrlParameter = "d" },
                new C(new Guid(N(3)), "News", CoDefinition.CheckBox) { UrlParameter = "c" });
            Licensed(host =>
            {
                var page = host.Get("Default.aspx", "n=Ann&d=2020-01-02&c=1");

                Assert.Matches("value=\"Ann\" name=\"[^\"]*" + N(1) + "\"", page);
                // The date shows in its Picker child, with a value that ends in the year.
                Assert.Matches("value=\"[^\"]*2020\" name=\"[^\"]*" + N(2) + "\\$Picker\"", page);
                Assert.Matches("name=\"[^\"]*" + N(3) + "\" checked=\"checked\"", page);
            });
        }

        [Fact]
        public void ListsShowTheirFixedValues()
        {
            var types = new[] { CoDefinition.DropDown, CoDefinition.RadioButtonList, CoDefinition.CheckBoxList, CoDefinition.SelectList, CoDefinition.ComboBox, CoDefinition.MultiSelectListBox };
            // Values lists value;text pairs split by commas, so every list gets the options
            // a/Apple and b/Banana.
            SiteHost.Settings(types.Select((type, i) => Ctl(i + 1, type, "a;Apple,b;Banana")).ToArray());
            Licensed(host =>
            {
                var page = host.Get("Default.aspx");

                // Check lists and radio lists wrap the text in a label, hence the optional label
                // tag. One match is expected per list type.
                Assert.Equal(types.Length, Regex.Matches(page, "value=\"b\"[^<]*>(<label[^>]*>)?Banana<").Count);
            });
        }

        [Fact]
        public void AReadOnlyComboBoxKeepsItsReadOnlyClass()
        {
            var combo = Ctl(1, CoDefinition.ComboBox, "a;Apple");
            combo.ReadOnly = true;
            combo.CssClass = "mine";
            SiteHost.Settings(combo);
            // ReadOnly adds readOnly ahead of the control's own CssClass.
            Licensed(host => Assert.Matches("id=\"[^\"]*" + N(1) + "\" class=\"[^\"]*readOnly mine\"", host.Get("Default.aspx")));
        }

        [Fact]
        public void AnAddOnsLicenceMessageGoesIntoTheOpenColumn()
        {
            // Only FlexiFormz is licensed, so the upload control renders its add-on licence
            // message. That message must land inside the open column's div.
            SiteHost.Settings(new C(new Guid(N(1)), "col1", "Column") { UrlParameter = "md", Length = 6 }, Ctl(2, "UploadControlCertificates"));
            Licensed(host => Assert.Matches("<div id=\"col1\"[^>]*>(<div[^>]*>)*<span>The license key", host.Get("Default.aspx")));
        }

        [Fact]
        public void SubmitHandsTheFormsControlsToTheProcedure()
        {
            SiteHost.Settings(Ctl(1, CoDefinition.TextBox), Ctl(2, CoDefinition.DropDown, "M;Member,S;Student"), Ctl(3, CoDefinition.RadioButtonList, "a;A,b;B"),
                Ctl(4, CoDefinition.CheckBox), Ctl(5, CoDefinition.Date), Ctl(6, "HiddenField", "hidden value"), Ctl(7, CoDefinition.Button), Ctl(8, CoDefinition.PostBatch));
            Licensed(host =>
            {
                var page = host.Get("Default.aspx");
                // The radio list is matched by its "_0" suffix and given b. "on" is what a browser
                // posts for a ticked check box and is read as True. N(7)=C7 clicks the button that
                // submits.
                var output = Post(host, page, N(1) + "=Ann", N(2) + "=S", N(3) + "_0=b", N(4) + "=on", N(5) + "\\$Picker=2020-01-02", N(7) + "=C7");

                foreach (var value in new[] { "@P1 Value: Ann", "@P2 Value: S", "@P3 Value: b", "@P4 Value: True", "@P5 Value: 2020-01-02", "@P6 Value: hidden value" })
                    Assert.Contains("Parameter: " + value + " ", output);
                // An action's output parameter, declared in pass 1 for pass 2 to read.
                Assert.Contains("Parameter: @P8 Value:  DataType: String Direction: Output", output);
            });
        }

        [Fact]
        public void SubmitHandsRequestAndSessionValuesToTheProcedure()
        {
            var url = new C(new Guid(N(1)), "L1", "UrlParameter") { UrlParameter = "ref", SpParameter = "@P1" };
            SiteHost.Settings(url, Ctl(2, "GetSessionVariable"), Ctl(3, "CookieGet"), Ctl(4, "GeneratePassword"), Ctl(5, "BrowserUserAgent"));
            Licensed(host =>
            {
                var output = (string)host.RunOnPart("ref=abc", (part, args) =>
                {
                    // The session key and the cookie name are the controls' labels, L2 and L3.
                    part.Session["L2"] = "from session";
                    var cookie = new HttpCookie("L3");
                    cookie.Values["a"] = "1";
                    part.Request.Cookies.Add(cookie);
                    // Calls the submit procedure directly instead of posting the page. Element 1
                    // of RunOnPart's result holds the output checked below.
                    return TestHost.Call(part, "ExecuteStoredProcedure", "dbo.usp_Submit");
                })[1];

                Assert.Contains("Parameter: @P1 Value: abc ", output);
                Assert.Contains("Parameter: @P2 Value: from session ", output);
                // The cookie's subkey a=1 comes through as "a;1".
                Assert.Contains("Parameter: @P3 Value: a;1 ", output);
                // A generated password varies, so only a non-blank value is required.
                Assert.Matches("Parameter: @P4 Value: \\S+ DataType", output);
                Assert.Contains("Parameter: @P5 Value:", output);
            });
        }

        [Fact]
        public void AutoExecuteOnLoadRunsItsProcedureAndWithoutTheDetailedLogShowsAnErrorCode()
        {
            SiteHost.Settings(new FlexibleFormzCommon { ListControlCollection = { Ctl(1, "AutoExecuteOnLoad") } });
            // AutoExecuteOnLoad runs dbo.usp_P1 on the GET. Its failure shows the generic message
            // with an error code, here #0, instead of the details.
            Licensed(host => Assert.Contains("There was an issue, please email us quoting error code #0", host.Get("Default.aspx")));
        }

        [Fact]
        public void OneVisitorsFailedCaptchaIsNotShownToTheNext()
        {
            SiteHost.Settings(Ctl(1, CoDefinition.TextBox));
            Licensed(host =>
            {
                // The flag is set on one request's part. A fresh GET builds a new part, so the
                // message must not carry over.
                host.RunOnPart("", (part, args) => part.ReCaptchaInvalid = true);
                Assert.DoesNotContain("ReCaptcha was not valid", host.Get("Default.aspx"));
            });
        }

        [Fact]
        public void AutoExecuteAfterPostbackWaitsForThePostback()
        {
            SiteHost.Settings(Ctl(1, CoDefinition.TextBox), Ctl(2, "AutoExecuteAfterPostback"));
            Licensed(host =>
            {
                var page = host.Get("Default.aspx");
                // No error box on the first GET shows that the procedure has not run yet.
                Assert.DoesNotContain("alert-danger", page);
                Assert.Contains("Parameter: @P1 Value: Ann ", Post(host, page, N(1) + "=Ann"));
            });
        }

        [Fact]
        public void SaveAndCancelHooksRunTheHiddenButtonsProcedureAndCancelOnFailure()
        {
            var button = Ctl(2, CoDefinition.Button);
            // The read-only button is the one the save and cancel hooks run.
            button.ReadOnly = true;
            SiteHost.Settings(Ctl(1, CoDefinition.TextBox), button);
            Licensed(host =>
            {
                var result = host.RunOnPart("", (part, args) =>
                {
                    var save = new PreCommitArgs();
                    part.PreCommit(save);
                    var cancel = new CommandButtonEventArgs { ButtonType = CommandButtonType.CancelOrBack };
                    TestHost.Call(part, "OnCommandButtonClick", part, cancel);
                    // Both hooks set CancellationRequest, giving "True True". The output shows
                    // that the procedure received @P1.
                    return save.CancellationRequest + " " + cancel.CancellationRequest;
                });

                Assert.Equal("True True", result[0]);
                Assert.Contains("Parameter: @P1 Value:", (string)result[1]);
            });
        }

        [Fact]
        public void ChoosingInADropDownRefreshesTheListsAndTheirValues()
        {
            var dropDown = Ctl(1, CoDefinition.DropDown, "M;Member,S;Student");
            // CausesPostback makes a selection post the page straight away.
            dropDown.CausesPostback = true;
            SiteHost.Settings(dropDown);
            Licensed(host =>
            {
                var output = Post(host, host.Get("Default.aspx"), N(1) + "=S");
                // The posted choice comes back in a script variable holding JSON of control id to
                // value, with its quotes escaped inside a JavaScript string.
                Assert.Contains("_controlsValueDictionary00000000000000000000000000000000 = '{\\\"" + N(1) + "\\\":\\\"S\\\"}';", output);
            });
        }

        [Fact]
        public void ResetClearsTheControlsWhenTheViewStateIsOff()
        {
            // With view state off, ResetControls itself must clear the value taken from the query.
            SiteHost.Settings(new FlexibleFormzCommon { DisableViewstate = true, ListControlCollection = { new C(new Guid(N(1)), "Name", CoDefinition.TextBox) { UrlParameter = "n" } } });
            Licensed(host =>
            {
                var text = host.RunOnPart("n=Ann", (part, args) =>
                {
                    TestHost.Call(part, "ResetControls");
                    return ControlUtilities.FindDescendants<BusinessTextBox>(part).Single().Text;
                })[0];
                Assert.Equal("", text);
            });
        }
            [Fact]
        public void TheDownloadButtonHandsARadioGroupToItsProcedure()
        {
            var download = Ctl(2, "DownloadFile");
            // For DownloadFile, the procedure name is given in SpParameter.
            download.SpParameter = "dbo.usp_Download";
            SiteHost.Settings(new FlexibleFormzCommon { ListControlCollection = { Ctl(1, CoDefinition.RadioButtonList, "a;A,b;B"), download } });
            Licensed(host =>
            {
                var output = Post(host, host.Get("Default.aspx"), N(1) + "_0=b", N(2) + "=C2");
                var sqlError = SiteHost.SqlError();
                // The procedure can't run here, so the SQL error text from SiteHost.SqlError()
                // appears in the element whose id ends in _Output.
                Assert.Contains("_Output\">" + sqlError + "<", output);
            });
        }

        [Fact]
        public void TheRestWrapperFillsItsPlaceholdersFromTheFormsControls()
        {
            // The unused variable only draws a compiler warning.
            var rest = Ctl(2, "RestfulApiWrapper", "int unused = 0; var response = new RestResponse { Content = \"[[ctl_" + N(1) + "]]\" };");
            // The wrapper's Values hold C# that is compiled at run time. [[ctl_<id>]] is replaced
            // by that control's value, so the response content becomes the text box's value, which
            // is passed on as @P2.
            SiteHost.Settings(Ctl(1, CoDefinition.TextBox), rest, Ctl(3, CoDefinition.Button));
            Licensed(host =>
            {
                var page = host.Get("Default.aspx");
                var output = Post(host, page, N(1) + "=Ann", N(3) + "=C3");
                Assert.Contains("Parameter: @P2 Value: Ann ", output);

                // The same code again runs the assembly compiled the first time.
                Func<object> loaded = () => host.Run(args => AppDomain.CurrentDomain.GetAssemblies().Length);
                // Counts the assemblies in the host's domain before the second post, so a fresh
                // compile would show up as a larger count afterwards.
                var before = loaded();
                Assert.Contains("Parameter: @P2 Value: Ann ", Post(host, page, N(1) + "=Ann", N(3) + "=C3"));
                Assert.Equal(before, loaded());
            }, "Zentso.WebToolz.Plus");
        }

        [Fact]
        public void TheAddressFinderBuildsItsFieldsAndLogsASearchBeforeTheLookup()
        {
            // Find and Results name the address control N(2) in their Values, tying the three
            // together, and each generated field's id ends in N(2).
            SiteHost.Settings(new C(new Guid(N(1)), "acc", "AfdSettings") { UrlParameter = "http://127.0.0.1:9", Required = true },
                new C(new Guid(N(2)), "Address", "AfdAddressControl") { ValueFromIqa = "$/Q;A1;A2;PC;City;State;Country;Phone;Fax;Email;Key" }, new C(new Guid(N(3)), "Find", "AfdFindYourAddress") { Values = N(2) },
                new C(new Guid(N(4)), "Results", "AfdResultsBox") { Values = N(2) });
            Licensed(host =>
            {
                var page = host.Get("Default.aspx");
                foreach (var field in new[] { "AfdAddress1", "AfdPostCode", "AfdCountry", "AfdAddressFinder", "AddressListBoxAddressSelected" })
                    Assert.Contains(field + N(2), page);

                // The search is logged in SQL Server first (AfdLog), so here it stops there, before the lookup.
                var output = Post(host, page, "AfdAddressFinder" + N(2) + "=High St", "AfdAddressFinderButton" + N(2) + "=Search");
                // The exception escapes the page, so the host answers 500 with the stack trace in
                // the body.
                Assert.Equal(500, host.Status);
                Assert.Contains("at Drarator.FlexibleFormz.FlexibleFormzDisplay.AfdLog", output);

                // The country is preset from the query's Country column (index 6 of ValueFromIqa) once the list is bound.
                var country = host.RunOnPart("", (part, args) =>
                {
                    // A one-row table is put into the part's private cache under the query path
                    // "$/Q", as if the query had returned FR.
                    var table = new System.Data.DataTable();
                    table.Columns.Add("Country");
                    table.Rows.Add("FR");
                    ((System.Collections.Generic.Dictionary<string, System.Data.DataTable>)typeof(FlexibleFormzDisplay).GetField("_valuesFromIqaQuery",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(part))["$/Q"] = table;
                    var list = ControlUtilities.FindDescendants<BusinessDropDownList>(part).First(c => c.ID == "AfdCountry" + args[0]);
                    list.DataSource = new[] { new System.Collections.Generic.KeyValuePair<string, string>("GB", "United Kingdom"), new System.Collections.Generic.KeyValuePair<string, string>("FR", "France") };
                    // Binding sets the selection from the cached Country value, so FR is picked
                    // rather than the first item, GB.
                    list.DataBind();
                    return list.SelectedValue;
                }, N(2))[0];
                Assert.Equal("FR", country);
            }, "Beltalia.WebToolz.Afd");
        }
    }
}

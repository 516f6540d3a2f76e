/*
 * Runs a form part through the page lifecycle. When list controls finish data binding, their items
 * are pre-selected from URL parameters and IQA values. Commits and command buttons are gated by a
 * reCAPTCHA check, after which they run the stored procedures of read-only Button entries. Load,
 * pre-render and unload run stored procedures chosen by entry Type. Every step looks up its
 * settings in ListControlCollectionDeSerialized, either by the control ID parsed as a Guid against
 * ControlId or by Type string. Binding errors gather in _errorOutputs and are logged and shown
 * during OnPreRender, so errors added after that point are not reported in the same request.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Asi.Business.ContentManagement;
using Asi.Web.UI.WebControls;
using Telerik.Web.UI;
using Drarator.Library;
using DetailsView = Asi.Web.UI.WebControls.DetailsView;
using Image = Asi.Web.UI.WebControls.Image;
using Label = Asi.Web.UI.WebControls.Label;
using ListBox = System.Web.UI.WebControls.ListBox;
using TextBox = System.Web.UI.WebControls.TextBox;
using Control = System.Web.UI.Control;
using ControlCollection = Drarator.FlexibleFormz.CoDefinition.ControlCollection;
using Page = System.Web.UI.Page;
using Panel = System.Web.UI.WebControls.Panel;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : iPartDisplayBase
    {
        /// <summary>
        /// Selects the items whose Value appears in the comma-separated URL parameter or IQA value.
        /// For example, a parameter value of red,blue selects the items with Values red and blue.
        /// Any exception is recorded in _errorOutputs instead of failing the page. That includes an
        /// ID that is not a Guid, and no entry matching the ID, which makes First throw.
        /// </summary>
        private void selectList_DataBound(object sender, EventArgs e)
        {
            var selectList = (ListBox)sender;

            try
            {
                var currentControl = ListControlCollectionDeSerialized.First(c => c.ControlId.Equals(new Guid(selectList.ID)));

                // The first test already excludes an empty UrlParameter, so the "FormToolzDummy"
                // branch is not taken here. Request.Params also searches form fields, cookies and
                // server variables, not only the query string.
                if (!string.IsNullOrEmpty(currentControl.UrlParameter) && Request.Params[string.IsNullOrEmpty(currentControl.UrlParameter) ? "FormToolzDummy" : currentControl.UrlParameter] != null)
                {
                    var targetList = Request.Params[string.IsNullOrEmpty(currentControl.UrlParameter) ? "FormToolzDummy" : currentControl.UrlParameter].Split(',').ToList();

                    // Matching is exact and case-sensitive. Items are only ever selected, never
                    // cleared, so earlier selections remain.
                    for (var iCount = 0; iCount < selectList.Items.Count; iCount++)
                        if (targetList.Any(s => s == selectList.Items[iCount].Value))
                            selectList.Items[iCount].Selected = true;
                }

                // The IQA value is fetched once to test for blank text and again to split it.
                // Pieces are not trimmed, so "a, b" yields " b", which matches no item whose Value
                // is "b". Pieces matching no item are skipped.
                if (!string.IsNullOrEmpty(currentControl.ValueFromIqa) && !string.IsNullOrWhiteSpace(ValueFromIqaQuery(currentControl.ValueFromIqa, currentControl.DecryptData, true)))
                    foreach (var item in ValueFromIqaQuery(currentControl.ValueFromIqa, currentControl.DecryptData, true).Split(',').ToList())
                        if (selectList.Items.FindByValue(item) != null)
                            selectList.Items.FindByValue(item).Selected = true;
            }
            catch (Exception ex)
            {
                _errorOutputs.Add(string.Format("SelectList {0}: {1}", selectList.ID, ex.Message));
            }
        }

        /// <summary>
        /// Unlike the list box, the URL parameter here holds positional flags rather than values.
        /// For example, 1,0,1 checks items 0 and 2, and any flag other than exactly "1" leaves its
        /// item unchanged. IQA values still select by item Value.
        /// </summary>
        private void checkBoxList_DataBound(object sender, EventArgs e)
        {
            var checkBoxList = (BusinessCheckBoxList)sender;

            try
            {
                var currentControl = ListControlCollectionDeSerialized.First(c => c.ControlId.Equals(new Guid(checkBoxList.ID)));

                if (!string.IsNullOrEmpty(currentControl.UrlParameter) && Request.Params[string.IsNullOrEmpty(currentControl.UrlParameter) ? "FormToolzDummy" : currentControl.UrlParameter] != null)
                {
                    var targetList = Request.Params[string.IsNullOrEmpty(currentControl.UrlParameter) ? "FormToolzDummy" : currentControl.UrlParameter].Split(',').ToList();

                    var iCount = 0;

                    // The TakeWhile predicate reads iCount, which the loop body increments, so
                    // reading stops once iCount reaches Items.Count. With two items and 1,1,1, the
                    // third flag is never read.
                    foreach (var status in targetList.TakeWhile(status => iCount < checkBoxList.Items.Count))
                    {
                        if (status.Equals("1"))
                            checkBoxList.Items[iCount].Selected = true;
                        iCount++;
                    }
                }

                if (!string.IsNullOrEmpty(currentControl.ValueFromIqa) && !string.IsNullOrWhiteSpace(ValueFromIqaQuery(currentControl.ValueFromIqa, currentControl.DecryptData, true)))
                    foreach (var item in ValueFromIqaQuery(currentControl.ValueFromIqa, currentControl.DecryptData, true).Split(',').ToList())
                        if (checkBoxList.Items.FindByValue(item) != null)
                            checkBoxList.Items.FindByValue(item).Selected = true;
            }
            catch (Exception ex)
            {
                // The error text names the list by Caption, not by ID as the list box handler
                // does.
                _errorOutputs.Add(string.Format("CheckBox List {0}: {1}", checkBoxList.Caption, ex.Message));
            }
        }

        /// <summary>
        /// Scheme, host and any non-default port, followed by the application root as resolved from
        /// "~/", which ends in a slash.
        /// </summary>
        private string BaseUrl => HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + ResolveUrl("~/");

        /// <summary>
        /// Drops every value of the named key and rebuilds the URL from the path and the remaining
        /// pairs, which the collection re-encodes. For example, path /p with a=1&amp;b=2 gives
        /// /p?b=2 after removing a. With no pairs left, the result ends in a bare "?".
        /// </summary>
        public static string GetQueryStringWithOutParameter(string parameter)
        {
            var nvc = HttpUtility.ParseQueryString(HttpContext.Current.Request.QueryString.ToString());
            nvc.Remove(parameter);
            var queryString = HttpContext.Current.Request.Path + "?" + nvc;

            return queryString;
        }
        public bool ReCaptchaInvalid
        {
            get
            {
                // The flag is kept in the current request's items under the content item key, so
                // it holds for this request only and no other user sees it.
                var storedFlag = HttpContext.Current.Items["ReCaptchaInvalid" + ContentItemKey.ToString()];
                // Reads as false until something sets it during this request. OnLoad shows
                // RecaptchaErrorText when it is true.
                if (storedFlag == null) { return false; }
                else { return (bool)storedFlag; }
            }
            set { HttpContext.Current.Items["ReCaptchaInvalid" + ContentItemKey.ToString()] = value; }
        }


        /// <summary>
        /// The base class runs first, and a cancellation it requests is respected. A failed
        /// reCAPTCHA cancels with RecaptchaErrorText as the message. Otherwise each read-only
        /// Button procedure runs, and any one returning false cancels the commit; the remaining
        /// procedures still run.
        /// </summary>
        public override void PreCommit(PreCommitArgs e)
        {
            base.PreCommit(e);

            if (e.CancellationRequest)
                return;
            if (EnableRecaptcha && !ReCaptchaV2Validation())
            {
                e.CancellationRequest = true;
                e.CancellationMessage = RecaptchaErrorText;
                // When both settings are present, WebToolzRecaptchaSiteKey overrides
                // RecaptchaPublicKey. When neither is present, the widget is rendered with an
                // empty site key.
                var publicKey = string.Empty;
                if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["RecaptchaPublicKey"])) { publicKey = WebConfigurationManager.AppSettings["RecaptchaPublicKey"]; }
                if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"])) { publicKey = WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"]; }
                // The script is registered against the update panel so it runs after the partial
                // postback. It renders the widget into the element with id 'recaptcha'.
                ScriptManager.RegisterStartupScript(FormToolzUpPanel, FormToolzUpPanel.GetType(), "CaptchaReload", $"grecaptcha.render('recaptcha', {{'sitekey': '{publicKey}' }});", true);
                FormToolzUpPanel.Update();
            }
            else
            {
                if (EnableRecaptcha)
                {
                    var publicKey = string.Empty;
                    if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["RecaptchaPublicKey"])) { publicKey = WebConfigurationManager.AppSettings["RecaptchaPublicKey"]; }
                    if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"])) { publicKey = WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"]; }
                    ScriptManager.RegisterStartupScript(FormToolzUpPanel, FormToolzUpPanel.GetType(), "CaptchaReload", $"grecaptcha.render('recaptcha', {{'sitekey': '{publicKey}' }});", true);
                }
                // Distinct keeps a procedure shared by several buttons from running more than once
                // per commit.
                var buttonStoredProcedureList = ListControlCollectionDeSerialized.Where(s => s.ReadOnly && s.Type == "Button").Select(x => x.StoredProcedure).Distinct().ToList();

                foreach (var buttonStoredProcedure in buttonStoredProcedureList)
                {
                    if (!ExecuteStoredProcedure(buttonStoredProcedure))
                        e.CancellationRequest = true;
                }

                FormToolzUpPanel.Update();
            }
        }

        /// <summary>
        /// Follows the same gate as PreCommit, but shows the failure in the RecaptchaError label.
        /// Button procedures run here only for Save and CancelOrBack clicks, and a false result
        /// from any of them cancels the click.
        /// </summary>
        protected override void OnCommandButtonClick(object sender, CommandButtonEventArgs e)
        {
            base.OnCommandButtonClick(sender, e);

            if (e.CancellationRequest)
                return;

            if (EnableRecaptcha && !ReCaptchaV2Validation())
            {
                RecaptchaError.Text = RecaptchaErrorText;
                RecaptchaError.Visible = true;
                e.CancellationRequest = true;
                var publicKey = string.Empty;
                if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["RecaptchaPublicKey"])) { publicKey = WebConfigurationManager.AppSettings["RecaptchaPublicKey"]; }
                if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"])) { publicKey = WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"]; }
                ScriptManager.RegisterStartupScript(FormToolzUpPanel, FormToolzUpPanel.GetType(), "CaptchaReload", $"grecaptcha.render('recaptcha', {{'sitekey': '{publicKey}' }});", true);
                FormToolzUpPanel.Update();
            }
            else
            {
                if (e.ButtonType == CommandButtonType.Save || e.ButtonType == CommandButtonType.CancelOrBack)
                {
                    var buttonStoredProcedureList = ListControlCollectionDeSerialized.Where(s => s.ReadOnly && s.Type == "Button").Select(x => x.StoredProcedure).Distinct().ToList();

                    foreach (var buttonStoredProcedure in buttonStoredProcedureList)
                    {
                        if (!ExecuteStoredProcedure(buttonStoredProcedure))
                            e.CancellationRequest = true;
                    }
                }

                //After button click, re-register captcha script to show
                if (EnableRecaptcha)
                {
                    var publicKey = string.Empty;
                    if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["RecaptchaPublicKey"])) { publicKey = WebConfigurationManager.AppSettings["RecaptchaPublicKey"]; }
                    if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"])) { publicKey = WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"]; }
                    ScriptManager.RegisterStartupScript(FormToolzUpPanel, FormToolzUpPanel.GetType(), "CaptchaReload", $"grecaptcha.render('recaptcha', {{'sitekey': '{publicKey}' }});", true);
                }

                FormToolzUpPanel.Update();
            }
        }

        /// <summary>
        /// The reCAPTCHA message is set before the design-mode return, so it also appears in design
        /// mode. The stored-procedure branches are exclusive. A first load runs the OnLoad and
        /// download entries. On a postback, an AutoExecuteAfterPostback entry takes precedence, and
        /// ExecuteWithSubmitButton is considered only when no such entry exists.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (ReCaptchaInvalid)
            {
                Output.Text = RecaptchaErrorText;
                Output.Visible = true;
            }

            if (DoNotRenderInDesignMode || IsContentDesignMode)
                return;

            if (DisableCache)
            {
                // Together these settings mark the response as already expired, uncacheable and
                // not storable. They also set the proxy max age to zero, so browsers and proxies
                // fetch the page afresh each time.
                Response.Cache.SetCacheability(HttpCacheability.NoCache);
                Response.Cache.SetExpires(DateTime.Now.AddDays(-1));
                Response.Cache.SetNoStore();
                Response.Cache.SetProxyMaxAge(new TimeSpan(0, 0, 0));
                Response.Cache.SetValidUntilExpires(false);
                Response.Cache.SetRevalidation(HttpCacheRevalidation.AllCaches);
            }

            // IsContentDesignMode is always false at this point because of the earlier return.
            // Only listers flagged ReloadOnRefresh are refreshed.
            if (IsPostBack && !IsContentDesignMode && ControlWrapper.FindDescendants<Lister2>().Any())
            {
                foreach (var lister in ControlWrapper.FindDescendants<Lister2>().Where(l => l.ReloadOnRefresh))
                    lister.Refresh();
            }


            if (!IsPostBack)
            {
                OneTimeInitializations();//make it a one time only thing.

                // Only entries whose Required flag is false trigger these runs.
                if (ListControlCollectionDeSerialized.Find(c => c.Type == "AutoExecuteOnLoad" && !c.Required) != null)
                    if (!IsContentDesignMode)
                        AutoExecuteStoredProcedure("AutoExecuteOnLoad");

                if (ListControlCollectionDeSerialized.Find(c => c.Type == "AutoDownloadFile" && !c.Required) != null)
                    if (!IsContentDesignMode)
                        AutoExecuteStoredProcedure("AutoDownloadFile");
            }
            else if (IsPostBack && ListControlCollectionDeSerialized.Find(c => c.Type == "AutoExecuteAfterPostback" && !c.Required) != null)
            {
                if (!IsContentDesignMode)
                    AutoExecuteStoredProcedure("AutoExecuteAfterPostback");
            }
            else if (IsPostBack && ListControlCollectionDeSerialized.Find(c => c.Type == "ExecuteWithSubmitButton" && !c.Required) != null)
            {
                // Runs only when the postback came from the control whose ID is "SubmitButton".
                if (!IsContentDesignMode && Page.GetPostBackControlId() == "SubmitButton") AutoExecuteStoredProcedure("ExecuteWithSubmitButton");
            }
        }

        /// <summary>
        /// Runs the first entry of the given Type, whatever its Required flag. For
        /// AutoExecuteOnEachLoad, both OnPreRender and OnUnload therefore run that first entry. The
        /// procedure's result is not checked here. Callers test that an entry exists first, because
        /// First throws when none matches.
        /// </summary>
        private void AutoExecuteStoredProcedure(string type)
        {
            var storedProcedureName = ListControlCollectionDeSerialized.Where(c => c.Type == type).Select(x => x.StoredProcedure).First().ToString();
            ExecuteStoredProcedure(storedProcedureName);

            // Required entries reach this method from OnUnload, after rendering, and for them the
            // panel is not updated.
            if (!ListControlCollectionDeSerialized.Where(c => c.Type == type).FirstOrDefault().Required)
                FormToolzUpPanel.Update();
        }

        /// <summary>
        /// In design mode, the form is built with view state switched off. Unreported errors are
        /// wrapped as &lt;Errors&gt;&lt;Error&gt;…&lt;/Error&gt;&lt;/Errors&gt;, logged, and then
        /// shown in one of two forms. When HideErrorMessage is true, the detailed warning list is
        /// shown. When it is false, only a generic notice carrying the log id is shown.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            if (IsContentDesignMode)
            {
                ControlWrapper.EnableViewState = false;
                ControlWrapper.ViewStateMode = ViewStateMode.Disabled;
                SetupForm(true);
            }

            //Log Exceptions if any
            if (!_exception && _errorOutputs.Count > 0)
            {
                //create an Event Log for the errors that were not reported, there aren't many, but this might be useful.
                var logId = WebToolzErrorLog(null, null, null, null, new XElement("Errors", _errorOutputs.Select(err => new XElement("Error", err))).ToString());
                if (HideErrorMessage)
                {
                    Output.Visible = true;
                    // Appends, so text already in Output, such as the reCAPTCHA message, is kept.
                    // The generic branch below replaces it.
                    Output.Text += "<div class='alert alert-warning'><strong><h2>Warnings</h2></strong><ol><li>" + string.Join("</li><li>", _errorOutputs) + "</li></ol></div>";
                }
                else
                {
                    Output.Visible = true;
                    Output.Text = "<div class='alert alert-danger'>" + $"There was an issue, please email us quoting error code #{logId}</div>";
                }
            }

            // AutoExecuteOnEachLoad entries run on every request, postbacks included. Non-required
            // entries run here, before rendering, and required ones run in OnUnload.
            if (ListControlCollectionDeSerialized.Find(c => c.Type == "AutoExecuteOnEachLoad") == null)
                return;

            if (!IsContentDesignMode && ListControlCollectionDeSerialized.Find(c => c.Type == "AutoExecuteOnEachLoad" && !c.Required) != null)
                AutoExecuteStoredProcedure("AutoExecuteOnEachLoad");
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);

            // Runs after the page has rendered, so nothing the procedure does can change this
            // response's markup.
            if (!IsContentDesignMode && ListControlCollectionDeSerialized.Find(c => c.Type == "AutoExecuteOnEachLoad" && c.Required) != null)
                AutoExecuteStoredProcedure("AutoExecuteOnEachLoad");
        }

        /// <summary>
        /// Ties the new content item to this part by copying its ContentItemKey.
        /// </summary>
        public override ContentItem CreateContentItem()
        {
            return new FlexibleFormzCommon { ContentItemKey = ContentItemKey };
        }

        private void OneTimeInitializations()
        {
        }
    }
}

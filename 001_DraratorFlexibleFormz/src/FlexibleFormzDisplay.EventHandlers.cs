/*
 * Handles the postback events and lifecycle steps of a configurable form part. When a drop-down,
 * combo box or list box changes, the new value is stored in ControlsValueDictionary under the
 * control's GUID in "N" form, dependent controls are refreshed, and the update panel is redrawn.
 * DataBound handlers preselect items from a request parameter or an IQA query result, and the
 * drop-down and combo box handlers use _alreadyInitialized so each control is preset at most once.
 * OnInit adds the shared stylesheet once per page and builds the form unless the page is in
 * content design mode. Helpers log address lookups to a SQL table and check module licenses
 * against the system serial number, caching any valid result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.UI;
using Asi.Web.UI.WebControls;
using Telerik.Web.UI;
using System.Linq;
using System.Net;
using Asi.iBO;
using System.Security.Cryptography;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Configuration;
using System.Web;
using System.Data.SqlClient;
using Drarator.Library;
using System.Data;
using System.Xml.Linq;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : Asi.Web.UI.WebControls.iPartDisplayBase
    {
        #region Event Handlers
        /// <summary>
        /// Sets IsValid to false only when the submitted value is exactly "false" (case-sensitive).
        /// Any other value, including an empty one, leaves IsValid as it came in.
        /// </summary>
        private void Validator_ServerValidate(object source, ServerValidateEventArgs args)
        {
            if (args.Value.Equals("false", StringComparison.InvariantCulture))
                args.IsValid = false;
        }

        private void Lister2SelectAll_Click(object sender, EventArgs e)
        {
            Button btn = sender as Button;
            {
                // The button's ID is "Lister2SelectAll" followed by the lister's ID, so removing
                // that prefix gives the target lister; for example "Lister2SelectAllabc" finds the
                // lister with ID "abc". If no lister matches, lister2 is null and the next lines
                // throw.
                Lister2 lister2 = ControlUtilities.FindDescendants<Lister2>(ControlWrapper).FirstOrDefault(l => l.ID.Equals(btn.ID.Substring("Lister2SelectAll".Length)));
                {
                    CoDefinition.ControlCollection cc = ListControlCollectionDeSerialized.FirstOrDefault(c => c.ControlId.ToString("N").Equals(lister2.ID));
                    // Reads the flag before it is flipped below. If select-all is on, it is being
                    // turned off: paging comes back and the button offers select-all again. If it
                    // is off, paging is disabled and the button is highlighted with PrimaryButton.
                    if (lister2.SelectAllItemsByDefault)
                    {
                        lister2.PagingEnabled = true;
                        btn.Text = "Select all records by default";
                        btn.CssClass = btn.CssClass.Replace("PrimaryButton", string.Empty);
                    }
                    else
                    {
                        lister2.PagingEnabled = false;
                        btn.Text = "Deselect all records by default";
                        btn.CssClass = "PrimaryButton";
                    }
                    // Runs before the flag flips, so any per-item changes recorded under the old
                    // default are cleared rather than carried over to the new one.
                    lister2.ClearItemSelectionDeltas();
                    // The toggle happens after the button text and paging have been set from the
                    // old value; swapping the order would show the wrong label.
                    lister2.SelectAllItemsByDefault = !lister2.SelectAllItemsByDefault;
                    lister2.Refresh();
                }
            }
        }

        /// <summary>
        /// Builds the sign-in settings from the control's stored definition by reusing its
        /// general-purpose fields. Caption becomes the name, CssClass the assertion consumer URL,
        /// ShowHide the logout URL, AllowedFileExtensions and DataAttributes the two certificate
        /// files, and Dll the local certificate password.
        /// </summary>
        private void SamlButton_Click(object sender, EventArgs e)
        {
            StyledButton btn = sender as StyledButton;
            {
                CoDefinition.ControlCollection cc = ListControlCollectionDeSerialized.FirstOrDefault(c => c.ControlId.ToString("N").Equals(btn.ID));

                CanvasSettings samlSettings = new CanvasSettings
                {
                    Name = cc.Caption,
                    AssertionConsumerServiceUrl = cc.CssClass,
                    SingleLogoutServiceUrl = cc.ShowHide,
                    PartnerCertificateFile = cc.AllowedFileExtensions,
                    LocalCertificateFile = cc.DataAttributes,
                    LocalCertificatePassword = cc.Dll
                };
                // The session key includes the button ID, so several such buttons on one page keep
                // separate settings. The redirect passes the same ID as guid, which pairs the
                // request with this key.
                HttpContext.Current.Session["CanvasSettings" + btn.ID] = samlSettings;
                // Passing false for endResponse lets the current request finish normally instead
                // of aborting the thread.
                Response.Redirect(WtBaseUrl() + "iParts/Drarator/Flexible%20Formz/SAML/PassThroughLogin.aspx" + "?guid=" + btn.ID, false);
            }
        }
        #endregion

        public bool LoadClientJs() => _loadClientJs;

        public string RecaptchaPublicKey() => _recaptchaPublicKey;

        public bool BrainTreeEnabled => _brainTreeEnabled;

        /// <summary>
        /// Stored in ViewState so the value survives postbacks. It reads as false until something
        /// assigns it.
        /// </summary>
        public bool _afdDisplayControlsAfterAddressSelection
        {
            get
            {
                if (ViewState["AfdDisplayControlsAfterAddressSelection"] == null)
                    return false;
                else
                    return (bool)ViewState["AfdDisplayControlsAfterAddressSelection"];
            }
            set
            {
                ViewState["AfdDisplayControlsAfterAddressSelection"] = value;
            }
        }

        #region Lifecycle Methods
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // ServicePointManager is static, so this setting applies to every outgoing connection
            // in the application domain, not just this control's connections.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            //Checks if web toolz style has been added to the head of the page
            bool webToolzStyle = false;
            // Any header link whose href contains "webtoolzdisplay" counts as the stylesheet
            // already being present. This keeps several instances of the part on one page from
            // each adding their own link.
            foreach (Control c in Page.Header.Controls)
            {
                if (c.GetType() == typeof(System.Web.UI.HtmlControls.HtmlLink))
                {
                    System.Web.UI.HtmlControls.HtmlLink link = (System.Web.UI.HtmlControls.HtmlLink)c;
                    if (link.Attributes["href"].Contains("webtoolzdisplay"))
                    {
                        webToolzStyle = true;
                    }
                }
            }
            if (!webToolzStyle)
            {
                //Setup Control Style
                HtmlLink hlFormZStyle = new HtmlLink();
                // ResolveUrl("~/") gives the application root, for example "/" or "/site/", so the
                // stylesheet path works when the site runs under a virtual directory.
                hlFormZStyle.Attributes.Add("href", ResolveUrl(ResolveUrl("~/") + "iParts/Drarator/Flexible%20Formz/css/webtoolzdisplay.min.css"));
                hlFormZStyle.Attributes.Add("type", "text/css");
                hlFormZStyle.Attributes.Add("rel", "stylesheet");
                Page.Header.Controls.Add(hlFormZStyle);
            }

            // In content design mode the stylesheet is still added, but the form itself is not
            // built.
            if (IsContentDesignMode)
                return;
            SetupForm(false);
        }

        /// <summary>
        /// Does nothing beyond redrawing the update panel, so a hidden postback refreshes the form
        /// without running any other handler.
        /// </summary>
        protected void HiddenSubmitButton_Click(object sender, EventArgs e)
        {
            FormToolzUpPanel.Update();
        }

        private void ComboBox_SelectedIndexChanged(object sender, RadComboBoxSelectedIndexChangedEventArgs e)
        {
            Dictionary<string, string> cvd = ControlsValueDictionary;
            BusinessComboBox comboBox = (BusinessComboBox)sender;
            {
                // Parsing the ID as a Guid and reformatting it with "N" (32 hex digits, no
                // hyphens) makes the key match however the ID was written. An ID that is not a
                // GUID throws FormatException here.
                string id = new Guid(comboBox.ID.ToString()).ToString("N");
                if (cvd.Any(v => v.Key.Equals(id)))
                {
                    // Returns early when the stored value already equals the selection. In that
                    // case nothing is refreshed and no script is registered.
                    if (cvd.FirstOrDefault(v => v.Key.Equals(id)).Value.Equals(comboBox.SelectedValue))
                        return;
                    cvd[id] = comboBox.SelectedValue;
                }
                else
                    cvd.Add(id, comboBox.SelectedValue);

                // Assigned back through the property so the setter stores the updated dictionary.
                ControlsValueDictionary = cvd;
                // Marks the combo box as initialised so comboBox_DataBound does not reapply URL or
                // IQA presets over the user's choice when controls rebind.
                _alreadyInitialized.Add(comboBox.ID);
                //Handle cascading controls
                SelectedIndex_RefreshChildControls();
                // Sets a client-side global, named with the content item key, to this combo's
                // client ID. The script key includes the combo ID, so each combo registers its own
                // script.
                ScriptManager.RegisterStartupScript(FormToolzUpPanel, Page.GetType(), "JsInsert" + comboBox.ID.ToString() + "up", "_globalZenComboBoxTrigger" + ContentItemKey.ToString("N") + " = '" + comboBox.ClientID + "';", true);
            }

        }

        private void DropDown_SelectedIndexChanged(object sender, EventArgs e)
        {
            Dictionary<string, string> cvd = ControlsValueDictionary;
            BusinessDropDownList ddl = (BusinessDropDownList)sender;
            {
                // Uses the same "N"-format key and early return as the combo box handler, so a
                // repeated selection of the same value causes no refresh.
                string id = new Guid(ddl.ID.ToString()).ToString("N");
                if (cvd.Any(v => v.Key.Equals(id)))
                {
                    if (cvd.FirstOrDefault(v => v.Key.Equals(id)).Value.Equals(ddl.SelectedValue))
                        return;
                    cvd[id] = ddl.SelectedValue;
                }
                else
                    cvd.Add(id, ddl.SelectedValue);

                ControlsValueDictionary = cvd;
                //Handle cascading controls
                SelectedIndex_RefreshChildControls();

                // The update panel replaces the widget's markup on a partial postback, so
                // reCAPTCHA has to be rendered again into the 'recaptcha' element.
                if (EnableRecaptcha)
                {
                    string siteKey = string.Empty;
                    // WebToolzRecaptchaSiteKey overrides RecaptchaPublicKey when both are set. If
                    // neither is set, the site key stays empty.
                    if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["RecaptchaPublicKey"]))
                        siteKey = WebConfigurationManager.AppSettings["RecaptchaPublicKey"];
                    if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"]))
                        siteKey = WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"];
                    ScriptManager.RegisterStartupScript(FormToolzUpPanel, FormToolzUpPanel.GetType(), "CaptchaReload", "grecaptcha.render('recaptcha', {'sitekey': '" + siteKey + "' });", true);
                }
                FormToolzUpPanel.Update();
            }
        }

        /// <summary>
        /// Stores the list box selection, then, unlike the other handlers, rebinds every drop-down
        /// and list box in the panel itself instead of calling SelectedIndex_RefreshChildControls.
        /// </summary>
        private void SelectList_SelectedIndexChanged(object sender, EventArgs e)
        {
            Dictionary<string, string> cvd = ControlsValueDictionary;
            ListBox sl = (ListBox)sender;
            string id = new Guid(sl.ID.ToString()).ToString("N");
            if (cvd.Any(v => v.Key.Equals(id)))
            {
                if (cvd.FirstOrDefault(v => v.Key.Equals(id)).Value.Equals(sl.SelectedValue))
                    return;
                cvd[id] = sl.SelectedValue;
            }
            else
                cvd.Add(id, sl.SelectedValue);

            ControlsValueDictionary = cvd;
            foreach (BusinessDropDownList control in ControlUtilities.FindDescendants<BusinessDropDownList>(FormToolzUpPanel))
            {
                CoDefinition.ControlCollection cc = ListControlCollectionDeSerialized.FirstOrDefault(item => item.ControlId.ToString("N").Equals(control.ID));
                int selectedIndex = control.SelectedIndex;
                string selectedValue = control.SelectedValue;
                // The selection is cleared before rebinding so the new data source can bind. The
                // old index and value were saved just above so they can be restored.
                control.SelectedIndex = -1;
                List<KeyValuePair<string, string>> itemList = new List<KeyValuePair<string, string>>();
                // Items come either from an IQA query or from comma-separated "first;second"
                // pairs. For example, "Red;R,Blue;B" gives (Red,R) and (Blue,B). A pair without
                // ';' throws IndexOutOfRangeException.
                if (cc.TypeOfValues == "IQA query")
                {
                    itemList = DataFromIqaQuery(cc.Values, false);
                }
                else
                {
                    foreach (string item in cc.Values.Split(','))
                        itemList.Add(new KeyValuePair<string, string>(item.Split(';')[0], item.Split(';')[1]));
                }
                control.DataSource = itemList;
                control.DataBind();
                // The previous selection is restored only if it was set and its value still exists
                // among the new items. Otherwise the control's entry is removed from
                // ControlsValueDictionary.
                if (selectedIndex != -1 && control.Items.FindByValue(selectedValue) != null)
                    control.SelectedValue = selectedValue;
                else
                    ControlsValueDictionary.Remove(control.ID);
            }

            // Repeats the same rebind-and-restore steps for list boxes, including the list box
            // that raised this event.
            foreach (ListBox control in ControlUtilities.FindDescendants<ListBox>(FormToolzUpPanel))
            {
                CoDefinition.ControlCollection cc = ListControlCollectionDeSerialized.FirstOrDefault(item => item.ControlId.ToString("N").Equals(control.ID));
                int selectedIndex = control.SelectedIndex;
                string selectedValue = control.SelectedValue;
                control.SelectedIndex = -1;
                List<KeyValuePair<string, string>> itemList = new List<KeyValuePair<string, string>>();
                if (cc.TypeOfValues == "IQA query")
                {
                    itemList = DataFromIqaQuery(cc.Values, false);
                }
                else
                {
                    foreach (string item in cc.Values.Split(','))
                        itemList.Add(new KeyValuePair<string, string>(item.Split(';')[0], item.Split(';')[1]));
                }
                control.DataSource = itemList;
                control.DataBind();
                if (selectedIndex != -1 && control.Items.FindByValue(selectedValue) != null)
                    control.SelectedValue = selectedValue;
                else
                    ControlsValueDictionary.Remove(control.ID);
            }

            if (EnableRecaptcha)
            {
                string siteKey = string.Empty;
                if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["RecaptchaPublicKey"]))
                    siteKey = WebConfigurationManager.AppSettings["RecaptchaPublicKey"];
                if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"]))
                    siteKey = WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"];
                ScriptManager.RegisterStartupScript(FormToolzUpPanel, FormToolzUpPanel.GetType(), "CaptchaReload", "grecaptcha.render('recaptcha', {'sitekey': '" + siteKey + "' });", true);
            }
            FormToolzUpPanel.Update();
        }

        /// <summary>
        /// Writes one row per address lookup. When createTable is true, it first creates the log
        /// table if the dbo schema lacks it, and both commands share one open connection.
        /// </summary>
        private void AfdLog(string lookupText, bool detailSearch = false, bool createTable = false)
        {
            //Log AFD Lookups
            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                conn.Open();
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;
                    //Create Log Table if it does not exist
                    if (createTable)
                    {
                        cmd.CommandText = @"
                            IF (NOT EXISTS (SELECT 1 
                                             FROM INFORMATION_SCHEMA.TABLES 
                                             WHERE TABLE_SCHEMA = 'dbo' 
                                             AND  TABLE_NAME = 'Zen_AFD_Lookup_Log'))
                            BEGIN
                                CREATE TABLE [dbo].[Zen_AFD_Lookup_Log](
		                            [ID] [varchar](10) NOT NULL,
		                            [Lookup] [varchar](max) NULL,
		                            [IPAddress] [varchar](100) NULL,
		                            [Url] [varchar](max) NULL,
		                            [PerformedOn] [datetime] NULL,
                                    [Detail] [bit]
	                            ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
                            END
                        ";
                        cmd.ExecuteNonQuery();
                    }

                    //Insert log
                    cmd.CommandText = @"
                        INSERT INTO Zen_AFD_Lookup_Log
                        VALUES
                        ( @ID, @Lookup, @IpAddress, @Url, getdate(), @Detail )
                    ";
                    cmd.Parameters.AddWithValue("@ID", Asi.AppContext.CurrentIdentity.LoginIdentity);
                    cmd.Parameters.AddWithValue("@Lookup", lookupText);
                    cmd.Parameters.AddWithValue("@IpAddress", GetIpAddress());
                    // Stores the lowercased host plus the raw path and query, for example
                    // "example.org/page.aspx?x=1".
                    cmd.Parameters.AddWithValue("@Url", Request.Url.Host.ToLower() + Request.RawUrl);
                    cmd.Parameters.AddWithValue("@Detail", detailSearch);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private void radioButtonList_DataBound(object sender, EventArgs e)
        {
            BusinessRadioButtonList radioButtonList = (BusinessRadioButtonList)sender;
            {
                // The list ID may carry a "_0" suffix, which is removed before parsing the GUID.
                // First throws if no definition matches.
                CoDefinition.ControlCollection cc = ListControlCollectionDeSerialized.First(c => c.ControlId.Equals(new Guid(radioButtonList.ID.Replace("_0", string.Empty))));
                if (!string.IsNullOrEmpty(cc.UrlParameter))
                {
                    // A request value (query string, form, cookie or server variable) named by
                    // UrlParameter selects the matching item. Values that match no item are
                    // ignored.
                    if (Request.Params[!string.IsNullOrEmpty(cc.UrlParameter) ? cc.UrlParameter : "FormToolzDummy"] != null)
                    {
                        if (radioButtonList.Items.FindByValue(Request.Params[!string.IsNullOrEmpty(cc.UrlParameter) ? cc.UrlParameter : "FormToolzDummy"]) != null)
                        {
                            radioButtonList.Items.FindByValue(Request.Params[!string.IsNullOrEmpty(cc.UrlParameter) ? cc.UrlParameter : "FormToolzDummy"]).Selected = true;
                            radioButtonList.SelectedValue = Request.Params[!string.IsNullOrEmpty(cc.UrlParameter) ? cc.UrlParameter : "FormToolzDummy"];
                        }
                    }
                }
                if (!string.IsNullOrEmpty(cc.ValueFromIqa))
                {
                    // Runs after the URL preset, so an IQA value overrides it. The result is split
                    // on commas, and each matching value is selected in turn, so the last match
                    // becomes SelectedValue.
                    foreach (string val in ValueFromIqaQuery(cc.ValueFromIqa, cc.DecryptData, true).Split(',').ToList())
                    {
                        if (radioButtonList.Items.FindByValue(val) != null)
                        {
                            radioButtonList.Items.FindByValue(val).Selected = true;
                            radioButtonList.SelectedValue = val;
                        }
                    }
                }
            }
        }

        private void dropDown_DataBound(object sender, EventArgs e)
        {
            // Presets apply only on the first load. The _alreadyInitialized check below also stops
            // a second DataBound in the same request from applying them again.
            if (IsPostBack)
                return;
            BusinessDropDownList dropDownList = (BusinessDropDownList)sender;
            if (_alreadyInitialized.Contains(dropDownList.ID))
                return;
            try
            {
                // The ID is recorded before any work that can throw, so a failing control is not
                // retried on a later bind.
                _alreadyInitialized.Add(dropDownList.ID);
                CoDefinition.ControlCollection cc = ListControlCollectionDeSerialized.First(c => c.ControlId.Equals(new Guid(dropDownList.ID)));
                if (!string.IsNullOrEmpty(cc.UrlParameter) && !string.IsNullOrEmpty(Request.Params[!string.IsNullOrEmpty(cc.UrlParameter) ? cc.UrlParameter : "FormToolzDummy"]))
                    if (dropDownList.Items.FindByValue(Request.Params[!string.IsNullOrEmpty(cc.UrlParameter) ? cc.UrlParameter : "FormToolzDummy"]) != null && !IsPostBack)
                    {
                        dropDownList.SelectedValue = Request.Params[!string.IsNullOrEmpty(cc.UrlParameter) ? cc.UrlParameter : "FormToolzDummy"];
                        // Calls the change handler directly so the preset value is stored and
                        // cascading controls refresh, just as if the user had picked it.
                        DropDown_SelectedIndexChanged(sender, e);
                    }
                // ValueFromIqaQuery is called up to three times for one preset: once to test for a
                // value, once to find the item, and once to select it.
                if (!string.IsNullOrEmpty(cc.ValueFromIqa) && !string.IsNullOrWhiteSpace(ValueFromIqaQuery(cc.ValueFromIqa, cc.DecryptData, true)))
                    if (dropDownList.Items.FindByValue(ValueFromIqaQuery(cc.ValueFromIqa, cc.DecryptData, true)) != null)
                    {
                        dropDownList.SelectedValue = ValueFromIqaQuery(cc.ValueFromIqa, cc.DecryptData, true);
                        // Unlike the URL preset, an IQA preset triggers the change handler only
                        // when the control is configured to cause postbacks.
                        if (cc.CausesPostback)
                            DropDown_SelectedIndexChanged(sender, e);
                    }
            }
            catch (Exception ex)
            {
                // Errors are collected in _errorOutputs rather than thrown, so one bad control
                // does not stop the page from rendering.
                _errorOutputs.Add("DropDown List " + dropDownList.Caption + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike dropDown_DataBound, there is no IsPostBack check here, so only
        /// _alreadyInitialized stops presets from being reapplied. Preset values are also not
        /// written to ControlsValueDictionary.
        /// </summary>
        private void comboBox_DataBound(object sender, EventArgs e)
        {
            BusinessComboBox comboBox = (BusinessComboBox)sender;
            if (_alreadyInitialized.Contains(comboBox.ID))
                return;
            try
            {
                _alreadyInitialized.Add(comboBox.ID);
                CoDefinition.ControlCollection cc = ListControlCollectionDeSerialized.First(c => c.ControlId.Equals(new Guid(comboBox.ID)));
                if (!string.IsNullOrEmpty(cc.UrlParameter) && !string.IsNullOrEmpty(Request.Params[!string.IsNullOrEmpty(cc.UrlParameter) ? cc.UrlParameter : "FormToolzDummy"]))
                    if (comboBox.Items.Any(i => i.Value.Equals(Request.Params[!string.IsNullOrEmpty(cc.UrlParameter) ? cc.UrlParameter : "FormToolzDummy"])))
                        comboBox.SelectedValue = Request.Params[!string.IsNullOrEmpty(cc.UrlParameter) ? cc.UrlParameter : "FormToolzDummy"];
                if (!string.IsNullOrEmpty(cc.ValueFromIqa) && !string.IsNullOrWhiteSpace(ValueFromIqaQuery(cc.ValueFromIqa, cc.DecryptData, true)))
                    if (comboBox.FindItemByValue(ValueFromIqaQuery(cc.ValueFromIqa, cc.DecryptData, true)) != null)
                        comboBox.SelectedValue = ValueFromIqaQuery(cc.ValueFromIqa, cc.DecryptData, true);
            }
            catch (Exception ex)
            {
                _errorOutputs.Add("ComboBox List " + comboBox.Caption + ": " + ex.Message);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Checks the license in order: the application cache first, then a .lic file in the
        /// assembly directory, then a System_Params row. If none is found, the result stays invalid
        /// with a "not setup yet" message.
        /// </summary>
        private DraratorLicense CheckDraratorLicense(string module)
        {
            if (Cache[module] != null)
            {
                return new DraratorLicense
                {
                    Valid = true
                };
            }

            DraratorLicense result = new DraratorLicense
            {
                Valid = false,
                ErrorMessage = "License for " + module + " is not setup yet."
            };
            string systemSerial;
            using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
            {
                try
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand
                    {
                        Connection = conn,
                        CommandText = "SELECT ShortValue FROM System_Params WHERE ParameterName = 'System_Control.SerialNo'",
                        CommandType = CommandType.Text
                    })
                    {
                        // The system serial number is what every license key must match, after the
                        // module name is removed from the key.
                        systemSerial = cmd.ExecuteScalar().ToString();
                    }
                    // The file name joins the module and serial, for example module "Afd" and
                    // serial "123" give "Afd123.lic".
                    string filePath = Assemblies.AssemblyDirectory + "\\" + module + systemSerial + ".lic";
                    if (File.Exists(filePath))
                    {
                        using (StreamReader sr = new StreamReader(filePath))
                        {
                            string encrypted = sr.ReadToEnd();
                            string systemKey = StringCipher.Decrypt(encrypted, "");
                            // 1900-01-01 is a marker for "no trial date". A decrypted key of the
                            // form "key;date" replaces it with the trial end date.
                            DateTime trailEndDate = DateTime.Parse("1900-01-01");
                            if (systemKey.Contains(";"))
                            {
                                trailEndDate = DateTime.Parse(systemKey.Split(';')[1]);
                                systemKey = systemKey.Split(';')[0];
                            }

                            // Removing the module name from the key must leave exactly the serial.
                            // For example, module "Afd", serial "123" and key "Afd123" are valid.
                            if (systemKey.Replace(module, string.Empty).Equals(systemSerial))
                                result = new DraratorLicense { Valid = true };
                            else
                                result = new DraratorLicense { Valid = false, ErrorMessage = "License file " + module + systemSerial + ".lic" + " is not valid." };
                            // Checked last, so an expired trial overrides an otherwise valid key.
                            if (trailEndDate != DateTime.Parse("1900-01-01") && trailEndDate < DateTime.Now)
                                result = new DraratorLicense { Valid = false, ErrorMessage = string.Format("Your 30-day trial ended on {0}.", trailEndDate) };
                        }
                    }
                    else
                    {
                        // Without a file, the key is read from the System_Params row named after
                        // the module, where two module names map to different parameter names.
                        string licenseModule = module == "FlexiFormz" ? "Beltalia.WebToolz.Main" : module;
                        licenseModule = licenseModule == "Drarator.Afd" ? "Beltalia.WebToolz.Afd" : licenseModule;
                        using (SqlCommand cmd = new SqlCommand
                        {
                            Connection = conn,
                            CommandText = @"
                        SELECT ShortValue 
                        FROM System_Params 
                        WHERE ParameterName = @module",
                            CommandType = CommandType.Text
                        })
                        {
                            cmd.Parameters.AddWithValue("@module", licenseModule);
                            object license = cmd.ExecuteScalar();
                            // A missing or empty row leaves the "not setup yet" result unchanged.
                            if (!string.IsNullOrEmpty(license != null ? license.ToString() : null))
                            {
                                string systemKey = StringCipher.Decrypt(license.ToString(), "");
                                DateTime trailEndDate = DateTime.Parse("1900-01-01");
                                if (systemKey.Contains(";"))
                                {
                                    trailEndDate = DateTime.Parse(systemKey.Split(';')[1]);
                                    systemKey = systemKey.Split(';')[0];
                                }
                                if (!systemKey.Replace(licenseModule, string.Empty).Equals(systemSerial))
                                    result = new DraratorLicense { Valid = false, ErrorMessage = "Licensing for " + licenseModule + " is not valid." };
                                else
                                    result = new DraratorLicense { Valid = true };
                                if (trailEndDate != DateTime.Parse("1900-01-01") && trailEndDate < DateTime.Now)
                                    result = new DraratorLicense { Valid = false, ErrorMessage = string.Format("Your 30-day trial ended on {0}.", trailEndDate) };
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as a missing serial row, a decryption error or an
                    // unparsable date, makes the result invalid and appends the exception message.
                    result = new DraratorLicense { Valid = false, ErrorMessage = "The license key has been tempered with.</br>" + ex.Message };
                }
            }
            // Only valid results are cached, so an invalid license is rechecked on every call
            // while a valid one skips the database and file checks afterwards.
            if (result.Valid)
                Cache.Insert(module, true);
            else
            {
                // Appends a link to the licenses page built from the current scheme, host and
                // application path. Dots are removed from the module name to form the link's
                // element ID.
                result.ErrorMessage += "Go to <a id='WebToolzLicensesLink" + module.Replace(".", "") + "' class='TextButton PrimaryButton' href='" + Request.Url.Scheme + "://" + Request.Url.Authority + Request.ApplicationPath.TrimEnd('/') + "/iparts/drarator/flexible%20formz/licenses.aspx' target='_blank'>WebToolz Licenses</a>";
                // Removes any click handlers jQuery has attached to the link, so the link simply
                // opens the licenses page in a new tab.
                ScriptManager.RegisterStartupScript(FormToolzUpPanel, FormToolzUpPanel.GetType(), "WebToolzLicenses" + module.Replace(".", ""), "jQuery('#WebToolzLicensesLink" + module.Replace(".", "") + "').unbind('click');", true);
            }
            return result;
        }
        #endregion
    }
}

/*
 * Acts on the page's control tree and on shared caches from inside the form display part.
 * GetChilds and HideControlByID walk the page and switch control visibility. ResetControls clears
 * input values and sets _inResettingControlsProcess; SelectedIndex_RefreshChildControls checks
 * that flag before it rebinds list controls from their configured values or IQA queries. That
 * rebinding puts back a prior selection when the new items still hold it, otherwise drops the
 * control's entry from ControlsValueDictionary, and finally sends that dictionary to the client as
 * JSON. FlushCache empties the in-process cache and the tenant's Redis cache, while
 * DeleteKeysFromCacheBySearchString removes only the Redis keys whose names contain a substring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Autofac;
using Asi;
using Asi.Core.Ioc;
using Asi.Core.Performance;
using Asi.iBO;
using Asi.Shared;
using Asi.Shared.Caching;
using Telerik.Web.UI;
using Drarator.Library;
using Asi.Web.iParts.Events;
using Asi.Web.UI.WebControls;
using Asi.Web.UI;
using Newtonsoft.Json;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : Asi.Web.UI.WebControls.iPartDisplayBase
    {
        /// <summary>
        /// Visits the control and all its descendants depth-first. An EventDisplayDisplay whose
        /// client ID contains WebPartManager1 is hidden unless its Title starts with the Language
        /// query-string value plus an underscore. With Language=fr, a title "fr_Events" stays
        /// visible and "en_Events" is hidden. With no Language parameter the prefix becomes just
        /// "_", because concatenating null gives an empty string.
        /// </summary>
        public void GetChilds(Control control)
        {
            if (control.ClientID.Contains("WebPartManager1") && control is EventDisplayDisplay)
            {
                var eventDisplay = control as EventDisplayDisplay;
                if (!eventDisplay.Title.StartsWith(Request.QueryString["Language"] + "_"))
                {
                    eventDisplay.HideContent = true;
                    eventDisplay.Visible = false;
                }
            }
            if (control.Controls.Count > 0)
            {
                foreach (Control ct in control.Controls)
                    GetChilds(ct);
            }
        }
        /// <summary>
        /// Stops the named Windows service, waits up to 50 seconds for it to reach Stopped, then
        /// requests a start without waiting for it to run. A failure is returned rather than
        /// thrown, and null means success. If the stop times out, WaitForStatus throws, the
        /// exception is returned and Start is never called.
        /// </summary>
        public Exception RestartService(string serviceName)
        {
            var service = new ServiceController(serviceName);

            if (service != null)
            {
                try
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(50));
                    service.Start();
                }
                catch (Exception ex)
                {
                    return ex;
                }
                finally
                {
                    // Disposes the controller on both the success path and the failure path.
                    service.Dispose();
                }
            }
            return null;
        }
        /// <summary>
        /// Takes a comma-separated list whose entries are either "id" or "id|bool". An entry
        /// without a pipe leaves hideControl false, so it makes the control visible. For example,
        /// "btnSave|true,lblInfo" hides btnSave and shows lblInfo. A flag that is not "true" or
        /// "false" makes bool.Parse throw. Entries are not trimmed, so the id in "a, b" is " b".
        /// </summary>
        public void HideControlByID(string controlIds)
        {

            foreach (var entry in controlIds.Split(','))
            {
                string controlId = entry;

                bool hideControl = false;
                if (controlId.Contains('|'))
                {
                    controlId = entry.Split('|')[0];
                    hideControl = bool.Parse(entry.Split('|')[1]);
                }
                // Collects every descendant of the page with this ID, so matching controls in
                // different naming containers all change together.
                var controls = ControlUtilities.FindDescendantsById(Page, controlId);
                foreach (Control control in controls)
                {
                    control.Visible = !hideControl;
                }
            }
        }
        /// <summary>
        /// Null or empty input adds nothing.
        /// </summary>
        public void GroupUpdate(string iqaQuerys)
        {
            if (string.IsNullOrEmpty(iqaQuerys)) return;
            // The hidden iframe makes the browser request PublishGroup.aspx after this response
            // renders, so the group publishing runs in its own request. The query list is
            // URL-encoded so that commas and other symbols survive in the query string.
            ControlWrapper.Controls.Add(new LiteralControl(string.Format(@"<iframe style='display:none;' src='{0}iParts/Drarator/Flexible%20Formz/AsyncPages/PublishGroup.aspx?IQA={1}'></iframe>", BaseUrl, HttpUtility.UrlEncode(iqaQuerys))));
        }
        /// <summary>
        /// Clears the in-memory CacheManager first, then flushes every option of the Redis provider
        /// for the current tenant. The tenant is resolved from a child lifetime scope that is
        /// disposed when the block ends.
        /// </summary>
        public void FlushCache()
        {
            var cacheManager = CacheManager.Instance;
            cacheManager.Flush();
            using (ILifetimeScope requestLifetimeScope = IocSupport.GetTenantLifetimeScope().BeginLifetimeScope())
            {
                var redisCacheProvider = new RedisCacheProvider(requestLifetimeScope.Resolve<Asi.Core.Multitenant.ITenant>());
                redisCacheProvider.Flush(Asi.Core.Performance.CacheProviderOptions.All);
            }
        }

        /// <summary>
        /// Reads every key on the Redis server and deletes each one whose name contains the phrase,
        /// using case-sensitive ordinal matching. An empty phrase matches every key.
        /// </summary>
        public void DeleteKeysFromCacheBySearchString(string phrase)
        {
            using (ILifetimeScope requestLifetimeScope = IocSupport.GetTenantLifetimeScope().BeginLifetimeScope())
            {
                var allKeys = RedisConnection.Server.Keys().Select(k => k.ToString()).ToList();
                var keysContainingPhrase = allKeys.Where(k => k.Contains(phrase)).ToList();
                keysContainingPhrase.ForEach(k => RedisConnection.Database.KeyDelete(k));
            }
        }
        /// <summary>
        /// Refreshes the values of controls configured to reload: those with ReloadValue set, or
        /// those of type IqaQuery that cause a postback. A control matches when its ID contains the
        /// hyphen-free "N" form of the configured ControlId.
        /// </summary>
        private void ReloadValuesFromIqaQueries()
        {
            foreach (var control in ControlWrapper.Controls.All())
            {
                if (control?.ID != null && ListControlCollectionDeSerialized.Any(c => control.ID.IndexOf(c.ControlId.ToString("N")) != -1 && (c.ReloadValue || (c.CausesPostback && c.Type.Equals("IqaQuery")))))
                {
                    // This picks the first configuration entry whose id matches, regardless of its
                    // flags.
                    var val = ListControlCollectionDeSerialized.FirstOrDefault(c => control.ID.IndexOf(c.ControlId.ToString("N")) != -1);
                    // Text boxes receive the query value, labels receive it only when their type
                    // is DisplayIqaQueryField, and Lister2 controls re-run their own data.
                    if (control is BusinessTextBox) ((BusinessTextBox)control).Text = ValueFromIqaQuery(val.ValueFromIqa, val.DecryptData);
                    else if (control is StyledLabel && val.Type.Equals("DisplayIqaQueryField")) ((StyledLabel)control).Text = ValueFromIqaQuery(val.ValueFromIqa, val.DecryptData);
                    else if (control is Lister2) ((Lister2)control).Refresh();
                }
            }
        }
        /// <summary>
        /// Runs only when view state is disabled. The flag set here is not cleared in this method,
        /// so later calls to SelectedIndex_RefreshChildControls on this instance return at once
        /// instead of rebinding the controls being emptied.
        /// </summary>
        private void ResetControls()
        {
            if (!DisableViewstate) return;
            
            _inResettingControlsProcess = true;
            foreach (var control in ControlWrapper.Controls.All())
            {
                if (control is BusinessCheckBox) ((BusinessCheckBox)control).Checked = false;
                else if (control is BusinessTextBox) ((BusinessTextBox)control).Text = string.Empty;
                else if (control is BusinessCheckBoxList) foreach (ListItem item in ((BusinessCheckBoxList)control).Items) item.Selected = false;
                else if (control is BusinessCalendar2)
                    {
                        // A calendar's value lives in its inner RadDatePicker controls. Both the
                        // picker and its typed date input are cleared.
                        foreach (var innerControl in control.Controls.OfType<RadDatePicker>())
                        {
                            innerControl.Clear();
                            innerControl.DateInput.Clear();
                        }
                    }
                else if (control is BusinessDropDownList) ((BusinessDropDownList)control).ClearSelection();
                else if (control is BusinessRadioButtonList) ((BusinessRadioButtonList)control).SelectedIndex = -1;
                else if (control is BusinessHtmlEditor) ((BusinessHtmlEditor)control).Text = string.Empty;
                else if (control is NumberBox) ((NumberBox)control).Text = string.Empty;
                else if (control is ListBox)
                    ((ListBox)control).SelectedIndex = -1;
                else if (control is BusinessComboBox comboBox)
                {
                    comboBox.ClearSelection();
                    comboBox.Text = string.Empty;
                    // Calls the change handler with null event args so that logic depending on the
                    // combo box runs for the now-empty selection.
                    ComboBox_SelectedIndexChanged(comboBox, null);
                }
                else if (control is RadAutoCompleteBox) ((RadAutoCompleteBox)control).Entries.Clear();
                else if (control is RadSearchBox) ((RadSearchBox)control).Text = string.Empty;
                else if (control is Lister2)
                {
                    ((Lister2)control).ClearItemSelectionDeltas();
                }
            }
        }
        private void SelectedIndex_RefreshChildControls()
        {
            // Does nothing while a reset is in progress.
            if (_inResettingControlsProcess) return;
            foreach (BusinessDropDownList control in ControlUtilities.FindDescendants<BusinessDropDownList>(FormToolzUpPanel))
            {
                // Controls listed in _alreadyInitialized keep their current items.
                if (_alreadyInitialized.Contains(control.ID)) continue;
                var val = ListControlCollectionDeSerialized.FirstOrDefault(item => item.ControlId.ToString("N").Equals(control.ID));
                var selectedIndex = control.SelectedIndex;
                var selectedValue = control.SelectedValue;
                // The selection is cleared before rebinding so the new items start unselected. The
                // old value is applied again only after the check below finds it among the new
                // items.
                control.SelectedIndex = -1;
                var values = new List<KeyValuePair<string, string>>();
                if (val.TypeOfValues == "IQA query")
                {
                    values = DataFromIqaQuery(val.Values);
                }
                else
                {
                    // Literal values are written as "text;value" pairs separated by commas. For
                    // example, "Red;1,Blue;2" becomes the pairs (Red,1) and (Blue,2), with the
                    // first part as Key.
                    foreach (var temp in val.Values.Split(','))
                        values.Add(new KeyValuePair<string, string>(temp.Split(';')[0], temp.Split(';')[1]));
                }

                control.DataSource = values;
                control.DataBind();
                // The placeholders "(None)" and "(Select)", compared case-insensitively, skip both
                // the restore and the removal, so their ControlsValueDictionary entry stays.
                if (!(selectedValue.Equals("(None)", StringComparison.InvariantCultureIgnoreCase)) && !(selectedValue.Equals("(Select)", StringComparison.InvariantCultureIgnoreCase)))
                {
                    if (selectedIndex != -1 && control.Items.FindByValue(selectedValue) != null)
                        control.SelectedValue = selectedValue;
                    else
                        ControlsValueDictionary.Remove(control.ID);
                }
            }
            // Every autocomplete box in the panel is emptied on each call, with no
            // _alreadyInitialized check.
            foreach (var control in ControlUtilities.FindDescendants<RadAutoCompleteBox>(FormToolzUpPanel))
            {
                control.Entries.Clear();
            }
            foreach (BusinessComboBox comboBox in ControlUtilities.FindDescendants<BusinessComboBox>(FormToolzUpPanel))
            {
                if (_alreadyInitialized.Contains(comboBox.ID)) continue;
                var val = ListControlCollectionDeSerialized.FirstOrDefault(item => item.ControlId.ToString("N").Equals(comboBox.ID));
                var values = new Dictionary<string, string>();
                {
                    // Combo boxes fed by an IQA query keep their items here; only literal lists
                    // are rebuilt.
                    if (val.TypeOfValues != "IQA query")
                    {
                        var selectedIndex = comboBox.SelectedIndex;
                        var selectedValue = comboBox.SelectedValue;
                        comboBox.SelectedIndex = -1;
                        // Line breaks are removed before splitting. Because the pairs go into a
                        // Dictionary, a repeated text part throws on Add.
                        foreach (var temp in val.Values.Replace(Environment.NewLine, string.Empty)
                            .Split(','))
                            values.Add(temp.Split(';')[0], temp.Split(';')[1]);
                        comboBox.DataSource = values;
                        comboBox.DataBind();
                        // The old value is restored only if something was selected and the new
                        // items still contain it.
                        if (selectedIndex != -1 && comboBox.Items.Any(i => i.Value == selectedValue))
                            comboBox.SelectedValue = selectedValue;
                        else ControlsValueDictionary.Remove(comboBox.ID);
                    }
                }
            }
            // Evaluates the show/hide rule again for each control that has one, using an exact ID
            // match. A drop-down that becomes visible is rebound so that its items render.
            foreach (Control control in ControlWrapper.Controls.All())
            {
                var cc = ListControlCollectionDeSerialized.FirstOrDefault(c => c.ControlId.ToString("N").Equals(control.ID));
                if (cc != null && !string.IsNullOrEmpty(cc.ShowHide))
                {
                    control.Visible = ShowControl(cc.ShowHide, cc.Label, false);
                    if (control is BusinessDropDownList) control.DataBind();
                }
            }
            // Multiselect list boxes are always rebuilt with no selection carried over, and their
            // stored value is always dropped.
            foreach (MultiselectListbox control in ControlUtilities.FindDescendants<MultiselectListbox>(FormToolzUpPanel))
            {
                var val = ListControlCollectionDeSerialized.FirstOrDefault(item => item.ControlId.ToString("N").Equals(control.ID));
                var values = new List<KeyValuePair<string, string>>();
                {
                    if (val.TypeOfValues == "IQA query")
                    {
                        values = DataFromIqaQuery(val.Values);
                    }
                    else
                    {
                        foreach (var temp in val.Values.Split(','))
                            values.Add(new KeyValuePair<string, string>(temp.Split(';')[0], temp.Split(';')[1]));
                    }
                }

                var listItems = new ListItemCollection();
                WebAid.AddItemsToListItemCollection(values, listItems, control.DataTextField, control.DataValueField);
                control.SelectedDataSource = null;
                  // The dictionary maps each value part to its text part. Distinct removes only
                  // pairs that are identical in both parts, so two texts sharing one value throw
                  // in ToDictionary.
                  control.DataList = values.Distinct().ToDictionary(m => m.Value, m => m.Key);
                control.DataBind();
                ControlsValueDictionary.Remove(control.ID);
            }
            foreach (ListBox control in ControlUtilities.FindDescendants<ListBox>(FormToolzUpPanel))
            {
                // Any ListBox whose ID is literally "ListBox" is skipped.
                if (control.ID.Equals("ListBox")) continue;
                var val = ListControlCollectionDeSerialized.FirstOrDefault(item => item.ControlId.ToString("N").Equals(control.ID));
                var selectedIndex = control.SelectedIndex;
                var selectedValue = control.SelectedValue;
                control.SelectedIndex = -1;
                var values = new List<KeyValuePair<string, string>>();

                if (val.TypeOfValues == "IQA query")
                {
                    values = DataFromIqaQuery(val.Values);
                }
                else
                    {
                    foreach (var temp in val.Values.Split(','))
                        values.Add(new KeyValuePair<string, string>(temp.Split(';')[0], temp.Split(';')[1]));
                }

                control.DataSource = values;
                control.DataBind();
                if (selectedIndex != -1 && control.Items.FindByValue(selectedValue) != null)
                    control.SelectedValue = selectedValue;
                 else
                    ControlsValueDictionary.Remove(control.ID);
            }
            foreach (BusinessRadioButtonList control in ControlUtilities.FindDescendants<BusinessRadioButtonList>(FormToolzUpPanel))
            {
                // Radio lists render with a "_0" suffix, and every "_0" is removed before the ID
                // is parsed as a Guid. First throws when no entry matches, whereas the other loops
                // use FirstOrDefault.
                var val = ListControlCollectionDeSerialized.First(item => item.ControlId.Equals(new Guid(control.ID.Replace("_0", string.Empty))));
                var selectedIndex = control.SelectedIndex;
                var selectedValue = control.SelectedValue;
                control.SelectedIndex = -1;

                var values = new List<KeyValuePair<string, string>>();

                if (val.TypeOfValues == "IQA query")
                {
                    values = DataFromIqaQuery(val.Values);
                }
                else
                {
                    foreach (var temp in val.Values.Split(','))
                        values.Add(new KeyValuePair<string, string>(temp.Split(';')[0], temp.Split(';')[1]));
                }
                control.DataSource = values;
                control.DataBind();
                if (selectedIndex != -1 && control.Items.FindByValue(selectedValue) != null)
                    control.SelectedValue = selectedValue;
                else ControlsValueDictionary.Remove(control.ID);
            }
            if (EnableRecaptcha)
            {
                string siteKey = string.Empty;
                // The WebToolz key, when set, overrides RecaptchaPublicKey; with neither set, the
                // site key is empty.
                if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["RecaptchaPublicKey"])) siteKey  = WebConfigurationManager.AppSettings["RecaptchaPublicKey"];
                if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"])) siteKey = WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"];
                // The script renders the reCAPTCHA widget again in the element with id 'recaptcha'
                // after the partial update replaces the panel's markup.
                ScriptManager.RegisterStartupScript(FormToolzUpPanel, FormToolzUpPanel.GetType(), "CaptchaReload", "grecaptcha.render('recaptcha', {'sitekey': '" + siteKey + "' });", true);
            }
            // The script key and the variable name include ContentItemKey so that several form
            // instances on one page keep separate registrations. JavaScriptStringEncode escapes
            // the JSON so it fits inside the single-quoted literal.
            ScriptManager.RegisterStartupScript(FormToolzUpPanel, Page.GetType(), "JsInsert" + ContentItemKey.ToString("N") + "selectedIndexChanged",
                "_controlsValueDictionary" + ContentItemKey.ToString("N") + " = '" + HttpUtility.JavaScriptStringEncode(JsonConvert.SerializeObject(ControlsValueDictionary)) + "';", true);
            FormToolzUpPanel.Update();
        }
    }
}

/*
 * Builds the address-lookup part of a dynamic form and answers its search button. One method
 * renders a licensed label. Another builds the address fields, a country list and a set of hidden
 * fields inside a wrapper panel. A third adds the search box and button, and a fourth adds the
 * hidden results list. Every ID is a prefix plus a 32-character suffix, and the click handler
 * finds its sibling controls again by that suffix. That handler queries the AFD service over HTTP,
 * fills the results list, and reads the shared `_afdHideAfdControls` flag set while the address
 * fields were built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using Asi;
using Asi.Web.UI;
using Asi.Web.UI.WebControls;

namespace Drarator.FlexibleFormz
{
    /// <summary>
    /// The address fields and the address lookup (AFD) of the form.
    /// </summary>
    public partial class FlexibleFormzDisplay : Asi.Web.UI.WebControls.iPartDisplayBase
    {
        /// <summary>
        /// Adds the Adobe Connect seminar label to the form
        /// </summary>
        /// <param name="control">ControlCollection object</param>
        /// <param name="columnAdded"></param>
        /// <param name="rowDiv"></param>
        /// <param name="columnDiv"></param>

        private void AdobeConnectAddUsersToSeminar(CoDefinition.ControlCollection control, ref bool columnAdded, ref HtmlGenericControl rowDiv, ref HtmlGenericControl columnDiv)
        {
            // The label is only built when the licence check passes; otherwise just the licence's
            // error text is shown in its place.
            var license = CheckDraratorLicense("Beltalia.WebToolz.AdobeConnect");
            if (!license.Valid)
            {
                // The error label always goes into `rowDiv`, even when `columnAdded` is true, so
                // it does not follow the column placement used on success.
                rowDiv.Controls.Add(new StyledLabel() { RenderPanelField = true, Text = license.ErrorMessage });
            }
            else
            {
                // The ID is the control's Guid in "N" format (32 hex digits, no dashes), which
                // keeps IDs distinct when a form holds several such controls.
                var stylabel = new StyledLabel()
                {
                    ID = control.ControlId.ToString("N"),
                    Caption = control.Label,
                    RenderPanelField = control.RenderPanelField,
                    PositionCaption = (SmartControl.ControlPosition)control.PositionCaption,
                    Visible = ShowControl(control.ShowHide, control.Label)
                };
                // `DataAttributes` is a ';'-separated list of name=value pairs with double quotes
                // stripped from the value. For example, `data-a=1;data-b="x=y"` yields
                // `data-a`="1" and `data-b`="x=y".
                if(!String.IsNullOrEmpty(control.DataAttributes))
                {
                    var dAttributes = control.DataAttributes.Split(';');
                    foreach(var sAttr in dAttributes)
                    {
                        // Only the first '=' separates name and value, so a value containing '='
                        // is kept whole. Entries with no '=' are ignored. Adding the same key
                        // twice throws.
                        if (sAttr.Contains('='))
                            stylabel.Attributes.Add(sAttr.Split('=')[0], sAttr.Split(new[] { '=' }, 2)[1].Replace("\"", String.Empty));
                    }
                }
                // Appends the configured CSS class and inserts a separating space only when the
                // label already has a class. From an empty class "" and "big", the result is "big"
                // with no leading space.
                stylabel.CssClass += (stylabel.CssClass.Length > 0 ? " " : String.Empty) + control.CssClass;

                // `columnAdded` chooses the container: the row directly, or the current column
                // inside it.
                if (!columnAdded) rowDiv.Controls.Add(stylabel);
                else columnDiv.Controls.Add(stylabel);
            }
        }

        /// <summary>
        /// Builds one address block: a hidden key field, eight text boxes, a country list and many
        /// hidden fields. All but the key field sit inside a wrapper panel that can be hidden. Each
        /// ID ends in the control's Guid in "N" form. `DropDownCountry_DataBound` and
        /// `AddressFinderButton_Click` depend on this, because they recover that Guid from the ID
        /// suffix. Text boxes are prefilled from request values read under the plain names
        /// ("AfdAddress1", "AfdCity", …). They do not use the suffixed IDs, so only a value posted
        /// under the plain name is picked up.
        /// </summary>
        private void AfdAddressControl(CoDefinition.ControlCollection control, ref bool columnAdded, ref HtmlGenericControl rowDiv, ref HtmlGenericControl columnDiv, bool designMode)
        {
            //AFD api
            var afdKey = new HiddenField()
            {
                ID = "AfdKey" + control.ControlId.ToString("N")
            };

            //Address line 1
            var afdAddress1 = new BusinessTextBox()
            {
                ID = "AfdAddress1" + control.ControlId.ToString("N"),
                Caption = "Address Line 1",
                DisplayCaption = true,
                RenderPanelField = true,
                PositionCaption = (SmartControl.ControlPosition)control.PositionCaption,
                Text = Request.Params["AfdAddress1"] ?? String.Empty,
                Visible = ShowControl(control.ShowHide, control.Label),
                Required = control.Required
            };
            //Address line 2

            var afdAddress2 = new BusinessTextBox()
            {
                ID = "AfdAddress2" + control.ControlId.ToString("N"),
                Caption = "Address Line 2",
                DisplayCaption = true,
                RenderPanelField = true,
                PositionCaption = (SmartControl.ControlPosition)control.PositionCaption,
                Text = Request.Params["AfdAddress2"] ?? String.Empty,
                Visible = ShowControl(control.ShowHide, control.Label),
                Required = control.Required
            };
            //Post code

            var afdPostCodeTextBox = new BusinessTextBox()
            {
                ID = "AfdPostCode" + control.ControlId.ToString("N"),
                Caption = "Postcode",
                DisplayCaption = true,
                RenderPanelField = true,
                PositionCaption = (SmartControl.ControlPosition)control.PositionCaption,
                Text = Request.Params["AfdPostCode"] ?? String.Empty,
                Visible = ShowControl(control.ShowHide, control.Label),
                Required = control.Required
            };

            //Address city
            var afdCity = new BusinessTextBox()
            {
                ID = "AfdCity" + control.ControlId.ToString("N"),
                Caption = "City",
                DisplayCaption = true,
                RenderPanelField = true,
                PositionCaption = (SmartControl.ControlPosition)control.PositionCaption,
                Text = Request.Params["AfdCity"] ?? String.Empty,
                Visible = ShowControl(control.ShowHide, control.Label),
                Required = control.Required
            };
            //Address state province
            var afdStateProvince = new BusinessTextBox()
            {
                ID = "AfdStateProvince" + control.ControlId.ToString("N"),
                Caption = "State/Province",
                DisplayCaption = true,
                RenderPanelField = true,
                PositionCaption = (SmartControl.ControlPosition)control.PositionCaption,
                Text = Request.Params["AfdStateProvince"] ?? String.Empty,
                Visible = ShowControl(control.ShowHide, control.Label),
                Required = control.Required
            };

            //Address phone number
            var afdPhone = new BusinessTextBox()
            {
                ID = "AfdPhone" + control.ControlId.ToString("N"),
                Caption = "Phone",
                DisplayCaption = true,
                RenderPanelField = true,
                PositionCaption = (SmartControl.ControlPosition)control.PositionCaption,
                Text = Request.Params["AfdPhone"] ?? String.Empty,
                Visible = ShowControl(control.ShowHide, control.Label),
                Required = control.Required
            };
            //Address fax
            var afdFax = new BusinessTextBox()
            {
                ID = "AfdFax" + control.ControlId.ToString("N"),
                Caption = "Fax",
                DisplayCaption = true,
                RenderPanelField = true,
                PositionCaption = (SmartControl.ControlPosition)control.PositionCaption,
                Text = Request.Params["AfdFax"] ?? String.Empty,
                Visible = ShowControl(control.ShowHide, control.Label),
                Required = control.Required
            };
            //Address email
            var afdEmail = new BusinessTextBox()
            {
                ID = "AfdEmail" + control.ControlId.ToString("N"),
                Caption = "Email",
                DisplayCaption = true,
                RenderPanelField = true,
                PositionCaption = (SmartControl.ControlPosition)control.PositionCaption,
                Text = Request.Params["AfdEmail"] ?? String.Empty,
                Visible = ShowControl(control.ShowHide, control.Label),
                Required = control.Required
            };

            // A read-only control hides only the fax box; the other fields keep the visibility
            // given by `ShowControl`.
            if (control.ReadOnly)
                afdFax.Visible = false;

            // The list binds `KeyValuePair` items, so each option's value is the pair's `Key` and
            // its text the pair's `Value`.
            var afdCountry = new BusinessDropDownList()
            {
                ID = "AfdCountry" + control.ControlId.ToString("N"),
                Caption = "Country",
                DisplayCaption = true,
                RenderPanelField = true,
                PositionCaption = (SmartControl.ControlPosition)control.PositionCaption,
                DataValueField = "Key",
                DataTextField = "Value",
                CssClass = base.CssClass + (base.CssClass.Length > 0 ? " " : String.Empty) + "PanelFieldValue afdCountry",
                Visible = ShowControl(control.ShowHide, control.Label),
                Required = control.Required
            };

            // AFD api, presetting the selected country once the list is bound
            if (!designMode) afdCountry.DataBound += DropDownCountry_DataBound;

            #region Country data binding

            //Country
            List<KeyValuePair<string, string>> countryList = DataFromIqaQuery("$/Drarator/WebToolz/AfdCountryRefList");

            // The `DataBound` handler was attached just above and before this `DataBind`, so the
            // country preset runs during this bind. Attaching it afterwards would leave the
            // default selection untouched.
            afdCountry.DataSource = countryList;
            // In design mode no handler is attached, so the list keeps whatever selection binding
            // gives it.
            afdCountry.DataBind();

            #endregion

            #region Set the control values from the IQA query

            // Get extra values if specified, this can be used to preset some parameters from an IQA query
            string[] valueFromIqaParameters = control.ValueFromIqa.Split(';');
            // Presetting only happens when `ValueFromIqa` splits into exactly 11 parts; any other
            // count leaves the request-based values in place. Index 6 (country) is skipped here
            // and handled in `DropDownCountry_DataBound`.
            if (valueFromIqaParameters.Length == 11)
            {

                // The first part is the IQA query path, and each later part names the result
                // column for one field.
                var iqa = valueFromIqaParameters[0];
                var pAddress1 = valueFromIqaParameters[1];
                var pAddress2 = valueFromIqaParameters[2];
                var pPostCode = valueFromIqaParameters[3];
                var pCity = valueFromIqaParameters[4];
                var pStateProv = valueFromIqaParameters[5];
                var pPhone = valueFromIqaParameters[7];
                var pFax = valueFromIqaParameters[8];
                var pEmail = valueFromIqaParameters[9];
                var pKey = valueFromIqaParameters[10];

                // Each lookup passes "query;column" to `ValueFromIqaQuery`. For example, with
                // `ValueFromIqa` = "$/Q;A1;A2;PC;C;SP;CO;PH;FX;EM;K", this call receives "$/Q;A1".
                // These assignments replace any value taken from the request.
                afdAddress1.Text = ValueFromIqaQuery(iqa + ";" + pAddress1);
                afdAddress2.Text = ValueFromIqaQuery(iqa + ";" + pAddress2);
                afdPostCodeTextBox.Text = ValueFromIqaQuery(iqa + ";" + pPostCode);
                afdCity.Text = ValueFromIqaQuery(iqa + ";" + pCity);
                afdStateProvince.Text = ValueFromIqaQuery(iqa + ";" + pStateProv);
                afdPhone.Text = ValueFromIqaQuery(iqa + ";" + pPhone);
                afdFax.Text = ValueFromIqaQuery(iqa + ";" + pFax);
                afdEmail.Text = ValueFromIqaQuery(iqa + ";" + pEmail);
                // The key field also gets a value from the query's last column, index 10.
                afdKey.Value = ValueFromIqaQuery(iqa + ";" + pKey);
            }

            #endregion
            //Mailsort code
            var afdMailsortCode = new HiddenField()
            {
                ID = "AfdMailsortCode" + control.ControlId.ToString("N")
            };

            #region Health Information
            //NHS Code
            var afdNHSCode = new HiddenField()
            {
                ID = "AfdNHSCode" + control.ControlId.ToString("N")
            };
            //NHS Name
            var afdNHSName = new HiddenField()
            {
                ID = "AfdNHSName" + control.ControlId.ToString("N")
            };
            //NHS Region code
            var afdNHSRegionCode = new HiddenField()
            {

                ID = "AfdNHSRegionCode" + control.ControlId.ToString("N")
            };
            //NHS Region Name
            var afdNHSRegionName = new HiddenField()
            {
                ID = "AfdNHSRegionName" + control.ControlId.ToString("N")
            };
            //PCT Code
            var afdPCTCode = new HiddenField()
            {
                ID = "AfdPCTCode" + control.ControlId.ToString("N")
            };
            //PCT Name
            var afdPCTName = new HiddenField()
            {
                ID = "AfdPCTName" + control.ControlId.ToString("N")
            };
            #endregion

            #region Census Information
            //Census Code
            var afdCensationCode = new HiddenField()
            {
                ID = "AfdCensationCode" + control.ControlId.ToString("N")
            };
            //Census Label
            var afdCensationLabel = new HiddenField()
            {
                ID = "AfdCensationLabel" + control.ControlId.ToString("N")
            };
            //Affluence
            var afdAffluence = new HiddenField()
            {
                ID = "AfdAffluence" + control.ControlId.ToString("N")
            };
            //Lifestage
            var afdLifestage = new HiddenField()
            {
                ID = "AfdLifestage" + control.ControlId.ToString("N")
            };
            //Additional Census Information
            var afdAdditionalCensusInfo = new HiddenField()
            {
                ID = "AfdAdditionalCensusInfo" + control.ControlId.ToString("N")
            };

            #endregion

            #region Ordnance Survey
            //AFD API
            var afdGridE = new HiddenField()
            {
                ID = "AfdGridE" + control.ControlId.ToString("N")
            };
            // These hidden fields start with no value in this code and are only placed in the
            // wrapper panel. When the wrapper is not visible they are not rendered at all.
            var afdGridN = new HiddenField()
            {
                ID = "AfdGridN" + control.ControlId.ToString("N")
            };
            var afdLatitude = new HiddenField()
            {
                ID = "AfdLatitude" + control.ControlId.ToString("N")
            };
            var afdLongitude = new HiddenField()
            {
                ID = "AfdLongitude" + control.ControlId.ToString("N")
            };
            #endregion

            //AFD api, adding a wrapper to all the address controls so they can be hidden until
            //address is selected
            var afdWRapper = new Panel()
            {
                ID = "AfdControlsWrapper" + control.ControlId.ToString("N"),
                CssClass = control.CssClass
            };


            // `_afdHideAfdControls` is an instance field read later by
            // `AddressFinderButton_Click`. If a form has more than one address control, the last
            // one built decides its value.
            _afdHideAfdControls = control.DecryptData;

            // With `DecryptData` set, the fields start hidden, unless
            // `_afdDisplayControlsAfterAddressSelection` asks for them to stay shown.
            if (control.DecryptData && !_afdDisplayControlsAfterAddressSelection)
            {
                afdWRapper.Visible = false;
            }
            else afdWRapper.Visible = true;

            // The order of these `Add` calls is the order in which the fields render inside the
            // wrapper, starting with the country list.
            afdWRapper.Controls.Add(afdCountry);
            afdWRapper.Controls.Add(afdAddress1);
            afdWRapper.Controls.Add(afdAddress2);
            afdWRapper.Controls.Add(afdCity);
            afdWRapper.Controls.Add(afdStateProvince);
            afdWRapper.Controls.Add(afdPostCodeTextBox);
            afdWRapper.Controls.Add(afdPhone);
            afdWRapper.Controls.Add(afdFax);
            afdWRapper.Controls.Add(afdEmail);
            afdWRapper.Controls.Add(afdMailsortCode);
            afdWRapper.Controls.Add(afdNHSCode);
            afdWRapper.Controls.Add(afdNHSName);
            afdWRapper.Controls.Add(afdNHSRegionCode);
            afdWRapper.Controls.Add(afdNHSRegionName);
            afdWRapper.Controls.Add(afdPCTCode);
            afdWRapper.Controls.Add(afdPCTName);
            afdWRapper.Controls.Add(afdCensationCode);
            afdWRapper.Controls.Add(afdCensationLabel);
            afdWRapper.Controls.Add(afdAffluence);
            afdWRapper.Controls.Add(afdLifestage);
            afdWRapper.Controls.Add(afdAdditionalCensusInfo);
            afdWRapper.Controls.Add(afdGridE);
            afdWRapper.Controls.Add(afdGridN);
            afdWRapper.Controls.Add(afdLatitude);
            afdWRapper.Controls.Add(afdLongitude);

            //AFD api
            if (columnAdded)
            {
                // The key field is added outside the wrapper, so it still renders when the wrapper
                // is hidden.
                columnDiv.Controls.Add(afdKey);
                columnDiv.Controls.Add(afdWRapper);

            }
            else
            {
                rowDiv.Controls.Add(afdKey);
                rowDiv.Controls.Add(afdWRapper);
            }
        }

        /// <summary>
        /// Runs while the country list is being bound and picks the selected country in rising
        /// priority. "GB" comes first if present, then a posted "AfdCountry" value that exists in
        /// the list, then the IQA country value. Each later match overrides the earlier one, and a
        /// value absent from the list is ignored.
        /// </summary>
        private void DropDownCountry_DataBound(object sender, EventArgs e)
        {
            var countryDropDown = (BusinessDropDownList)sender;
            // Strips the "AfdCountry" prefix to get back the 32-digit Guid and finds the matching
            // control definition. `First` throws if no definition has that Guid.
            var currentControl = ListControlCollectionDeSerialized.First(c => c.ControlId.Equals(new Guid(countryDropDown.ID.Replace("AfdCountry", String.Empty))));
            // `FindByValue` returns null when the list has no such value. Checking it first avoids
            // setting `SelectedValue` to a value that is not in the list.
            if (countryDropDown.Items.FindByValue("GB") != null)
                countryDropDown.SelectedValue = "GB";
            if (!String.IsNullOrEmpty(Request.Params["AfdCountry"]) && countryDropDown.Items.FindByValue(Request.Params["AfdCountry"]) != null)
                countryDropDown.SelectedValue = Request.Params["AfdCountry"];

            // Uses the same 11-part `ValueFromIqa` layout as `AfdAddressControl`, taking the query
            // at index 0 and the country column at index 6.
            var valueFromIqaParameters = currentControl.ValueFromIqa.Split(';');
            if (valueFromIqaParameters.Length == 11)
            {
                var iqa = valueFromIqaParameters[0];
                var pCountry = valueFromIqaParameters[6];
                // The IQA value is fetched once for the check and again for the assignment.
                if (countryDropDown.Items.FindByValue(ValueFromIqaQuery(iqa + ";" + pCountry)) != null)
                    countryDropDown.SelectedValue = ValueFromIqaQuery(iqa + ";" + pCountry);
            }
        }

        /// <summary>
        /// Adds the search box, its length validator, the Search button and an error label. It also
        /// registers a client script per control that moves every Search button next to its search
        /// box's enclosing div on each page load. All four IDs end in `control.Values`, not the
        /// Guid. The click handler reads the last 32 characters of the button ID and looks up
        /// "AfdCountry", "AfdAddressListBox" and "AfdControlsWrapper" by that suffix. So those
        /// lookups only succeed when `Values` ends with the matching address control's Guid in "N"
        /// form.
        /// </summary>
        private void AfdFindYourAddress(CoDefinition.ControlCollection control, ref bool columnAdded, ref HtmlGenericControl rowDiv, ref HtmlGenericControl columnDiv, bool designMode)
        {
            // AFD api
            // Moves the 'find address' button next to the search box after each page load
            const string startupScriptCode =
             @"var appPr{0} = Sys.Application; appPr{0}.add_init(PrApplicationInit{0}); 
                            function PrApplicationInit{0}(sender) {{
                                    var prm = Sys.WebForms.PageRequestManager.getInstance();
                                    if (!prm.get_isInAsyncPostBack())
                                    {{
                                        prm.add_pageLoaded(PrPageLoaded{0});
                                    }}
                                }}

                            function PrPageLoaded{0}(sender, args) {{
                                jQuery('.afdAddressFinderButton').appendTo(jQuery('.afdAddressFinder').closest('div'));
                            }}";

            // The script key includes the control's Guid, so each finder control registers its own
            // script instead of being dropped as a duplicate key.
            String csName = "afdFindYourAddressScript" + control.ControlId.ToString("N");

            // `string.Format` fills the `{0}` placeholders with the Guid to give unique function
            // names; the doubled braces in the template become literal JavaScript braces. The
            // `pageLoaded` handler is only added outside an async postback, so it is registered
            // once and then fires after every full or partial page load.
            Page.ClientScript.RegisterStartupScript(
                GetType(),
                csName,
                string.Format(startupScriptCode, control.ControlId.ToString("N")),
                true);

            //Find Your Address Text control
            var afdFinderTextBox = new BusinessTextBox()
            {
                ID = "AfdAddressFinder" + control.Values,
                Caption = control.Label,
                DisplayCaption = true,
                RenderPanelField = true,
                PositionCaption = (SmartControl.ControlPosition)control.PositionCaption,
                CssClass = base.CssClass + " afdAddressFinder",
                Visible = ShowControl(control.ShowHide, control.Label)
            };

            //Find Your Address Validator
            var afdAddressFinderRegularValidator = new AsiRegularExpressionValidator()
            {
                ID = "AfdAddressFinderValidator" + control.Values,
                ControlToValidate = afdFinderTextBox.ID,
                ValidationExpression = string.Format("^[\\s\\S]{{{0},}}$", control.Length),
                Display = ValidatorDisplay.Dynamic,
                ErrorMessage = string.Format("At least {0} characters are required for a search.", control.Length)
            };

            //'Find Your Address' Search Button
            var afdFinderSearchButton = new StyledButton()
            {
                ID = "AfdAddressFinderButton" + control.Values,
                Caption = "&nbsp;",
                DisplayCaption = true,
                RenderPanelField = false,
                PositionCaption = (SmartControl.ControlPosition)control.PositionCaption,
                Text = "Search",
                CssClass = base.CssClass + (base.CssClass.Length > 0 ? " " : String.Empty) + "afdAddressFinderButton",
                Visible = ShowControl(control.ShowHide, control.Label)
            };

            //Find Your Address Error Message
            var afdFinderErrorLabel = new StyledLabel()
            {
                ID = "AfdAddressFinderError" + control.Values,
                RenderPanelField = true
            };

            //'Find Your Address' Search Button event handler
            afdFinderSearchButton.Click += AddressFinderButton_Click;

            // In design mode the box and button are shown but disabled, so no search can be
            // started.
            if (designMode)
            {
                afdFinderTextBox.Enabled = false;
                afdFinderSearchButton.Enabled = false;
            }

            //Add controls
            if (!columnAdded)
            {
                // The order of these `Add` calls is the render order: box, button, validator, then
                // error label. The client script later moves the button in the browser.
                rowDiv.Controls.Add(afdFinderTextBox);
                rowDiv.Controls.Add(afdFinderSearchButton);
                rowDiv.Controls.Add(afdAddressFinderRegularValidator);
                rowDiv.Controls.Add(afdFinderErrorLabel);
            }
            else
            {
                columnDiv.Controls.Add(afdFinderTextBox);
                columnDiv.Controls.Add(afdFinderSearchButton);
                columnDiv.Controls.Add(afdAddressFinderRegularValidator);
                columnDiv.Controls.Add(afdFinderErrorLabel);
            }
        }

        /// <summary>
        /// Finds the first `StyledLabel` under `LicScreen` whose ID is "AfdAddressFinderError" plus
        /// the suffix and shows the text in an alert div. `First` throws if that label is not in
        /// the tree, and the text is placed into the markup exactly as given.
        /// </summary>
        private void AfdShowErrorMessage(string text, string controlId)
        {
            StyledLabel afdFinderErrorLabel = ControlUtilities.FindDescendants<StyledLabel>(LicScreen).First(sl =>
                    sl.ID == "AfdAddressFinderError" + controlId);

            afdFinderErrorLabel.Text = "<div class='alert alert-danger'>" + text + "</div>";
        }

        /// <summary>
        /// 'Find Your Address' Search Button event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AddressFinderButton_Click(object sender, EventArgs e)
        {
            //AFD api needs Tls12
            if (!_afdDoNotUseTls12) ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // The validation regex is built in `AfdFindYourAddress` with `Length` = 3, giving
            // `^[\s\S]{3,}$`: three or more characters of any kind, newlines included.
            var xDoc = new XmlDocument();

            var caller = (StyledButton)sender;

            // The last 32 characters of the button ID serve as the suffix shared by the related
            // controls built elsewhere in this class.
            var controlId = caller.ID.Substring(caller.ID.Length - 32);

            BusinessListBox afdAddressListBox = ControlUtilities.FindDescendants<BusinessListBox>(LicScreen)
                .First(dd => dd.ID == "AfdAddressListBox" + controlId);

            // Old results are cleared before any early return, so a failed search leaves an empty
            // list rather than stale addresses.
            afdAddressListBox.Items.Clear();

            //AFD, hiding away address controls after an address has been selected
            var selectedCountryCode = ControlUtilities.FindDescendants<BusinessDropDownList>(LicScreen)
                .First(dd => dd.ID == "AfdCountry" + controlId).SelectedValue;


            // Setting `Visible` on the wrapper during this postback hides the address fields while
            // a new search runs, when `_afdHideAfdControls` is set.
            if (_afdHideAfdControls) ControlUtilities.FindDescendants<Panel>(LicScreen)
                .First(wr => wr.ID == "AfdControlsWrapper" + controlId).Visible = false;

            // Unless `_afdWorldWideSearch` is set, only the five listed country codes reach the
            // service; any other selected code only shows a message.
            if (!_afdWorldWideSearch && !selectedCountryCode.Equals("UK") && !selectedCountryCode.Equals("GB") && !selectedCountryCode.Equals("EN") && !selectedCountryCode.Equals("NV") && !selectedCountryCode.Equals("SV"))
            {
                AfdShowErrorMessage("Only UK search will yield results.", controlId);
            }
            else
            {
                // This is the box with ID "AfdAddressFinder" plus the same 32-character suffix.
                BusinessTextBox afdFinderTextBox = ControlUtilities.FindDescendants<BusinessTextBox>(LicScreen)
                    .First(dd => dd.ID == "AfdAddressFinder" + controlId);

                afdAddressListBox.Items.Clear();

                // Each search repeats the licence check, so an invalid licence shows its message
                // in the finder's error label and no request is sent.
                var license = CheckDraratorLicense("Beltalia.WebToolz.Afd");
                if (!license.Valid)
                {
                    AfdShowErrorMessage(license.ErrorMessage, controlId);
                }
                else
                {
                    // The search text is logged before the request is sent.
                    AfdLog(afdFinderTextBox.Text);
                    // Construct the AFD query.
                    var afdQueryUrl = _afdUrl + "/afddata.pce?";
                    // Serial, password and account code are added to the query string unchanged;
                    // only the search text is escaped, further down.
                    afdQueryUrl += "Serial=" + _afdSerialNo + "&";
                    afdQueryUrl += "Password=" + _afdPassword + "&";
                    afdQueryUrl += "UserID=" + _afdAccountCode + "&";
                    // "Categories" attribute specifies what data to include - e.g. mailsort fields 
                    // "Fields", "Returned", "Lookup-1" and "Quantity" attributes are used to specify what particular data to return. 
                    // Do not include these attributes unless you want to use them to bypass the user's security pemission settings (i.e. for testing purposes).
                    afdQueryUrl += "Data=Address&Task=FastFind&Fields=List";
                    // `MaxQuantity=100` caps the number of returned items at 100.
                    afdQueryUrl += "&MaxQuantity=100";
                    // `Uri.EscapeDataString` encodes reserved characters and spaces, so "AB1 2CD"
                    // becomes "AB1%202CD". A null text is sent as an empty lookup.
                    afdQueryUrl += "&Lookup=" + Uri.EscapeDataString(afdFinderTextBox.Text ?? String.Empty);

                    // load the AFD query result into a XML Document 
                    try
                    {
                        // `XmlDocument.Load` with a URL makes the HTTP request itself. Any
                        // exception (network, TLS or malformed XML) ends up in the generic message
                        // below, and the handler returns.
                        xDoc.Load(afdQueryUrl);
                    }
                    catch
                    {
                        AfdShowErrorMessage("Error loading XML Document", controlId);
                        return;
                    }

                    // Setup the named nodes to query from the afd xml result
                    var rootNode = xDoc.DocumentElement;
                    // `Result` holds the result count and `Item` the returned addresses; both are
                    // read directly under the root element.
                    var resultNode = rootNode.SelectSingleNode("Result");
                    var itemsNodes = rootNode.SelectNodes("Item");

                    // Sanity check the nodes to make sure we actually have a valid xml result  
                    if (resultNode == null | itemsNodes == null)
                    {
                        // Without a `Result` node or an item list, the response cannot be read and
                        // nothing is added to the list.
                        AfdShowErrorMessage("Invalid PCE XML Document", controlId);
                        return;
                    }

                    // If the search had no results.
                    if (int.Parse(resultNode.InnerText) < 1)
                    {
                        // When the count is below 1, the service's own `ErrorText` is shown
                        // instead. If even that node is missing, the generic invalid-document
                        // message is used.
                        resultNode = rootNode.SelectSingleNode("ErrorText");
                        if (resultNode == null)
                        {
                            AfdShowErrorMessage("Invalid PCE XML Document", controlId);
                            return;
                        }

                        AfdShowErrorMessage(resultNode.InnerText, controlId);
                        return;
                    }

                    // If the search had results.
                    foreach (XmlNode node in itemsNodes)
                    {
                        // Each `Item` becomes one list entry, with `List` as the text shown and
                        // `Key` as the value. For example, `<Item><List>1 High
                        // St</List><Key>123</Key></Item>` becomes a `ListItem("1 High St",
                        // "123")`.
                        var listNode = node.SelectSingleNode("List");
                        var keyNode = node.SelectSingleNode("Key");
                        // Items missing either child node are skipped rather than added
                        // half-filled.
                        if (listNode != null & keyNode != null)
                        {
                            afdAddressListBox.Items.Add(new ListItem(listNode.InnerText, keyNode.InnerText));
                        }
                    }

                    // When reCAPTCHA is enabled, a startup script renders the widget again into
                    // the element with id "recaptcha". The site key comes from the
                    // `RecaptchaPublicKey` app setting, so the widget is drawn again after this
                    // postback refreshes `FormToolzUpPanel`.
                    if (EnableRecaptcha)
                        ScriptManager.RegisterStartupScript(FormToolzUpPanel, FormToolzUpPanel.GetType(),
                            "CaptchaReload", "grecaptcha.render('recaptcha', {'sitekey': '" +
                                             System.Web.Configuration.WebConfigurationManager.AppSettings[
                                                 "RecaptchaPublicKey"] + "' });", true);

                    // The list box was created hidden in `AfdResultsBox` and is only shown once a
                    // search has returned results.
                    afdAddressListBox.Visible = true;
                    //Refresh the panel so the list can be displayed afterwards
                    FormToolzUpPanel.Update();
                }
            }
        }

        /// <summary>
        /// Adds the address result list, a hidden message label and a hidden flag field, all
        /// suffixed with `control.Values`. The search handler looks the list up as
        /// "AfdAddressListBox" plus the last 32 characters of the button ID, so this suffix must
        /// match the finder's.
        /// </summary>
        private void AfdResultsBox(CoDefinition.ControlCollection control, ref bool columnAdded, ref HtmlGenericControl rowDiv, ref HtmlGenericControl columnDiv)
        {
            //AFD api address results list
            var afdResultBox = new BusinessListBox
            {
                ID = "AfdAddressListBox" + control.Values,
                Visible = false,
                CssClass = base.CssClass + (base.CssClass.Length > 0 ? " " : String.Empty) + "afdListBox",
                DataValueField = "Key",
                DataTextField = "Value",
                AutoPostBack = true,
                RenderPanelField = true,
                Caption = control.Label,
                PositionCaption = (SmartControl.ControlPosition)control.PositionCaption,
                DisplayCaption = true
            };
            // This message label starts hidden and is not shown or filled in this code.
            var afdErrorBox = new StyledLabel()
            {
                ID = "AfdAddressListBoxMessage" + control.Values,
                Visible = false,
                CssClass = base.CssClass + (base.CssClass.Length > 0 ? " " : String.Empty) + "afdListBoxMessage Error",
                RenderPanelField = true
            };
            // The flag starts as "False", which is the text of `false.ToString()`.
            var wasAddressSelectedHiddenField = new HiddenField()
            {
                ID = "AddressListBoxAddressSelected" + control.Values,
                Value = false.ToString()
            };

            // `AutoPostBack` makes a selection post back straight away, and that postback raises
            // `SelectedIndexChanged`, handled by `addressListBox_SelectedIndexChanged`.
            afdResultBox.SelectedIndexChanged += addressListBox_SelectedIndexChanged;

            // These controls follow the same row or column placement as the other builders, in the
            // order list, message, flag.
            if (!columnAdded)
            {
                rowDiv.Controls.Add(afdResultBox);
                rowDiv.Controls.Add(afdErrorBox);
                rowDiv.Controls.Add(wasAddressSelectedHiddenField);
            }
            else
            {
                columnDiv.Controls.Add(afdResultBox);
                columnDiv.Controls.Add(afdErrorBox);
                columnDiv.Controls.Add(wasAddressSelectedHiddenField);
            }
        }
    }
}

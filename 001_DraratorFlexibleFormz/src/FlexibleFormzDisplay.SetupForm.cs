/*
 * Builds the form's server controls from its stored definition each time SetupForm is called.
 * After a license check, the reCAPTCHA site key lookup and optional CSS injection, it walks every
 * parsed definition entry and, by its Type string, creates one or more WebForms, Telerik or
 * toolkit controls, wires their events and validators, and registers the client scripts they need.
 * Each control goes into the shared row div until a helper that takes the column flag and both
 * divs by ref switches placement to the column div. Several entry types need a feature license and
 * record a failed check in a flag field. Any exception stops the build, is logged, and shows an
 * error message in Output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using AjaxControlToolkit;
using Asi;
using Asi.Web.UI.WebControls;
using static Asi.Web.UI.WebControls.SmartControl;
using Telerik.Web.UI;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : iPartDisplayBase
    {
        /// <summary>
        /// Builds the control tree for one request. designMode is passed to several helpers; within
        /// this method it also withholds the data-bound handlers, disables the combo box and
        /// drop-down, and skips the UploadControl validator. Dynamic controls only get their posted
        /// values and events back when they are recreated with the same IDs, which is why each ID
        /// is derived from the entry's ControlId in N format.
        /// </summary>
        private void SetupForm(bool designMode = false)
        {
            // The license checks and the whole build loop run inside this try, so a bad definition
            // entry ends in a logged error rather than an unhandled page exception. Controls
            // already added before the failure stay in the tree.
            try
            {
                // The dictionary is only replaced on the first load; on postbacks the existing
                // instance is kept, so values gathered on earlier requests are not cleared here.
                if (!IsPostBack)
                    ControlsValueDictionary = new Dictionary<string, string>();

                //License check
                var lic = CheckDraratorLicense("FlexiFormz");
                // The result carries Valid and ErrorMessage. The same lic variable is overwritten
                // by the feature checks inside the loop.
                if (!lic.Valid)
                {
                    // A failed check only hides LicScreen and shows the message; the method goes
                    // on to build the form either way.
                    LicScreen.Visible = false;
                    ErrorMessage.Text = lic.ErrorMessage;
                }

                // The second app setting overrides the first whenever it is non-empty; if neither
                // is set, the key is null when the ReCaptchaV2 case uses it.
                _recaptchaPublicKey = WebConfigurationManager.AppSettings["RecaptchaPublicKey"];
                if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"]))
                    _recaptchaPublicKey = WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"];

                // CSS is injected only when Css is non-empty and DoNotRenderInDesignMode is false;
                // that flag is the only one tested, whatever the mode.
                if (!string.IsNullOrEmpty(Css) && !DoNotRenderInDesignMode)
                {
                    HtmlGenericControl cssControl = new HtmlGenericControl();
                    cssControl.TagName = "style";
                    // A fresh N-format Guid (32 hex digits, no dashes) gives the style element a
                    // new ID on every call, so repeated calls never collide on it.
                    cssControl.ID = "WebToolzCssStyles" + Guid.NewGuid().ToString("N");
                    // The stored CSS is HTML-decoded first, so an encoded rule such as div &gt; p
                    // reaches the browser as div > p.
                    cssControl.InnerHtml = HttpUtility.HtmlDecode(Css);
                    cssControl.Attributes.Add("type", "text/css");
                    // Page.Header is only available when the page has a server-side head element;
                    // without one this line throws and the catch below logs it.
                    Page.Header.Controls.Add(cssControl);
                }

                // GetCurrent returns null when the page has no ScriptManager. The WholePageRefresh
                // branch checks for that; the field is also used by the DownloadFile, SelectList,
                // ComboBox, DropDown and IqaQuery cases.
                _scriptManager = ScriptManager.GetCurrent(Page);
                // With WholePageRefresh the whole Page is registered as an async postback control.
                if (WholePageRefresh)
                    if (_scriptManager != null)
                        _scriptManager.RegisterAsyncPostBackControl(Page);

                // With no definition and reCAPTCHA off there is nothing to build, so a placeholder
                // paragraph is shown and the method returns before any div is created.
                if (string.IsNullOrEmpty(ListControlCollection) && !EnableRecaptcha)
                {
                    ControlWrapper.Controls.Add(new LiteralControl("<p>No definition found.</p>"));
                    return;
                }

                // rowDiv is the "row" div that every control lands in until columnAdded turns
                // true.
                HtmlGenericControl rowDiv = new HtmlGenericControl("div");
                // The row div is attached to ControlWrapper at once, so every child added to it
                // later is rendered, in the order the entries appear in the definition.
                rowDiv.Attributes.Add("class", "row");
                ControlWrapper.Controls.Add(rowDiv);
                // The column div is not attached to any parent in this method; where it ends up is
                // left to the helpers that receive it by ref.
                HtmlGenericControl columnDiv = new HtmlGenericControl("div");

                // Only the helper methods that take it by ref change this flag, for example
                // Column. From that point on, later entries go to columnDiv.
                bool columnAdded = false;

                // Each entry is one control definition parsed from ListControlCollection
                foreach (CoDefinition.ControlCollection mapControl in ListControlCollectionDeSerialized)
                {
                    // Type is matched as an exact, case-sensitive string; a type with no case here
                    // adds nothing and the loop moves on to the next entry.
                    switch (mapControl.Type)
                    {
                        case "SetPageIsValidToTrueOrFalse":
                            // A hidden TextBox paired with a CustomValidator lets
                            // Validator_ServerValidate decide page validity on the server.
                            // display:none only hides the box; its value is still posted with the
                            // form.
                            TextBox myValidationTextBox = new TextBox();
                            myValidationTextBox.ID = mapControl.ControlId.ToString("N");
                            myValidationTextBox.Style.Add("display", "none");

                            CustomValidator validatorControl = new CustomValidator();
                            validatorControl.ID = "val" + mapControl.ControlId.ToString("N");
                            // With ValidateEmptyText left at its default, the server handler is
                            // only raised when the hidden box holds some text.
                            validatorControl.ControlToValidate = myValidationTextBox.ID;
                            validatorControl.ServerValidate += Validator_ServerValidate;
                            // This if/else recurs for every control type: while columnAdded is
                            // false the control joins rowDiv, otherwise it joins whatever div the
                            // by-ref helpers last left in columnDiv.
                            if (!columnAdded)
                            {
                                rowDiv.Controls.Add(myValidationTextBox);
                                rowDiv.Controls.Add(validatorControl);
                            }
                            else
                            {
                                columnDiv.Controls.Add(myValidationTextBox);
                                columnDiv.Controls.Add(validatorControl);
                            }
                            break;
                        case "BrowserGeoLocation":
                            {
                                // Both browser-data types set _loadClientJs to flag that this
                                // request needs the client script.
                                _loadClientJs = true;

                                // The hidden input's ID is the N-format ControlId, so its posted
                                // value can be found under that ID. The script stores JSON in it.
                                // On success it holds the coordinate fields plus an empty error,
                                // e.g.
                                // {"latitude":10,"longitude":20,"accuracy":30,...,"error":""}. On
                                // failure it holds only {"error":"<browser message>"}.
                                var browserGeoLocationControl = new HtmlInputHidden();
                                browserGeoLocationControl.ID = mapControl.ControlId.ToString("N");
                                if (!columnAdded)
                                    rowDiv.Controls.Add(browserGeoLocationControl);
                                else
                                    columnDiv.Controls.Add(browserGeoLocationControl);

                                // Registering through ScriptManager with the update panel as owner
                                // lets the script be sent with that panel's async updates as well
                                // as on full loads; the key carries the ControlId so each entry
                                // registers its own script. The script requests one position with
                                // high accuracy, a 5000 ms timeout and maximumAge 0, so no cached
                                // reading is used. for...in copies every enumerable coordinate
                                // property, inherited ones included, onto a plain object before
                                // JSON.stringify.
                                ScriptManager.RegisterStartupScript(FormToolzUpPanel, Page.GetType(), "JsInsert" + mapControl.ControlId.ToString("N"),
                                    @"let browserGeoLocationOptions = {
                                        enableHighAccuracy: true,
                                        timeout: 5000,
                                        maximumAge: 0
                                    };

                                    function success(pos) {
                                      let obj = {};
                                      let clone = pos.coords;
                                      for (let key in clone) {
                                          obj[key] = clone[key];
                                      } 
                                      obj['error'] = '';

                                      jQuery('#" + browserGeoLocationControl.ClientID + @"').val(JSON.stringify(obj));
                                    }

                                    function error(err) {
                                        var resp = {};
                                        resp.error = err.message;
                                        jQuery('#" + browserGeoLocationControl.ClientID + @"').val(JSON.stringify(resp));
                                    }

                                    navigator.geolocation.getCurrentPosition(success, error, browserGeoLocationOptions);", true);

                                break;
                            }
                        case "BrowserFingerPrint":
                            {

                                _loadClientJs = true;

                                // The script below writes the fingerprint into this hidden input
                                // as an unsigned 32-bit integer.
                                var browserFingerPrintControl = new HtmlInputHidden();

                                browserFingerPrintControl.ID = mapControl.ControlId.ToString("N");
                                if (!columnAdded)
                                    rowDiv.Controls.Add(browserFingerPrintControl);
                                else
                                    columnDiv.Controls.Add(browserFingerPrintControl);


                                // The function name carries the ControlId so several fingerprint
                                // entries can coexist. It joins these values with '###': the user
                                // agent, screen height x width x colour depth, the timezone
                                // offset, whether session and local storage exist, and a listing
                                // of each plugin with its MIME types. It then folds the string,
                                // from the last character to the first, into a number made
                                // unsigned with >>> 0. It runs 500 ms after the window load event.
                                ScriptManager.RegisterStartupScript(FormToolzUpPanel, Page.GetType(), "JsInsert" + mapControl.ControlId.ToString("N"),
                                    @" function getBrowserFingerPrint" + mapControl.ControlId.ToString("N") + @"()
                                                {
                                                    //http://snippets.example/fingerprint/
                                                    var fingerprint = (function(window, screen, navigator) {

                                                        //https://github.com/darkskyapp/string-hash
                                                        function checksum(str) {
                                                            var hash = 5381,
                                                                i = str.length;
    
                                                            while (i--) hash = (hash * 33) ^ str.charCodeAt(i);
    
                                                            return hash >>> 0;
                                                        }

                                                        //http://answers.example/a/4167870
                                                        function map(arr, fn){
                                                            var i = 0, len = arr.length, ret = [];
                                                            while(i < len){
                                                                ret[i] = fn(arr[i++]);
                                                            }
                                                            return ret;
                                                        }

                                                        return checksum([
                                                            navigator.userAgent,
                                                            [screen.height, screen.width, screen.colorDepth].join('x'),
                                                            new Date().getTimezoneOffset(),
                                                            !!window.sessionStorage,
                                                            !!window.localStorage,
                                                            map(navigator.plugins, function (plugin) {
                                                                return [
                                                                    plugin.name,
                                                                    plugin.description,
                                                                    map(plugin, function (mime) {
                                                                        return [mime.type, mime.suffixes].join('~');
                                                                    }).join(',')
                                                                ].join('::');
                                                            }).join(';')
                                                        ].join('###'));

                                                    }(this, screen, navigator));         

                                                    jQuery('#" + browserFingerPrintControl.ClientID + @"').val(fingerprint);
                                                }
                                                jQuery(window).load(function(){
                                                        setTimeout(getBrowserFingerPrint" + mapControl.ControlId.ToString("N") + @", 500);
                                                });", true);

                                break;
                            }
                        case "D2LEnrollRegistrant":
                        case "D2LSingleSignOn":
                        case "D2LGetAwards":
                            {
                                // These three types render nothing here; they only need their
                                // license. On failure the message always goes into rowDiv, even in
                                // column mode, the flag is cleared, and return leaves SetupForm,
                                // so no later entry is built on this request.
                                lic = CheckDraratorLicense("Zentso.WebToolz.D2L");
                                if (!lic.Valid)
                                {
                                    rowDiv.Controls.Add(new StyledLabel { RenderPanelField = true, Text = lic.ErrorMessage});
                                    _d2lLicenseValid = false;
                                    return;
                                }
                                break;
                            }
                        case "CanvasCreateUsers":
                        case "CanvasEnrollStudentsIntoCourseSection":
                        case "CanvasGetQuizzesByCourses":
                        case "CanvasGetSubmissionsByQuizzes":
                            {
                                // The four Canvas types follow the same pattern. The message lands
                                // in rowDiv, _canvasLicenseValid is cleared, and the return skips
                                // the rest of the definition.
                                lic = CheckDraratorLicense("Zentso.WebToolz.CanvasLMS");
                                if (!lic.Valid)
                                {
                                    rowDiv.Controls.Add(new StyledLabel { RenderPanelField = true, Text = lic.ErrorMessage });
                                    _canvasLicenseValid = false;
                                    return;
                                }
                                break;
                            }
                        case "BrainTreePayPalCheckout":
                            // _brainTreeEnabled is set before the helper runs, whatever
                            // PayPalButton then adds.
                            _brainTreeEnabled = true;
                            // Helpers take the column flag and both divs by ref, so they can
                            // switch later entries to a column div.
                            PayPalButton(mapControl, ref columnAdded, ref rowDiv, ref columnDiv, designMode);
                            break;
                        case "AdobeConnectAddUsers":
                            // The Adobe Connect types are built entirely by their helpers; this
                            // method checks no license for them.
                            AdobeConnectAddUsers(mapControl, ref columnAdded, ref rowDiv, ref columnDiv);
                            break;
                        case "AdobeConnectAddUsersToSeminar":
                            AdobeConnectAddUsersToSeminar(mapControl, ref columnAdded, ref rowDiv, ref columnDiv);
                            break;
                        case "RestfulApiWrapper":
                        case "RestGetHttpMetthod":
                        case "RestGetPostData":
                        case "RestOutput":
                        case "RestOauth2TokenVerification":
                        case "RestSetHttpStatusCode":
                        case "SAML":
                            // The REST and SAML entries draw nothing themselves. A failed license
                            // shows its message and clears _plusLicenseValid, but unlike the D2L
                            // and Canvas types the loop carries on with later entries.
                            lic = CheckDraratorLicense("Zentso.WebToolz.Plus");
                            if (!lic.Valid)
                            {
                                rowDiv.Controls.Add(new StyledLabel { RenderPanelField = true, Text = lic.ErrorMessage });
                                _plusLicenseValid = false;
                            }
                            break;
                        case "DocuSign":
                            // The DocuSign helper only runs when the license holds; otherwise the
                            // message goes into rowDiv and the flag is cleared.
                            lic = CheckDraratorLicense("Zentso.WebToolz.DocuSign");
                            if (!lic.Valid)
                            {
                                rowDiv.Controls.Add(new StyledLabel { RenderPanelField = true, Text = lic.ErrorMessage });
                                _docusignLicenseValid = false;
                            }
                            else
                                DocuSign(mapControl, ref columnAdded, ref rowDiv, ref columnDiv);
                            // continue jumps to the next entry; because the switch is the whole
                            // loop body, it has the same effect as break.
                            continue;
                        case "DocuSignDocumentDownload":
                            // The download type renders nothing here and only records a failed
                            // license.
                            lic = CheckDraratorLicense("Zentso.WebToolz.DocuSign");
                            if (!lic.Valid)
                            {
                                rowDiv.Controls.Add(new StyledLabel { RenderPanelField = true, Text = lic.ErrorMessage });
                                _docusignLicenseValid = false;
                            }
                            continue;
                        case "HiddenField":
                            // HiddenField, IqaQueryResults, Column and the Afd types are built
                            // entirely by helpers that get the placement state by ref, so after
                            // one of them runs, later entries may land in a different div.
                            HiddenField(mapControl, ref columnAdded, ref rowDiv, ref columnDiv);
                            break;
                        case "IqaQueryResults":
                            IqaQueryResults(mapControl, ref columnAdded, ref rowDiv, ref columnDiv);
                            break;
                        case "Column":
                            Column(mapControl, ref columnAdded, ref rowDiv, ref columnDiv);
                            break;
                        case "AfdSettings":
                            AfdSettings(mapControl, ref columnAdded, ref rowDiv, ref columnDiv);
                            break;
                        case "AfdFindYourAddress":
                            // The address lookup and address control helpers, like Button and
                            // PayPalButton, also receive designMode.
                            AfdFindYourAddress(mapControl, ref columnAdded, ref rowDiv, ref columnDiv, designMode);
                            break;
                        case "AfdResultsBox":
                            AfdResultsBox(mapControl, ref columnAdded, ref rowDiv, ref columnDiv);
                            break;
                        case "HorizontalLine":
                            // min-width:100% with float:left makes the rule span the full
                            // container width even among floated siblings.
                            LiteralControl horizontalLine = new LiteralControl("<hr style='min-width:100%;float:left;margin-left:0;margin-right:0'>");
                            if (!columnAdded)
                                rowDiv.Controls.Add(horizontalLine);
                            else
                                columnDiv.Controls.Add(horizontalLine);
                            break;
                        case "AfdAddressControl":
                            AfdAddressControl(mapControl, ref columnAdded, ref rowDiv, ref columnDiv, designMode);
                            break;
                        case "Button":
                            Button(mapControl, ref columnAdded, ref rowDiv, ref columnDiv, designMode);
                            break;
                        case "DisplayIqaQueryField":
                            DisplayIqaQueryField(mapControl, ref columnAdded, ref rowDiv, ref columnDiv);
                            break;
                        case "Label":
                            // The text comes from ResourceManager.GetPhrase, keyed by the N-format
                            // ControlId, with the caption passed alongside. ShowControl decides
                            // Visible from ShowHide and Label.
                            var label = new StyledLabel
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                Text = ResourceManager.GetPhrase(mapControl.ControlId.ToString("N"), mapControl.Caption),
                                RenderPanelField = mapControl.RenderPanelField,
                                PositionCaption = (ControlPosition) mapControl.PositionCaption,
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label)
                            };

                            // DataAttributes has the form name=value;name2="value2". Each pair is
                            // split at its first '=', and all double quotes are removed from the
                            // value. For example, data-x="a=b" becomes data-x with the value a=b.
                            // A pair without '=' is skipped.
                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        label.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            // A configured IQA value replaces the phrase text. This call passes
                            // the negation of ReloadValue as its third argument, where the input
                            // controls pass true.
                            if (!string.IsNullOrEmpty(mapControl.ValueFromIqa))
                                label.Text = ValueFromIqaQuery(mapControl.ValueFromIqa, mapControl.DecryptData, !mapControl.ReloadValue);

                            // Appends the definition's classes and adds a separator only when a
                            // class is already set: empty plus big gives big, readOnly plus big
                            // gives readOnly big. The same expression recurs in most cases below.
                            label.CssClass = label.CssClass + (label.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                            if (!columnAdded)
                                rowDiv.Controls.Add(label);
                            else
                                columnDiv.Controls.Add(label);

                            break;
                        case "ReturnMessage":
                            // ReturnMessage sets Caption rather than Text, and turns view state
                            // off, so whatever is written into it during one request is not
                            // carried into the next postback.
                            var returnMessage = new StyledLabel
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                Caption = ResourceManager.GetPhrase(mapControl.ControlId.ToString("N"), mapControl.Caption),
                                RenderPanelField = mapControl.RenderPanelField,
                                PositionCaption = (ControlPosition) mapControl.PositionCaption,
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                ViewStateMode = ViewStateMode.Disabled,
                                EnableViewState = false
                            };

                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        returnMessage.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            returnMessage.CssClass = returnMessage.CssClass + (returnMessage.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                            if (!columnAdded)
                                rowDiv.Controls.Add(returnMessage);
                            else
                                columnDiv.Controls.Add(returnMessage);
                            break;
                        case "GoogleMaps":
                            // GoogleMaps reuses general definition fields: Label holds the API
                            // key, Required the clustering switch, Length the zoom, Values the
                            // latitude and DataAttributes the longitude. With Values 10 and
                            // DataAttributes 20 the centre string becomes { lat: 10, lng: 20 }.
                            GoogleMapsApiKey = mapControl.Label;
                            GoogleMapsMarkerClustering = mapControl.Required;
                            GoogleMapsZoom = mapControl.Length;
                            GoogleMapsCenter = "{ lat: " + mapControl.Values + ", lng: " + mapControl.DataAttributes + " }";

                            var map = new HtmlGenericControl("div");
                            // The element id is fixed to map, so it is only unique when the page
                            // holds one map entry.
                            map.Attributes.Add("id", "map");
                            map.Attributes.Add("class", mapControl.CssClass);

                            // DataAttributes is parsed here as well, but a bare longitude such as
                            // 20 has no '=' and is skipped, so it adds no attribute.
                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        map.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            // Class and Dll are reused as width and height, and either may be
                            // missing. Class 100% with Dll 400px gives style
                            // width:100%;height:400px;, and Dll alone gives height:400px;.
                            if (!string.IsNullOrEmpty(mapControl.Class) || !string.IsNullOrEmpty(mapControl.Dll))
                                map.Attributes.Add("style", (string.IsNullOrEmpty(mapControl.Class) ? string.Empty : "width:" + mapControl.Class + ";") + (string.IsNullOrEmpty(mapControl.Dll) ? string.Empty : "height:" + mapControl.Dll + ";"));

                            if (columnAdded)
                                columnDiv.Controls.Add(map);
                            else
                                rowDiv.Controls.Add(map);
                            break;
                        case "DownloadFile":
                            var downloadFileButton = new StyledButton { ID = mapControl.ControlId.ToString("N"), Text = ResourceManager.GetPhrase(mapControl.ControlId.ToString("N"), mapControl.Caption), RenderPanelField = mapControl.RenderPanelField, Visible = ShowControl(mapControl.ShowHide, mapControl.Label) };

                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        downloadFileButton.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }
                            // Clicks are handled by downloadFileButton_Click.
                            downloadFileButton.Click += downloadFileButton_Click;

                            downloadFileButton.CssClass = downloadFileButton.CssClass + (downloadFileButton.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                            if (!columnAdded)
                                rowDiv.Controls.Add(downloadFileButton);
                            else
                                columnDiv.Controls.Add(downloadFileButton);

                            // RegisterPostBackControl makes this button do a full postback even
                            // inside the update panel, because a file response cannot be returned
                            // through an async partial update.
                            if (downloadFileButton != null)
                                _scriptManager.RegisterPostBackControl(downloadFileButton);
                            break;
                        case "UploadControl":
                            // A single-file Telerik async upload; Visible follows ShowControl like
                            // the other inputs.
                            var uploadControlPdf = new RadAsyncUpload
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                MaxFileInputsCount = 1,
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label)
                            };
                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        uploadControlPdf.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            // Size and extension limits apply only when set. A MaxFileSize of 0
                            // keeps the control's default, and AllowedFileExtensions is split on
                            // commas, so .pdf,.docx gives two entries.
                            if (mapControl.MaxFileSize > 0) uploadControlPdf.MaxFileSize = mapControl.MaxFileSize;
                            if (!string.IsNullOrEmpty(mapControl.AllowedFileExtensions)) uploadControlPdf.AllowedFileExtensions = mapControl.AllowedFileExtensions.Split(',');

                            uploadControlPdf.CssClass = uploadControlPdf.CssClass + (uploadControlPdf.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                            // With RenderPanelField the upload is wrapped by hand in PanelField
                            // markup. An outer div carries classes PanelField, the caption
                            // position and the definition classes. Inside it, an inline div holds
                            // the caption label, with class Required when required, and a
                            // PanelFieldValue div holds the control itself.
                            if (mapControl.RenderPanelField)
                            {
                                var divRenderPanelField = new HtmlGenericControl("div");
                                // Concatenating the cast enum writes its member name, or the bare
                                // number when the value matches no member.
                                divRenderPanelField.Attributes.Add("class", @"PanelField " + (ControlPosition)mapControl.PositionCaption + ' ' + mapControl.CssClass);
                                var divPanelFieldElement = new HtmlGenericControl("div");
                                divPanelFieldElement.Attributes.Add("style", @"display:inline;");
                                var divLabel = new HtmlGenericControl("label");
                                if (mapControl.Required)
                                    divLabel.Attributes.Add("class", @"Required");
                                divLabel.Attributes.Add("for", uploadControlPdf.ClientID);
                                divLabel.InnerHtml = ResourceManager.GetPhrase(mapControl.ControlId.ToString("N"), mapControl.Caption);
                                divPanelFieldElement.Controls.Add(divLabel);
                                divRenderPanelField.Controls.Add(divPanelFieldElement);

                                var divRenderPanelFieldValue = new HtmlGenericControl("div");
                                divRenderPanelFieldValue.Attributes.Add("class", @"PanelFieldValue");
                                divRenderPanelFieldValue.Controls.Add(uploadControlPdf);
                                divRenderPanelField.Controls.Add(divRenderPanelFieldValue);

                                if (!columnAdded)
                                    rowDiv.Controls.Add(divRenderPanelField);
                                else
                                    columnDiv.Controls.Add(divRenderPanelField);
                            }
                            else
                            {
                                if (!columnAdded)
                                    rowDiv.Controls.Add(uploadControlPdf);
                                else
                                    columnDiv.Controls.Add(uploadControlPdf);
                            }

                            // No required-file validator is added in design mode. The
                            // CustomValidator has no ControlToValidate; it relies entirely on the
                            // client function named after the ControlId.
                            if (mapControl.Required && !designMode)
                            {
                                var validator = new CustomValidator
                                {
                                    ID = "UploadControl" + mapControl.ControlId.ToString("N"),
                                    ClientValidationFunction = "validateUpload" + mapControl.ControlId.ToString("N"),
                                    ErrorMessage = "No file selected",
                                    ValidateEmptyText = true
                                };

                                // The script defines validateUpload plus the ControlId. It finds
                                // the upload through $find and sets args.IsValid to true only when
                                // at least one file has been uploaded.
                                string script = "\n<script type=\"text/javascript\" language=\"Javascript\" id=\"EventScriptBlock" + mapControl.ControlId.ToString("N") + "\">\n";
                                script = script + "function " + validator.ClientValidationFunction + "(sender, args) {";
                                script = script + "var upload = $find(\"" + uploadControlPdf.ClientID + "\");";
                                script = script + "          if (upload.getUploadedFiles().length != 0)";
                                script = script + "              args.IsValid = true;";
                                script = script + "          else  ";
                                script = script + "args.IsValid = false;";
                                script = script + "}";
                                script = script + "\n\n </script>";
                                // The string already contains its own script element, which is why
                                // the last argument, which would add script tags, is false.
                                Page.ClientScript.RegisterStartupScript(GetType(), "scriptKey" + mapControl.ControlId.ToString("N"), script, false);
                                if (!columnAdded)
                                    rowDiv.Controls.Add(validator);
                                else
                                    columnDiv.Controls.Add(validator);
                            }

                            break;
                        case "UploadControlCertificates":
                            // Same upload markup as UploadControl, but behind the Plus license. On
                            // failure the message goes into whichever div is current, and nothing
                            // else is built for the entry.
                            lic = CheckDraratorLicense("Zentso.WebToolz.Plus");
                            if (!lic.Valid)
                            {
                                if (!columnAdded)
                                    rowDiv.Controls.Add(new StyledLabel { RenderPanelField = true, Text = lic.ErrorMessage });
                                else
                                    columnDiv.Controls.Add(new StyledLabel { RenderPanelField = true, Text = lic.ErrorMessage });
                            }
                            else
                            {
                                var uploadControlCertificates = new RadAsyncUpload
                                {
                                    ID = mapControl.ControlId.ToString("N"),
                                    MaxFileInputsCount = 1,
                                    Visible = ShowControl(mapControl.ShowHide, mapControl.Label)
                                };
                                if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                                {
                                    var attributes = mapControl.DataAttributes.Split(';');
                                    foreach (var attr in attributes)
                                    {
                                        if (attr.Contains("="))
                                            uploadControlCertificates.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                    }
                                }

                                if (mapControl.MaxFileSize > 0) uploadControlCertificates.MaxFileSize = mapControl.MaxFileSize;
                                if (!string.IsNullOrEmpty(mapControl.AllowedFileExtensions)) uploadControlCertificates.AllowedFileExtensions = mapControl.AllowedFileExtensions.Split(',');

                                uploadControlCertificates.CssClass = uploadControlCertificates.CssClass + (uploadControlCertificates.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                                if (mapControl.RenderPanelField)
                                {
                                    var divRenderPanelField = new HtmlGenericControl("div");
                                    divRenderPanelField.Attributes.Add("class", @"PanelField " + (ControlPosition)mapControl.PositionCaption + ' ' + mapControl.CssClass);
                                    var divPanelFieldElement = new HtmlGenericControl("div");
                                    divPanelFieldElement.Attributes.Add("style", @"display:inline;");
                                    var divLabel = new HtmlGenericControl("label");
                                    if (mapControl.Required)
                                        divLabel.Attributes.Add("class", @"Required");
                                    divLabel.Attributes.Add("for", uploadControlCertificates.ClientID);
                                    divLabel.InnerHtml = ResourceManager.GetPhrase(mapControl.ControlId.ToString("N"), mapControl.Caption);
                                    divPanelFieldElement.Controls.Add(divLabel);
                                    divRenderPanelField.Controls.Add(divPanelFieldElement);

                                    var divRenderPanelFieldValue = new HtmlGenericControl("div");
                                    divRenderPanelFieldValue.Attributes.Add("class", @"PanelFieldValue");
                                    divRenderPanelFieldValue.Controls.Add(uploadControlCertificates);
                                    divRenderPanelField.Controls.Add(divRenderPanelFieldValue);

                                    if (!columnAdded)
                                        rowDiv.Controls.Add(divRenderPanelField);
                                    else
                                        columnDiv.Controls.Add(divRenderPanelField);
                                }
                                else
                                {
                                    if (!columnAdded)
                                        rowDiv.Controls.Add(uploadControlCertificates);
                                    else
                                        columnDiv.Controls.Add(uploadControlCertificates);
                                }

                                // The required check works like UploadControl's: a client-only
                                // CustomValidator whose function accepts the field only after a
                                // file has been uploaded.
                                if (mapControl.Required)
                                {
                                    var validator = new CustomValidator
                                    {
                                        ID = "UploadControl" + mapControl.ControlId.ToString("N"),
                                        ClientValidationFunction = "validateUpload" + mapControl.ControlId.ToString("N"),
                                        ErrorMessage = "No file selected",
                                        ValidateEmptyText = true
                                    };

                                    string script = "\n<script type=\"text/javascript\" language=\"Javascript\" id=\"EventScriptBlock" + mapControl.ControlId.ToString("N") + "\">\n";
                                    script = script + "function " + validator.ClientValidationFunction + "(sender, args) {";
                                    script = script + "var upload = $find(\"" + uploadControlCertificates.ClientID + "\");";
                                    script = script + "          if (upload.getUploadedFiles().length != 0)";
                                    script = script + "              args.IsValid = true;";
                                    script = script + "          else  ";
                                    script = script + "args.IsValid = false;";
                                    script = script + "}";
                                    script = script + "\n\n </script>";
                                    Page.ClientScript.RegisterStartupScript(GetType(), "scriptKey" + mapControl.ControlId.ToString("N"), script, false);
                                    if (!columnAdded)
                                        rowDiv.Controls.Add(validator);
                                    else
                                        columnDiv.Controls.Add(validator);
                                }

                            }
                            break;
                        case "UrlParameter":
                            // UrlParameter entries render nothing here.
                            break;
                        case "TextBox":
                        case "EncryptionTextBox":
                            {
                                // Text starts from Request.Params under the entry's UrlParameter;
                                // that collection combines query string, form, cookies and server
                                // variables. With no UrlParameter a fixed fallback key is looked
                                // up, and a missing value becomes an empty string. ReadOnly
                                // disables the box and sets the readOnly class.
                                var myBusinessTextBox = new BusinessTextBox
                                {
                                    ID = mapControl.ControlId.ToString("N"),
                                    Caption = mapControl.Label,
                                    Required = mapControl.Required,
                                    RenderPanelField = mapControl.RenderPanelField,
                                    DisplayCaption = true,
                                    PositionCaption = (ControlPosition)mapControl.PositionCaption,
                                    Text = Request.Params.Get(!string.IsNullOrEmpty(mapControl.UrlParameter) ? mapControl.UrlParameter : "FormToolzDummy") ?? string.Empty,
                                    Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                    Enabled = !mapControl.ReadOnly,
                                    CssClass = !mapControl.ReadOnly ? string.Empty : "readOnly"
                                };

                                // Values picks an HTML5 input mode by its exact lower-case name,
                                // e.g. tel gives Phone; any other value leaves the default
                                // single-line mode.
                                if (!string.IsNullOrEmpty(mapControl.Values))
                                {
                                    switch (mapControl.Values)
                                    {
                                        case "email":
                                            myBusinessTextBox.TextMode = TextBoxMode.Email;
                                            break;
                                        case "datetime":
                                            myBusinessTextBox.TextMode = TextBoxMode.DateTime;
                                            break;
                                        case "color":
                                            myBusinessTextBox.TextMode = TextBoxMode.Color;
                                            break;
                                        case "search":
                                            myBusinessTextBox.TextMode = TextBoxMode.Search;
                                            break;
                                        case "tel":
                                            myBusinessTextBox.TextMode = TextBoxMode.Phone;
                                            break;
                                        case "url":
                                            myBusinessTextBox.TextMode = TextBoxMode.Url;
                                            break;
                                        case "number":
                                            myBusinessTextBox.TextMode = TextBoxMode.Number;
                                            break;
                                        case "range":
                                            myBusinessTextBox.TextMode = TextBoxMode.Range;
                                            break;
                                        case "date":
                                            myBusinessTextBox.TextMode = TextBoxMode.Date;
                                            break;
                                        case "month":
                                            myBusinessTextBox.TextMode = TextBoxMode.Month;
                                            break;
                                        case "week":
                                            myBusinessTextBox.TextMode = TextBoxMode.Week;
                                            break;
                                        case "time":
                                            myBusinessTextBox.TextMode = TextBoxMode.Time;
                                            break;
                                        case "datetime-local":
                                            myBusinessTextBox.TextMode = TextBoxMode.DateTimeLocal;
                                            break;
                                    }
                                }

                                if (mapControl.DataAttributes.Split(';').Any())
                                {
                                    var attributes = mapControl.DataAttributes.Split(';');
                                    foreach (var attr in attributes)
                                    {
                                        if (attr.Contains("="))
                                            myBusinessTextBox.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                    }
                                }

                                // A configured IQA value overrides the value taken from the
                                // request.
                                if (!string.IsNullOrEmpty(mapControl.ValueFromIqa))
                                    myBusinessTextBox.Text = ValueFromIqaQuery(mapControl.ValueFromIqa, mapControl.DecryptData, true);

                                myBusinessTextBox.CssClass = myBusinessTextBox.CssClass + (myBusinessTextBox.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                                // MaxLength is copied as is; a Length of 0 means no limit for a
                                // TextBox.
                                myBusinessTextBox.MaxLength = mapControl.Length;

                                var validator = new AsiRequiredFieldValidator
                                {
                                    ID = mapControl.ControlId.ToString("N") + "validator",
                                    ControlToValidate = myBusinessTextBox.ID,
                                    CssClass = "Important",
                                    Display = ValidatorDisplay.Dynamic,
                                };

                                var panelField = new Panel();
                                panelField.CssClass = "PanelField";
                                panelField.Controls.Add(validator);

                                if (!columnAdded)
                                    rowDiv.Controls.Add(myBusinessTextBox);
                                else
                                    columnDiv.Controls.Add(myBusinessTextBox);

                                FilteredTextBoxExtender fte = null;
                                // The filter extender is added only when Masking names at least
                                // one of the four filter types, and it targets the box by its
                                // server ID. Each name is found by substring, so a Masking such as
                                // Numbers,Custom enables both.
                                if (!string.IsNullOrEmpty(mapControl.Masking) && (mapControl.Masking.Contains(FilterTypes.LowercaseLetters.ToString()) || mapControl.Masking.Contains(FilterTypes.UppercaseLetters.ToString()) || mapControl.Masking.Contains(FilterTypes.Numbers.ToString()) || mapControl.Masking.Contains(FilterTypes.Custom.ToString())))
                                {
                                    fte = new FilteredTextBoxExtender();
                                    fte.TargetControlID = mapControl.ControlId.ToString("N");

                                    if (mapControl.Masking.Contains(FilterTypes.Custom.ToString()))
                                    {
                                        // With Custom, AllowedFileExtensions is reused as the set
                                        // of extra allowed characters. Masking Numbers,Custom with
                                        // AllowedFileExtensions -. lets the box accept digits,
                                        // minus and dot.
                                        fte.FilterType = FilterTypes.Custom;
                                        fte.ValidChars = mapControl.AllowedFileExtensions;
                                    }
                                    // The remaining types are OR-ed into the flags, so the filter
                                    // admits the union of the chosen character sets.
                                    if (mapControl.Masking.Contains(FilterTypes.Numbers.ToString()))
                                        fte.FilterType |= FilterTypes.Numbers;

                                    if (mapControl.Masking.Contains(FilterTypes.UppercaseLetters.ToString()))
                                        fte.FilterType |= FilterTypes.UppercaseLetters;

                                    if (mapControl.Masking.Contains(FilterTypes.LowercaseLetters.ToString()))
                                        fte.FilterType |= FilterTypes.LowercaseLetters;

                                    if (!columnAdded)
                                        rowDiv.Controls.Add(fte);
                                    else
                                        columnDiv.Controls.Add(fte);
                                }
                                break;
                            }
                        case "TextBoxPassword":
                            {
                                // Same request prefill as TextBox, in Password mode; ReadOnly and
                                // IQA values are not applied to this type.
                                var myBusinessTextBoxPassword = new BusinessTextBox
                                {
                                    ID = mapControl.ControlId.ToString("N"),
                                    Caption = mapControl.Label,
                                    Required = mapControl.Required,
                                    RenderPanelField = mapControl.RenderPanelField,
                                    DisplayCaption = true,
                                    PositionCaption = (ControlPosition)mapControl.PositionCaption,
                                    Text = Request.Params.Get(!string.IsNullOrEmpty(mapControl.UrlParameter) ? mapControl.UrlParameter : "FormToolzDummy") ?? string.Empty,
                                    TextMode = TextBoxMode.Password,
                                    Visible = ShowControl(mapControl.ShowHide, mapControl.Label)
                                };

                                if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                                {
                                    var attributes = mapControl.DataAttributes.Split(';');
                                    foreach (var attr in attributes)
                                    {
                                        if (attr.Contains("="))
                                            myBusinessTextBoxPassword.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                    }
                                }

                                myBusinessTextBoxPassword.CssClass = myBusinessTextBoxPassword.CssClass + (myBusinessTextBoxPassword.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;
                                // Length is copied into MaxLength; 0 leaves the length unlimited.
                                myBusinessTextBoxPassword.MaxLength = mapControl.Length;

                                if (!columnAdded)
                                    rowDiv.Controls.Add(myBusinessTextBoxPassword);
                                else
                                    columnDiv.Controls.Add(myBusinessTextBoxPassword);

                                break;
                            }
                        case "MultilineTextBox":
                            // Rows reuses MaxFileSize as the number of visible lines.
                            var multilineTextBox = new BusinessTextBox
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                Caption = mapControl.Label,
                                Required = mapControl.Required,
                                TextMode = TextBoxMode.MultiLine,
                                RenderPanelField = mapControl.RenderPanelField,
                                DisplayCaption = true,
                                PositionCaption = (ControlPosition)mapControl.PositionCaption,
                                Text = Request.Params.Get(!string.IsNullOrEmpty(mapControl.UrlParameter) ? mapControl.UrlParameter : "FormToolzDummy") ?? string.Empty,
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                Enabled = !mapControl.ReadOnly,
                                Rows = mapControl.MaxFileSize,
                                CssClass = !mapControl.ReadOnly ? string.Empty : "readOnly"
                            };

                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        multilineTextBox.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            // A configured IQA value replaces the request-prefilled text.
                            if (!string.IsNullOrEmpty(mapControl.ValueFromIqa))
                                multilineTextBox.Text = ValueFromIqaQuery(mapControl.ValueFromIqa, mapControl.DecryptData, true);

                            // Adds the ControlId itself as a class between any existing class and
                            // the definition classes, so a WordCount entry whose Values holds this
                            // ControlId can select the box by class. A read-only box with classes
                            // big gets readOnly <id> big.
                            multilineTextBox.CssClass = multilineTextBox.CssClass + (multilineTextBox.CssClass.Length > 0 ? " " : string.Empty) + mapControl.ControlId.ToString("N") + (mapControl.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                            var multilineValidator = new AsiRequiredFieldValidator
                            {
                                ID = mapControl.ControlId.ToString("N") + "validator",
                                ControlToValidate = multilineTextBox.ID,
                                CssClass = "Important",
                                Display = ValidatorDisplay.Dynamic
                            };

                            var multilinePanelField = new Panel();
                            multilinePanelField.CssClass = "PanelField";
                            multilinePanelField.Controls.Add(multilineValidator);

                            if (!columnAdded)
                                rowDiv.Controls.Add(multilineTextBox);
                            else
                                columnDiv.Controls.Add(multilineTextBox);

                            // A positive Length sets the browser maxLength attribute and adds a
                            // validator, checked on client and server, with the pattern
                            // ^[\s\S]{0,N}$. [\s\S] matches any character, newlines included.
                            // Length 500 gives ^[\s\S]{0,500}$ and the message Maximum of 500
                            // characters are allowed.
                            if (mapControl.Length > 0)
                            {
                                multilineTextBox.Attributes.Add("maxLength", mapControl.Length.ToString());
                                // In string.Format the doubled braces are literal braces, so only
                                // {0} is replaced by the length.
                                var maxLengthValidator = new RegularExpressionValidator
                                {
                                    ID = "MaxLength" + multilineTextBox.ID,
                                    Display = ValidatorDisplay.Dynamic,
                                    ControlToValidate = multilineTextBox.ID,
                                    ValidationExpression = string.Format("^[\\s\\S]{{0,{0}}}$", mapControl.Length),
                                    ErrorMessage = string.Format("Maximum of {0} characters are allowed", mapControl.Length)
                                };

                                if (!columnAdded)
                                    rowDiv.Controls.Add(maxLengthValidator);
                                else
                                    columnDiv.Controls.Add(maxLengthValidator);
                            }

                            break;
                        case "WordCount":
                            // WordCount shows live counts for another control. Its Values must
                            // hold the N-format ControlId of a MultilineTextBox or WysiwigEditor
                            // entry, since those types build their classes from their ControlId.
                            var wordCountText = new StyledLabel
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                Caption = mapControl.Label,
                                RenderPanelField = mapControl.RenderPanelField,
                                DisplayCaption = true,
                                PositionCaption = (ControlPosition)mapControl.PositionCaption
                            };

                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        wordCountText.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            wordCountText.CssClass = wordCountText.CssClass + (wordCountText.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                            // The label's text is an empty div with id Wc plus this entry's
                            // ControlId, which the scripts below fill with a list.
                            wordCountText.Text = @"<div id='Wc" + mapControl.ControlId.ToString("N") + "' class='wcInner'></div>";

                            if (!columnAdded)
                                rowDiv.Controls.Add(wordCountText);
                            else
                                columnDiv.Controls.Add(wordCountText);

                            var charactersNoSpaces = "";
                            var charactersAndSpaces = "";
                            var wordsItem = "";
                            var linesItem = "";
                            // Each count line is shown unless its flag is set: CausesPostback
                            // hides characters without spaces, ReadOnly hides characters with
                            // spaces, Required hides words and DecryptData hides lines. Labels
                            // come from AllowedFileExtensions, Class, SpParameter and
                            // UrlParameter, or built-in defaults. Each fragment closes and reopens
                            // a JavaScript string around the count, so the words item becomes "<li
                            // class='ftWords'>Words: " + c.words + "</li>" in the script.
                            if (!mapControl.CausesPostback)
                                charactersNoSpaces = @"<li class='ftCharNoSpaces'>" + (!string.IsNullOrEmpty(mapControl.AllowedFileExtensions) ? mapControl.AllowedFileExtensions : "Characters (no spaces): ") + "\" + c.charactersNoSpaces + \"</li>";
                            if (!mapControl.ReadOnly)
                                charactersAndSpaces = @"<li class='ftCharAndSpaces'>" + (!string.IsNullOrEmpty(mapControl.Class) ? mapControl.Class : "Characters (and spaces): ") + "\" + c.characters + \"</li>";
                            if (!mapControl.Required)
                                wordsItem = @"<li class='ftWords'>" + (!string.IsNullOrEmpty(mapControl.SpParameter) ? mapControl.SpParameter : "Words: ") + "\" + c.words + \"</li>";
                            if (!mapControl.DecryptData)
                                linesItem = @"<li class='ftLines'>" + (!string.IsNullOrEmpty(mapControl.UrlParameter) ? mapControl.UrlParameter : "Lines: ") + "\" + c.lines + \"</li>";

                            // The first script listens for input on elements with the target
                            // class. It rebuilds the list from the object returned by
                            // TextBoxWordCount suffixed with the content item key, reading
                            // charactersNoSpaces, characters, words and lines.
                            Page.ClientScript.RegisterStartupScript(Page.GetType(), "WordCount" + mapControl.ControlId.ToString("N"), "jQuery('." + mapControl.Values + @"').on('input', function(){
                                                  var c = TextBoxWordCount" + base.ContentItemKey.ToString("N") + @"( this.value );  
                                                  jQuery(""#Wc" + mapControl.ControlId.ToString("N") + @""").html(""<ul class='ftWordCount'>"" + 
		                                                    """ + charactersNoSpaces + @""" +
		                                                    """ + charactersAndSpaces + @""" +
		                                                    """ + wordsItem + @""" +
		                                                    """ + linesItem + @"</ul>"");
                                                  }); ", true);

                            // The second script waits for window load and takes the body of the
                            // iframe inside the element with class wysiwig plus the target id. On
                            // that body's input events it counts the HTML with WysiwygWordCount
                            // suffixed with the content item key. Both scripts are keyed by this
                            // entry's ControlId.
                            Page.ClientScript.RegisterStartupScript(Page.GetType(), "WordCount1" + mapControl.ControlId.ToString("N"), "jQuery(window).on('load', function(){" + @"
                                                    var g" + mapControl.Values + " = jQuery(\".wysiwig" + mapControl.Values + " iframe\").contents().find(\"body\");" + @"
                                                    jQuery(g" + mapControl.Values + ").on('input', function(){" + @"
	                                                    var c = WysiwygWordCount" + base.ContentItemKey.ToString("N") + "( g" + mapControl.Values + @".html() );  
	                                                    jQuery(""#Wc" + mapControl.ControlId.ToString("N") + @""").html(""<ul class='ftWordCount'>"" + 
		                                                    """ + charactersNoSpaces + @""" +
		                                                    """ + charactersAndSpaces + @""" +
		                                                    """ + wordsItem + @""" +
		                                                    """ + linesItem + @"</ul>"");
                                                    });
                                                });", true);

                            break;
                        case "Date":
                            // The date calendar sets UseSqlDateTimeMinValue; ReadOnly disables it
                            // and adds the readOnly class.
                            var myCalendarDate = new BusinessCalendar2
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                Caption = mapControl.Label,
                                Required = mapControl.Required,
                                RenderPanelField = mapControl.RenderPanelField,
                                DisplayCaption = true,
                                PositionCaption = (ControlPosition)mapControl.PositionCaption,
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                Enabled = !mapControl.ReadOnly,
                                CssClass = !mapControl.ReadOnly ? string.Empty : "readOnly",
                                UseSqlDateTimeMinValue = true
                            };
                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        myCalendarDate.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            myCalendarDate.CssClass = myCalendarDate.CssClass + (myCalendarDate.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                            // CausesPostback is reused to choose between a date-and-time picker
                            // and a date-only picker.
                            if (mapControl.CausesPostback)
                                myCalendarDate.ControlType = BusinessCalendar2.CalendarControlType.DateTimePicker;
                            else
                                myCalendarDate.ControlType = BusinessCalendar2.CalendarControlType.DatePicker;

                            // date is declared in this section but stays in scope for the Time
                            // case, because all switch sections share one scope.
                            DateTime date;
                            // The request value is parsed by DateTime.TryParse under the current
                            // culture; a missing or unparsable value leaves the calendar empty. A
                            // parsable IQA value, tested next, wins over the request value.
                            if (Request.Params.Get(!string.IsNullOrEmpty(mapControl.UrlParameter) ? mapControl.UrlParameter : "FormToolzDummy") != null && DateTime.TryParse(Request.Params.Get(!string.IsNullOrEmpty(mapControl.UrlParameter) ? mapControl.UrlParameter : "FormToolzDummy"), out date))
                            {
                                myCalendarDate.Value = date;
                            }

                            if (!string.IsNullOrEmpty(mapControl.ValueFromIqa) && DateTime.TryParse(ValueFromIqaQuery(mapControl.ValueFromIqa, mapControl.DecryptData, true), out date))
                            {
                                myCalendarDate.Value = date;
                            }

                            if (!columnAdded)
                                rowDiv.Controls.Add(myCalendarDate);
                            else
                                columnDiv.Controls.Add(myCalendarDate);
                            break;
                            
                        case "Time":
                            // Time uses the same calendar control in time-picker mode, with the
                            // same request-then-IQA prefill.
                            var myBusinessTime = new BusinessCalendar2
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                Caption = mapControl.Label,
                                Required = mapControl.Required,
                                RenderPanelField = mapControl.RenderPanelField,
                                DisplayCaption = true,
                                PositionCaption = (ControlPosition)mapControl.PositionCaption,
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                Enabled = !mapControl.ReadOnly,
                                CssClass = !mapControl.ReadOnly ? string.Empty : "readOnly",
                                ControlType = BusinessCalendar2.CalendarControlType.TimePicker
                            };

                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        myBusinessTime.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            myBusinessTime.CssClass = myBusinessTime.CssClass + (myBusinessTime.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;
                            
                            if (Request.Params.Get(!string.IsNullOrEmpty(mapControl.UrlParameter) ? mapControl.UrlParameter : "FormToolzDummy") != null && DateTime.TryParse(Request.Params.Get(!string.IsNullOrEmpty(mapControl.UrlParameter) ? mapControl.UrlParameter : "FormToolzDummy"), out date))
                            {
                                myBusinessTime.Value = date;
                            }

                            if (!string.IsNullOrEmpty(mapControl.ValueFromIqa) && DateTime.TryParse(ValueFromIqaQuery(mapControl.ValueFromIqa, mapControl.DecryptData, true), out date))
                            {
                                myBusinessTime.Value = date;
                            }

                            if (!columnAdded)
                                rowDiv.Controls.Add(myBusinessTime);
                            else
                                columnDiv.Controls.Add(myBusinessTime);
                            break;
                        case "NumberBox":

                            // NumberBox takes its maximum length from Length and gets the usual
                            // ReadOnly handling.
                            var myNumberBox = new NumberBox
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                Caption = mapControl.Label,
                                Required = mapControl.Required,
                                RenderPanelField = mapControl.RenderPanelField,
                                DisplayCaption = true,
                                PositionCaption = (ControlPosition)mapControl.PositionCaption,
                                MaxLength = mapControl.Length,
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                Enabled = !mapControl.ReadOnly,
                                CssClass = !mapControl.ReadOnly ? string.Empty : "readOnly"
                            };

                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        myNumberBox.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            myNumberBox.CssClass = myNumberBox.CssClass + (myNumberBox.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                            decimal parsedNumber;
                            // Only a decimal point is allowed in the parse, under the invariant
                            // culture: 12.5 parses, while -3 and 1,000 fail and leave the box
                            // empty. The result is written back with ToString under the current
                            // culture, so 12.5 shows as 12,5 where the comma is the decimal
                            // separator. A parsable IQA value, tested next, overrides it.
                            if (Request.Params.Get(!string.IsNullOrEmpty(mapControl.UrlParameter) ? mapControl.UrlParameter : "FormToolzDummy") != null && decimal.TryParse(Request.Params.Get(!string.IsNullOrEmpty(mapControl.UrlParameter) ? mapControl.UrlParameter : "FormToolzDummy"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out parsedNumber))
                                myNumberBox.Text = parsedNumber.ToString();

                            if (!string.IsNullOrEmpty(mapControl.ValueFromIqa) && decimal.TryParse(ValueFromIqaQuery(mapControl.ValueFromIqa, mapControl.DecryptData, true), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out parsedNumber))
                                myNumberBox.Text = parsedNumber.ToString();

                            var numberBoxValidator = new AsiRequiredFieldValidator
                            {
                                ID = mapControl.ControlId.ToString("N") + "validator",
                                ControlToValidate = myNumberBox.ID,
                                CssClass = "Important",
                                Display = ValidatorDisplay.Dynamic
                            };

                            var numberBoxPanelField = new Panel();
                            numberBoxPanelField.CssClass = "PanelField";
                            numberBoxPanelField.Controls.Add(numberBoxValidator);

                            if (!columnAdded)
                                rowDiv.Controls.Add(myNumberBox);
                            else
                                columnDiv.Controls.Add(myNumberBox);

                            // A numbers-only filter is always attached, with AllowedFileExtensions
                            // reused as its extra valid characters.
                            var filterNumber = new FilteredTextBoxExtender();
                            filterNumber.TargetControlID = mapControl.ControlId.ToString("N");
                            filterNumber.ValidChars = mapControl.AllowedFileExtensions;
                            filterNumber.FilterType = FilterTypes.Numbers;

                            if (!columnAdded)
                                rowDiv.Controls.Add(filterNumber);
                            else
                                columnDiv.Controls.Add(filterNumber);
                            break;
                        case "RadioButtonList":
                            // RadioButtonList supports groups in IQA data: a value such as
                            // Red||Colours puts the item Red into group Colours. The distinct
                            // texts after || become the group names, in order of first appearance.
                            // When none are found, one group named SingleItemName is used.
                            var optionsRadioButtonList = new List<string>();
                            var valuesListRadioButtonList = new List<KeyValuePair<string, string>>();
                            // Only IQA data can carry group names; a static value list always
                            // produces the single default group.
                            if (mapControl.TypeOfValues == "IQA query")
                            {
                                valuesListRadioButtonList = DataFromIqaQuery(mapControl.Values, false);
                                if (valuesListRadioButtonList.Any(v => v.Value.IndexOf("||") > -1)) //has settings option group
                                    optionsRadioButtonList = valuesListRadioButtonList.Select(v => v.Value.Substring(v.Value.IndexOf("||") + 2)).Distinct().ToList();
                            }

                            if (optionsRadioButtonList.Count == 0)
                                optionsRadioButtonList.Add(SingleItemName);

                            // The group names are joined with '|' into a hidden field, which is
                            // always placed in the row div, so postbacks can find every list.
                            // For example, "Colours|Sizes".
                            var hiddenRBList = new HiddenField { ID = "rblHiddenList" + mapControl.ControlId.ToString("N"), Value = string.Join("|", optionsRadioButtonList) };
                            rowDiv.Controls.Add(hiddenRBList);

                            int groupIndex = 0;
                            foreach (string groupValue in optionsRadioButtonList)
                            {
                                // Each group becomes its own list with ID ControlId_index, e.g.
                                // <id>_0 and <id>_1, so IDs repeat across postbacks as long as the
                                // group order does. Only the single default group gets the
                                // translated caption; named groups get a span header with their
                                // name. Required is reused to lay items out horizontally.
                                var radioButtonList = new BusinessRadioButtonList
                                {
                                    ID = mapControl.ControlId.ToString("N") + "_" + groupIndex,
                                    Caption = groupValue.Equals(SingleItemName) && groupIndex == 0 ? ResourceManager.GetPhrase(mapControl.ControlId.ToString("N"), mapControl.Caption) : "<span class='rbListHeader" + mapControl.ControlId.ToString("N") + "'>" + groupValue + "</span>",
                                    DisplayCaption = true,
                                    PositionCaption = (ControlPosition)mapControl.PositionCaption,
                                    RenderPanelField = mapControl.RenderPanelField,
                                    DataValueField = "Key",
                                    DataTextField = "Value",
                                    Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                    Enabled = !mapControl.ReadOnly,
                                    CssClass = "webToolzRadioButtonList" + groupIndex + (!mapControl.ReadOnly ? string.Empty : " readOnly"),
                                    RepeatDirection = mapControl.Required ? RepeatDirection.Horizontal : RepeatDirection.Vertical
                                };

                                // The try covers configuring and adding the list. If anything
                                // throws before the list is added, the finally disposes it and the
                                // exception still reaches the outer catch.
                                try
                                {
                                    if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                                    {
                                        var attributes = mapControl.DataAttributes.Split(';');
                                        foreach (var attr in attributes)
                                            if (attr.Contains("="))
                                                radioButtonList.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                    }

                                    // Outside design mode, the DataBound handler is wired for the
                                    // single default group only when the IQA query returned rows,
                                    // and for every static list in the branch below.
                                    if (groupValue.Equals(SingleItemName) && groupIndex == 0 && valuesListRadioButtonList.Count > 0 && !designMode)
                                        radioButtonList.DataBound += radioButtonList_DataBound;

                                    var valuesList = new List<KeyValuePair<string, string>>();
                                    if (mapControl.TypeOfValues == "IQA query")
                                    {
                                        // For a named group only items whose value contains ||
                                        // plus the group are kept, with the text cut at ||, so (7,
                                        // Red||Colours) becomes (7, Red).
                                        valuesList = groupValue.Equals(SingleItemName) && groupIndex == 0 ? valuesListRadioButtonList : valuesListRadioButtonList.Where(v => v.Value.Contains("||" + groupValue)).Select(v => new KeyValuePair<string, string>(v.Key, v.Value.Substring(0, v.Value.IndexOf("||")))).ToList();
                                    }
                                    else
                                    {
                                        // Static Values are key;text pairs separated by commas,
                                        // with line breaks removed first: 1;Yes, a line break,
                                        // then 2;No gives (1, Yes) and (2, No). An item with no
                                        // semicolon makes [1] throw IndexOutOfRangeException,
                                        // which ends the build in the outer catch. The other list
                                        // types parse the same format.
                                        foreach (var mapValuesRBList in mapControl.Values.Replace(Environment.NewLine, string.Empty).Split(',')) valuesList.Add(new KeyValuePair<string, string>(mapValuesRBList.Split(';')[0], mapValuesRBList.Split(';')[1]));

                                        if (!designMode)
                                            radioButtonList.DataBound += radioButtonList_DataBound;
                                    }

                                    radioButtonList.DataSource = valuesList;
                                    // Binding is skipped only for an IQA list whose query returned
                                    // nothing.
                                    if (valuesListRadioButtonList.Count > 0 || mapControl.TypeOfValues != "IQA query") radioButtonList.DataBind();

                                    radioButtonList.CssClass = radioButtonList.CssClass + (radioButtonList.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                                    if (!columnAdded)
                                        rowDiv.Controls.Add(radioButtonList);
                                    else
                                        columnDiv.Controls.Add(radioButtonList);

                                    if (mapControl.Required)
                                    {
                                        // When required, a document-ready script adds the Required
                                        // class to the label whose for attribute matches the
                                        // list's client ID.
                                        ScriptManager.RegisterStartupScript(FormToolzUpPanel, Page.GetType(), "JsInsert" + radioButtonList.ID,
                                            "\n                                    jQuery(document).ready(function()\n                                    {\n                                        jQuery(\"label[for= '" + radioButtonList.ClientID + "']\").addClass(\"Required\");\n                                    });\n                                ", true);
                                    }
                                }
                                finally
                                {
                                    // Once added to the page, the list is the page's to dispose.
                                    if (radioButtonList != null && radioButtonList.Parent == null)
                                        radioButtonList.Dispose();
                                }
                                groupIndex += 1;
                            }

                            break;
                        case "CheckBoxList":
                            // View state is explicitly on, so the check box list keeps its items
                            // and selections across postbacks. Its values come from IQA or the
                            // static key;text list, and it is always bound.
                            var myCheckBoxList = new BusinessCheckBoxList
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                DataValueField = "Key",
                                Caption = ResourceManager.GetPhrase(mapControl.ControlId.ToString("N"), mapControl.Caption),
                                DisplayCaption = true,
                                PositionCaption = (ControlPosition)mapControl.PositionCaption,
                                RenderPanelField = mapControl.RenderPanelField,
                                DataTextField = "Value",
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                Enabled = !mapControl.ReadOnly,
                                CssClass = !mapControl.ReadOnly ? string.Empty : "readOnly",
                                ViewStateMode = ViewStateMode.Enabled,
                                EnableViewState = true
                            };

                            myCheckBoxList.CssClass = myCheckBoxList.CssClass + (myCheckBoxList.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        myCheckBoxList.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            // checkBoxList_DataBound is only wired outside design mode.
                            if (!designMode)
                                myCheckBoxList.DataBound += checkBoxList_DataBound;

                            var valuesListCheckBoxList = new List<KeyValuePair<string, string>>();
                            if (mapControl.TypeOfValues == "IQA query")
                                valuesListCheckBoxList = DataFromIqaQuery(mapControl.Values, false);
                            else
                            {
                                foreach (var mapValuesCheckBoxList in mapControl.Values.Replace(Environment.NewLine, string.Empty).Split(','))
                                    valuesListCheckBoxList.Add(new KeyValuePair<string, string>(mapValuesCheckBoxList.Split(';')[0], mapValuesCheckBoxList.Split(';')[1]));
                            }
                            myCheckBoxList.DataSource = valuesListCheckBoxList;
                            myCheckBoxList.DataBind();

                            if (!columnAdded)
                                rowDiv.Controls.Add(myCheckBoxList);
                            else
                                columnDiv.Controls.Add(myCheckBoxList);

                            if (mapControl.Required)
                            {
                                ScriptManager.RegisterStartupScript(FormToolzUpPanel, Page.GetType(), "JsInsert" + myCheckBoxList.ID,
                                    "\n                                    jQuery(document).ready(function()\n                                    " +
                                    "{\n                                        jQuery(\"label[for= '" + myCheckBoxList.ClientID + "']\").addClass(\"Required\");\n                                    });\n                                ", true);
                            }
                            break;
                        case "SelectList":
                            // A plain ListBox, switched to multiple selection after binding. It
                            // has no caption of its own, so RenderPanelField builds the caption
                            // markup by hand.
                            var mySelectList = new ListBox
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                DataValueField = "Key",
                                DataTextField = "Value",
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                Enabled = !mapControl.ReadOnly,
                                CssClass = !mapControl.ReadOnly ? string.Empty : "readOnly",
                            };

                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        mySelectList.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            if (!designMode)
                                mySelectList.DataBound += selectList_DataBound;

                            // With CausesPostback the list posts back on change through the
                            // ScriptManager as an async postback, handled by
                            // SelectList_SelectedIndexChanged.
                            if (mapControl.CausesPostback)
                            {
                                mySelectList.SelectedIndexChanged += SelectList_SelectedIndexChanged;
                                mySelectList.AutoPostBack = true;
                                if (mySelectList != null)
                                    _scriptManager.RegisterAsyncPostBackControl(mySelectList);
                            }

                            var valuesListSelectList = new List<KeyValuePair<string, string>>();
                            if (mapControl.TypeOfValues == "IQA query")
                                valuesListSelectList = DataFromIqaQuery(mapControl.Values, false);
                            else
                            {
                                foreach (var mapValuesSelectList in mapControl.Values.Replace(Environment.NewLine, string.Empty).Split(','))
                                    valuesListSelectList.Add(new KeyValuePair<string, string>(mapValuesSelectList.Split(';')[0], mapValuesSelectList.Split(';')[1]));
                            }

                            mySelectList.DataSource = valuesListSelectList;
                            mySelectList.DataBind();

                            mySelectList.SelectionMode = ListSelectionMode.Multiple;
                            if (mapControl.RenderPanelField)
                            {
                                var divRenderPanelField = new HtmlGenericControl("div");
                                divRenderPanelField.Attributes.Add("class", @"PanelField " + (ControlPosition)mapControl.PositionCaption + ' ' + mapControl.CssClass);
                                var divPanelFieldElement = new HtmlGenericControl("div");
                                divPanelFieldElement.Attributes.Add("style", @"display:inline;");
                                var divLabel = new HtmlGenericControl("label");
                                if (mapControl.Required)
                                    divLabel.Attributes.Add("class", @"Required");
                                divLabel.Attributes.Add("for", mySelectList.ClientID);
                                divLabel.InnerHtml = ResourceManager.GetPhrase(mapControl.ControlId.ToString("N"), mapControl.Caption);
                                divPanelFieldElement.Controls.Add(divLabel);
                                divRenderPanelField.Controls.Add(divPanelFieldElement);

                                var divRenderPanelFieldValue = new HtmlGenericControl("div");
                                divRenderPanelFieldValue.Attributes.Add("class", @"PanelFieldValue");
                                divRenderPanelFieldValue.Controls.Add(mySelectList);
                                divRenderPanelField.Controls.Add(divRenderPanelFieldValue);

                                if (!columnAdded)
                                    rowDiv.Controls.Add(divRenderPanelField);
                                else
                                    columnDiv.Controls.Add(divRenderPanelField);
                            }
                            else
                            {
                                // The definition classes go on the list only when it is not
                                // wrapped, because the wrapper div already carries them.
                                mySelectList.CssClass = mySelectList.CssClass + (mySelectList.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                                if (!columnAdded)
                                    rowDiv.Controls.Add(mySelectList);
                                else
                                    columnDiv.Controls.Add(mySelectList);
                            }

                            break;
                        case "SearchBox":
                            // A Telerik search box bound to the same key/value list; apart from
                            // the Required label class in the wrapper, it has no ReadOnly or
                            // Required handling.
                            var mySearchBox = new RadSearchBox
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                DataValueField = "Key",
                                DataTextField = "Value",
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                            };
                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        mySearchBox.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            var valuesListSearchBox = new List<KeyValuePair<string, string>>();
                            if (mapControl.TypeOfValues == "IQA query")
                                valuesListSearchBox = DataFromIqaQuery(mapControl.Values, false);
                            else
                            {
                                foreach (var mapValueSearchBox in mapControl.Values.Replace(Environment.NewLine, string.Empty).Split(','))
                                    valuesListSearchBox.Add(new KeyValuePair<string, string>(mapValueSearchBox.Split(';')[0], mapValueSearchBox.Split(';')[1]));
                            }
                            // The search box is bound even when the list is empty.
                            mySearchBox.DataSource = valuesListSearchBox;
                            mySearchBox.DataBind();

                            if (mapControl.RenderPanelField)
                            {
                                var divRenderPanelField = new HtmlGenericControl("div");
                                divRenderPanelField.Attributes.Add("class", @"PanelField " + (ControlPosition)mapControl.PositionCaption + ' ' + mapControl.CssClass);
                                var divPanelFieldElement = new HtmlGenericControl("div");
                                divPanelFieldElement.Attributes.Add("style", @"display:inline;");
                                var divLabel = new HtmlGenericControl("label");
                                if (mapControl.Required)
                                    divLabel.Attributes.Add("class", @"Required");
                                divLabel.Attributes.Add("for", mySearchBox.ClientID);
                                divLabel.InnerHtml = ResourceManager.GetPhrase(mapControl.ControlId.ToString("N"), mapControl.Caption);
                                divPanelFieldElement.Controls.Add(divLabel);
                                divRenderPanelField.Controls.Add(divPanelFieldElement);

                                var divRenderPanelFieldValue = new HtmlGenericControl("div");
                                divRenderPanelFieldValue.Attributes.Add("class", @"PanelFieldValue");
                                divRenderPanelFieldValue.Controls.Add(mySearchBox);
                                divRenderPanelField.Controls.Add(divRenderPanelFieldValue);

                                if (!columnAdded)
                                    rowDiv.Controls.Add(divRenderPanelField);
                                else
                                    columnDiv.Controls.Add(divRenderPanelField);
                            }
                            else
                            {
                                mySearchBox.CssClass = mySearchBox.CssClass + (mySearchBox.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                                if (!columnAdded)
                                    rowDiv.Controls.Add(mySearchBox);
                                else
                                    columnDiv.Controls.Add(mySearchBox);
                            }

                            break;
                        case "ComboBox":
                            // The class starts as readOnly with a trailing space, and the
                            // definition classes are appended without a separator check below, so
                            // a read-only box with class big gets readOnly big, and any other box
                            // just big.
                            var myComboBox = new BusinessComboBox
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                DataValueField = "Key",
                                DataTextField = "Value",
                                EnableTextSelection = true,
                                MarkFirstMatch = true,
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                Enabled = !mapControl.ReadOnly,
                                Required = mapControl.Required,
                                RenderPanelField = mapControl.RenderPanelField,
                                EmptyMessage = mapControl.AllowedFileExtensions,
                                DisplayCaption = mapControl.RenderPanelField,
                                PositionCaption = (ControlPosition)mapControl.PositionCaption,
                                Caption = ResourceManager.GetPhrase(mapControl.ControlId.ToString("N"), mapControl.Caption),
                                AllowCustomText = false,
                                CssClass = (!mapControl.ReadOnly ? string.Empty : "readOnly ")
                            };
                            // Calls updateClientState when the box's client object loads.
                            myComboBox.OnClientLoad = "function (sender, args){sender.updateClientState();}";
                            myComboBox.CssClass += mapControl.CssClass;

                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        myComboBox.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            // Design mode disables the box instead of wiring comboBox_DataBound.
                            if (designMode)
                                myComboBox.Enabled = false;
                            else
                                myComboBox.DataBound += comboBox_DataBound;

                            // Masking is reused to pick the filter: StartsWith or Contains; any
                            // other value turns filtering off.
                            switch (mapControl.Masking)
                            {
                                case "StartsWith":
                                    myComboBox.Filter = RadComboBoxFilter.StartsWith;
                                    break;
                                case "Contains":
                                    myComboBox.Filter = RadComboBoxFilter.Contains;
                                    break;
                                default:
                                    myComboBox.Filter = RadComboBoxFilter.None;
                                    break;
                            }

                            if (mapControl.CausesPostback)
                            {
                                myComboBox.SelectedIndexChanged += ComboBox_SelectedIndexChanged;
                                myComboBox.AutoPostBack = true;
                                if (myComboBox != null)
                                    _scriptManager.RegisterAsyncPostBackControl(myComboBox);
                            }

                            // For IQA data the box does not bind here. It loads on demand from the
                            // BusinessComboBoxResults web method under BaseUrl. The default item
                            // shows AllowedFileExtensions with value -1, and a positive
                            // MaxFileSize sets the items per request.
                            if (mapControl.TypeOfValues == "IQA query")
                            {
                                myComboBox.WebServiceSettings.Method = "BusinessComboBoxResults";
                                myComboBox.WebServiceSettings.Path = BaseUrl + "iParts/Drarator/Flexible%20Formz/WebServices/WebToolz.asmx";
                                myComboBox.OnClientItemsRequesting = "BussinesComboBoxOnClientRequesting" + base.ContentItem.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N"); 
                                myComboBox.DefaultItem.Text = mapControl.AllowedFileExtensions;
                                myComboBox.DefaultItem.Value = "-1";
                                myComboBox.OnClientFocus = "BussinesComboBoxOnClientFocus" + base.ContentItem.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N");
                                myComboBox.OnClientBlur = "BussinesComboBoxOnClientBlur" + base.ContentItem.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N");
                                myComboBox.EnableLoadOnDemand = true;
                                myComboBox.EnableAutomaticLoadOnDemand = true;
                                myComboBox.ShowMoreResultsBox = true;
                                myComboBox.ShowWhileLoading = true;
                                if (mapControl.MaxFileSize > 0)
                                    myComboBox.ItemsPerRequest = mapControl.MaxFileSize;
                                myComboBox.EnableVirtualScrolling = true;
                                myComboBox.ShowDropDownOnTextboxClick = true;
                                // The requesting handler fills the web-method context.
                                // FilterString is the typed text, a bar and the query path, e.g.
                                // smi|Q; IqaQuery repeats the path; ItemsPerRequest is
                                // MaxFileSize; ControlsValue passes the _controlsValueDictionary
                                // variable for this content item. The initial-load flag is named
                                // only after the content item key, so every IQA combo box in this
                                // part shares it, and the first request from any of them clears
                                // it.
                                ScriptManager.RegisterStartupScript(FormToolzUpPanel, Page.GetType(), "JsInsert1" + mapControl.ControlId.ToString("N")
                                    , string.Format(@"
                                        var _bcInitialLoad{0} = true;
                                        function BussinesComboBoxOnClientRequesting{1}{2}(sender, eventArgs) {{ 
                                        var context;

                                        if(eventArgs) context = eventArgs.get_context();
                                        else return;

                                        context['FilterString'] = eventArgs.get_text() + '|{3}';
                                        context['IqaQuery'] = '{4}';
                                        context['ItemsPerRequest'] = '{5}';
                                        context['InitialLoad'] = _bcInitialLoad{6};
                                        context['ControlsValue'] = _controlsValueDictionary{7};
                                        //var items = sender.get_items();
                                        //if(items.length !== 0)
                                        //    context['Items'] = sender.get_items().getItem(0);
                                        _bcInitialLoad{8} = false;
                                    }}"
                                    , base.ContentItemKey.ToString("N"), base.ContentItemKey.ToString("N"), mapControl.ControlId.ToString("N"), mapControl.Values, mapControl.Values, mapControl.MaxFileSize, base.ContentItemKey.ToString("N"), base.ContentItemKey.ToString("N"), base.ContentItemKey.ToString("N")),
                                    true);
                            }
                            else
                            {
                                // Static values go through a dictionary keyed by the text before
                                // the semicolon. A repeated key throws ArgumentException, and an
                                // item without a semicolon throws IndexOutOfRangeException.
                                var valuesList = mapControl.Values.Replace(Environment.NewLine, string.Empty).Split(',').Select(p => p.Split(';'))
                                    .ToDictionary(p => p[0], p => p[1]);
                                myComboBox.DataSource = valuesList;
                                myComboBox.DataBind();
                            }
                            if (!columnAdded)
                                rowDiv.Controls.Add(myComboBox);
                            else
                                columnDiv.Controls.Add(myComboBox);

                            // The starting value comes from the request or, when configured, from
                            // IQA, in the form id|text. 42|Blue sets value 42 and text Blue after
                            // window load; without a bar the whole string becomes the value and
                            // the text stays empty. Both parts are JavaScript-string-encoded
                            // before being placed in the script.
                            var comboBoxValue = Request.Params.Get(!string.IsNullOrEmpty(mapControl.UrlParameter) ? mapControl.UrlParameter : "FormToolzDummy") ?? string.Empty;
                            if (!string.IsNullOrEmpty(mapControl.ValueFromIqa))
                                comboBoxValue = ValueFromIqaQuery(mapControl.ValueFromIqa, mapControl.DecryptData, !mapControl.ReloadValue);
                            if (!string.IsNullOrEmpty(comboBoxValue))
                            {
                                var userTextComparer = comboBoxValue.Split('|');
                                var userText = string.Empty;
                                var userTextId = userTextComparer[0];
                                if(userTextComparer.Count() > 1)
                                    userText = userTextComparer[1];

                                ScriptManager.RegisterStartupScript(FormToolzUpPanel, Page.GetType(), "JsInsert" + mapControl.ControlId.ToString("N"),
                                    @"jQuery(window).load(function(){var c" + mapControl.ControlId.ToString("N") + @" = $find('" + myComboBox.ClientID + @"');c" + mapControl.ControlId.ToString("N") + @".set_text('" + HttpUtility.JavaScriptStringEncode(userText) + @"');c" + mapControl.ControlId.ToString("N") + @".set_value('" + HttpUtility.JavaScriptStringEncode(userTextId) + @"');});", true);
                            }
                            // Focus logic for each box. The first focus after a blur clicks every
                            // element with class rcbMoreResults on the page, and a counter stops
                            // further clicks until the next blur. After each async request the
                            // counter is set to 1 when the part's global trigger variable names
                            // this box, so the focus that follows a postback fired by this box
                            // causes no click.
                            ScriptManager.RegisterStartupScript(FormToolzUpPanel, Page.GetType(), "JsInsert2" + mapControl.ControlId.ToString("N"), @" icount" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") +
                                @"=0;
                                        function BussinesComboBoxOnClientFocus" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") + @"(sender, eventArgs) { 
                                            if (icount" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") + @" === 0) 
                                                jQuery('.rcbMoreResults').click();
                                            icount" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") + @"=1;           
                                        }
                                        function BussinesComboBoxOnClientBlur" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") + @"(sender, eventArgs) { 
                                            icount" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") + @"=0;
                                        }
                                        Sys.WebForms.PageRequestManager.getInstance().add_endRequest(function() { 
                                            if(_globalZenComboBoxTrigger" + base.ContentItemKey.ToString("N") + @" === '" + myComboBox.ClientID + @"')
                                                icount" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") + @"=1;
                                        });
                                        ", true);
                            break;
                        case "AutoCompleteBox":
                            // AllowCustomEntry reuses EncryptData. A non-zero MaxFileSize sets
                            // both widths in pixels, with 180 as the default. Length caps the
                            // results, with 10 as the default. Only a single entry can be
                            // selected.
                            var myAutoCompleteBox = new RadAutoCompleteBox
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                DataValueField = "Key",
                                DataTextField = "Value",
                                AllowCustomEntry = mapControl.EncryptData,
                                DropDownWidth = mapControl.MaxFileSize != 0 ? Unit.Pixel(mapControl.MaxFileSize) : Unit.Pixel(180),
                                Width = mapControl.MaxFileSize != 0 ? Unit.Pixel(mapControl.MaxFileSize) : Unit.Pixel(180),
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                MaxResultCount = mapControl.Length != 0 ? mapControl.Length : 10,
                                MinFilterLength = 0,
                                ShowLoadingIcon = true,
                                HighlightFirstMatch = true,
                                EnableClientFiltering = false
                            };
                            myAutoCompleteBox.TextSettings.SelectionMode = RadAutoCompleteSelectionMode.Single;
                            // Without CausesPostback the box uses handler names that carry no
                            // suffix. With it, each box gets its own handlers, defined in the
                            // script registered at the end of this case.
                            if (!mapControl.CausesPostback)
                            {
                                myAutoCompleteBox.OnClientEntryAdding = "OnClientEntryAdding";
                                myAutoCompleteBox.OnClientRequesting = "OnClientRequesting";
                                myAutoCompleteBox.OnClientLoad = "OnClientLoad";
                            }
                            else
                            {
                                myAutoCompleteBox.OnClientEntryAdding = "OnClientEntryAdding" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N");
                                myAutoCompleteBox.OnClientEntryAdded = "OnClientEntryAdded" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N");
                            }
                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        myAutoCompleteBox.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            // ReadOnly is reused to choose the data source: false binds the IQA or
                            // static list now, true loads results on demand from the
                            // AutoCompleteBoxResults web method.
                            if (!mapControl.ReadOnly)
                            {
                                var valuesListAutoCompleteBox = new List<KeyValuePair<string, string>>();

                                if (mapControl.TypeOfValues == "IQA query")
                                    valuesListAutoCompleteBox = DataFromIqaQuery(mapControl.Values, false);
                                else
                                {
                                    foreach (var mapValueAutoCompleteBox in mapControl.Values.Replace(Environment.NewLine, string.Empty).Split(','))
                                        valuesListAutoCompleteBox.Add(new KeyValuePair<string, string>(mapValueAutoCompleteBox.Split(';')[0], mapValueAutoCompleteBox.Split(';')[1]));
                                }

                                myAutoCompleteBox.DataSource = valuesListAutoCompleteBox;
                                myAutoCompleteBox.DataBind();
                            }
                            else
                            {
                                myAutoCompleteBox.WebServiceSettings.Method = "AutoCompleteBoxResults";
                                myAutoCompleteBox.WebServiceSettings.Path = BaseUrl + "iParts/Drarator/Flexible%20Formz/WebServices/WebToolz.asmx";
                                // This replaces the OnClientRequesting name set above when
                                // CausesPostback is false.
                                myAutoCompleteBox.OnClientRequesting = "AutoCompleteBoxOnClientRequesting" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N");

                                // The requesting handler passes the query path in IqaQuery, the
                                // part's _controlsValueDictionary variable in ControlsValue and an
                                // empty Entries value. It then clears the initial-load flag, which
                                // is named only after the content item key.
                                ScriptManager.RegisterStartupScript(FormToolzUpPanel, Page.GetType(), "JsInsert1" + mapControl.ControlId.ToString("N"),
                                    @"
                                    //_controlsValueDictionary" + base.ContentItemKey.ToString("N") + @" = '" + Newtonsoft.Json.JsonConvert.SerializeObject(ControlsValueDictionary) +@"';
                                    var _acInitialLoad" + base.ContentItemKey.ToString("N") + @" = true;
                                    function AutoCompleteBoxOnClientRequesting" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") + @"(sender, eventArgs) { 
                                        if (eventArgs) context = eventArgs.get_context();
                                        else return;

                                        context['IqaQuery'] = '" + mapControl.Values+ @"';
                                        context['ControlsValue'] = _controlsValueDictionary" + base.ContentItemKey.ToString("N")+ @";

                                        context['Entries'] = '';//entries" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") + @"!=='' ? entries" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") + @" : '';
                                        _acInitialLoad" + base.ContentItemKey.ToString("N") + @" = false;
                                    }
                                    

                                ", true);
                            }

                            // The same hand-built PanelField wrapper as the upload and list types;
                            // without it, the definition classes go on the box itself.
                            if (mapControl.RenderPanelField)
                            {
                                var divRenderPanelField = new HtmlGenericControl("div");
                                divRenderPanelField.Attributes.Add("class", @"PanelField " + (ControlPosition)mapControl.PositionCaption + ' ' + mapControl.CssClass);
                                var divPanelFieldElement = new HtmlGenericControl("div");
                                divPanelFieldElement.Attributes.Add("style", @"display:inline;");
                                var divLabel = new HtmlGenericControl("label");
                                if (mapControl.Required)
                                    divLabel.Attributes.Add("class", @"Required");
                                divLabel.Attributes.Add("for", myAutoCompleteBox.ClientID);
                                divLabel.InnerHtml = ResourceManager.GetPhrase(mapControl.ControlId.ToString("N"), mapControl.Caption);
                                divPanelFieldElement.Controls.Add(divLabel);
                                divRenderPanelField.Controls.Add(divPanelFieldElement);

                                var divRenderPanelFieldValue = new HtmlGenericControl("div");
                                divRenderPanelFieldValue.Attributes.Add("class", @"PanelFieldValue");

                                divRenderPanelFieldValue.Controls.Add(myAutoCompleteBox);
                                divRenderPanelField.Controls.Add(divRenderPanelFieldValue);

                                if (!columnAdded)
                                    rowDiv.Controls.Add(divRenderPanelField);
                                else
                                    columnDiv.Controls.Add(divRenderPanelField);
                            }
                            else
                            {
                                myAutoCompleteBox.CssClass = myAutoCompleteBox.CssClass + (myAutoCompleteBox.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;
                                if (!columnAdded)
                                    rowDiv.Controls.Add(myAutoCompleteBox);
                                else
                                    columnDiv.Controls.Add(myAutoCompleteBox);
                            }

                            // Clicking the token list runs query(' ') to open the drop-down. The
                            // binding runs once now and again on every Sys.Application load, which
                            // follows each async postback. The adding handler cancels an entry
                            // whose text matches one already chosen, and the added handler keeps a
                            // copy of the current entries in a variable for this box.
                            ScriptManager.RegisterStartupScript(FormToolzUpPanel, Page.GetType(), "JsInsert2" + mapControl.ControlId.ToString("N"),
                                @"
                                    var entries" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") + @" = '';                                  
                                    function OpenDropDownOnFocus" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") + @"() { 
                                        jQuery('#" + myAutoCompleteBox.ClientID + @" .racTokenList').on('click', function(e) {
                                            (function($) {
                                                var autoComplete = $find('" + myAutoCompleteBox.ClientID + @"');
                                                autoComplete.query(' ');
                                            })($telerik.$);
                                        })
                                    }

                                    OpenDropDownOnFocus" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") + @"();
                                    Sys.Application.add_load(OpenDropDownOnFocus" + base.ContentItemKey.ToString("N")+mapControl.ControlId.ToString("N") + @"); 

                                    function OnClientEntryAdding" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") + @" (sender, eventArgs) {
                                        var entries = sender.get_entries(),
                                        count = entries.get_count();   
                     
                                        for (var i = 0; i < count; i++) {          
                                            if(entries.getEntry(i).get_text() == eventArgs.get_entry().get_text())
                                            {
                                                eventArgs.set_cancel(true);
                                            }
                                        }
                                    }

                                    function OnClientEntryAdded" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") + @" (sender, eventArgs) {
                                        entries" + base.ContentItemKey.ToString("N") + mapControl.ControlId.ToString("N") + @" = sender.get_entries().toArray().slice(0);
                                    }
                                "
                                , true);

                            break;
                        case "DropDown":
                            // A drop-down with translated caption and the usual ReadOnly handling;
                            // design mode disables it instead of wiring dropDown_DataBound.
                            var myDropDown = new BusinessDropDownList
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                Caption = ResourceManager.GetPhrase(mapControl.ControlId.ToString("N"), mapControl.Caption),
                                Required = mapControl.Required,
                                DisplayCaption = true,
                                PositionCaption = (ControlPosition)mapControl.PositionCaption,
                                RenderPanelField = mapControl.RenderPanelField,
                                DataValueField = "Key",
                                DataTextField = "Value",
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                Enabled = !mapControl.ReadOnly,
                                CssClass = !mapControl.ReadOnly ? string.Empty : "readOnly"
                            };

                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        myDropDown.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            if (designMode)
                                myDropDown.Enabled = false;
                            else
                                myDropDown.DataBound += dropDown_DataBound;

                            // With CausesPostback it posts back asynchronously on change to
                            // DropDown_SelectedIndexChanged.
                            if (mapControl.CausesPostback)
                            {
                                myDropDown.SelectedIndexChanged += DropDown_SelectedIndexChanged;
                                myDropDown.AutoPostBack = true;
                                if (myDropDown != null)
                                    _scriptManager.RegisterAsyncPostBackControl(myDropDown);
                            }
                            var valuesListDropDown = new List<KeyValuePair<string, string>>();
                            if (mapControl.TypeOfValues == "IQA query")
                                valuesListDropDown = DataFromIqaQuery(mapControl.Values, false);
                            else
                            {
                                foreach (var mapValueDropDown in mapControl.Values.Replace(Environment.NewLine, string.Empty).Split(','))
                                    valuesListDropDown.Add(new KeyValuePair<string, string>(mapValueDropDown.Split(';')[0], mapValueDropDown.Split(';')[1]));
                            }

                            myDropDown.DataSource = valuesListDropDown;
                            myDropDown.DataBind();


                            myDropDown.CssClass = myDropDown.CssClass + (myDropDown.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                            var dropDownValidator = new AsiRequiredFieldValidator
                            {
                                ID = mapControl.ControlId.ToString("N") + "validator",
                                ControlToValidate = myDropDown.ID,
                                CssClass = "Important",
                                Display = ValidatorDisplay.Dynamic
                            };

                            var dropDownPanelField = new Panel();
                            dropDownPanelField.CssClass = "PanelField";
                            dropDownPanelField.Controls.Add(dropDownValidator);

                            if (!columnAdded)
                                rowDiv.Controls.Add(myDropDown);
                            else
                                columnDiv.Controls.Add(myDropDown);

                            if (mapControl.Required)
                            {
                                ScriptManager.RegisterStartupScript(FormToolzUpPanel, Page.GetType(), "JsInsert" + mapControl.ControlId.ToString("N"),
                                    "\n                                    jQuery(document).ready(function()\n                                    {\n                                        jQuery(\"label[for= '" + myDropDown.ClientID + "']\").addClass(\"Required\");\n                                    });\n                                ", true);
                            }
                            break;
                        case "MultiSelectListBox":
                            // IsRequired takes Required, and searching inside the list is switched
                            // on.
                            var myMultiSelectListbox = new MultiselectListbox
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                DataValueField = "Key",
                                DataTextField = "Value",
                                Caption = ResourceManager.GetPhrase(mapControl.ControlId.ToString("N"), mapControl.Caption),
                                DisplayCaption = true,
                                PositionCaption = (ControlPosition)mapControl.PositionCaption,
                                RenderPanelField = mapControl.RenderPanelField,
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                Enabled = !mapControl.ReadOnly,
                                CssClass = !mapControl.ReadOnly ? string.Empty : "readOnly",
                                IsRequired = mapControl.Required,
                                ListSearchEnabled = true
                            };


                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        myMultiSelectListbox.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            // This box joins the page before its data is set, unlike the other
                            // list types.
                            if (!columnAdded)
                                rowDiv.Controls.Add(myMultiSelectListbox);
                            else
                                columnDiv.Controls.Add(myMultiSelectListbox);

                            var valuesListMultiSelectListbox = new List<KeyValuePair<string, string>>();
                            if (mapControl.TypeOfValues == "IQA query")
                                valuesListMultiSelectListbox = DataFromIqaQuery(mapControl.Values, false);
                            else
                            {
                                foreach (var mapValueMultiSelectListbox in mapControl.Values.Replace(Environment.NewLine, string.Empty).Split(','))
                                    valuesListMultiSelectListbox.Add(new KeyValuePair<string, string>(mapValueMultiSelectListbox.Split(';')[0], mapValueMultiSelectListbox.Split(';')[1]));
                            }

                            var multiSelectListItems = new ListItemCollection();
                            WebAid.AddItemsToListItemCollection(valuesListMultiSelectListbox, multiSelectListItems, myMultiSelectListbox.DataTextField,
                                myMultiSelectListbox.DataValueField);
                            myMultiSelectListbox.SelectedDataSource = null;
                            // DataList maps display text to key, the reverse of the source pairs,
                            // so two items with the same text throw ArgumentException.
                            myMultiSelectListbox.DataList = valuesListMultiSelectListbox.ToDictionary(m => m.Value, m => m.Key);
                            myMultiSelectListbox.DataBind();
                            break;
                        case "CheckBox":
                            // The box is checked from the request only when the value is exactly
                            // 1; anything else, including true, leaves it clear.
                            var myCheckBox = new BusinessCheckBox
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                Caption = mapControl.Label,
                                RenderPanelField = mapControl.RenderPanelField,
                                DisplayCaption = true,
                                PositionCaption = (ControlPosition)mapControl.PositionCaption,
                                Checked = Request.Params.Get(!string.IsNullOrEmpty(mapControl.UrlParameter) ? mapControl.UrlParameter : "FormToolzDummy") == "1",
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                Enabled = !mapControl.ReadOnly,
                                CssClass = !mapControl.ReadOnly ? string.Empty : "readOnly"
                            };

                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        myCheckBox.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            if (!string.IsNullOrEmpty(mapControl.ValueFromIqa))
                            {
                                // An IQA value then decides Checked outright. true in any case, 1,
                                // or anything bool.TryParse accepts, which also allows surrounding
                                // spaces, checks the box. Everything else clears it, overriding
                                // the request value.
                                var checkBoxIqaValue = ValueFromIqaQuery(mapControl.ValueFromIqa, mapControl.DecryptData, true);
                                bool checkBoxIqaParsed;
                                bool.TryParse(checkBoxIqaValue, out checkBoxIqaParsed);
                                myCheckBox.Checked = checkBoxIqaValue.Equals("true", StringComparison.InvariantCultureIgnoreCase) || checkBoxIqaValue == "1" || checkBoxIqaParsed;
                            }

                            myCheckBox.CssClass = myCheckBox.CssClass + (myCheckBox.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                            if (!columnAdded)
                                rowDiv.Controls.Add(myCheckBox);
                            else
                                columnDiv.Controls.Add(myCheckBox);

                            break;
                        case "CheckBoxReadOnly":
                            // The box is checked and disabled when the request value is exactly 1,
                            // and its class always starts with checkBoxReadOnly.
                            var myCheckBoxReadOnly = new BusinessCheckBox
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                Caption = mapControl.Label,
                                RenderPanelField = mapControl.RenderPanelField,
                                DisplayCaption = true,
                                PositionCaption = (ControlPosition)mapControl.PositionCaption,
                                Checked = Request.Params.Get(!string.IsNullOrEmpty(mapControl.UrlParameter) ? mapControl.UrlParameter : "FormToolzDummy") == "1",
                                Enabled = Request.Params.Get(!string.IsNullOrEmpty(mapControl.UrlParameter) ? mapControl.UrlParameter : "FormToolzDummy") != "1",
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                CssClass = "checkBoxReadOnly " + (!mapControl.ReadOnly ? string.Empty : "readOnly")
                            };

                            if (!string.IsNullOrEmpty(mapControl.ValueFromIqa))
                            {
                                var checkBoxIqaValue = ValueFromIqaQuery(mapControl.ValueFromIqa, mapControl.DecryptData, true);
                                bool checkBoxIqaParsed;
                                bool.TryParse(checkBoxIqaValue, out checkBoxIqaParsed);
                                // A true IQA value checks and locks the box; unlike CheckBox, a
                                // false value leaves the request-based state as it was.
                                if (checkBoxIqaValue == "true" || checkBoxIqaValue == "1" || checkBoxIqaParsed)
                                {
                                    myCheckBoxReadOnly.Checked = true;
                                    myCheckBoxReadOnly.Enabled = false;
                                }
                            }

                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        myCheckBoxReadOnly.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            myCheckBoxReadOnly.RenderPanelField = mapControl.RenderPanelField;
                            myCheckBoxReadOnly.CssClass = myCheckBoxReadOnly.CssClass + (myCheckBoxReadOnly.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                            if (!columnAdded)
                                rowDiv.Controls.Add(myCheckBoxReadOnly);
                            else
                                columnDiv.Controls.Add(myCheckBoxReadOnly);

                            break;
                        case "WysiwigEditor":
                            // HTML editor whose content filters add conversion of bold and italic
                            // markup to strong and em on top of the defaults.
                            var wysiwygEditor = new BusinessHtmlEditorSafeContent
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                Caption = mapControl.Label,
                                Required = mapControl.Required,
                                RenderPanelField = mapControl.RenderPanelField,
                                DisplayCaption = true,
                                Text = Request.Params.Get(!string.IsNullOrEmpty(mapControl.UrlParameter) ? mapControl.UrlParameter : "FormToolzDummy") ?? string.Empty,
                                PositionCaption = (ControlPosition) mapControl.PositionCaption,
                                Visible = ShowControl(mapControl.ShowHide, mapControl.Label),
                                Enabled = !mapControl.ReadOnly,
                                CssClass = !mapControl.ReadOnly ? string.Empty : "readOnly",
                                ContentFilters = EditorFilters.DefaultFilters | EditorFilters.ConvertToStrong | EditorFilters.ConvertToEm,
                            };
                            // The class is replaced with wysiwig plus the ControlId; WordCount
                            // scripts find the editor's iframe through it.
                            wysiwygEditor.CssClass = "wysiwig" + mapControl.ControlId.ToString("N");

                            if (!string.IsNullOrEmpty(mapControl.Masking))
                            {
                                // A non-empty Masking is reused as the path of the editor's tools
                                // file.
                                wysiwygEditor.ToolsFile = mapControl.Masking;
                            }

                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        wysiwygEditor.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            var containsImageManager = false;
                            // Removes the first ImageManager tool found. The inner break is needed
                            // because removing from a collection during its foreach makes the next
                            // step throw; the outer break ends the scan once a tool has been
                            // removed.
                            foreach (EditorToolGroup editorToolGroup in wysiwygEditor.Tools)
                            {
                                foreach (EditorTool editorTool in editorToolGroup.Tools)
                                {
                                    if (editorTool.Name == "ImageManager")
                                    {
                                        editorToolGroup.Tools.Remove(editorTool);
                                        containsImageManager = true;
                                        break;
                                    }
                                }

                                if (containsImageManager)
                                {
                                    break;
                                }
                            }
                            // A configured IQA value is written to Content after the request
                            // prefill.
                            if (!string.IsNullOrEmpty(mapControl.ValueFromIqa))
                                wysiwygEditor.Content = ValueFromIqaQuery(mapControl.ValueFromIqa, mapControl.DecryptData, true);

                            wysiwygEditor.CssClass = wysiwygEditor.CssClass + (wysiwygEditor.CssClass.Length > 0 ? " " : string.Empty) + mapControl.CssClass;

                            if (!columnAdded)
                                rowDiv.Controls.Add(wysiwygEditor);
                            else
                                columnDiv.Controls.Add(wysiwygEditor);

                            break;
                        case "IqaQuery":
                            // A lister with paging (page size MaxFileSize, or 20 when 0) and
                            // multi-row selection that is kept across postbacks, with view state
                            // on. The title shows only with RenderPanelField, and links open in a
                            // new window unless ReadOnly is set.
                            var iqaLister = new Lister2 { ID = mapControl.ControlId.ToString("N"), Title = !mapControl.RenderPanelField ? string.Empty : ResourceManager.GetPhrase(mapControl.ControlId.ToString("N"), mapControl.Caption), PageSize = mapControl.MaxFileSize == 0 ? 20 : mapControl.MaxFileSize, SelectColumnButtonType = ButtonType.Link, AllowRowSelecting = true, SelectColumnLocation = ListerColumnLocation.AfterDataColumns, PagingEnabled = true, Visible = ShowControl(mapControl.ShowHide, mapControl.Label), TrackItemSelectionAcrossPostbacks = true, DataSourceDocumentPath = mapControl.Values, SelectMode = true, SelectMultipleEnabled = true, EnableViewState = true, ViewStateMode = ViewStateMode.Enabled, ReloadOnRefresh = false, LinkTargetBehavior = !mapControl.ReadOnly ? LinkTargetType.Blank : LinkTargetType.Self };

                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        iqaLister.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }

                            // The select-all button is always created and registered for async
                            // postback, but it is placed on the page only when Required is set.
                            StyledButton customSelectAllButton = new StyledButton
                            {
                                ID = "Lister2SelectAll" + mapControl.ControlId.ToString("N"),
                                Text = "Select all records by default",
                                RenderPanelField = true,
                                AutoPostBack = true
                            };
                            if (customSelectAllButton != null)
                                _scriptManager.RegisterAsyncPostBackControl(customSelectAllButton);
                            customSelectAllButton.Click += Lister2SelectAll_Click;


                            // AllowedFileExtensions is reused as the text shown when the query
                            // returns no records.
                            if (!string.IsNullOrEmpty(mapControl.AllowedFileExtensions))
                                iqaLister.NoRecordsText = mapControl.AllowedFileExtensions;

                            if (!columnAdded)
                            {
                                if (mapControl.Required)
                                    rowDiv.Controls.Add(customSelectAllButton);
                                rowDiv.Controls.Add(iqaLister);
                            }
                            else
                            {
                                if (mapControl.Required)
                                    columnDiv.Controls.Add(customSelectAllButton);
                                columnDiv.Controls.Add(iqaLister);
                            }

                            break;
                        case "Image":
                            // ImageUrl drops line breaks and turns backslashes into slashes, so
                            // images\logo.png becomes images/logo.png. SpParameter supplies the
                            // alt text and Label the tooltip.
                            var myImage = new StyledImage
                            {
                                ID = mapControl.ControlId.ToString("N"),
                                ImageUrl = mapControl.Values.Replace(Environment.NewLine, string.Empty).Replace("\\", "/"),
                                CssClass = mapControl.CssClass,
                                AlternateText = mapControl.SpParameter,
                                ToolTip = mapControl.Label
                            };

                            if (!string.IsNullOrEmpty(mapControl.DataAttributes))
                            {
                                var attributes = mapControl.DataAttributes.Split(';');
                                foreach (var attr in attributes)
                                {
                                    if (attr.Contains("="))
                                        myImage.Attributes.Add(attr.Split('=')[0], attr.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                                }
                            }
                            // Height comes from AllowedFileExtensions and width from UrlParameter,
                            // each read only when it contains px or %. Spaces are removed and px
                            // wins: 200px gives 200 pixels, 50 % gives 50 percent. A non-integer
                            // such as 12.5px makes Int32.Parse throw FormatException, which the
                            // outer catch handles.
                            if (!string.IsNullOrEmpty(mapControl.AllowedFileExtensions) && (mapControl.AllowedFileExtensions.Contains("px") || mapControl.AllowedFileExtensions.Contains("%")))
                                myImage.Height = !mapControl.AllowedFileExtensions.Contains("px") ? Unit.Percentage(Int32.Parse(mapControl.AllowedFileExtensions.Replace("%", string.Empty).Replace(" ", string.Empty))) : Unit.Pixel(Int32.Parse(mapControl.AllowedFileExtensions.Replace("px", string.Empty).Replace(" ", string.Empty)));
                            if (!string.IsNullOrEmpty(mapControl.UrlParameter) && (mapControl.UrlParameter.Contains("px") || mapControl.UrlParameter.Contains("%")))
                                myImage.Width = !mapControl.UrlParameter.Contains("px") ? Unit.Percentage(Int32.Parse(mapControl.UrlParameter.Replace("%", string.Empty).Replace(" ", string.Empty))) : Unit.Pixel(Int32.Parse(mapControl.UrlParameter.Replace("px", string.Empty).Replace(" ", string.Empty)));

                            if (!columnAdded)
                                rowDiv.Controls.Add(myImage);
                            else
                                columnDiv.Controls.Add(myImage);
                            break;
                        case "ReCaptchaV2":
                            // Two elements are written: a g-recaptcha div carrying the site key,
                            // and an empty div with the fixed id recaptcha that the onload
                            // callback renders into explicitly.
                            ReCaptchaPanel.Visible = true;

                            var recaptchaMarkup = @"<div class='g-recaptcha' data-sitekey='" + _recaptchaPublicKey + @"'></div>";

                            if (!columnAdded)
                            {
                                rowDiv.Controls.Add(new LiteralControl(recaptchaMarkup));
                                rowDiv.Controls.Add(new LiteralControl(@"<div id='recaptcha' class='recaptcha" + (!mapControl.RenderPanelField ? string.Empty : " PanelField") + @"'></div>"));
                            }
                            else
                            {
                                columnDiv.Controls.Add(new LiteralControl(recaptchaMarkup));
                                columnDiv.Controls.Add(new LiteralControl(@"<div id='recaptcha' class='recaptcha" + (!mapControl.RenderPanelField ? string.Empty : " PanelField") + @"'></div>"));
                            }

                            // The callback is registered under a fixed key and type, and a second
                            // registration with the same key and type is ignored, so several
                            // ReCaptchaV2 entries still define onloadCallback only once.
                            Page.ClientScript.RegisterStartupScript(FormToolzUpPanel.GetType(), "CaptchaReload", string.Format(@"var onloadCallback = function() {{
                                grecaptcha.render('recaptcha', {{
                                    'sitekey': '{0}'
                                }});
                            }};", _recaptchaPublicKey), true);

                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                var storedProcedure = string.Empty;

                var parameters = string.Empty;

                var exceptionText = ex.Message;

                var stackTrace = ex.StackTrace;

                // Collected error outputs become one XML string: outputs a and b give an Errors
                // element holding <Error>a</Error> and <Error>b</Error>, indented by
                // XElement.ToString. With no outputs the argument is null. The stored-procedure
                // and parameter strings are passed empty.
                var xelError = _errorOutputs.Any() ? new XElement("Errors",
                    from errorOutput in _errorOutputs
                    select new XElement("Error", errorOutput)).ToString() : null;

                // The log call returns the id that the alert below quotes.
                var errorLogId = WebToolzErrorLog(storedProcedure, parameters, exceptionText, stackTrace, xelError);
                if (HideErrorMessage)
                {
                    Output.Visible = true;
                    Output.Text = ex.Message + "<br/>" + ex.StackTrace;
                }
                else
                {
                    Output.Visible = true;
                    // This branch shows the visitor only the logged error id, not the exception
                    // text.
                    Output.Text = string.Format(@"<div class='alert alert-danger'>There was an issue, please email us quoting error code #{0}</div>", errorLogId);
                }
            }
        }
    }
}

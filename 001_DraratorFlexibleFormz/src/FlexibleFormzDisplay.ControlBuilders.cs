/*
 * Builds the form's web controls from stored control definitions and handles the postbacks they
 * raise. Each builder appends its control to the current column div when columnAdded is set, or
 * otherwise to the row div. Because the caller passes columnAdded and both divs by reference, a
 * Column definition redirects all later controls into its new div. AfdSettings copies lookup
 * account details from a definition into instance fields, which the address list box handler later
 * uses to fetch the chosen address as XML and fill a set of fields sharing the list box's
 * 32-character ID suffix. Button clicks run a configured stored procedure after optional recaptcha
 * validation. Lookup failures are added to _errorOutputs instead of being thrown.
 */
using Asi.Soa.ClientServices;
using Asi.Web;
using Asi.Web.UI.WebControls;
using Braintree;
using QRCoder;
using RestSharp;
using RestSharp.Serializers;
using StackExchange.Redis;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Serialization;
using Telerik.Web.UI;

namespace Drarator.FlexibleFormz
{
  public partial class FlexibleFormzDisplay : Asi.Web.UI.WebControls.iPartDisplayBase
  {
    /// <summary>
    /// Takes the last 32 characters of the sender's ID as the suffix shared by the related address
    /// controls. That length matches a Guid formatted with "N", as the builders here use for IDs.
    /// For example, "AddressListBox" followed by a 32-digit suffix yields that suffix, and the
    /// handler then looks up "AfdKey" plus the suffix and so on. An ID shorter than 32 characters
    /// makes Substring throw.
    /// </summary>
    private void addressListBox_SelectedIndexChanged(object sender, EventArgs e)
    {
      // ServicePointManager.SecurityProtocol is process-wide, so this setting affects every later
      // outgoing request, not only this lookup. It is skipped when AfdSettings read EncryptData as
      // true.
      if (!_afdDoNotUseTls12) ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      var addressListBox = (BusinessListBox)sender;
      var controlId = addressListBox.ID.Substring(addressListBox.ID.Length - 32);
      var key = addressListBox.SelectedValue;
      var addressResponse = new XmlDocument();

      //Get Address.
      var url = _afdUrl + "/afddata.pce?";
      //Account details.
      url += "Serial=" + _afdSerialNo + "&";
      // These values come from fields filled by AfdSettings. If that method has not run, they are
      // null, and string concatenation inserts nothing for them.
      url += "Password=" + _afdPassword + "&";
      url += "UserID=" + _afdAccountCode + "&";
      url += "Data=Address&Task=Retrieve&Fields=Standard";
      //Address selected.
      url += "&Key=" + key;

      // XmlDocument.Load issues the request and parses the reply in one step. Any failure, whether
      // network or malformed XML, ends up as one generic message, and no controls are changed.
      try
      {
        //Make request for the selected address.
        addressResponse.Load(url);
      }
      catch
      {
        _errorOutputs.Add("Error loading XML Document");
        return;
      }

      // The reply is expected to have a root holding a Result element and one or more Item
      // elements.
      var root = addressResponse.DocumentElement;
      var resultsNode = root.SelectSingleNode("Result");
      var items = root.SelectNodes("Item");

      // The single "|" evaluates both checks; either being null counts as an invalid reply.
      if (resultsNode == null | items == null)
      {
        _errorOutputs.Add("Invalid PCE XML Document");
      }
      else if (int.Parse(resultsNode.InnerText) < 1)
      {
        resultsNode = root.SelectSingleNode("ErrorText");
        if (resultsNode == null)
        {
          _errorOutputs.Add("Invalid PCE XML Document");
        }
        else
        {
          _errorOutputs.Add(resultsNode.InnerText);
        }
      }
      else
      {
        // Set only on this success path, after a valid reply with at least one result.
        _afdDisplayControlsAfterAddressSelection = true;

        // Each lookup uses First, which throws when no control has that ID plus the suffix. So
        // every one of these controls must already exist in the tree with the same suffix before
        // this event fires.
        var afdZipWrapper =
          LicScreen.FindDescendants<Panel>()
            .First(c => c.ID == "AfdControlsWrapper" + controlId)
            as Panel;

        if (afdZipWrapper != null)
          afdZipWrapper.Visible = true;

        var afdKey =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdKey" + controlId)
          as HiddenField;
        var addressLine1 =
          LicScreen.FindDescendants<BusinessTextBox>().First(
            c => c.ID == "AfdAddress1" + controlId)
          as BusinessTextBox;
        var addressLine2 =
          LicScreen.FindDescendants<BusinessTextBox>().First(
            c => c.ID == "AfdAddress2" + controlId)
          as BusinessTextBox;
        var afdPostCode =
          LicScreen.FindDescendants<BusinessTextBox>().First(
            c => c.ID == "AfdPostCode" + controlId)
          as BusinessTextBox;
        var afdCity =
          LicScreen.FindDescendants<BusinessTextBox>().First(
            c => c.ID == "AfdCity" + controlId)
          as BusinessTextBox;
        var afdStateProvince =
          LicScreen.FindDescendants<BusinessTextBox>().First(
            c => c.ID == "AfdStateProvince" + controlId)
          as BusinessTextBox;
        var afdMailsortCode =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdMailsortCode" + controlId)
          as HiddenField;
        var afdNhsCode =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdNHSCode" + controlId)
          as HiddenField;
        var afdNhsName =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdNHSName" + controlId)
          as HiddenField;
        var afdNhsRegionCode =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdNHSRegionCode" + controlId)
          as HiddenField;
        var afdNhsRegionName =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdNHSRegionName" + controlId)
          as HiddenField;
        var afdPctCode =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdPCTCode" + controlId)
          as HiddenField;
        var afdPctName =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdPCTName" + controlId)
          as HiddenField;
        var afdCensationCode =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdCensationCode" + controlId)
          as HiddenField;
        var afdCensationlabel =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdCensationLabel" + controlId)
          as HiddenField;
        var afdAffluence =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdAffluence" + controlId)
          as HiddenField;
        var afdLifestage =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdLifestage" + controlId)
          as HiddenField;
        var afdAdditionalCensusInfo =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdAdditionalCensusInfo" + controlId)
          as HiddenField;
        var afdGridE =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdGridE" + controlId)
          as HiddenField;
        var afdGridN =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdGridN" + controlId)
          as HiddenField;
        var afdLatitude =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdLatitude" + controlId)
          as HiddenField;
        var afdLongitude =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AfdLongitude" + controlId)
          as HiddenField;

        // Only the first Item is read. A field is written only when its element exists, so missing
        // elements leave whatever value the control already held.
        resultsNode = items[0].SelectSingleNode("Key");
        if (resultsNode != null) afdKey.Value = resultsNode.InnerText;

        resultsNode = items[0].SelectSingleNode("Property");
        if (resultsNode != null) addressLine1.Text = resultsNode.InnerText;

        resultsNode = items[0].SelectSingleNode("Street");
        if (resultsNode != null)
        {
          //if our first text box has no address already then use that, our text boxes will effectively function the same way.
          if (string.IsNullOrEmpty(addressLine1.Text)) addressLine1.Text = resultsNode.InnerText;
          else addressLine2.Text = resultsNode.InnerText;
        }

        resultsNode = items[0].SelectSingleNode("Locality");
        if (resultsNode != null && string.IsNullOrEmpty(addressLine2.Text)) addressLine2.Text = resultsNode.InnerText;

        resultsNode = items[0].SelectSingleNode("Postcode");
        if (resultsNode != null) afdPostCode.Text = resultsNode.InnerText;

        resultsNode = items[0].SelectSingleNode("Town");
        if (resultsNode != null) afdCity.Text = resultsNode.InnerText;

        resultsNode = items[0].SelectSingleNode("AdministrativeCounty");
        if (resultsNode != null) afdStateProvince.Text = resultsNode.InnerText;

        // The remaining values go into hidden fields, so they post back with the form without
        // being displayed.
        resultsNode = items[0].SelectSingleNode("MailsortCode");
        if (resultsNode != null) afdMailsortCode.Value = resultsNode.InnerText;
        resultsNode = items[0].SelectSingleNode("NHSCode");
        if (resultsNode != null) afdNhsCode.Value = resultsNode.InnerText;
        resultsNode = items[0].SelectSingleNode("NHSName");
        if (resultsNode != null) afdNhsName.Value = resultsNode.InnerText;
        resultsNode = items[0].SelectSingleNode("NHSRegionCode");
        if (resultsNode != null) afdNhsRegionCode.Value = resultsNode.InnerText;
        resultsNode = items[0].SelectSingleNode("NHSRegionName");
        if (resultsNode != null) afdNhsRegionName.Value = resultsNode.InnerText;
        resultsNode = items[0].SelectSingleNode("PCTCode");
        if (resultsNode != null) afdPctCode.Value = resultsNode.InnerText;
        resultsNode = items[0].SelectSingleNode("PCTName");
        if (resultsNode != null) afdPctName.Value = resultsNode.InnerText;
        resultsNode = items[0].SelectSingleNode("CensationCode");
        if (resultsNode != null) afdCensationCode.Value = resultsNode.InnerText;
        resultsNode = items[0].SelectSingleNode("CensationLabel");
        if (resultsNode != null) afdCensationlabel.Value = resultsNode.InnerText;
        resultsNode = items[0].SelectSingleNode("Affluence");
        if (resultsNode != null) afdAffluence.Value = resultsNode.InnerText;
        resultsNode = items[0].SelectSingleNode("Lifestage");
        if (resultsNode != null) afdLifestage.Value = resultsNode.InnerText;
        resultsNode = items[0].SelectSingleNode("AdditionalCensusInfo");
        if (resultsNode != null) afdAdditionalCensusInfo.Value = resultsNode.InnerText;
        resultsNode = items[0].SelectSingleNode("GridE");
        if (resultsNode != null) afdGridE.Value = resultsNode.InnerText;
        resultsNode = items[0].SelectSingleNode("GridN");
        if (resultsNode != null) afdGridN.Value = resultsNode.InnerText;
        resultsNode = items[0].SelectSingleNode("Latitude");
        if (resultsNode != null) afdLatitude.Value = resultsNode.InnerText;
        resultsNode = items[0].SelectSingleNode("Longitude");
        if (resultsNode != null) afdLongitude.Value = resultsNode.InnerText;

        var addressListBoxAddressSelected =
          LicScreen.FindDescendants<HiddenField>().First(
            c => c.ID == "AddressListBoxAddressSelected" + controlId)
          as HiddenField;
        // Stored as the string "True", which is the text bool.ToString produces.
        addressListBoxAddressSelected.Value = true.ToString();

        //if we're using a recaptcha, reset it, as grecaptcha.render might have silently failed earlier (e.g. invalid postcode) leaving us with no recaptcha at all
        if (EnableRecaptcha)
        {
          // WebToolzRecaptchaSiteKey is checked second, so it wins when both settings exist. If
          // neither is set, the key is empty.
          var recaptchaKey = string.Empty;
          if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["RecaptchaPublicKey"]))
            recaptchaKey = WebConfigurationManager.AppSettings["RecaptchaPublicKey"];
          if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"]))
            recaptchaKey = WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"];
          ScriptManager.RegisterStartupScript(FormToolzUpPanel, FormToolzUpPanel.GetType(),
            "CaptchaReload", "grecaptcha.render('recaptcha', {'sitekey': '" + recaptchaKey + "' });", true);
        }

        //Refresh the update panel.
        FormToolzUpPanel.Update();

        // Logging happens only after a successful retrieval and uses the postcode just written to
        // the form.
        AfdLog(afdPostCode.Text, true, false);
      }
    }

    /// <summary>
    /// Renders nothing when the license is valid. Instead, it reuses generic definition fields to
    /// hold the lookup settings: Label, CssClass, Length, UrlParameter, Required and EncryptData.
    /// With an invalid license, the error label appears only outside a column; inside one nothing
    /// is shown, and the lookup fields stay unset.
    /// </summary>
    private void AfdSettings(CoDefinition.ControlCollection control, ref bool columnAdded, ref HtmlGenericControl rowDiv, ref HtmlGenericControl columnDiv)
    {
      var license = CheckDraratorLicense("Beltalia.WebToolz.Afd");
      if (!license.Valid)
      {
        if (!columnAdded) rowDiv.Controls.Add(new StyledLabel() { RenderPanelField = true, Text = license.ErrorMessage });
      }
      else
      {
        _afdAccountCode = control.Label;
        _afdPassword = control.CssClass;
        _afdSerialNo = control.Length;
        _afdUrl = control.UrlParameter;
        _afdWorldWideSearch = control.Required;
        _afdDoNotUseTls12 = control.EncryptData;
      }
    }

    /// <summary>
    /// The button's ID is the definition's Guid in "N" form, which is 32 hex digits with no
    /// hyphens. Button_Click relies on that ID to find the matching definition again.
    /// </summary>
    private void Button(CoDefinition.ControlCollection control, ref bool columnAdded, ref HtmlGenericControl rowDiv, ref HtmlGenericControl columnDiv, bool designMode)
    {
      var btn = new StyledButton
      {
        ID = control.ControlId.ToString("N"),
        Text = ResourceManager.GetPhrase(control.ControlId.ToString("N"), control.Caption),
        RenderPanelField = control.RenderPanelField,
        Visible = ShowControl(control.ShowHide, control.Label, true)
      };

      if (!string.IsNullOrEmpty(control.DataAttributes))
      {
        // Data attributes are "name=value" pairs separated by semicolons; quotes are stripped from
        // values and entries without "=" are skipped. A value that itself contains "=" is kept
        // whole: only the first "=" separates name and value.
        foreach (var att in control.DataAttributes.Split(';'))
          if (att.Contains("=")) btn.Attributes.Add(att.Split('=')[0], att.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
      }
      // Required only hides the button with CSS, so it is still rendered. ReadOnly removes it from
      // the output entirely, and design mode renders it disabled.
      if (control.Required) btn.Style.Add("display", "none");
      if (control.ReadOnly) btn.Visible = false;
      if (designMode) btn.Enabled = false;
      // A separating space is added only when a class already exists. For example, "" plus "btn"
      // gives "btn", and "a" plus "btn" gives "a btn".
      btn.CssClass += (btn.CssClass.Length > 0 ? " " : string.Empty) + control.CssClass;
      if (columnAdded) columnDiv.Controls.Add(btn);
      else rowDiv.Controls.Add(btn);
      btn.Click += Button_Click;
      // Registering the button as an async postback control makes its clicks go through a
      // partial-page update instead of a full postback.
      _scriptManager.RegisterAsyncPostBackControl(btn);
    }

    private void Button_Click(object sender, EventArgs e)
    {
      var btn = sender as StyledButton;
      {
        // Finds the definition whose Guid in "N" form equals the button ID. First throws if none
        // matches.
        var storedProcedure = ListControlCollectionDeSerialized.Where(c => c.ControlId.ToString("N").Equals(btn.ID)).Select(c => c.StoredProcedure).First().ToString();

        var recaptchaKey = string.Empty;
        if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["RecaptchaPublicKey"]))
          recaptchaKey = WebConfigurationManager.AppSettings["RecaptchaPublicKey"];
        if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"]))
          recaptchaKey = WebConfigurationManager.AppSettings["WebToolzRecaptchaSiteKey"];
        // With recaptcha disabled, the procedure always runs. With it enabled, the procedure runs
        // only when validation succeeds. In both enabled branches the widget is rendered again
        // after the partial update.
        if (!EnableRecaptcha || ReCaptchaV2Validation())
        {
          ExecuteStoredProcedure(storedProcedure);
          RecaptchaError.Visible = false;
          if (EnableRecaptcha)
            ScriptManager.RegisterStartupScript(FormToolzUpPanel, FormToolzUpPanel.GetType(),
              "CaptchaReload", "grecaptcha.render('recaptcha', {'sitekey': '" + recaptchaKey + "' });", true);
        }
        else
        {
          RecaptchaError.Text = RecaptchaErrorText;
          RecaptchaError.Visible = true;
          ScriptManager.RegisterStartupScript(FormToolzUpPanel, FormToolzUpPanel.GetType(),
            "CaptchaReload", "grecaptcha.render('recaptcha', {'sitekey': '" + recaptchaKey + "' });", true);
        }
        // A Conditional UpdatePanel refreshes only when Update is called explicitly. This branch
        // updates every such panel on the page, and otherwise only the form's own panel is
        // refreshed.
        if (WholePageRefresh)
        {
          var updatePanelsToRefresh = ControlUtilities.FindDescendants<UpdatePanel>(Page).Where(up => up.UpdateMode == UpdatePanelUpdateMode.Conditional);
          foreach (var updatePanel in updatePanelsToRefresh)
            updatePanel.Update();
        }
        else FormToolzUpPanel.Update();
      }
    }

    /// <summary>
    /// Replaces the caller's columnDiv and sets columnAdded, so every later control goes into this
    /// div until another Column definition replaces it. The id falls back to a random Guid when
    /// Label is null.
    /// </summary>
    private void Column(CoDefinition.ControlCollection control, ref bool columnAdded, ref HtmlGenericControl rowDiv, ref HtmlGenericControl columnDiv)
    {
      columnDiv = new HtmlGenericControl("div");
      columnDiv.Attributes.Add("id", control.Label ?? Guid.NewGuid().ToString("N"));

      // Builds the grid class from the definition fields. For example, UrlParameter "md", Length
      // "6" and CssClass "wide" give "col-md-6 wide".
      columnDiv.Attributes.Add("class", $"col-{control.UrlParameter}-{control.Length} {control.CssClass}");
      if (!string.IsNullOrEmpty(control.DataAttributes))
      {
        // Uses the same name=value parsing described for buttons.
        foreach (var att in control.DataAttributes.Split(';'))
          if (att.Contains("=")) columnDiv.Attributes.Add(att.Split('=')[0], att.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
      }

      rowDiv.Controls.Add(columnDiv);
      columnAdded = true;
    }

    /// <summary>
    /// The label text comes from ValueFromIqaQuery, using the definition's query and DecryptData
    /// flag. Because view state is disabled, the value is not restored on postback and is fetched
    /// again on each request. The caption appears only when RenderPanelField is set.
    /// </summary>
    private void DisplayIqaQueryField(CoDefinition.ControlCollection control, ref bool columnAdded, ref HtmlGenericControl rowDiv, ref HtmlGenericControl columnDiv)
    {
      var lblControl = new StyledLabel
      {
        ID = control.ControlId.ToString("N"),
        Text = ValueFromIqaQuery(control.ValueFromIqa, control.DecryptData, true),
        Caption = ResourceManager.GetPhrase(control.ControlId.ToString("N"), control.Caption),
        DisplayCaption = control.RenderPanelField,
        RenderPanelField = control.RenderPanelField,
        PositionCaption = (Asi.Web.UI.WebControls.SmartControl.ControlPosition)control.PositionCaption,
        Visible = ShowControl(control.ShowHide, control.Label, true),
        ViewStateMode = ViewStateMode.Disabled,
        EnableViewState = false
      };

      if (!string.IsNullOrEmpty(control.DataAttributes))
      {
        foreach (var att in control.DataAttributes.Split(';'))
          if (att.Contains("=")) lblControl.Attributes.Add(att.Split('=')[0], att.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
      }
      lblControl.CssClass += (lblControl.CssClass.Length > 0 ? " " : string.Empty) + control.CssClass;
      if (!columnAdded) rowDiv.Controls.Add(lblControl);
      else columnDiv.Controls.Add(lblControl);
    }

    /// <summary>
    /// Adds an empty wrapper panel only when ReadOnly is set; otherwise the definition produces no
    /// control. The wrapper's ID is "DocuSignWrapper" followed by the Guid in "N" form.
    /// </summary>
    private void DocuSign(CoDefinition.ControlCollection control, ref bool columnAdded, ref HtmlGenericControl rowDiv, ref HtmlGenericControl columnDiv)
    {
      if (control.ReadOnly)
      {
        var docuSignWrapper = new Panel
        {
          ID = "DocuSignWrapper" + control.ControlId.ToString("N"),
          CssClass = "docuSignWrapper"
        };
        if (!string.IsNullOrEmpty(control.DataAttributes))
        {
          foreach (var att in control.DataAttributes.Split(';'))
            if (att.Contains("=")) docuSignWrapper.Attributes.Add(att.Split('=')[0], att.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
        }

        if (columnAdded) columnDiv.Controls.Add(docuSignWrapper);
        else rowDiv.Controls.Add(docuSignWrapper);
      }
    }

    /// <summary>
    /// Unlike the other builders, the ID here is the definition's Label rather than its Guid. When
    /// Required is set, ClientIDMode Static makes the rendered id equal that Label, so client
    /// script can find it unchanged.
    /// </summary>
    private void HiddenField(CoDefinition.ControlCollection control, ref bool columnAdded, ref HtmlGenericControl rowDiv, ref HtmlGenericControl columnDiv)
    {
      var hfControl = new HiddenField
      {
        ID = control.Label,
        Value = control.Values
      };
      if (control.Required) hfControl.ClientIDMode = ClientIDMode.Static;
      // A non-empty ValueFromIqa replaces the static Values with the query result.
      if (!string.IsNullOrEmpty(control.ValueFromIqa)) hfControl.Value = ValueFromIqaQuery(control.ValueFromIqa, control.DecryptData, true);
      if (!columnAdded) rowDiv.Controls.Add(hfControl);
      else columnDiv.Controls.Add(hfControl);
    }

    /// <summary>
    /// Emits a plain hidden input with the Guid as its ID, the stored Values as its value, and the
    /// Label in data-name. No query is run here, so the value is exactly what the definition holds.
    /// </summary>
    private void IqaQueryResults(CoDefinition.ControlCollection control, ref bool columnAdded, ref HtmlGenericControl rowDiv, ref HtmlGenericControl columnDiv)
    {
      var hfControl = new HtmlInputHidden
      {
        ID = control.ControlId.ToString("N"),
        Value = control.Values
      };
      hfControl.Attributes.Add("data-name", control.Label);
      if (!string.IsNullOrEmpty(control.DataAttributes))
      {
        foreach (var att in control.DataAttributes.Split(';'))
          if (att.Contains("=")) hfControl.Attributes.Add(att.Split('=')[0], att.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
      }
      if (!columnAdded) rowDiv.Controls.Add(hfControl);
      else columnDiv.Controls.Add(hfControl);
    }
  }
}

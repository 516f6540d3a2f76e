<%@ Control Language="C#" AutoEventWireup="true" Inherits="Drarator.FlexibleFormz.FlexibleFormzDisplay" %>
<%@ Register TagPrefix="asiweb" Namespace="Asi.Web.UI.WebControls" Assembly="Asi" %>
<%@ Register TagPrefix="telerik" Namespace="Telerik.Web.UI" Assembly="Drarator.OutsideLibraries" %>
<asp:Panel ID="LicScreen" runat="server" CssClass="WebToolzForm">
    <asp:UpdatePanel ID="FormToolzUpPanel" runat="server" UpdateMode="Conditional">
        <ContentTemplate>
            <asp:PlaceHolder ID="ControlWrapper" runat="server" />
            <asp:Panel ID="ReCaptchaPanel" runat="server" Visible="false">
                <script src="https://www.google.com/recaptcha/api.js?onload=onloadCallback&amp;render=explicit" async defer></script>
            </asp:Panel>
            <asiweb:StyledLabel ID="RecaptchaError" runat="server" Visible="false" />
            <asp:Button ID="HiddenSubmitButton" runat="server" OnClick="HiddenSubmitButton_Click" style="display:none" />
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Panel>
<asiweb:StyledLabel ID="Output" runat="server" Visible="false" />
<asiweb:StyledLabel ID="ErrorMessage" runat="server" />
<telerik:RadCodeBlock ID="RadCodeBlock1" runat="server">
    <script type="text/javascript">var _globalZenComboBoxTrigger<%= ContentItemKey.ToString("N") %> = '';</script>
</telerik:RadCodeBlock>
<telerik:RadCodeBlock ID="BrainTreeCodeBlock" runat="server">
    <% if (BrainTreeEnabled) { %>
    <script src="https://www.paypalobjects.com/api/checkout.js"></script>
    <script src="https://js.braintreegateway.com/web/3.44.2/js/client.min.js"></script>
    <script src="https://js.braintreegateway.com/web/3.44.2/js/paypal-checkout.min.js"></script>
    <% } %>
</telerik:RadCodeBlock>

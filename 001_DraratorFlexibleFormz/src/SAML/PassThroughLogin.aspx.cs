/*
 * Acts as a SAML identity provider for one request. It reads a settings object from session under
 * a key built from the guid parameter, turns it into a local identity provider and one partner
 * service provider, installs that configuration and sends an identity-provider-initiated SSO
 * response for the stored user. When no settings object is stored under that key, the page does
 * nothing and renders normally.
 */
using ComponentSpace.SAML2;
using ComponentSpace.SAML2.Configuration;
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;

namespace Drarator.FlexibleFormz.SAML
{
    public partial class PassThroughLogin : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            
            // Request.Params searches the query string, form, cookies and server variables in
            // turn, so the guid may come from any of them.
            var canvasSettings = (CanvasSettings)HttpContext.Current.Session["CanvasSettings" + Request.Params["guid"]];

            if (canvasSettings != null)
            {
                SAMLConfiguration samlConfiguration = new SAMLConfiguration();


                samlConfiguration.LocalIdentityProviderConfiguration = new LocalIdentityProviderConfiguration
                {
                    Name = canvasSettings.IdpEntityId,
                    LocalCertificateFile = canvasSettings.LocalCertificateFile,
                    LocalCertificatePassword = canvasSettings.LocalCertificatePassword,
                };

                // Add the partner service provider configuration.
                PartnerServiceProviderConfiguration partnerServiceProvider = new PartnerServiceProviderConfiguration();

                partnerServiceProvider.Name = canvasSettings.Name; ;
                partnerServiceProvider.WantAuthnRequestSigned = true;
                partnerServiceProvider.SignSAMLResponse = true;
                // A null SignSamlAssertion counts as false, so assertions are signed only when
                // explicitly enabled, while the response itself is always signed.
                partnerServiceProvider.SignAssertion = canvasSettings.SignSamlAssertion ?? false;
                partnerServiceProvider.EncryptAssertion = canvasSettings.EncryptSamlAssertion;
                partnerServiceProvider.AssertionConsumerServiceUrl = canvasSettings.AssertionConsumerServiceUrl;

                partnerServiceProvider.SingleLogoutServiceUrl = canvasSettings.SingleLogoutServiceUrl;

                // Load the partner's certificate file.
                partnerServiceProvider.PartnerCertificateFile = canvasSettings.PartnerCertificateFile;

                // The partner is registered under canvasSettings.Name, which InitiateSSO below
                // uses to pick it. SAMLController.Configuration is static, so the assignment
                // replaces the configuration for the whole process.
                samlConfiguration.AddPartnerServiceProvider(partnerServiceProvider);

                // Configure SAML
                SAMLController.Configuration = samlConfiguration;

                // Send the SAML response to the SP.
                SAMLIdentityProvider.InitiateSSO(Response, canvasSettings.UserName, canvasSettings.Attributes, canvasSettings.RelayState ?? string.Empty, canvasSettings.Name);
            }

        }
    }
}

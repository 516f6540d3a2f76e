// Stand-in for ComponentSpace.SAML2 (SAML single sign-on): takes the configuration and signs
// nobody in; InitiateSSO sends no assertion, it writes whom and where it was asked for.
using System.Collections.Generic;
using System.Web;
using ComponentSpace.SAML2.Configuration;

namespace ComponentSpace.SAML2
{
    public static class SAMLController
    {
        public static SAMLConfiguration Configuration { get; set; }
    }

    public static class SAMLIdentityProvider
    {
        public static void InitiateSSO(HttpResponse httpResponse, string userName, IDictionary<string, string> attributes, string relayState, string partnerServiceProvider) =>
            httpResponse.Write(HttpUtility.HtmlEncode("SAML sign-on of " + userName + " to " + partnerServiceProvider + " not sent: no identity provider here."));
    }
}

namespace ComponentSpace.SAML2.Configuration
{
    public class SAMLConfiguration
    {
        private readonly List<PartnerServiceProviderConfiguration> _partners = new List<PartnerServiceProviderConfiguration>();
        public LocalIdentityProviderConfiguration LocalIdentityProviderConfiguration { get; set; }
        public void AddPartnerServiceProvider(PartnerServiceProviderConfiguration partner) => _partners.Add(partner);
    }

    public class LocalIdentityProviderConfiguration
    {
        public string Name { get; set; }
        public string LocalCertificateFile { get; set; }
        public string LocalCertificatePassword { get; set; }
    }

    public class PartnerServiceProviderConfiguration
    {
        public string Name { get; set; }
        public bool WantAuthnRequestSigned { get; set; }
        public bool SignSAMLResponse { get; set; }
        public bool SignAssertion { get; set; }
        public bool EncryptAssertion { get; set; }
        public string AssertionConsumerServiceUrl { get; set; }
        public string SingleLogoutServiceUrl { get; set; }
        public string PartnerCertificateFile { get; set; }
    }
}

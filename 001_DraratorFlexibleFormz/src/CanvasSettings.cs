/*
 * Serializable settings holder with no behaviour, grouping SAML identity-provider and service
 * endpoint URLs, certificate files and password, a user name with attribute map, relay state, and
 * assertion encryption and signing flags. SignSamlAssertion is nullable, so an unset value stays
 * distinct from false.
 */
using System;
using System.Collections.Generic;

namespace Drarator.FlexibleFormz
{
    [Serializable]
    public class CanvasSettings
    {
       
        public string IdpEntityId { get; set; }
        public string Name { get; set; }
        public string AssertionConsumerServiceUrl { get; set; }     
        public string SingleLogoutServiceUrl { get; set; }  

        public string PartnerCertificateFile { get; set; }
        public string LocalCertificateFile { get; set; }
        public string LocalCertificatePassword { get; set; }


        public string UserName { get; set; }        
        public IDictionary<string, string> Attributes { get; set; }

        public string RelayState { get; set; }
        public bool EncryptSamlAssertion { get; set; }
        public bool? SignSamlAssertion { get; set; }
    }    
}

// Stand-in for the host program's communication data contracts (namespace Asi.Soa.Communications.DataContracts):
// a communication is a list of output steps, each with its output method and message template.
using System;
using System.Collections.ObjectModel;

namespace Asi.Soa.Communications.DataContracts
{
    public class CommunicationData
    {
        public Guid DocumentVersionKey { get; set; }
        public Collection<CommunicationOutputStepData> OutputSteps { get; set; } = new Collection<CommunicationOutputStepData>();
    }

    public class CommunicationOutputStepData
    {
        public CommunicationOutputMethodData OutputMethod { get; set; }
        public CommunicationMessageTemplateData MessageTemplate { get; set; }
    }

    public abstract class CommunicationOutputMethodData { }

    public class CommunicationOutputMethodEmailData : CommunicationOutputMethodData
    {
        public EmailAddressData From { get; set; }
        public Collection<EmailAddressData> To { get; set; } = new Collection<EmailAddressData>();
        public Collection<EmailAddressData> BlindCopyTo { get; set; } = new Collection<EmailAddressData>();
        public string Subject { get; set; }
    }

    public class EmailAddressData
    {
        public string Address { get; set; }
    }

    public abstract class CommunicationMessageTemplateData { }

    public class CommunicationMessageTemplateTextData : CommunicationMessageTemplateData
    {
        public string TemplateText { get; set; }
    }
}

// Stand-in for the host program's membership data contracts (namespace Asi.Soa.Membership.DataContracts):
// parties (people, organisations) and their ids, names, e-mails, addresses and phones.
using System;
using System.Collections.ObjectModel;
using Asi.Soa.Core.DataContracts;

namespace Asi.Soa.Membership.DataContracts
{
    public class PartyData
    {
        public string PartyId { get; set; }
        public string Id => PartyId;
        public PartyStatusData Status { get; set; }
        public AlternateIdDataCollection AlternateIds { get; set; } = new AlternateIdDataCollection();
        public EmailDataCollection Emails { get; set; } = new EmailDataCollection();
        public FullAddressDataCollection Addresses { get; set; } = new FullAddressDataCollection();
        public PhoneDataCollection Phones { get; set; } = new PhoneDataCollection();
        public GenericPropertyDataCollection AdditionalAttributes { get; set; } = new GenericPropertyDataCollection();
        public string WebsiteUrl { get; set; }
    }

    public class PersonData : PartyData
    {
        public PersonNameData PersonName { get; set; } = new PersonNameData();
        public DateTime? BirthDate { get; set; }
        public string FunctionalTitle { get; set; }
        public GenderData? Gender { get; set; }
        public PrimaryOrganizationInformationData PrimaryOrganization { get; set; }
    }

    public class OrganizationData : PartyData
    {
        public string OrganizationName { get; set; }
    }

    public class PartySummaryData
    {
        public string PartyId { get; set; }
    }

    public class PersonNameData
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleName { get; set; }
        public string InformalName { get; set; }
        public string NamePrefix { get; set; }
        public string NameSuffix { get; set; }
        public string Designation { get; set; }
    }

    public enum GenderData { Male, Female }

    public class PrimaryOrganizationInformationData
    {
        public string OrganizationPartyId { get; set; }
        public string Name { get; set; }
    }

    public class PartyStatusData
    {
        public string PartyStatusId { get; set; }
    }

    public class EmailData
    {
        public bool IsPrimary { get; set; }
        public string EmailType { get; set; }
        public string Address { get; set; }
    }

    public class EmailDataCollection : Collection<EmailData> { }

    public class AddressData
    {
        public AddressLineDataCollection AddressLines { get; set; }
        public string PostalCode { get; set; }
        public string RegionName { get; set; }
        public string CityName { get; set; }
        public string CountryName { get; set; }
        public string CountryCode { get; set; }
        public string CountyName { get; set; }
        public string CountyCode { get; set; }
    }

    public class AddressLineDataCollection : Collection<string> { }

    public class FullAddressData
    {
        public AddressData Address { get; set; }
        public string AddressPurpose { get; set; }
        public CommunicationPreferenceDataCollection CommunicationPreferences { get; set; }
    }

    public class FullAddressDataCollection : Collection<FullAddressData> { }

    public class CommunicationPreferenceData
    {
        public string Reason { get; set; }
    }

    public class CommunicationPreferenceDataCollection : Collection<CommunicationPreferenceData> { }

    public class PhoneData
    {
        public string Number { get; set; }
        public string PhoneType { get; set; }
    }

    public class PhoneDataCollection : Collection<PhoneData> { }
}

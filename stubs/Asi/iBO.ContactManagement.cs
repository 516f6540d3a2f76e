// Stand-in for the host program's contact business objects (namespace Asi.iBO.ContactManagement).
// Logging in by web login gives the host's server-side user context; paying dues is declined.
using System;

namespace Asi.iBO.ContactManagement
{
    /// <summary>The user the business objects act for.</summary>
    public class CContactUser
    {
        private CContactUser() { }

        /// <summary>The host's server-side user context for a web login (the host asks no password here).</summary>
        public static CContactUser LoginByWebLogin(string webLogin) => new CContactUser();
    }

    public class CContact
    {
        public CContact(CContactUser user, string id) { }

        /// <summary>The contact's subscriptions: none are held here.</summary>
        public CSubscription[] Subscriptions { get; } = new CSubscription[0];
    }

    public class CSubscription
    {
        public string ProductCode { get; set; }
        public string BilledContactId { get; set; }
        public decimal AmountPaid { get; set; }
        public DateTime PaidThruDate { get; set; }

        public static CError[] PayDues(DataServer dataServer, CContactUser user, CSubscription[] subscriptions, ref Financials.CPayment payment, Financials.CBatch batch) =>
            new[] { new CError("Payment declined.") };
    }

    public class CAddressBasic { }
}

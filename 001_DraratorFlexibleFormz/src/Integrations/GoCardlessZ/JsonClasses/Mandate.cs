/*
 * Shape of a mandate reply: Rootobject holds one Mandates object with its status, scheme,
 * reference and links to its bank account, creditor and customer.
 */
using System;

namespace Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses
{
    public class Mandate
    {
        public class Rootobject
        {
            public Mandates mandates { get; set; }
        }

        public class Mandates
        {
            public string id { get; set; }
            public DateTime created_at { get; set; }
            public string reference { get; set; }
            public string status { get; set; }
            public string scheme { get; set; }
            /// <summary>
            /// Nullable so a reply with no next possible charge date still reads; created_at has no
            /// such allowance.
            /// </summary>
            public DateTime? next_possible_charge_date { get; set; }
            public Metadata metadata { get; set; }
            public Links links { get; set; }
        }

        public class Metadata
        {
        }

        public class Links
        {
            public string customer_bank_account { get; set; }
            public string creditor { get; set; }
            public string customer { get; set; }
        }
    }
}

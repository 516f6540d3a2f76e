/*
 * Shape of a single customer bank account reply, holding the account under customer_bank_accounts
 * with its holder name, bank, currency, last digits and a link to its customer.
 */
using System;

namespace Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses
{
    public class GetSingleCustomerBankAccount
    {
        public class Rootobject
        {
            public Customer_Bank_Accounts customer_bank_accounts { get; set; }
        }

        public class Customer_Bank_Accounts
        {
            public string id { get; set; }
            public DateTime created_at { get; set; }
            public string account_number_ending { get; set; }
            public string account_holder_name { get; set; }
            public string country_code { get; set; }
            public string currency { get; set; }
            public string bank_name { get; set; }
            public Metadata metadata { get; set; }
            public bool enabled { get; set; }
            public Links links { get; set; }
        }

        /// <summary>
        /// Metadata has no members, so any keys the reply sends under metadata are not kept.
        /// </summary>
        public class Metadata
        {
        }

        public class Links
        {
            public string customer { get; set; }
        }
    }
}

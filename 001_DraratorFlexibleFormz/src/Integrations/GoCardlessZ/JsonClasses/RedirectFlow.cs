/*
 * Holds the request and reply shapes for a redirect flow in three steps marked by the inline
 * comments: creating the flow, confirming it, and updating the customer. CreateRequest and
 * ConfirmRequest both carry a session_token, and ConfirmResponse is the step that returns the
 * mandate, customer and bank account identifiers. Each nested class has its own Rootobject, so
 * code must qualify it with the outer class name.
 */
using System;

namespace Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses
{
    public class RedirectFlow
    {
        //Create Flow
        public class CreateRequest
        {
            public class Rootobject
            {
                public Redirect_Flows redirect_flows { get; set; }
            }

            public class Redirect_Flows
            {
                public string description { get; set; }
                public string session_token { get; set; }
                public string success_redirect_url { get; set; }
                public Prefilled_Customer prefilled_customer { get; set; }
            }

            /// <summary>
            /// Prefilled customer details go with the create request; each field is a string with
            /// no checks here, so format rules such as those for country_code are left to the
            /// caller.
            /// </summary>
            public class Prefilled_Customer
            {
                public string given_name { get; set; }
                public string family_name { get; set; }
                public string email { get; set; }
                public string address_line1 { get; set; }
                public string address_line2 { get; set; }
                public string address_line3 { get; set; }
                public string city { get; set; }
                public string country_code { get; set; }
                public string postal_code { get; set; }
                public string company_name { get; set; }
            }
        }

        public class CreateResponse
        {
            public class Rootobject
            {
                public Redirect_Flows redirect_flows { get; set; }
            }

            public class Redirect_Flows
            {
                public string id { get; set; }
                public string description { get; set; }
                public string session_token { get; set; }
                /// <summary>
                /// Scheme is object in this reply but string in ConfirmResponse, so here it can be
                /// null or any value type without failing the read.
                /// </summary>
                public object scheme { get; set; }
                public string success_redirect_url { get; set; }
                /// <summary>
                /// Redirect_url appears only in this reply, not in the confirm reply.
                /// </summary>
                public string redirect_url { get; set; }
                public DateTime created_at { get; set; }
                public Links links { get; set; }
            }

            public class Links
            {
                public string creditor { get; set; }
            }
        }

        //Confirm Flow
        public class ConfirmRequest
        {
            public class Rootobject
            {
                public Data data { get; set; }
            }

            /// <summary>
            /// The confirm body nests session_token under data, not under redirect_flows as the
            /// other redirect flow shapes do.
            /// </summary>
            public class Data
            {
                public string session_token { get; set; }
            }
        }

        public class ConfirmResponse
        {
            public class Rootobject
            {
                public Redirect_Flows redirect_flows { get; set; }
            }

            public class Redirect_Flows
            {
                public string id { get; set; }
                public string description { get; set; }
                public string session_token { get; set; }
                public string scheme { get; set; }
                public string success_redirect_url { get; set; }
                public DateTime created_at { get; set; }
                public Links links { get; set; }
            }

            /// <summary>
            /// Unlike Mandate.Links, these links include the mandate id itself alongside the
            /// customer and bank account ids.
            /// </summary>
            public class Links
            {
                public string creditor { get; set; }
                public string mandate { get; set; }
                public string customer { get; set; }
                public string customer_bank_account { get; set; }
            }
        }
        //Update Customer
        public class UpdateCustomer
        {
            public class Rootobject
            {
                public Customers customers { get; set; }
            }

            /// <summary>
            /// The update body sends only metadata, with iMisId as its one key.
            /// </summary>
            public class Customers
            {
                public Metadata metadata { get; set; }
            }

            public class Metadata
            {
                public string iMisId { get; set; }
            }
        }
    }
}

/*
 * Classes that JSON from a customer lookup is read into. Rootobject is the top level; its
 * customers property holds one Customers record, not an array, despite the plural name. Customers
 * carries the contact details and postal address, with created_at as the only typed field.
 */
using System;

namespace Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses
{
    /// <summary>
    /// The customer returned by GET /customers/:id, keyed under a single "customers" object.
    /// </summary>
    public class Customer
    {
        public class Rootobject
        {
            public Customers customers { get; set; }
        }

        public class Customers
        {
            public DateTime created_at { get; set; }
            public string email { get; set; }
            public string given_name { get; set; }
            public string family_name { get; set; }
            public string address_line1 { get; set; }
            public string address_line2 { get; set; }
            public string address_line3 { get; set; }
            public string city { get; set; }
            public string region { get; set; }
            public string postal_code { get; set; }
            public string country_code { get; set; }
            public string language { get; set; }
            /// <summary>
            /// Only Swedish and Danish identity numbers have fields, kept as text.
            /// </summary>
            public string swedish_identity_number { get; set; }
            public string danish_identity_number { get; set; }
        }
    }
}

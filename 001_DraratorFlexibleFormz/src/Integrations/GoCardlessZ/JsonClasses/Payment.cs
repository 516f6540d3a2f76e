/*
 * Groups the payment creation request and the payment reply as nested shapes. Both carry a seqn
 * metadata value and a mandate link, so a value sent in the request's metadata can be read from
 * the reply's. The request root is RootObject and the reply root is Rootobject, so code naming
 * them must match that casing.
 */
using System;

namespace Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses
{
    public class Payment
    {
        public class CreatePaymentRequest
        {
            public class RootObject
            {
                public Payments payments { get; set; }
            }

            public class Payments
            {
                public string charge_date { get; set; }
                /// <summary>
                /// Amount is an int here, unlike the string amount of the subscription requests.
                /// </summary>
                public int amount { get; set; }
                public string description { get; set; }
                public string currency { get; set; }
                public string reference { get; set; }
                public Metadata metadata { get; set; }
                public Links links { get; set; }
                public string app_fee { get; set; }
            }

            public class Metadata
            {
                public string seqn { get; set; }
            }


            public class Links
            {
                public string mandate { get; set; }
            }
        }

        public class Response
        {
            public class Rootobject
            {
                public Payments payments { get; set; }
            }

            public class Payments
            {
                public string id { get; set; }
                public DateTime? created_at { get; set; }
                /// <summary>
                /// Created_at and charge_date are nullable so a missing or null date still reads,
                /// and description is object so it takes a null or any value type.
                /// </summary>
                public DateTime? charge_date { get; set; }
                public int amount { get; set; }
                public object description { get; set; }
                public string currency { get; set; }
                public string status { get; set; }
                public string reference { get; set; }
                public Metadata metadata { get; set; }
                public int amount_refunded { get; set; }
                public Links links { get; set; }
            }

            public class Metadata
            {
                public string seqn { get; set; }
            }

            public class Links
            {
                public string mandate { get; set; }
                public string creditor { get; set; }
            }
        }
    }
}

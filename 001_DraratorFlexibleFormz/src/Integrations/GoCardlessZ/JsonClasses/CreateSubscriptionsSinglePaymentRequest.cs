/*
 * Variant of the subscription creation request with a fixed schedule: the caller sets amount,
 * currency, name, day, start date, mandate and productCode, and the class supplies the rest.
 */
namespace Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses
{
    public class CreateSubscriptionsSinglePaymentRequest
    {
        public class Rootobject
        {
            public Subscriptions subscriptions { get; set; }
        }

        public class Subscriptions
        {
            public string amount { get; set; }
            public string currency { get; set; }
            public string name { get; set; }
            /// <summary>
            /// Interval_unit and count have getters only, so every serialized request carries
            /// "yearly" and "1" and no caller can change them.
            /// </summary>
            public string interval_unit
            {
                get
                {
                    return "yearly";
                }
            }
            public string count
            {
                get
                {
                    return "1";
                }
            }
            public string day_of_month { get; set; }
            public string start_date { get; set; }
            public Metadata metadata { get; set; }
            public Links links { get; set; }
        }

        public class Metadata
        {
            public string productCode { get; set; }
        }

        public class Links
        {
            public string mandate { get; set; }
        }
    }
}

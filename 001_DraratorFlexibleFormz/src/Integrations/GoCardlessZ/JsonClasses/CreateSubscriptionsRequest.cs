/*
 * Shape of a subscription creation request: Rootobject wraps one Subscriptions object under the
 * subscriptions key, and the lower-case property names match the wire field names so they
 * serialize unchanged.
 */
namespace Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses
{
    public class CreateSubscriptionsRequest
    {
        public class Rootobject
        {
            public Subscriptions subscriptions { get; set; }
        }

        public class Subscriptions
        {
            /// <summary>
            /// Amount is a string here, while the subscription replies read it back as an int.
            /// </summary>
            public string amount { get; set; }
            public string currency { get; set; }
            public string name { get; set; }
            public string interval_unit { get; set; }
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

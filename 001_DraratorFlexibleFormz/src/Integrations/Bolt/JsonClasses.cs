/*
 * Plain property classes shaped like JSON payloads for the Bolt integration. Property names keep
 * snake_case so that they match JSON keys of the same spelling. Each list type carries count, next
 * and previous paging values alongside a results array of its items.
 */
using System;

namespace Drarator.FlexibleFormz.Integrations.Bolt
{
	public class JsonClasses
	{
		/// <summary>
		/// One page of personal allocations. Count, next and previous keep the paging values as
		/// sent, and results holds this page's allocations.
		/// </summary>
		public class PersonalAllocations
		{
			public class PersonalAllocation
			{
				public string identifier { get; set; }
				/// <summary>
				/// These dates are non-nullable, unlike TrainingItem's, so an unset value stays
				/// DateTime.MinValue rather than null.
				/// </summary>
				public DateTime created_on { get; set; }
				public DateTime last_modified_on { get; set; }
				public string trainee { get; set; }
				public string training_item { get; set; }
				public string training_item_type { get; set; }
				public string status { get; set; }
				/// <summary>
				/// These dates are nullable, so an allocation with no due, expiry or completion
				/// date keeps null instead of a default date.
				/// </summary>
				public DateTime? due_on { get; set; }
				public DateTime? expires_on { get; set; }
				public DateTime? completed_on { get; set; }
				public bool? suppress_trainee_notifications { get; set; }
			}

			public int count { get; set; }
			public string next { get; set; }
			public string previous { get; set; }
			public PersonalAllocation[] results { get; set; }

			public class Enrolment
			{
				public string identifier { get; set; }
				public string allocation { get; set; }
				/// <summary>
				/// The underscore is needed because event is a reserved word in C#, so this name
				/// differs from a plain event key.
				/// </summary>
				public string _event { get; set; }
			}
		}
		/// <summary>
		/// Unlike the other lists, the paging wrapper here is the nested Items class rather than
		/// the outer class itself.
		/// </summary>
		public class TrainingItems
		{
			public class Items
			{
				public int count { get; set; }
				public string next { get; set; }
				public string previous { get; set; }
				public TrainingItem[] results { get; set; }
			}
			
			public class TrainingItem
			{
				public string identifier { get; set; }
				public DateTime? created_on { get; set; }
				public DateTime? last_modified_on { get; set; }
				public string name { get; set; }
				public string folder { get; set; }
				public string status { get; set; }
				public string event_group { get; set; }
			}
		}

		public class Organisations
		{
			public class Organisation
			{
				public string identifier { get; set; }
				public string name { get; set; }
				public string parent { get; set; }
				/// <summary>
				/// Typed object, so any JSON value is kept without a fixed shape.
				/// </summary>
				public object brand { get; set; }
				public object role { get; set; }
				public string notes { get; set; }
				public string[] tags { get; set; }
			}

			public int count { get; set; }
			/// <summary>
			/// Next and previous are typed object here, while PersonalAllocations and Items type
			/// them as string.
			/// </summary>
			public object next { get; set; }
			public object previous { get; set; }
			public Organisation[] results { get; set; }
		}

		public class Users
		{
			public class User
			{
				public string identifier { get; set; }
				public DateTime? created_on { get; set; }
				public DateTime? last_modified_on { get; set; }
				public DateTime? activated_on { get; set; }
				public bool? is_active { get; set; }
				/// <summary>
				/// These three flags are strings, unlike is_active, so their values are kept as
				/// text rather than as bool.
				/// </summary>
				public string can_be_issued_training { get; set; }
				public string can_be_sent_notifications { get; set; }
				public string is_visible { get; set; }
				public string first_name { get; set; }
				public string last_name { get; set; }
				public string email { get; set; }
				public string mobile_number { get; set; }
				public string username { get; set; }
				public object organisational_unit { get; set; }
				public object photo { get; set; }
				public string user_type { get; set; }
				public string login_url { get; set; }
				public string activation_code { get; set; }
				public object[] allocations { get; set; }
				public object[] positions { get; set; }
				/// <summary>
				/// Holds the position and membertype values of the user.
				/// </summary>
				public Extra extra { get; set; }
			}

			public class Extra
			{
				public string position { get; set; }
				public string membertype { get; set; }
			}

			public int count { get; set; }
			public object next { get; set; }
			public object previous { get; set; }
			public User[] results { get; set; }
		}
	}
}

using System.Linq;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.ClientServices;
using Asi.Soa.Membership.DataContracts;

namespace Drarator.FlexibleFormz.Global
{
	public static class SharedFunctions
	{
		/// <summary>
		/// Returns the first Party whose PartyId equals id, or null if none matches. Result blocks
		/// until the query finishes.
		/// </summary>
		public static PartyData ContactByImisId(string id)
		{
			QueryData query = new QueryData("Party")
			{
				Criteria = new CriteriaDataCollection
				{
					CriteriaData.Equal("PartyId", id)
				}
			};

			var entityManager = new EntityManager("manager");
			//Execute the query and get the first result if there are any results
			var results = entityManager.Find(query).Result;
			return results.Count > 0 ? results[0] as PartyData : null;
		}

		/// <summary>
		/// Adds an Alternate ID of the given type to the contact if it has none of that type,
		/// or updates the existing ones of that type when updateIfAlreadyExists is set
		/// </summary>
		/// <param name="contact"></param>
		/// <param name="idName"></param>
		/// <param name="alternateId"></param>
		/// <param name="skipSave"></param>
		/// <param name="updateIfAlreadyExists"></param>
		/// <returns></returns>
		public static string ContactAddAlternateId(ref PartyData contact, string idName, string alternateId, bool skipSave = false, bool updateIfAlreadyExists = true)
		{
			// IdType is compared with string.Equals, so the match is case-sensitive. If
			// updateIfAlreadyExists is false and the type exists, nothing is changed or added.
			if (updateIfAlreadyExists && contact.AlternateIds.Where(aid => aid.IdType.Equals(idName)).Any())
				contact.AlternateIds.Where(aid => aid.IdType.Equals(idName)).ToList().ForEach(ai => ai.AlternateIdId = alternateId);
			if (!contact.AlternateIds.Where(aid => aid.IdType.Equals(idName)).Any())
				contact.AlternateIds.Add(new AlternateIdData(idName, alternateId));

			// The change stays on the in-memory contact only. An empty return then does not mean
			// it was stored.
			if (skipSave) return string.Empty;

			var result = new EntityManager("manager").Update(contact);
			// On failure the validation summary is returned and contact keeps the unsaved changes.
			if (!result.IsValid)
				return result.ValidationResults.Summary;

			contact = result.Entity;

			return string.Empty;
		}
	}
}

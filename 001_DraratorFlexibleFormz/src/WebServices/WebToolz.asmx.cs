using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.Services;
using Asi.Security.Utility;
using Drarator.FlexibleFormz.Global;
using Drarator.FlexibleFormz.WebToolzServices;
using Newtonsoft.Json;
using Telerik.Web.UI;

namespace Drarator.FlexibleFormz.WebServices
{
    /// <summary>
    /// Where the form's combo boxes and auto-complete boxes of a query load their items on demand. The items come by
    /// the route the part's own lists take (DataFromIqaQuery: services.asmx's ValuePairsFromIqaQuery), with the form's
    /// current values (ControlsValue); an item's text is the pair's value, its value the pair's key.
    /// </summary>
    [WebService(Namespace = "http://webtoolz.example/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class WebToolz : WebService
    {
        /// <summary>
        /// The combo box's items whose text holds the typed text (FilterString is "text|query"; the first request of the
        /// page, InitialLoad, does not filter): ItemsPerRequest of them after the NumberOfItems the box already has.
        /// </summary>
        [WebMethod]
        public RadComboBoxData BusinessComboBoxResults(object context)
        {
            var values = (IDictionary<string, object>)context;
            var text = true.Equals(values["InitialLoad"]) ? string.Empty : values["FilterString"].ToString().Split('|')[0];
            var items = ValuePairs(values, text, out var error);
            if (error != null)
                return new RadComboBoxData { Items = new RadComboBoxItemData[0], EndOfItems = true, Message = error };

            var offset = Convert.ToInt32(values["NumberOfItems"]);
            var itemsPerRequest = int.Parse(values["ItemsPerRequest"].ToString());
            var end = itemsPerRequest > 0 ? Math.Min(offset + itemsPerRequest, items.Count) : items.Count;
            return new RadComboBoxData
            {
                Items = items.Skip(offset).Take(end - offset).Select(p => new RadComboBoxItemData { Text = p.Value, Value = p.Key }).ToArray(),
                EndOfItems = end == items.Count,
                Message = items.Count == 0 ? "No matches" : $"Items 1-{end} of {items.Count}"
            };
        }

        /// <summary>The auto-complete box's items whose text holds the typed text (Text); the query's error fails the request.</summary>
        [WebMethod]
        public AutoCompleteBoxData AutoCompleteBoxResults(object context)
        {
            var values = (IDictionary<string, object>)context;
            var items = ValuePairs(values, values["Text"].ToString(), out var error);
            if (error != null) throw new InvalidOperationException(error);

            return new AutoCompleteBoxData { Items = items.Select(p => new AutoCompleteBoxItemData { Text = p.Value, Value = p.Key }).ToArray() };
        }

        /// <summary>The value pairs of the context's IqaQuery, as the part's lists get them, whose text holds the typed text; or the error that route reports.</summary>
        private List<ZenKeyValuePair> ValuePairs(IDictionary<string, object> context, string text, out string error)
        {
            var iqaQuery = context["IqaQuery"].ToString();
            error = null;
            try
            {
                using (var client = FlexibleFormzDisplay.WebToolzServicesClient())
                {
                    var result = client.ValuePairsFromIqaQuery(
                        iqaQuery,
                        Context.Request.QueryString.ToZenKeyValuePair(),
                        JsonConvert.DeserializeObject<Dictionary<string, string>>(context["ControlsValue"].ToString()).ToZenKeyValuePair(),
                        WebToolzServiceSecurity.GetRequiredSharedSecret(),
                        SecurityHelper.LoggedInImisId,
                        SecurityHelper.GetSelectedImisId(),
                        false
                        );

                    if (string.IsNullOrWhiteSpace(result.ErrorMessage))
                        return result.ValuePairs.Where(p => p.Value.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    error = result.ErrorMessage;
                }
            }
            catch (Exception e)
            {
                error = "Data from Iqa Query " + iqaQuery + "<br>Message: " + e.Message;
            }
            return new List<ZenKeyValuePair>();
        }
    }
}

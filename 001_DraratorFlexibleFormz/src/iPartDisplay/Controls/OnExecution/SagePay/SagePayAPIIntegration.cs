using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Drarator.FlexibleFormz.iPartDisplay.Controls.OnExecution.SagePay
{
    /// <summary>
    /// What the Opayo (Sage Pay) wrappers share: the transaction codes and the text form of a
    /// message.
    /// </summary>
    public static class SagePayAPIIntegration
    {
        /// <summary>
        /// A new VendorTxCode (at most 40 of the characters Opayo allows) that starts with the
        /// vendor, the selected contact's id and the member's id, and ends with the time and a random number so
        /// that each call gives a new code, e.g. "shop-101-no_mk482193-240131093000-4821".
        /// </summary>
        public static string GetNewVendorTxCode(string vendor, string imisId, string memberId)
        {
            var unique = "-" + DateTime.UtcNow.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "-" + new Random().Next(1000, 10000);
            var prefix = Regex.Replace(string.Join("-", vendor, imisId, memberId), "[^A-Za-z0-9{}._-]", string.Empty);
            return prefix.Substring(0, Math.Min(prefix.Length, 40 - unique.Length)) + unique;
        }

        /// <summary>
        /// The message's fields as a query string, Name=value&amp;..., taking the properties that
        /// messageType and the interfaces it extends declare.
        /// </summary>
        internal static string QueryString(object message, Type messageType)
        {
            return string.Join("&", messageType.GetInterfaces().Concat(new[] { messageType })
                                               .SelectMany(i => i.GetProperties())
                                               .Select(p => p.Name + "=" + HttpUtility.UrlEncode(Convert.ToString(p.GetValue(message, null), CultureInfo.InvariantCulture))));
        }
    }
}

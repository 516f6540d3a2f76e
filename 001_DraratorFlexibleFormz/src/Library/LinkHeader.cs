using System.Text.RegularExpressions;

namespace Drarator.Library
{
    /// <summary>
    /// Paging links read from an HTTP Link header (RFC 8288), e.g.
    /// &lt;https://host/items?page=2&gt;; rel="next", &lt;https://host/items?page=9&gt;; rel="last".
    /// </summary>
    public class LinkHeader
    {
        /// <summary>
        /// The URL of the next page, or null on the last page.
        /// </summary>
        public string NextLink { get; set; }

        public static LinkHeader LinksFromHeader(string linkHeader)
        {
            var links = new LinkHeader();
            foreach (Match link in Regex.Matches(linkHeader ?? string.Empty, "<([^>]*)>\\s*;\\s*rel=\"?([^\",;]*)\"?"))
            {
                if (link.Groups[2].Value.Trim().Equals("next", System.StringComparison.OrdinalIgnoreCase))
                    links.NextLink = link.Groups[1].Value;
            }

            return links;
        }
    }
}

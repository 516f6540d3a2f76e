using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Drarator.Library
{
    public static class StringExtensions
    {
        /// <summary>
        /// Drops the characters that XML 1.0 does not allow (control characters, lone surrogates,
        /// U+FFFE/U+FFFF), so the text can be parsed as XML. Valid surrogate pairs are kept.
        /// </summary>
        public static string ToValidXmlCharactersString(this string text)
        {
            var valid = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                if (XmlConvert.IsXmlChar(text[i]))
                    valid.Append(text[i]);
                else if (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], text[i]))
                    valid.Append(text[i]).Append(text[++i]);
            }

            return valid.ToString();
        }

        /// <summary>
        /// Every piece of text between an opening and the next closing marker, markers left out,
        /// in order: "a [[x]] b [[y]]".ExtractFromString("[[", "]]") gives "x", "y".
        /// </summary>
        public static List<string> ExtractFromString(this string text, string startString, string endString)
        {
            var pieces = new List<string>();
            var start = text.IndexOf(startString, StringComparison.Ordinal);
            while (start >= 0)
            {
                start += startString.Length;
                var end = text.IndexOf(endString, start, StringComparison.Ordinal);
                if (end < 0) break;
                pieces.Add(text.Substring(start, end - start));
                start = text.IndexOf(startString, end + endString.Length, StringComparison.Ordinal);
            }

            return pieces;
        }
    }
}

/*
 * Adds string helpers for concatenation, parsing, case-insensitive comparison, HTML encoding and
 * link resolution. GetAbsoluteUri normalizes escaping and resolves relative links against a base
 * URI, returning null where a link cannot be made into a URI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Utilities;

namespace TelroVo.SPChainGang.Core.ExtensionMethods
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this String source) { return String.IsNullOrEmpty(source); }

        public static string Append(this string source, string value)
        {
            return source + value;
        }

        /// <summary>
        /// Puts source first and then the values, so "a".Append("b", "c") gives "abc".
        /// </summary>
        public static string Append(this string source, params string[] values)
        {
            var concatArray = new string[values.Length + 1];

            concatArray.SetValue(source, 0);
            Array.Copy(values, 0, concatArray, 1, values.Length);

            return string.Concat(concatArray);
        }

        public static string AppendBefore(this string source, string value)
        {
            return value + source;
        }

        /// <summary>
        /// Copies the values first and puts source last, so "c".AppendBefore("a", "b") gives "abc".
        /// </summary>
        public static string AppendBefore(this string source, params string[] values)
        {
            var concatArray = new string[values.Length + 1];

            Array.Copy(values, concatArray, values.Length);
            concatArray.SetValue(source, concatArray.Length - 1);

            return string.Concat(concatArray);
        }

        /// <summary>
        /// int.Parse throws on null, non-numeric or out-of-range text.
        /// </summary>
        public static int ConvertToInt(this string source)
        {
            return int.Parse(source);
        }

        /// <summary>
        /// Ordinal and case-insensitive, so "ABC" equals "abc"; two null strings also compare
        /// equal.
        /// </summary>
        public static bool EqualsByContent(this string source, string compareTo) { return (string.Compare(source, compareTo, StringComparison.OrdinalIgnoreCase) == 0); }

        /// <summary>
        /// Null becomes the empty string instead of being passed to SPEncode.
        /// </summary>
        public static string HtmlEscaped(this string source)
        {
            return source == null ? string.Empty : SPEncode.HtmlEncode(source);
        }

        /// <summary>
        /// Returns Guid.Empty for null, empty or unparsable text, so callers cannot tell a bad
        /// value from the empty Guid.
        /// </summary>
        public static Guid ConvertToGuid(this string source)
        {
            if (!source.IsNullOrEmpty())
            {
                try
                {
                    return new Guid(source);
                }
                catch (ArgumentNullException)
                {

                }
                catch (FormatException)
                {

                }
                catch (OverflowException)
                {

                }
            }

            return Guid.Empty;
        }

        public static Uri GetAbsoluteUri(this string link, Uri baseUri)
        {
            if (link.IsNullOrEmpty()) return null;

            if (link.StartsWith("www."))
            {
                if (baseUri.Scheme == Uri.UriSchemeHttp || baseUri.Scheme == Uri.UriSchemeHttps)
                {
                    link = string.Format("{0}://{1}", baseUri.Scheme, link);
                }
            }

            // Unescaping and then escaping evens out mixed encoding, so "a%20b c" becomes "a b c"
            // and then "a%20b%20c".
            string sanitized = Uri.EscapeUriString(Uri.UnescapeDataString(link));
            string tocheck = sanitized;

            Uri uri;

            // The fragment is left out only for the well-formedness checks; the URI that is built
            // still keeps it.
            if (sanitized.Contains("#"))
            {
                // the link contains part after '#'
                tocheck = sanitized.Remove(sanitized.IndexOf("#"));
            }

            if (Uri.IsWellFormedUriString(tocheck, UriKind.Relative))
            {
                uri = new Uri(baseUri, sanitized);
            }
            else if (Uri.IsWellFormedUriString(tocheck, UriKind.Absolute))
            {
                uri = new Uri(sanitized);
            }
            else
            {
                return null;
            }

            return uri;
        }
    }
}

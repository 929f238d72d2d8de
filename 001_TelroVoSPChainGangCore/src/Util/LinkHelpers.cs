using System;
using System.IO;
using System.Text.RegularExpressions;

namespace TelroVo.SPChainGang.Core.Util
{
    /// <summary>
    /// Static helper methods for Link processing
    /// </summary>
    public static class LinkHelpers
    {
        /// <summary>
        /// Creates Uri for relative url. Works even if <paramref name="baseUrl"/> ends with slash
        /// </summary>
        /// <param name="baseUrl">base url</param>
        /// <param name="relativeUrl">url part</param>
        /// <returns>combination of urls</returns>
        public static Uri MakeUri(string baseUrl, string relativeUrl)
        {
            // Resolving through Uri handles relative paths with "..", and a relative URL starting
            // with "/" replaces the whole base path.
            return new Uri(new Uri(baseUrl), relativeUrl);// ensures correct path even if parent server relative url contains trailing '/'
        }

        /// <summary>
        /// Combines links but keeps the first part
        /// </summary>
        /// <param name="baseUrl">The base URL.</param>
        /// <param name="relativeUrl">The relative URL.</param>
        /// <returns>Combined url (first part is base url)</returns>
        public static string CombineLinks(string baseUrl, string relativeUrl)
        {
            return MakeUri(baseUrl, relativeUrl).ToString();
        }
		
		/// <summary>
        /// Strip invalid characters from path.
        /// </summary>
        /// <param name="input">Input string.</param>
        /// <returns>Input string with invalid path chars replaced by '_'</returns>
        public static string StripInvalidCharacters(string input)
        {
            // The regex is built on each call; Escape stops characters such as "\" or "]" from
            // breaking the character class.
            Regex containsABadCharacter = new Regex(
                string.Format("[{0}]", Regex.Escape(new string(Path.GetInvalidFileNameChars()))));
            // Example: "a:b?c" becomes "a_b_c".
            return containsABadCharacter.Replace(input, "_");
        }

        /// <summary>
        /// Ensures that the <paramref name="link"/> will be root web relative
        /// </summary>
        /// <param name="link"></param>
        /// <returns></returns>
        public static string MakeRooted(this string link)
        {
            // Example: "sites/a/" becomes "/sites/a"; only one trailing slash is removed, and a
            // bare "/" becomes an empty string.
            if (!link.StartsWith("/")) link = link.Insert(0, "/");
            if (link.EndsWith("/")) link = link.Remove(link.Length - 1);
            return link;
        }
    }
}

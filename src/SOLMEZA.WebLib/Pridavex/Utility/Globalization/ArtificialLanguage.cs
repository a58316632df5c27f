/*
 * Replaces selected ASCII letters one-for-one with accented look-alike characters so the text
 * stays readable. The constructor fills a fixed case-sensitive map, and Translate copies the input
 * character by character, substituting mapped letters and passing the rest through.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Pridavex.Utility.Globalization
{
    /// <summary>
    /// Translates characters into extended Latin characters for testing i18n
    /// </summary>
    public class ArtificialLanguage
    {
        /// <summary>
        /// Keys are single-character strings. Unlisted letters pass through unchanged: lowercase b,
        /// f, j, m, p, q, v, x and uppercase F, J, M, P, Q, V, X.
        /// </summary>
        private Dictionary<string, string> charMap;

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so each letter can appear only once in this
        /// list.
        /// </summary>
        public ArtificialLanguage()
        {
            charMap = new Dictionary<string, string>();
            charMap.Add("A", "Ą");
            charMap.Add("a", "ą");
            charMap.Add("B", "ß");
            charMap.Add("C", "Ĉ");
            charMap.Add("c", "ĉ");
            charMap.Add("D", "Đ");
            charMap.Add("d", "đ");
            charMap.Add("E", "Ę");
            charMap.Add("e", "ę");
            charMap.Add("G", "Ġ");
            charMap.Add("g", "ġ");
            charMap.Add("H", "Ħ");
            charMap.Add("h", "ħ");
            charMap.Add("I", "Ĩ");
            charMap.Add("i", "ĩ");
            charMap.Add("K", "Ķ");
            charMap.Add("k", "ķ");
            charMap.Add("L", "Ł");
            charMap.Add("l", "ł");
            charMap.Add("N", "Ŋ");
            charMap.Add("n", "ŋ");
            charMap.Add("O", "Ő");
            charMap.Add("o", "ő");
            charMap.Add("R", "Ř");
            charMap.Add("r", "ř");
            charMap.Add("S", "Ş");
            charMap.Add("s", "ş");
            charMap.Add("T", "Ŧ");
            charMap.Add("t", "ŧ");
            charMap.Add("U", "Ů");
            charMap.Add("u", "ů");
            charMap.Add("W", "Ŵ");
            charMap.Add("w", "ŵ");
            charMap.Add("Y", "Ŷ");
            charMap.Add("y", "ŷ");
            charMap.Add("Z", "Ž");
            charMap.Add("z", "ž");
        }

        /// <summary>
        /// Translates the specified string into doctored ASCII characters
        /// </summary>
        public string Translate(string value)
        {
            // Both null and empty input return an empty string.
            if (String.IsNullOrEmpty(value))
                return String.Empty;

            // Every mapped value is one character, so the output has the same length as the input.
            StringBuilder sb = new StringBuilder(value.Length);

            char[] chars = value.ToCharArray();
            foreach (char c in chars)
            {
                // The lookup is case-sensitive. For example, "Bob" becomes "ßőb" because lowercase
                // b has no entry.
                if (charMap.ContainsKey(c.ToString()))
                    sb.Append(charMap[c.ToString()]);
                else
                    sb.Append(c);
            }

            return sb.ToString();
        }
    }
}

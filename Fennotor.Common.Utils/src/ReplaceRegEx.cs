/*
 * Replacement rule that applies a regular expression, with ^ and $ matching at each line because
 * of Multiline.
 */
using System;
using System.Text.RegularExpressions;

namespace Fennotor.Common.Utils
{
    public class ReplaceRegEx : IReplaceExpression
    {
        public string Pattern { get; protected set; }
        public string ReplaceWith { get; protected set; }

        public ReplaceRegEx(string pattern, string replacewith)
        {
            this.Pattern = pattern;
            this.ReplaceWith = replacewith;
        }

        public string Replace(string input)
        {
            // The Regex is built anew on every call from the current Pattern.
            var regex = new Regex(Pattern, RegexOptions.Multiline);
            return regex.Replace(input, ReplaceWith);
        }
    }
}

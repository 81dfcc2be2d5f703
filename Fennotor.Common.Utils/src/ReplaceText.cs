/*
 * Replacement rule that replaces every literal occurrence of one string with another.
 */
using System;

namespace Fennotor.Common.Utils
{
    public class ReplaceText : IReplaceExpression
    {
        public string SearchFor { get; protected set; }
        public string ReplaceWith { get; protected set; }

        public ReplaceText(string searchfor, string replacewith)
        {
            this.SearchFor = searchfor;
            this.ReplaceWith = replacewith;
        }

        public string Replace(string input)
        {
            // string.Replace throws when SearchFor is empty.
            return input.Replace(SearchFor, ReplaceWith);
        }
    }
}

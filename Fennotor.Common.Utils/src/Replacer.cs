/*
 * Runs a string, or each line of a file, through an ordered list of rewrite steps, feeding each
 * step's output into the next.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Fennotor.Common.Utils
{
    public class Replacer
    {
        /// <summary>
        /// Applied in list order, so order matters; an empty list returns input unchanged.
        /// </summary>
        public List<IReplaceExpression> Expressions = new List<IReplaceExpression>();

        public string ReplaceString(string str)
        {
           
            string r = str;
            foreach (IReplaceExpression s in Expressions)
            {
                r = s.Replace(r);
            }
            return r;
        }

        public void ReplaceFile(string infile, string outfile)
        {
            // Both files are closed, and the output written so far flushed, even when an
            // expression throws.
            using (StreamReader r = new StreamReader(infile, Encoding.Default))
            using (StreamWriter s = new StreamWriter(outfile, false, Encoding.Default))
            {
                while (!r.EndOfStream)
                {
                    // ReadLine strips line endings and WriteLine appends the writer's own, so
                    // every output line ends with a newline.
                    s.WriteLine(ReplaceString(r.ReadLine()));
                }
            }
        }   

    }
}

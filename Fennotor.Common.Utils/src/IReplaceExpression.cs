/*
 * Defines one text rewrite step: a string goes in, its rewritten form comes out.
 */
namespace Fennotor.Common.Utils
{
    public interface IReplaceExpression
    {
        string Replace(string input);
    }
}

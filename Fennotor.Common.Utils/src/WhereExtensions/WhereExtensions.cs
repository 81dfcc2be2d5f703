/*
 * Extension-method forms of WhereUtils' predicate combinators, so predicates can be chained as
 * p.And(q).Or(r); null handling and parameter rewriting come from WhereUtils.
 */
using System;
using System.Linq.Expressions;

namespace Fennotor.Common.Utils.WhereExtensions
{
    public static class WhereExtensions
    {
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> expression, Expression<Func<T, bool>> andExpression)
        {
            return WhereUtils.And(expression, andExpression);
        }

        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> expression, Expression<Func<T, bool>> orExpression)
        {
            return WhereUtils.Or(expression, orExpression);
        }

        /// <summary>
        /// Example: c =&gt; c.Age &gt; 18 with o =&gt; o.Customer gives o =&gt; o.Customer.Age &gt;
        /// 18.
        /// </summary>
        public static Expression<Func<TTo, bool>> Transform<TFrom, TTo>(this Expression<Func<TFrom, bool>> expression, Expression<Func<TTo, TFrom>> transformExpression)
        {
            return WhereUtils.Transform(expression, transformExpression);
        }
    }
}

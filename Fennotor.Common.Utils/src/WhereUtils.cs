/*
 * Builds and combines predicate expression trees so they can be composed at run time. And and Or
 * join two lambdas into one by rewriting the second lambda's parameter to the first's, Transform
 * rewrites a predicate to take a different input type, and MakeBetween builds an inclusive range
 * test from optional bounds.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Fennotor.Common.Utils.ObjectExtensions;

namespace Fennotor.Common.Utils
{
    public static class WhereUtils
    {
        /// <summary>
        /// Neutral starting predicates: True for chains joined by And, False for chains joined by
        /// Or.
        /// </summary>
        public static Expression<Func<T, bool>> True<T>() { return x => true; }
        public static Expression<Func<T, bool>> False<T>() { return x => false; }

        /// <summary>
        /// Separately written lambdas have distinct parameter objects, so a body placed into
        /// another lambda must be rewritten to use that lambda's parameter or it cannot be
        /// compiled.
        /// </summary>
        private class ParameterRebinder : ExpressionVisitor
        {
            ParameterExpression OldParameter;
            ParameterExpression NewParameter;

            public ParameterRebinder(ParameterExpression oldParameter, ParameterExpression newParameter)
            {
                this.OldParameter = oldParameter;
                this.NewParameter = newParameter;
            }

            public static Expression Rebind(Expression expression, ParameterExpression oldParameter, ParameterExpression newParameter)
            {
                return new ParameterRebinder(oldParameter, newParameter).Visit(expression);
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                // Compares by reference, so only the exact old parameter object is replaced.
                if (node == OldParameter)
                {
                    return NewParameter;
                }

                return base.VisitParameter(node);
            }
        }

        private class ExpressionRebinder : ExpressionVisitor
        {
            Expression OldExpression;
            Expression NewExpression;

            public ExpressionRebinder(Expression oldExpression, Expression newExpression)
            {
                this.OldExpression = oldExpression;
                this.NewExpression = newExpression;
            }

            public static Expression Rebind(Expression expression, Expression oldExpression, Expression newExpression)
            {
                return new ExpressionRebinder(oldExpression, newExpression).Visit(expression);
            }

            public override Expression Visit(Expression node)
            {
                // Replaces any node that is the same object as the old expression, together with
                // its whole subtree.
                if (node == OldExpression)
                {
                    return NewExpression;
                }

                return base.Visit(node);
            }
        }

        public static Expression<Func<T, bool>> And<T>(Expression<Func<T, bool>> expr1, Expression<Func<T, bool>> expr2)
        {
            // A null side counts as absent, so a chain can start from null; both null gives null.
            if (expr1 == null && expr2 == null)
            {
                return null;
            }
            else if (expr1 == null)
            {
                return expr2;
            }
            else if (expr2 == null)
            {
                return expr1;
            }
            var rightExpr = ParameterRebinder.Rebind(expr2.Body, expr2.Parameters[0], expr1.Parameters[0]);

            // Example: x => x.A > 1 and y => y.B < 5 give x => x.A > 1 && x.B < 5, where the right
            // side is evaluated only when the left is true.
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(expr1.Body, rightExpr), expr1.Parameters);
        }

        public static Expression<Func<T, bool>> Or<T>(Expression<Func<T, bool>> expr1, Expression<Func<T, bool>> expr2)
        {
            if (expr1 == null && expr2 == null)
            {
                return null;
            }
            else if (expr1 == null)
            {
                return expr2;
            }
            else if (expr2 == null)
            {
                return expr1;
            }
            var rightExpr = ParameterRebinder.Rebind(expr2.Body, expr2.Parameters[0], expr1.Parameters[0]);

            // OrElse evaluates the right side only when the left is false.
            return Expression.Lambda<Func<T, bool>>(Expression.OrElse(expr1.Body, rightExpr), expr1.Parameters);
        }

        public static Expression<Func<TTo, bool>> Transform<TFrom, TTo>(Expression<Func<TFrom, bool>> expr, Expression<Func<TTo, TFrom>> transformExpression)
        {
            // Puts the body of transformExpression in place of the predicate's parameter, so the
            // result takes TTo as input.
            var rightExpr = ExpressionRebinder.Rebind(expr.Body, expr.Parameters[0], transformExpression.Body);
            return Expression.Lambda<Func<TTo, bool>>(rightExpr, transformExpression.Parameters[0]);
        }
        
        public static Expression<Func<T, bool>> MakeBetween<T, TValue>(Expression<Func<T, TValue>> valueGetter, object from, object to)
        {
            Expression fromConstant = null;
            Expression toConstant = null;
            try
            {
                // A bound that is null or fails with FormatException is left out; other conversion
                // errors still propagate.
                fromConstant = from == null ? null : Expression.Constant(from.To<TValue>(), typeof(TValue));
            }
            catch (FormatException)
            {
            }
            try
            {
                toConstant = to == null ? null : Expression.Constant(to.To<TValue>(), typeof(TValue));
            }
            catch (FormatException)
            {
            }

            Expression body=null;

            // Both bounds are inclusive. Example: with x => x.Price, from "10" and no to, the
            // result is x => x.Price >= 10.
            if (fromConstant != null)
            {
                var exp = Expression.GreaterThanOrEqual(valueGetter.Body, fromConstant);
                if (body == null) body = exp;
                else body = Expression.AndAlso(body, exp);
            }
            if (toConstant != null)
            {
                var exp = Expression.LessThanOrEqual(valueGetter.Body, toConstant);
                if (body == null) body = exp;
                else body = Expression.AndAlso(body, exp);
            }

            // With neither bound usable there is no filter, and null is returned.
            if (body == null) return null;

            return Expression.Lambda<Func<T, bool>>(body, valueGetter.Parameters[0]);
        }

    }
}

/*
 * Builds LINQ expression trees that apply Take with a count parsed from the query text. The count
 * is applied through Queryable to QueryableExpressionTree or a supplied sequence, or through
 * Enumerable to an in-memory instance.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
    [System.Diagnostics.DebuggerDisplay("{ToFullString()}")]
    public class TakeCollectionMethod : CollectionMethod
    {
        /// <summary>
        /// Rejects a null element type and blank text. Whether the text is a valid integer is only
        /// checked when an expression is produced.
        /// </summary>
        internal TakeCollectionMethod(Expression queryableExpressionTree, Type collectionType, string innerQuery)
        {
            if (collectionType == null)
                throw new ArgumentNullException(nameof(collectionType));

            if (string.IsNullOrWhiteSpace(innerQuery))
                throw new ArgumentNullException(nameof(innerQuery));
            QueryableExpressionTree = queryableExpressionTree;
            CollectionType = collectionType;
            InnerQuery = innerQuery;
            ParameterExpression = Expression.Parameter(collectionType, "");
        }

        internal TakeCollectionMethod(ParameterExpression parameterExpression, string
            innerQuery, Expression queryableExpressionTree, Type collectionType)
        {
            if (parameterExpression == null)
                throw new ArgumentNullException(nameof(parameterExpression));
            if (string.IsNullOrWhiteSpace(innerQuery))
                throw new ArgumentNullException(nameof(innerQuery));

            QueryableExpressionTree = queryableExpressionTree;
            CollectionType = collectionType;
            ParameterExpression = parameterExpression;
            // The element type is taken from the supplied parameter's type.
            CollectionType = ParameterExpression.Type;
            InnerQuery = innerQuery;
        }

        public override string Anchor => "take";

        internal override CollectionMethodResult Result => CollectionMethodResult.Collection;

        /// <summary>
        /// Take has no predicate, so there is no lambda to return.
        /// </summary>
        public override LambdaExpression ProduceEnumerableLambdaExpression()
        {
            throw new NotSupportedException();
        }

        public static Expression ProduceQueryableExpression(Expression queryableExpressionTree, Type collectionType, string innerQuery)
        {
            var method = new TakeCollectionMethod(queryableExpressionTree, collectionType, innerQuery);
            return method.ProduceQueryableExpression();
        }

        public override Expression ProduceQueryableExpression()
        {
            // int.Parse uses the current culture. It throws FormatException for text such as "abc"
            // and OverflowException past int.MaxValue. "5" becomes Take(5), and a negative count
            // yields an empty sequence.
            var val = Expression.Constant(int.Parse(InnerQuery), typeof(int));

            return Expression.Call(typeof(Queryable), "Take", new Type[] { CollectionType },
                QueryableExpressionTree, val);
        }

        public override Expression ProduceQueryableExpressionUsing(Expression expression)
        {
            var val = Expression.Constant(int.Parse(InnerQuery), typeof(int));

            // The element type is the supplied expression's single generic argument, e.g.
            // IQueryable<Order> gives Order, independent of CollectionType.
            return Expression.Call(typeof(Queryable), "Take", new Type[]
                        { expression.Type.GetGenericArguments().Single() },
                        expression, val);
        }

        public override Expression ProduceQueryableExpressionUsingInstance(Expression expression)
        {
            var val = Expression.Constant(int.Parse(InnerQuery), typeof(int));

            // Enumerable.Take lets the call run inside another expression tree over an in-memory
            // property value.
            return Expression.Call(typeof(Enumerable), "Take", new Type[] { CollectionType },
                expression, val);
        }
    }
}

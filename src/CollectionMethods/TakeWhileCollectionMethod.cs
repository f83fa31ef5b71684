/*
 * Builds LINQ expression trees that apply TakeWhile, keeping leading elements while a predicate
 * parsed from query text holds. Blank text takes the predicate from InnerObjectMethod. Text
 * starting with '#' or '(' goes to ObjectMethodEvaluator. Any other text names a collection
 * property and a nested method that CollectionMethodParser builds over it. Queryable variants
 * quote the predicate for an IQueryable source, and the instance variant passes it unquoted to
 * Enumerable.TakeWhile for use inside another lambda.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
    [System.Diagnostics.DebuggerDisplay("{ToFullString()}")]
    public class TakeWhileCollectionMethod : CollectionMethod
    {
        public override string Anchor => "takewhile";

        /// <summary>
        /// Requires an element type and non-blank text, and creates an unnamed parameter of that
        /// element type for the predicate. queryableExpressionTree is not checked; here only
        /// ProduceQueryableExpression() uses it.
        /// </summary>
        internal TakeWhileCollectionMethod(Expression queryableExpressionTree, Type collectionType, string innerQuery)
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

        /// <summary>
        /// Reuses a caller-supplied parameter so the predicate binds to a parameter the caller
        /// already holds.
        /// </summary>
        internal TakeWhileCollectionMethod(ParameterExpression parameterExpression, string
            innerQuery, Expression queryableExpressionTree, Type collectionType)
        {
            if (parameterExpression == null)
                throw new ArgumentNullException(nameof(parameterExpression));
            if (string.IsNullOrWhiteSpace(innerQuery))
                throw new ArgumentNullException(nameof(innerQuery));

            QueryableExpressionTree = queryableExpressionTree;
            CollectionType = collectionType;
            ParameterExpression = parameterExpression;
            // CollectionType follows the parameter's type, so TakeWhile's generic argument matches
            // lambdas built over ParameterExpression.
            CollectionType = ParameterExpression.Type;
            InnerQuery = innerQuery;
        }

        /// <summary>
        /// TakeWhile returns a subsequence of the same element type, hence a collection result.
        /// </summary>
        internal override CollectionMethodResult Result => CollectionMethodResult.Collection;

        /// <summary>
        /// Builds an instance and produces its queryable expression in one step; the constructor's
        /// argument checks still apply.
        /// </summary>
        public static Expression ProduceQueryableExpression(Expression queryableExpressionTree, Type collectionType, string innerQuery)
        {
            var method = new TakeWhileCollectionMethod(queryableExpressionTree, collectionType, innerQuery);
            return method.ProduceQueryableExpression();
        }

        /// <summary>
        /// Gives the bare predicate lambda without wrapping it in a TakeWhile call.
        /// </summary>
        public override LambdaExpression ProduceEnumerableLambdaExpression()
        {
            if (string.IsNullOrWhiteSpace(InnerQuery))
                return InnerObjectMethod.ProduceLambda();

            var objMethodEval = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
            var lambda = objMethodEval.ProduceLambda();
            return lambda;
        }

        public override Expression ProduceQueryableExpression()
        {
            if (string.IsNullOrWhiteSpace(InnerQuery))
            {
                var lambda = InnerObjectMethod.ProduceLambda();

                // Queryable.TakeWhile expects an Expression<Func<...>>, so the lambda is quoted;
                // its delegate type selects the matching overload.
                return Expression.Call(typeof(Queryable), "TakeWhile", new Type[] { CollectionType },
                    QueryableExpressionTree, Expression.Quote(lambda));
            }
            else
            {
                // A leading '#' or '(' marks a predicate on the element itself, evaluated whole by
                // ObjectMethodEvaluator.
                if (InnerQuery[0] == '#' || InnerQuery[0] == '(')
                {
                    var objMethodEval = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
                    var lambda = objMethodEval.ProduceLambda();

                    return Expression.Call(typeof(Queryable), "TakeWhile", new Type[] { CollectionType },
                        QueryableExpressionTree, Expression.Quote(lambda));
                }
                else
                {
                    // The property name is everything before the first dot; "Tags.xyz" gives
                    // "Tags".
                    var propName = string.Join("", InnerQuery.TakeWhile(x => x != '.'));
                    // Lookup is by exact, case-sensitive public name; a missing property raises
                    // ArgumentException.
                    var property = CollectionType.GetProperty(propName);

                    if (property == null)
                        throw new ArgumentException("Specified property not found.");

                    var prop = Expression.MakeMemberAccess(ParameterExpression, property);

                    // Drops the name and one dot, so "Tags.xyz" leaves "xyz"; text without a dot
                    // leaves an empty remainder.
                    var restInnerQuery = string.Join("", InnerQuery.Skip(propName.Length + 1));

                    // Requires a property type with exactly one generic argument, e.g.
                    // List<string> gives string; otherwise Single throws
                    // InvalidOperationException.
                    var param1 = Expression.Parameter(property.PropertyType.GenericTypeArguments.Single(), "");

                    // Parses the remainder as a collection method sourced from the property
                    // access, with param1 as its element parameter.
                    var propertyMethodEval = CollectionMethodParser.Parse(param1, restInnerQuery, prop,
                        property.PropertyType.GenericTypeArguments.Single());

                    // Enumerable form is used because this call sits inside the outer predicate
                    // and runs over the property's in-memory value.
                    var expr = propertyMethodEval.ProduceQueryableExpressionUsingInstance(prop);

                    // Wraps the nested call as the predicate body; TakeWhile binds below only if
                    // that body is bool-typed.
                    var lambda2 = Expression.Lambda(expr, ParameterExpression);

                    return Expression.Call(typeof(Queryable), "TakeWhile", new Type[] { CollectionType },
                        QueryableExpressionTree, Expression.Quote(lambda2));
                }
            }
        }

        /// <summary>
        /// Applies TakeWhile to a supplied sequence, deriving the element type from its single
        /// generic argument, e.g. IQueryable&lt;Order&gt; gives Order.
        /// </summary>
        public override Expression ProduceQueryableExpressionUsing(Expression expression)
        {
            if (string.IsNullOrWhiteSpace(InnerQuery))
            {
                var lambda = InnerObjectMethod.ProduceLambda();

                return Expression.Call(typeof(Queryable), "TakeWhile", new Type[]
                        { expression.Type.GetGenericArguments().Single() },
                        expression, Expression.Quote(lambda));
            }
            else
            {
                if (InnerQuery[0] == '#' || InnerQuery[0] == '(')
                {
                    // Builds its own parameter of the expression's element type, so CollectionType
                    // need not match in this branch.
                    var param = Expression.Parameter(expression.Type.GetGenericArguments().Single(), "");
                    var objMethodEval = new ObjectMethodEvaluator(param, InnerQuery);
                    var lambda = objMethodEval.ProduceLambda();

                    return Expression.Call(typeof(Queryable), "TakeWhile", new Type[] { param.Type },
                        expression, Expression.Quote(lambda));
                }
                else
                {
                    var propName = string.Join("", InnerQuery.TakeWhile(x => x != '.'));
                    // This branch resolves against CollectionType and ParameterExpression, so it
                    // requires the expression's element type to equal CollectionType.
                    var property = CollectionType.GetProperty(propName);

                    if (property == null)
                        throw new ArgumentException("Specified property not found.");

                    var prop = Expression.MakeMemberAccess(ParameterExpression, property);

                    var restInnerQuery = string.Join("", InnerQuery.Skip(propName.Length + 1));

                    var param1 = Expression.Parameter(property.PropertyType.GenericTypeArguments.Single(), "");

                    var propertyMethodEval = CollectionMethodParser.Parse(param1, restInnerQuery, prop,
                        property.PropertyType.GenericTypeArguments.Single());

                    var expr = propertyMethodEval.ProduceQueryableExpressionUsingInstance(prop);

                    var lambda2 = Expression.Lambda(expr, ParameterExpression);

                    return Expression.Call(typeof(Queryable), "TakeWhile", new Type[] { CollectionType },
                        expression, Expression.Quote(lambda2));
                }
            }
        }

        /// <summary>
        /// Produces Enumerable.TakeWhile with a plain delegate-typed lambda, suitable for nesting
        /// inside another expression tree such as a property predicate.
        /// </summary>
        public override Expression ProduceQueryableExpressionUsingInstance(Expression expression)
        {
            if (string.IsNullOrWhiteSpace(InnerQuery))
            {
                var lambda = InnerObjectMethod.ProduceLambda();

                return Expression.Call(typeof(Enumerable), "TakeWhile", new Type[] { CollectionType },
                    expression, lambda);
            }
            else
            {
                // All non-blank text is evaluated by ObjectMethodEvaluator here, without the
                // property-path handling of the queryable variants.
                var objMethodEval = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
                var lambda = objMethodEval.ProduceLambda();

                return Expression.Call(typeof(Enumerable), "TakeWhile", new Type[] { CollectionType },
                    expression, lambda);
            }
        }
    }
}

/*
 * Builds LINQ expression trees that apply SkipWhile to a sequence, deriving the predicate from
 * query text. The predicate has three possible sources. If the text is blank, it comes from
 * InnerObjectMethod. If the text starts with '#' or '(', an ObjectMethodEvaluator builds it.
 * Otherwise CollectionMethodParser parses a nested collection method against the property named
 * before the first dot. The queryable variants pass the quoted predicate to Queryable.SkipWhile
 * over QueryableExpressionTree or a supplied expression, while the instance variant calls
 * Enumerable.SkipWhile so it can sit inside another lambda.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
    [System.Diagnostics.DebuggerDisplay("{ToFullString()}")]
    public class SkipWhileCollectionMethod : CollectionMethod
    {
        public override string Anchor => "skipwhile";

        /// <summary>
        /// Rejects a null element type and blank query text, then creates an unnamed lambda
        /// parameter of the element type. queryableExpressionTree is stored without a check; in
        /// this class only ProduceQueryableExpression() reads it.
        /// </summary>
        internal SkipWhileCollectionMethod(Expression queryableExpressionTree, Type collectionType, string innerQuery)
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
        /// Takes a lambda parameter from the caller instead of creating one, so any predicate built
        /// later binds to that parameter.
        /// </summary>
        internal SkipWhileCollectionMethod(ParameterExpression parameterExpression, string
            innerQuery, Expression queryableExpressionTree, Type collectionType)
        {
            if (parameterExpression == null)
                throw new ArgumentNullException(nameof(parameterExpression));
            if (string.IsNullOrWhiteSpace(innerQuery))
                throw new ArgumentNullException(nameof(innerQuery));

            QueryableExpressionTree = queryableExpressionTree;
            CollectionType = collectionType;
            ParameterExpression = parameterExpression;
            // The element type is taken from the parameter, keeping SkipWhile's generic argument
            // consistent with lambdas built over ParameterExpression.
            CollectionType = ParameterExpression.Type;
            InnerQuery = innerQuery;
        }

        /// <summary>
        /// SkipWhile yields elements of the same type it receives, so the result kind is a
        /// collection.
        /// </summary>
        internal override CollectionMethodResult Result => CollectionMethodResult.Collection;

        /// <summary>
        /// Builds an instance with the first constructor and runs ProduceQueryableExpression, so
        /// the same null and blank checks apply.
        /// </summary>
        public static Expression ProduceQueryableExpression(Expression queryableExpressionTree, Type collectionType, string innerQuery)
        {
            var method = new SkipWhileCollectionMethod(queryableExpressionTree, collectionType, innerQuery);
            return method.ProduceQueryableExpression();
        }

        /// <summary>
        /// Returns only the predicate over one element, with no SkipWhile call around it.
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

                // Expression.Quote makes the lambda an Expression<Func<...>> value, which
                // Queryable.SkipWhile takes; the lambda's delegate type decides which SkipWhile
                // overload matches.
                return Expression.Call(typeof(Queryable), "SkipWhile", new Type[] { CollectionType },
                    QueryableExpressionTree, Expression.Quote(lambda));
            }
            else
            {
                // Text starting with '#' or '(' is handed whole to ObjectMethodEvaluator as a
                // predicate over the element itself.
                if (InnerQuery[0] == '#' || InnerQuery[0] == '(')
                {
                    var objMethodEval = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
                    var lambda = objMethodEval.ProduceLambda();

                    return Expression.Call(typeof(Queryable), "SkipWhile", new Type[] { CollectionType },
                        QueryableExpressionTree, Expression.Quote(lambda));
                }
                else
                {
                    // Otherwise the text is read as a property path: for "Tags.xyz", propName is
                    // "Tags", the characters up to the first dot.
                    var propName = string.Join("", InnerQuery.TakeWhile(x => x != '.'));
                    // GetProperty(string) finds a public property by exact, case-sensitive name; a
                    // miss throws ArgumentException below.
                    var property = CollectionType.GetProperty(propName);

                    if (property == null)
                        throw new ArgumentException("Specified property not found.");

                    var prop = Expression.MakeMemberAccess(ParameterExpression, property);

                    // Skips the name plus its dot, so "Tags.xyz" leaves "xyz"; with no dot the
                    // remainder is empty.
                    var restInnerQuery = string.Join("", InnerQuery.Skip(propName.Length + 1));

                    // The property type must have exactly one generic argument, e.g. List<string>
                    // gives string; Single throws InvalidOperationException for a non-generic or
                    // multi-argument type.
                    var param1 = Expression.Parameter(property.PropertyType.GenericTypeArguments.Single(), "");

                    // The remainder is parsed as a collection method whose source is the property
                    // access and whose element parameter is param1.
                    var propertyMethodEval = CollectionMethodParser.Parse(param1, restInnerQuery, prop,
                        property.PropertyType.GenericTypeArguments.Single());

                    // The nested method is applied through Enumerable to the property value,
                    // because it runs inside the outer predicate, not against the query source.
                    var expr = propertyMethodEval.ProduceQueryableExpressionUsingInstance(prop);

                    // The nested call becomes the predicate body; Expression.Call below finds a
                    // SkipWhile overload only if this body is bool-typed.
                    var lambda2 = Expression.Lambda(expr, ParameterExpression);

                    return Expression.Call(typeof(Queryable), "SkipWhile", new Type[] { CollectionType },
                        QueryableExpressionTree, Expression.Quote(lambda2));
                }
            }
        }

        /// <summary>
        /// Applies SkipWhile to a given sequence expression instead of QueryableExpressionTree. The
        /// element type is that expression's single generic argument, e.g. IQueryable&lt;Order&gt;
        /// gives Order.
        /// </summary>
        public override Expression ProduceQueryableExpressionUsing(Expression expression)
        {
            if (string.IsNullOrWhiteSpace(InnerQuery))
            {
                var lambda = InnerObjectMethod.ProduceLambda();

                return Expression.Call(typeof(Queryable), "SkipWhile", new Type[]
                        { expression.Type.GetGenericArguments().Single() },
                        expression, Expression.Quote(lambda));
            }
            else
            {
                if (InnerQuery[0] == '#' || InnerQuery[0] == '(')
                {
                    // A fresh parameter of the expression's element type is used, so this branch
                    // does not depend on CollectionType matching the expression.
                    var param = Expression.Parameter(expression.Type.GetGenericArguments().Single(), "");
                    var objMethodEval = new ObjectMethodEvaluator(param, InnerQuery);
                    var lambda = objMethodEval.ProduceLambda();

                    return Expression.Call(typeof(Queryable), "SkipWhile", new Type[] { param.Type },
                        expression, Expression.Quote(lambda));
                }
                else
                {
                    var propName = string.Join("", InnerQuery.TakeWhile(x => x != '.'));
                    // The property branch still resolves against CollectionType and
                    // ParameterExpression, so the expression's element type must equal
                    // CollectionType for the call to bind.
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

                    return Expression.Call(typeof(Queryable), "SkipWhile", new Type[] { CollectionType },
                        expression, Expression.Quote(lambda2));
                }
            }
        }

        /// <summary>
        /// Uses Enumerable.SkipWhile with an unquoted lambda because Enumerable takes a delegate.
        /// That lets the call be embedded in another expression tree, as the property branches do
        /// with their nested method.
        /// </summary>
        public override Expression ProduceQueryableExpressionUsingInstance(Expression expression)
        {
            if (string.IsNullOrWhiteSpace(InnerQuery))
            {
                var lambda = InnerObjectMethod.ProduceLambda();

                return Expression.Call(typeof(Enumerable), "SkipWhile", new Type[] { CollectionType },
                    expression, lambda);
            }
            else
            {
                // Any non-blank text goes to ObjectMethodEvaluator here; there is no property-path
                // branch as in the queryable variants.
                var objMethodEval = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
                var lambda = objMethodEval.ProduceLambda();

                return Expression.Call(typeof(Enumerable), "SkipWhile", new Type[] { CollectionType },
                    expression, lambda);
            }
        }
    }
}

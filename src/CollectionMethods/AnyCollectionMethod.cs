/*
 * Builds LINQ expression trees that call Any over a collection, taking the predicate from one of
 * three sources. When the inner query text is blank it uses the prebuilt InnerObjectMethod lambda,
 * or no predicate at all. When the text starts with '#' or '(' it uses ObjectMethodEvaluator.
 * Otherwise it treats the text as a property path that CollectionMethodParser turns into a nested
 * collection method. The queryable producers quote the predicate and target Queryable.Any, while
 * the instance producer passes a plain lambda to Enumerable.Any. Both constructors fix
 * CollectionType and ParameterExpression before any producer runs.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
    /// <summary>
    /// The debugger shows the method in query form through the base ToFullString, e.g. InnerQuery
    /// "abc" appears as "$any[abc]".
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{ToFullString()}")]
    public class AnyCollectionMethod : CollectionMethod
    {
            /// <summary>
            /// Creates a fresh unnamed parameter of collectionType, which becomes the input of
            /// filters built from InnerQuery. A null collectionType is rejected because the
            /// parameter and the generic Any calls depend on it; queryableExpressionTree and
            /// innerQuery are not checked.
            /// </summary>
            internal AnyCollectionMethod(Expression queryableExpressionTree, Type collectionType, string innerQuery)
            {
                if (collectionType == null)
                    throw new ArgumentNullException("collectionType");

                QueryableExpressionTree = queryableExpressionTree;
                CollectionType = collectionType;
                InnerQuery = innerQuery;
                ParameterExpression = Expression.Parameter(collectionType, "");
            }

            /// <summary>
            /// Used when a caller already owns the parameter, so a nested filter shares it with its
            /// parent. CollectionType ends up as the parameter's type whatever collectionType was
            /// passed; e.g. a parameter of type Order gives CollectionType Order.
            /// </summary>
            internal AnyCollectionMethod(ParameterExpression parameterExpression, string innerQuery, Expression queryableExpressionTree, Type collectionType)
            {
                if (parameterExpression == null)
                    throw new ArgumentNullException("parameterExpression");

                QueryableExpressionTree = queryableExpressionTree;
                CollectionType = collectionType;
                ParameterExpression = parameterExpression;
                CollectionType = ParameterExpression.Type;
                InnerQuery = innerQuery;
            }

            public override string Anchor
            {
                get
                {
                    return "any";
                }
            }

            /// <summary>
            /// Any yields a single bool rather than a sequence, so it reports Object, unlike
            /// Distinct, which reports Collection.
            /// </summary>
            internal override CollectionMethodResult Result
            {
                get { return CollectionMethodResult.Object; }
            }

            /// <summary>
            /// Builds a throwaway instance with a fresh parameter and returns its Queryable.Any
            /// call over queryableExpressionTree.
            /// </summary>
            public static Expression ProduceQueryableExpression(Expression queryableExpressionTree, Type collectionType, string innerQuery)
            {
                var collectionMethod = new AnyCollectionMethod(queryableExpressionTree, collectionType, innerQuery);
                return collectionMethod.ProduceQueryableExpression();
            }

            /// <summary>
            /// Returns only the predicate lambda, with no Any call around it. When InnerQuery is
            /// blank this is the InnerObjectMethod lambda; otherwise it is the lambda evaluated
            /// from InnerQuery against ParameterExpression.
            /// </summary>
            public override LambdaExpression ProduceEnumerableLambdaExpression()
            {
                if (String.IsNullOrWhiteSpace(InnerQuery))
                {
                    var ex = InnerObjectMethod.ProduceLambda();
                    return ex;
                }

                var evaluator = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
                return evaluator.ProduceLambda();
            }

            /// <summary>
            /// Blank InnerQuery with no InnerObjectMethod gives parameterless Any, which is true
            /// when the sequence has an element. Blank text with InnerObjectMethod, or text
            /// starting with '#' or '(', gives Any with a quoted predicate. Any other text is
            /// treated as a property path into a nested collection.
            /// </summary>
            public override Expression ProduceQueryableExpression()
            {
                if (String.IsNullOrWhiteSpace(InnerQuery))
                {
                    if (InnerObjectMethod == null)
                        return Expression.Call(typeof(Queryable), "Any", new[] { CollectionType }, QueryableExpressionTree);

                    var ex = InnerObjectMethod.ProduceLambda();
                    return Expression.Call(typeof(Queryable), "Any", new[] { CollectionType }, QueryableExpressionTree, Expression.Quote(ex));
                }

                // A non-blank string has at least one character, so index 0 exists. The
                // evaluator's lambda is quoted because Queryable.Any takes an expression tree of
                // Func<T,bool>, not a delegate.
                if (InnerQuery[0] == '#' || InnerQuery[0] == '(')
                {
                    var evaluator = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
                    var lambda = evaluator.ProduceLambda();

                    return Expression.Call(typeof(Queryable), "Any", new[] { CollectionType }, QueryableExpressionTree, Expression.Quote(lambda));
                }

                // The text before the first '.' names a public property of the element type; e.g.
                // "Lines.rest" gives "Lines". Text without a dot is used whole as the name, and an
                // unknown name throws ArgumentException.
                var propertyName = String.Concat(InnerQuery.TakeWhile(x => x != '.'));
                var property = CollectionType.GetProperty(propertyName);
                if (property == null)
                    throw new ArgumentException("Specified property not found.");

                var propertyMemberExpression = Expression.MakeMemberAccess(ParameterExpression, property);

                // Skipping the name length plus one drops the dot: "Lines.rest" skips 6 characters
                // and leaves "rest". With no dot the skip runs past the end and leaves an empty
                // remainder.
                var innerQueryRemainder = String.Concat(InnerQuery.Skip(propertyName.Length + 1));
                // The property type must have exactly one generic type argument, e.g. List<Line>
                // gives Line; otherwise Single throws InvalidOperationException.
                var innerParameterExpression = Expression.Parameter(property.PropertyType.GenericTypeArguments.Single(), "");
                // The remainder is parsed as a nested collection method over the property's
                // element type. It is then applied directly to the member access x.Lines through
                // ProduceQueryableExpressionUsingInstance, which calls Enumerable in the methods
                // shown here.
                var expFilter = CollectionMethodParser.Parse(innerParameterExpression, innerQueryRemainder, propertyMemberExpression, property.PropertyType.GenericTypeArguments.Single());
                var expFilterExp = expFilter.ProduceQueryableExpressionUsingInstance(propertyMemberExpression);
                // The nested call becomes the outer predicate, e.g. x => x.Lines.Any(...).
                // Queryable.Any needs a bool body, so the nested method must yield bool.
                var expFilterLambda = Expression.Lambda(expFilterExp, ParameterExpression);

                return Expression.Call(typeof(Queryable), "Any", new[] { CollectionType }, QueryableExpressionTree, Expression.Quote(expFilterLambda));
            }

            /// <summary>
            /// Handles the same three cases, applied to a queryable the caller supplies. The
            /// blank-text and '#' cases take the element type from expression's single generic
            /// argument, e.g. IQueryable&lt;Order&gt; gives Order. The property-path case still
            /// uses CollectionType and ParameterExpression from construction.
            /// </summary>
            public override Expression ProduceQueryableExpressionUsing(Expression expression)
            {

                if (String.IsNullOrWhiteSpace(InnerQuery))
                {
                    if (InnerObjectMethod == null)
                        return Expression.Call(typeof(Queryable), "Any", new[] { expression.Type.GetGenericArguments().Single() }, expression);

                    var ex = InnerObjectMethod.ProduceLambda();
                    return Expression.Call(typeof(Queryable), "Any", new[] { expression.Type.GetGenericArguments().Single() }, expression, Expression.Quote(ex));
                }

                if (InnerQuery[0] == '#' || InnerQuery[0] == '(')
                {
                    // A fresh parameter of the incoming element type is made here, so the
                    // predicate's input matches expression rather than CollectionType.
                    var parameterExpression = Expression.Parameter(expression.Type.GetGenericArguments().Single(), "");
                    var evaluator = new ObjectMethodEvaluator(parameterExpression, InnerQuery);
                    var lambda = evaluator.ProduceLambda();

                    return Expression.Call(typeof(Queryable), "Any", new[] { parameterExpression.Type }, expression, Expression.Quote(lambda));
                }

                var propertyName = String.Concat(InnerQuery.TakeWhile(x => x != '.'));
                var property = CollectionType.GetProperty(propertyName);
                if (property == null)
                    throw new ArgumentException("Specified property not found.");

                var propertyMemberExpression = Expression.MakeMemberAccess(ParameterExpression, property);

                var innerQueryRemainder = String.Concat(InnerQuery.Skip(propertyName.Length + 1));
                var innerParameterExpression = Expression.Parameter(property.PropertyType.GenericTypeArguments.Single(), "");
                var expFilter = CollectionMethodParser.Parse(innerParameterExpression, innerQueryRemainder, propertyMemberExpression, property.PropertyType.GenericTypeArguments.Single());
                var expFilterExp = expFilter.ProduceQueryableExpressionUsingInstance(propertyMemberExpression);
                var expFilterLambda = Expression.Lambda(expFilterExp, ParameterExpression);

                return Expression.Call(typeof(Queryable), "Any", new[] { CollectionType }, expression, Expression.Quote(expFilterLambda));
                
            }
            /// <summary>
            /// Builds an Enumerable.Any call on an in-memory sequence, as used when this method
            /// sits inside another predicate. The lambdas go in unquoted because Enumerable.Any
            /// takes a Func&lt;T,bool&gt;. Every non-blank InnerQuery goes to
            /// ObjectMethodEvaluator, with no property-path split.
            /// </summary>
            public override Expression ProduceQueryableExpressionUsingInstance(Expression expression)
            {
                if (String.IsNullOrWhiteSpace(InnerQuery))
                {
                    if (InnerObjectMethod == null)
                        return Expression.Call(typeof(Enumerable), "Any", new[] { CollectionType }, expression);

                    var ex = InnerObjectMethod.ProduceLambda();
                    return Expression.Call(typeof(Enumerable), "Any", new[] { CollectionType }, expression, ex);
                }

                else
                {
                    var evaluator = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
                    var lambda = evaluator.ProduceLambda();
                    return Expression.Call(typeof(Enumerable), "Any", new[] { CollectionType }, expression, lambda);
                }

            }
        }
}

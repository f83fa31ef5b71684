/*
 * Builds LINQ expression trees that call Count over a collection and yield an int. With no
 * predicate it counts every element; with a predicate it counts the matching ones. The predicate
 * comes from InnerObjectMethod when the inner query text is blank, or from ObjectMethodEvaluator
 * when the text starts with '#' or '('. Any other text is a property path that
 * CollectionMethodParser turns into a nested method. The queryable producers quote the predicate
 * for Queryable.Count, while the instance producer passes a plain lambda to Enumerable.Count. Both
 * constructors set CollectionType and ParameterExpression before any producer runs.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
    
    [System.Diagnostics.DebuggerDisplay("{ToFullString()}")]
    public class CountCollectionMethod : CollectionMethod
    {
            /// <summary>
            /// Creates a fresh unnamed parameter of collectionType, which is the input of
            /// predicates built from InnerQuery. A null collectionType throws, since both the
            /// parameter and the generic Count calls need it.
            /// </summary>
            internal CountCollectionMethod(Expression queryableExpressionTree, Type collectionType, string innerQuery)
            {
                if (collectionType == null)
                    throw new ArgumentNullException("collectionType");

                QueryableExpressionTree = queryableExpressionTree;
                CollectionType = collectionType;
                InnerQuery = innerQuery;
                ParameterExpression = Expression.Parameter(collectionType, "");
            }

            /// <summary>
            /// Used when a caller already owns the parameter, so nested predicates share it.
            /// CollectionType ends up as the parameter's type, regardless of the collectionType
            /// argument.
            /// </summary>
            internal CountCollectionMethod(ParameterExpression parameterExpression, string innerQuery, Expression queryableExpressionTree, Type collectionType)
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
                    return "count";
                }
            }

            /// <summary>
            /// The int count is a single value, not a sequence, so this reports Object.
            /// </summary>
            internal override CollectionMethodResult Result
            {
                get { return CollectionMethodResult.Object; }
            }

            /// <summary>
            /// Builds a throwaway instance with a fresh parameter and returns its Queryable.Count
            /// call over queryableExpressionTree.
            /// </summary>
            public static Expression ProduceQueryableExpression(Expression queryableExpressionTree, Type collectionType, string innerQuery)
            {
                var collectionMethod = new CountCollectionMethod(queryableExpressionTree, collectionType, innerQuery);
                return collectionMethod.ProduceQueryableExpression();
            }

            /// <summary>
            /// Returns only the predicate lambda: InnerObjectMethod's lambda when InnerQuery is
            /// blank, otherwise one evaluated from InnerQuery against ParameterExpression.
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
            /// Blank text with no InnerObjectMethod gives parameterless Count, e.g. 3 for a
            /// sequence of three items. Blank text with InnerObjectMethod, or text starting with
            /// '#' or '(', gives Count with a quoted predicate, e.g. 2 if two of the three match.
            /// Other text is a property path.
            /// </summary>
            public override Expression ProduceQueryableExpression()
            {
                if (String.IsNullOrWhiteSpace(InnerQuery))
                {
                    if (InnerObjectMethod == null)
                        return Expression.Call(typeof(Queryable), "Count", new[] { CollectionType }, QueryableExpressionTree);

                    var ex = InnerObjectMethod.ProduceLambda();
                    return Expression.Call(typeof(Queryable), "Count", new[] { CollectionType }, QueryableExpressionTree, Expression.Quote(ex));
                }

                // Index 0 exists because the text is not blank. Quoting is required because
                // Queryable.Count expects the predicate as an expression tree, not a delegate.
                if (InnerQuery[0] == '#' || InnerQuery[0] == '(')
                {
                    var evaluator = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
                    var lambda = evaluator.ProduceLambda();

                    return Expression.Call(typeof(Queryable), "Count", new[] { CollectionType }, QueryableExpressionTree, Expression.Quote(lambda));
                }

                // The text up to the first '.' is the public property name, e.g. "Tags.rest" gives
                // "Tags". An unknown name throws ArgumentException.
                var propertyName = String.Concat(InnerQuery.TakeWhile(x => x != '.'));
                var property = CollectionType.GetProperty(propertyName);
                if (property == null)
                    throw new ArgumentException("Specified property not found.");

                var propertyMemberExpression = Expression.MakeMemberAccess(ParameterExpression, property);

                // Skipping the name length plus one removes the dot: "Tags.rest" skips 5
                // characters and leaves "rest". A path without a dot leaves an empty remainder.
                var innerQueryRemainder = String.Concat(InnerQuery.Skip(propertyName.Length + 1));
                // The property type needs exactly one generic argument, such as List<Tag> giving
                // Tag; otherwise Single throws InvalidOperationException.
                var innerParameterExpression = Expression.Parameter(property.PropertyType.GenericTypeArguments.Single(), "");
                var expFilter = CollectionMethodParser.Parse(innerParameterExpression, innerQueryRemainder, propertyMemberExpression, property.PropertyType.GenericTypeArguments.Single());
                var expFilterExp = expFilter.ProduceQueryableExpressionUsingInstance(propertyMemberExpression);
                // The nested result, applied to x.Tags, becomes the predicate body over
                // ParameterExpression. Count's predicate needs a bool body, so the nested method
                // must yield bool.
                var expFilterLambda = Expression.Lambda(expFilterExp, ParameterExpression);

                return Expression.Call(typeof(Queryable), "Count", new[] { CollectionType }, QueryableExpressionTree, Expression.Quote(expFilterLambda));
            }

            /// <summary>
            /// Handles the same cases as ProduceQueryableExpression, but continues a queryable the
            /// caller supplies. The blank-text and '#' cases read the element type from
            /// expression's single generic argument, e.g. IQueryable&lt;Tag&gt; gives Tag. The
            /// property path still uses the construction-time CollectionType and
            /// ParameterExpression.
            /// </summary>
            public override Expression ProduceQueryableExpressionUsing(Expression expression)
            {

                if (String.IsNullOrWhiteSpace(InnerQuery))
                {
                    if (InnerObjectMethod == null)
                        return Expression.Call(typeof(Queryable), "Count", new[] { expression.Type.GetGenericArguments().Single() }, expression);

                    var ex = InnerObjectMethod.ProduceLambda();
                    return Expression.Call(typeof(Queryable), "Count", new[] { expression.Type.GetGenericArguments().Single() }, expression, Expression.Quote(ex));
                }


                if (InnerQuery[0] == '#' || InnerQuery[0] == '(')
                {
                    // A new parameter of the incoming element type keeps the predicate's input
                    // aligned with expression instead of CollectionType.
                    var parameterExpression = Expression.Parameter(expression.Type.GetGenericArguments().Single(), "");
                    var evaluator = new ObjectMethodEvaluator(parameterExpression, InnerQuery);
                    var lambda = evaluator.ProduceLambda();

                    return Expression.Call(typeof(Queryable), "Count", new[] { parameterExpression.Type }, expression, Expression.Quote(lambda));
                }

                // Splits the path and looks up the property exactly as ProduceQueryableExpression
                // does, with the same ArgumentException for a missing name.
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

                return Expression.Call(typeof(Queryable), "Count", new[] { CollectionType }, expression, Expression.Quote(expFilterLambda));
                
            }

            /// <summary>
            /// Targets Enumerable.Count for an in-memory sequence inside another predicate, passing
            /// lambdas unquoted because Enumerable takes a Func&lt;T,bool&gt;.
            /// </summary>
            public override Expression ProduceQueryableExpressionUsingInstance(Expression expression)
            {
                if (String.IsNullOrWhiteSpace(InnerQuery))
                {
                    if (InnerObjectMethod == null)
                        return Expression.Call(typeof(Enumerable), "Count", new[] { CollectionType }, expression);

                    var ex = InnerObjectMethod.ProduceLambda();
                    return Expression.Call(typeof(Enumerable), "Count", new[] { CollectionType }, expression, ex);
                }
                else
                {
                    // Every non-blank InnerQuery goes to ObjectMethodEvaluator here; there is no
                    // property-path branch.
                    var evaluator = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
                    var lambda = evaluator.ProduceLambda();
                    return Expression.Call(typeof(Enumerable), "Count", new[] { CollectionType }, expression, lambda);
                }

            }
        }

}

/*
 * Builds LINQ expression trees that call All over a collection, with the predicate taken from a
 * query string. The query is handled in one of three ways. A blank query falls back to
 * InnerObjectMethod. Text starting with '#' or '(' goes to ObjectMethodEvaluator as a predicate of
 * object methods joined by && and ||. Any other text is read as a property name, a dot and a
 * nested collection query, which is handed to CollectionMethodParser and applied to that property
 * through ProduceQueryableExpressionUsingInstance. ParameterExpression, fixed at construction, is
 * the element parameter that these predicate lambdas are built over, except in the last branch of
 * ProduceQueryableExpressionUsing, which makes its own.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Linq;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
    [System.Diagnostics.DebuggerDisplay("{ToFullString()}")]
    public class AllCollectionMethod : CollectionMethod
    {
        /// <summary>
        /// Makes a new element parameter of collectionType; queryableExpressionTree is not checked
        /// here and is only used once a produce method builds the call.
        /// </summary>
        internal AllCollectionMethod(Expression queryableExpressionTree,
                                     Type collectionType,
                                     string innerQuery)
        {
            if (collectionType == null) throw new ArgumentNullException(nameof(collectionType));
            if (string.IsNullOrWhiteSpace(innerQuery)) throw new ArgumentNullException(nameof(innerQuery));

            QueryableExpressionTree = queryableExpressionTree;
            CollectionType = collectionType;
            InnerQuery = innerQuery;
            // The empty name only labels the parameter; lambda bodies bind to it by reference, not
            // by name.
            ParameterExpression = Expression.Parameter(collectionType, "");
        }

        /// <summary>
        /// Reuses a caller's element parameter instead of making one, so predicates built here
        /// refer to that same parameter.
        /// </summary>
        internal AllCollectionMethod(ParameterExpression parameterExpression,
                                     string innerQuery,
                                     Expression queryableExpressionTree,
                                     Type collectionType)
        {
            if (parameterExpression == null) throw new ArgumentNullException(nameof(parameterExpression));
            if (string.IsNullOrWhiteSpace(innerQuery)) throw new ArgumentNullException(nameof(innerQuery));

            QueryableExpressionTree = queryableExpressionTree;
            CollectionType = collectionType;

            ParameterExpression = parameterExpression;
            // The element type follows the parameter, so the type argument given to All agrees
            // with the lambda parameter built over it.
            CollectionType = ParameterExpression.Type;

            InnerQuery = innerQuery;
        }

        public override string Anchor => "all";

        internal override CollectionMethodResult Result => CollectionMethodResult.Object;
        /// <summary>
        /// Shortcut that uses the first constructor and returns the Queryable.All call in one step.
        /// </summary>
        public static Expression ProduceQueryableExpression(
            Expression queryableExpressionTree,
            Type collectionType,
            string innerQuery)
        {
            var collectionMethod = new AllCollectionMethod(
                queryableExpressionTree,
                collectionType: collectionType,
                innerQuery: innerQuery);

            return collectionMethod.ProduceQueryableExpression();
        }

        public override LambdaExpression ProduceEnumerableLambdaExpression()
        {
            if (string.IsNullOrWhiteSpace(InnerQuery))
            {
                return InnerObjectMethod.ProduceLambda();
            }
            else
            {
                var evaluator = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
                return evaluator.ProduceLambda();
            }
        }
        /// <summary>
        /// Returns Queryable.All(source, predicate) over QueryableExpressionTree; the predicate is
        /// quoted because Queryable methods take an Expression&lt;Func&lt;T,bool&gt;&gt; rather
        /// than a delegate.
        /// </summary>
        public override Expression ProduceQueryableExpression()
        {
            if (string.IsNullOrWhiteSpace(InnerQuery))
            {
                var objectMethod = InnerObjectMethod.ProduceLambda();
                return Expression.Call(typeof(Queryable),
                    nameof(Queryable.All), new[] { CollectionType },
                    QueryableExpressionTree, Expression.Quote(objectMethod));
            }
            else if (InnerQuery[0] != '#' && InnerQuery[0] != '(')
            {
                // For InnerQuery "Items.rest" this yields "Items"; without a dot the whole query
                // becomes the property name.
                var propertyName = new string(InnerQuery.TakeWhile(x => x != '.').ToArray());
                // GetProperty matches a public property by exact, case-sensitive name; a miss
                // returns null, which becomes an ArgumentException below.
                var property = CollectionType.GetProperty(propertyName);

                if (property == null) throw new ArgumentException("Specified property not found.");

                var propertyExpression = Expression.MakeMemberAccess(ParameterExpression, property);

                // Skipping the name plus one character drops the dot: "Items.rest" leaves "rest",
                // and a query with no dot leaves an empty string.
                var innerQueryPostfix = new string(InnerQuery.Skip(propertyName.Length + 1).ToArray());

                // The property must be a generic type with exactly one type argument, such as
                // List<T>; Single throws for zero or several.
                var enumerablePropertyType = property.PropertyType.GenericTypeArguments.Single();
                var propertyParameterExpression = Expression.Parameter(enumerablePropertyType, "");

                var innerCollectionMethod = CollectionMethodParser
                    .Parse(propertyParameterExpression,
                           innerQueryPostfix,
                           propertyExpression,
                           property.PropertyType.GenericTypeArguments.Single());

                // The nested query runs on the member access itself, giving an element-level test
                // that becomes the body of the outer predicate; its result must be bool for
                // Queryable.All to accept the lambda.
                var innerCollectionMethodExpression = innerCollectionMethod.ProduceQueryableExpressionUsingInstance(propertyExpression);
                var innerCollectionMethodLambda = Expression.Lambda(innerCollectionMethodExpression, ParameterExpression);

                return Expression.Call(typeof(Queryable),
                    nameof(Queryable.All), new[] { CollectionType },
                    QueryableExpressionTree, Expression.Quote(innerCollectionMethodLambda));
            }

            var evaluator = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
            var lambda = evaluator.ProduceLambda();

            return Expression.Call(typeof(Queryable),
                nameof(Queryable.All), new[] { CollectionType },
                QueryableExpressionTree, Expression.Quote(lambda));
        }

        /// <summary>
        /// Same three cases as ProduceQueryableExpression, but over a given source; in the blank
        /// and last branches its type must have exactly one generic argument, such as
        /// IQueryable&lt;T&gt;, which is taken as the element type.
        /// </summary>
        public override Expression ProduceQueryableExpressionUsing(Expression expression)
        {
            if (string.IsNullOrWhiteSpace(InnerQuery))
            {
                var objectMethod = InnerObjectMethod.ProduceLambda();
                return Expression.Call(typeof(Queryable),
                    nameof(Queryable.All), new[] { expression.Type.GetGenericArguments().Single() },
                    expression, Expression.Quote(objectMethod));
            }
            else if (InnerQuery[0] != '#' && InnerQuery[0] != '(')
            {
                var propertyName = new string(InnerQuery.TakeWhile(x => x != '.').ToArray());
                var property = CollectionType.GetProperty(propertyName);

                if (property == null) throw new ArgumentException("Specified property not found.");

                var propertyExpression = Expression.MakeMemberAccess(ParameterExpression, property);

                var innerQueryPostfix = new string(InnerQuery.Skip(propertyName.Length + 1).ToArray());

                var enumerablePropertyType = property.PropertyType.GenericTypeArguments.Single();
                var propertyParameterExpression = Expression.Parameter(enumerablePropertyType, "");

                var innerCollectionMethod = CollectionMethodParser
                    .Parse(propertyParameterExpression,
                           innerQueryPostfix,
                           propertyExpression,
                           property.PropertyType.GenericTypeArguments.Single());

                var innerCollectionMethodExpression = innerCollectionMethod.ProduceQueryableExpressionUsingInstance(propertyExpression);
                var innerCollectionMethodLambda = Expression.Lambda(innerCollectionMethodExpression, ParameterExpression);

                return Expression.Call(typeof(Queryable),
                    nameof(Queryable.All), new[] { CollectionType },
                    expression, Expression.Quote(innerCollectionMethodLambda));
            }
            else
            {
                // A fresh parameter of the source's element type is used instead of
                // ParameterExpression, so the lambda matches the given source even when that type
                // differs from CollectionType.
                var parameterExpression = Expression.Parameter(expression.Type.GetGenericArguments().Single(), "");

                var evaluator = new ObjectMethodEvaluator(parameterExpression, InnerQuery);
                var lambda = evaluator.ProduceLambda();

                return Expression.Call(typeof(Queryable),
                    nameof(Queryable.All), new[] { parameterExpression.Type },
                    expression, Expression.Quote(lambda));
            }
        }

        /// <summary>
        /// Calls Enumerable.All with an unquoted lambda, typed as a Func delegate; this form fits a
        /// collection reached as a member inside another lambda, as in the nested property path
        /// above.
        /// </summary>
        public override Expression ProduceQueryableExpressionUsingInstance(Expression expression)
        {
            if (string.IsNullOrWhiteSpace(InnerQuery))
            {
                var objectMethod = InnerObjectMethod.ProduceLambda();
                return Expression.Call(typeof(Enumerable),
                    nameof(Enumerable.All), new[] { CollectionType },
                    expression, objectMethod);
            }
            else
            {
                var evaluator = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
                var lambda = evaluator.ProduceLambda();

                return Expression.Call(typeof(Enumerable),
                    nameof(Enumerable.All), new[] { CollectionType },
                    expression, lambda);
            }
        }
    }
}

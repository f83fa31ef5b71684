/*
 * Builds LINQ expression trees that remove duplicates from a collection, returning a sequence, so
 * Result is Collection. Without inner query text it calls Distinct, which compares whole elements.
 * With text, the text is a dotted member path used as a key. Elements are grouped by that key, and
 * the first element of each group is selected, leaving one element per distinct key. The queryable
 * form uses Queryable with quoted lambdas and First, while the instance form uses Enumerable with
 * plain lambdas and FirstOrDefault.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
    [System.Diagnostics.DebuggerDisplay("{ToFullString()}")]
    public class DistinctCollectionMethod : CollectionMethod
    {
        /// <summary>
        /// The anchor makes ToFullString render e.g. InnerQuery "Name" as "$distinct[Name]".
        /// </summary>
        public override string Anchor
        {
            get
            {
                return "distinct";
            }
        }

        /// <summary>
        /// Creates a fresh unnamed parameter of collectionType and rejects a null type, since every
        /// generic call below is built from it.
        /// </summary>
        internal DistinctCollectionMethod(Expression queryableExpressionTree, Type collectionType, string innerQuery)
        {
            if (collectionType == null)
                throw new ArgumentNullException("collectionType");

            QueryableExpressionTree = queryableExpressionTree;
            CollectionType = collectionType;
            InnerQuery = innerQuery;
            ParameterExpression = Expression.Parameter(collectionType, "");
        }

        /// <summary>
        /// CollectionType ends up as the supplied parameter's type, overriding the collectionType
        /// argument.
        /// </summary>
        internal DistinctCollectionMethod(ParameterExpression parameterExpression, string innerQuery, Expression queryableExpressionTree, Type collectionType)
        {
            if (parameterExpression == null)
                throw new ArgumentNullException("parameterExpression");

            QueryableExpressionTree = queryableExpressionTree;
            CollectionType = collectionType;
            ParameterExpression = parameterExpression;
            CollectionType = ParameterExpression.Type;
            InnerQuery = innerQuery;
        }

        /// <summary>
        /// Distinct yields a sequence of the same element type, so it reports Collection, unlike
        /// Any and Count.
        /// </summary>
        internal override CollectionMethodResult Result
        {
            get { return CollectionMethodResult.Collection; }
        }

        public static Expression ProduceQueryableExpression(Expression queryableExpressionTree, Type collectionType, string innerQuery)
        {
            var collectionMethod = new DistinctCollectionMethod(queryableExpressionTree, collectionType, innerQuery);
            return collectionMethod.ProduceQueryableExpression();
        }

        /// <summary>
        /// Returns only a lambda: InnerObjectMethod's when InnerQuery is blank, otherwise one
        /// evaluated from InnerQuery against ParameterExpression.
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
        /// Walks a dotted path one member at a time, e.g. "Address.City" on g becomes
        /// g.Address.City. The first call passes a null lastExpression so the walk starts from
        /// parameterExpression. Each step uses Expression.Property, which throws if a name is not a
        /// property or field of the current type.
        /// </summary>
        private MemberExpression ExtractMemberExpression(string memberName, Expression lastExpression, ParameterExpression parameterExpression = null)
        {
            if (lastExpression == null)
                return ExtractMemberExpression(memberName, parameterExpression, null);

            if (!memberName.Contains("."))
            {
                return Expression.Property(lastExpression, memberName);
            }
            // "Address.City" splits into "Address" and, after skipping 8 characters, "City". The
            // recursion then continues from g.Address.
            var firstMemberName = String.Concat(memberName.TakeWhile(x => x != '.'));
            var remainderMemberName = String.Concat(memberName.Skip(firstMemberName.Length + 1));

            return ExtractMemberExpression(remainderMemberName, Expression.Property(lastExpression, firstMemberName));
        }

        /// <summary>
        /// The keyed path builds source.GroupBy(g =&gt; g.Key).Select(s =&gt; s.First()), e.g.
        /// three orders with customers A, A and B give two orders: the first A order and the B
        /// order.
        /// </summary>
        public override Expression ProduceQueryableExpression()
        {
            if (String.IsNullOrWhiteSpace(InnerQuery))
                return Expression.Call(typeof(Queryable), "Distinct", new[] { CollectionType }, QueryableExpressionTree);

            else
            {
                var selectParam = Expression.Parameter(CollectionType, "g");
                var selectExp = ExtractMemberExpression(InnerQuery, null, selectParam);
                var selectLamb = Expression.Lambda(selectExp, selectParam);
                // Queryable.GroupBy is typed by element and key type, and the key type is read
                // from the built member expression.
                var expGroupBy = Expression.Call(typeof(Queryable), "GroupBy", new[] { CollectionType, selectExp.Type }, QueryableExpressionTree, Expression.Quote(selectLamb));
                // GroupBy returns IQueryable<IGrouping<T,K>>, so its single generic argument is
                // the grouping type that the Select lambda takes.
                var expGroupByParam = Expression.Parameter(expGroupBy.Type.GetGenericArguments().Single(), "s");
                // Enumerable.First is used inside the lambda because an IGrouping is an
                // IEnumerable of elements. Groups from GroupBy are never empty, so First always
                // finds an element.
                var expFirst = Expression.Call(typeof(Enumerable), "First", new[] { CollectionType }, expGroupByParam);
                var expGroupByLambda = Expression.Lambda(expFirst, expGroupByParam);
                
                // The projection returns CollectionType, so the result is again a sequence of the
                // original element type.
                var expSelect = Expression.Call(typeof(Queryable), "Select", new[] { expGroupByParam.Type, CollectionType }, expGroupBy, Expression.Quote(expGroupByLambda));

                return expSelect;
            }

        }

        /// <summary>
        /// Overwrites this instance's tree and parameter with values from expression and then
        /// reuses ProduceQueryableExpression. Later calls on the same instance therefore see the
        /// new tree. CollectionType keeps its construction value.
        /// </summary>
        public override Expression ProduceQueryableExpressionUsing(Expression expression)
        {
            this.QueryableExpressionTree = expression;
            this.ParameterExpression = Expression.Parameter(expression.Type.GetGenericArguments().Single());
            return this.ProduceQueryableExpression();

        }

        /// <summary>
        /// Enumerable.Distinct for the no-key case. The keyed case builds the same GroupBy and
        /// Select shape from Enumerable, with unquoted lambdas.
        /// </summary>
        public override Expression ProduceQueryableExpressionUsingInstance(Expression expression)
        {
            if (String.IsNullOrWhiteSpace(InnerQuery))
                return Expression.Call(typeof(Enumerable), "Distinct", new[] { CollectionType }, expression);

            else
            {
                var selectParam = Expression.Parameter(CollectionType, "g");
                var selectExp = ExtractMemberExpression(InnerQuery, null, selectParam);
                var selectLamb = Expression.Lambda(selectExp, selectParam);
                var expGroupBy = Expression.Call(typeof(Enumerable), "GroupBy", new[] { CollectionType, selectExp.Type }, expression, selectLamb);
                var expGroupByParam = Expression.Parameter(expGroupBy.Type.GetGenericArguments().Single(), "s");
                // FirstOrDefault here returns the same element as First would, because no group is
                // empty.
                var expFirst = Expression.Call(typeof(Enumerable), "FirstOrDefault", new[] { CollectionType }, expGroupByParam);
                var expGroupByLambda = Expression.Lambda(expFirst, expGroupByParam);

                var expSelect = Expression.Call(typeof(Enumerable), "Select", new[] { expGroupByParam.Type, CollectionType }, expGroupBy, expGroupByLambda);
                return expSelect;
            }

        }
    }
}

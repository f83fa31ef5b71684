/*
 * Builds LINQ expression trees that take the first element of a sequence, or its default when none
 * matches, from a parsed query fragment. Each instance holds a source tree, an element type and a
 * lambda parameter over one element. The Produce methods read this state and differ in where the
 * source comes from and whether Queryable or Enumerable is called. A blank inner query gives no
 * predicate unless an inner object method is set. In the Queryable methods, a query starting with
 * '#' or '(' becomes a predicate through ObjectMethodEvaluator, and any other query names a
 * collection property whose nested method is parsed recursively.
 */
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
	[DebuggerDisplay("{ToFullString()}")]
	public class FirstOrDefaultCollectionMethod : CollectionMethod
	{
	    /// <summary>
	    /// Creates a fresh unnamed parameter of the element type, so every predicate built later is
	    /// a lambda over one element; a null element type is rejected because that parameter cannot
	    /// exist without it.
	    /// </summary>
	    internal FirstOrDefaultCollectionMethod(Expression queryableExpressionTree, System.Type collectionType, string innerQuery)
	    {
	        if (collectionType == null) throw new System.ArgumentNullException(nameof(collectionType));

		    this.QueryableExpressionTree = queryableExpressionTree;
		    this.CollectionType = collectionType;
		    this.InnerQuery = innerQuery;

		    this.ParameterExpression = Expression.Parameter(collectionType, "");
	    }

        internal FirstOrDefaultCollectionMethod(ParameterExpression parameterExpression, string innerQuery, Expression queryableExpressionTree, System.Type collectionType)
        {
            if (parameterExpression == null) throw new System.ArgumentNullException(nameof(parameterExpression));
	        
            this.QueryableExpressionTree = queryableExpressionTree;
            this.CollectionType = collectionType;

            this.ParameterExpression = parameterExpression;

		    // The supplied parameter's type overrides the collectionType argument assigned above,
		    // so the element type always matches the lambda parameter.
		    this.CollectionType = ParameterExpression.Type;
            this.InnerQuery = innerQuery;

        }

		public override string Anchor => "first";

        internal override CollectionMethodResult Result => CollectionMethodResult.Object;

        /// <summary>
        /// Builds a one-off instance with a fresh parameter and returns its Queryable call over the
        /// given tree.
        /// </summary>
        public static Expression ProduceQueryableExpression(Expression queryableExpressionTree, System.Type collectionType, string innerQuery)
		{
			var query = new FirstOrDefaultCollectionMethod(queryableExpressionTree, collectionType, innerQuery);
		    return query.ProduceQueryableExpression();
		}

		/// <summary>
		/// Returns only the predicate lambda, not a call: the inner object method's lambda when the
		/// query is blank, otherwise a lambda parsed from the query over this instance's parameter.
		/// </summary>
		public override LambdaExpression ProduceEnumerableLambdaExpression()
		{
			if (string.IsNullOrWhiteSpace(this.InnerQuery))
		    {
                return this.InnerObjectMethod.ProduceLambda();
            }
	        var evaluator = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
	        return evaluator.ProduceLambda();
        }

		public override Expression ProduceQueryableExpression()
		{
		    if (string.IsNullOrWhiteSpace(this.InnerQuery))
		    {
		        // With neither a query nor an inner method, the one-argument overload is called;
		        // otherwise Quote wraps the predicate to match Queryable's expression-typed
		        // parameter.
		        if (this.InnerObjectMethod == null) return Expression.Call(typeof(Queryable), "FirstOrDefault", new System.Type[] { this.CollectionType }, this.QueryableExpressionTree);
                var lambda = this.InnerObjectMethod.ProduceLambda();
                return Expression.Call(typeof(Queryable), "FirstOrDefault", new System.Type[] { this.CollectionType }, this.QueryableExpressionTree, Expression.Quote(lambda));
            }
	        // Any other first character marks a navigation: for "Tags.rest" the property is Tags
	        // and the text after the first dot, "rest", is parsed as a collection method over
	        // Tags' element type. With no dot, the whole text is the property name and the
	        // remainder is empty.
	        if (InnerQuery[0] != '#' && (InnerQuery[0] != '('))
	        {
	            var dot = new string(InnerQuery.TakeWhile(x => x != '.').ToArray());
	            var propertyInfo = CollectionType.GetProperty(dot);
	            if (propertyInfo == null) throw new System.ArgumentException("Specified property not found.");

	            var accessExpression = Expression.MakeMemberAccess(ParameterExpression, propertyInfo);

	            var innerQuery = new string(InnerQuery.Skip(dot.Length + 1).ToArray());
		        // Single requires the property type to carry exactly one generic argument, as
		        // List<T> does; otherwise it throws.
		        var tempParameter = Expression.Parameter(propertyInfo.PropertyType.GenericTypeArguments.Single(), "");
	            var innerMethod = CollectionMethodParser.Parse(tempParameter, innerQuery, accessExpression, propertyInfo.PropertyType.GenericTypeArguments.Single());
	            var expression = innerMethod.ProduceQueryableExpressionUsingInstance(accessExpression);
	            // The nested expression reads the property from this method's parameter, so a
	            // lambda over that parameter serves as the outer FirstOrDefault predicate.
	            var innerLambda = Expression.Lambda(expression, ParameterExpression);

			    return Expression.Call(typeof(Queryable), "FirstOrDefault", new System.Type[] { this.CollectionType }, this.QueryableExpressionTree, Expression.Quote(innerLambda));
            }
			
            var evaluator = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
            var lambdaExpression = evaluator.ProduceLambda();
		    return Expression.Call(typeof(Queryable), "FirstOrDefault",
		        new System.Type[] {this.CollectionType}, this.QueryableExpressionTree,
		        Expression.Quote(lambdaExpression));
		}

		public override Expression ProduceQueryableExpressionUsing(Expression expression)
		{
            if (string.IsNullOrWhiteSpace(this.InnerQuery))
		    {
                // Here the source is supplied by the caller, so the element type comes from its
                // single generic argument instead of CollectionType; for IQueryable<Order> it is
                // Order.
                if (this.InnerObjectMethod == null) return Expression.Call(typeof(Queryable), "FirstOrDefault", new System.Type[] { expression.Type.GetGenericArguments().Single() }, expression);
                var lambda = this.InnerObjectMethod.ProduceLambda();
                return Expression.Call(typeof(Queryable), "FirstOrDefault",
                    new System.Type[] { expression.Type.GetGenericArguments().Single() }, expression,
                    Expression.Quote(lambda));
            }

            if (InnerQuery[0] != '#' && (InnerQuery[0] != '('))
            {
                var dot = new string(InnerQuery.TakeWhile(x => x != '.').ToArray());
                var propertyInfo = CollectionType.GetProperty(dot);
                if (propertyInfo == null) throw new System.ArgumentException("Specified property not found.");

                var accessExpression = Expression.MakeMemberAccess(ParameterExpression, propertyInfo);

                var innerQuery = new string(InnerQuery.Skip(dot.Length + 1).ToArray());
                var tempParameter = Expression.Parameter(propertyInfo.PropertyType.GenericTypeArguments.Single(), "");
                var innerMethod = CollectionMethodParser.Parse(tempParameter, innerQuery, accessExpression, propertyInfo.PropertyType.GenericTypeArguments.Single());
                var exp = innerMethod.ProduceQueryableExpressionUsingInstance(accessExpression);
                var innerLambda = Expression.Lambda(exp, ParameterExpression);
                
                // This branch still builds on CollectionType and ParameterExpression, so they must
                // match the element type of the supplied source.
                return Expression.Call(typeof(Queryable), "FirstOrDefault", new System.Type[] { this.CollectionType }, expression, Expression.Quote(innerLambda));
            }

            // A fresh parameter is built for the supplied source's element type instead of reusing
            // ParameterExpression.
            var localParameter = Expression.Parameter(expression.Type.GetGenericArguments().Single(), "");
            var evaluator = new ObjectMethodEvaluator(localParameter, InnerQuery);
            var lambdaExpression = evaluator.ProduceLambda();
            return Expression.Call(typeof(Queryable), "FirstOrDefault", new System.Type[] { localParameter.Type }, expression, Expression.Quote(lambdaExpression));
		}

		public override Expression ProduceQueryableExpressionUsingInstance(Expression expression)
		{
            if (string.IsNullOrWhiteSpace(this.InnerQuery))
            {
                // Targets Enumerable for a source used as a sequence inside a lambda, such as the
                // property access the navigation branch passes in. The predicate is passed as a
                // plain lambda because Enumerable takes a delegate. This method has no navigation
                // branch: every non-blank query goes to ObjectMethodEvaluator.
                if (this.InnerObjectMethod == null) return Expression.Call(typeof(Enumerable), "FirstOrDefault", new System.Type[] { this.CollectionType }, expression);
                var lambda = this.InnerObjectMethod.ProduceLambda();
                return Expression.Call(typeof(Enumerable), "FirstOrDefault", new System.Type[] { this.CollectionType }, expression, lambda);
            }

            var evaluator = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
            var lambdaExpression = evaluator.ProduceLambda();
            return Expression.Call(typeof(Enumerable), "FirstOrDefault", new System.Type[] { this.CollectionType }, expression, lambdaExpression);
        }
	}
}

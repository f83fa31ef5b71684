/*
 * Turns parsed query segments into LINQ expression trees for three collection operations: taking
 * the last element or its default, sorting by one or more keys, and reversing order. Each type has
 * three entry points. ProduceQueryableExpression builds a Queryable call on the stored
 * QueryableExpressionTree, passing lambdas through Expression.Quote.
 * ProduceQueryableExpressionUsing builds the same call on a supplied source expression.
 * ProduceQueryableExpressionUsingInstance builds an Enumerable call with plain lambdas, for
 * collection properties reached inside an outer lambda. The LastOrDefault member-path branch hands
 * the rest of its query to CollectionMethodParser and builds the result through the Enumerable
 * entry point.
 */
#region

using System.Collections;
using System.Diagnostics;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

#endregion

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods {
	#region Assets

	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Reflection;

	#endregion


	/// <summary>
	/// Builds LastOrDefault calls, with no predicate, with a predicate parsed from InnerQuery, or
	/// with a predicate built from a nested collection segment.
	/// </summary>
	[DebuggerDisplay("{ToFullString()}")]
	public class LastOrDefaultCollectionMethod : CollectionMethod {
		#region Constructors

		/// <summary>
		/// collectionType is the element type, and the new parameter stands for one element in
		/// every lambda this instance builds.
		/// </summary>
		internal LastOrDefaultCollectionMethod(Expression queryableExpressionTree, Type collectionType, string innerQuery) {
			if(collectionType == null) throw new ArgumentNullException("collectionType");
			QueryableExpressionTree = queryableExpressionTree;
			CollectionType = collectionType;
			InnerQuery = innerQuery;
			ParameterExpression = Expression.Parameter(collectionType, "");
		}

		// Used for subqueries
		internal LastOrDefaultCollectionMethod(ParameterExpression parameterExpression, string innerQuery, Expression queryableExpressionTree, Type collectionType) {
			if(parameterExpression == null) throw new ArgumentNullException("parameterExpression");
			QueryableExpressionTree = queryableExpressionTree;
			CollectionType = collectionType;
			ParameterExpression = parameterExpression;
			// CollectionType is overwritten here, so with this constructor the element type always
			// comes from parameterExpression.Type.
			CollectionType = ParameterExpression.Type;
			InnerQuery = innerQuery;
		}

		#endregion

		#region Properties

		public override string Anchor { get { return "last"; } }
		/// <summary>
		/// LastOrDefault yields a single element or its default, so the result is an object rather
		/// than a collection.
		/// </summary>
		internal override CollectionMethodResult Result { get { return CollectionMethodResult.Object; } }

		#endregion

		#region Methods

		/// <summary>
		/// Builds a throwaway instance and returns its queryable expression.
		/// </summary>
		public static Expression ProduceQueryableExpression(Expression queryableExpressionTree, Type collectionType, string innerQuery) {
			var lastOrDefaultCollectionMethod = new LastOrDefaultCollectionMethod(queryableExpressionTree, collectionType, innerQuery);
			return lastOrDefaultCollectionMethod.ProduceQueryableExpression();
		}

		/// <summary>
		/// Returns only the predicate lambda, taken from InnerObjectMethod when InnerQuery is
		/// blank, otherwise parsed from InnerQuery over ParameterExpression.
		/// </summary>
		public override LambdaExpression ProduceEnumerableLambdaExpression() {
			if(string.IsNullOrWhiteSpace(InnerQuery)) {
				return InnerObjectMethod.ProduceLambda();
			}
			else {
				var innerObjectMethodEvaluator = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
				return innerObjectMethodEvaluator.ProduceLambda();
			}
		}

		public override Expression ProduceQueryableExpression() {
			// With a blank InnerQuery and no InnerObjectMethod the parameterless overload is used;
			// otherwise the predicate overload gets a quoted lambda, because Queryable methods
			// take Expression<Func<...>> arguments.
			if(string.IsNullOrWhiteSpace(InnerQuery)) {
				if (InnerObjectMethod == null)
					return Expression.Call(typeof (Queryable), "LastOrDefault", new[] {CollectionType},
						                    QueryableExpressionTree);
				var lambda = InnerObjectMethod.ProduceLambda();
				return Expression.Call(typeof (Queryable), "LastOrDefault", new[] {CollectionType}, QueryableExpressionTree,
					                    Expression.Quote(lambda));
			}
			// InnerQuery[0] is safe because blank text returned above; text starting with '#' or
			// '(' is parsed whole as a predicate over the element parameter.
			if(InnerQuery[0] == '#' || InnerQuery[0] == '(') {
				var innerObjectMethodEvaluator = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
				var lambda = innerObjectMethodEvaluator.ProduceLambda();
				return Expression.Call(typeof(Queryable), "LastOrDefault", new[] { CollectionType }, QueryableExpressionTree, Expression.Quote(lambda));
			}
			else {
				// Manipulating a collection member query
				// Property to obtain collection
				var collectionMemberName = new string(InnerQuery.TakeWhile(x => x != '.').ToArray());

				// Produce the inner collection segment
				var pi = CollectionType.GetProperty(collectionMemberName);
				// Any other text is read as "Member.rest". For "Orders.last", TakeWhile gives
				// "Orders", and GetProperty looks it up case-sensitively on the element type; an
				// unknown name throws.
				if (pi == null)
					throw new ArgumentException("Specified property not found.");
				var memberExpression = Expression.MakeMemberAccess(ParameterExpression, pi);

				// Evaluate inner collection query segment
				var innerCollectionQuery = new string(InnerQuery.Skip(collectionMemberName.Length + 1).ToArray());
				// Skip drops the name and its dot, leaving "last"; without a dot it leaves "". The
				// nested element type is the property type's only generic argument, so Single
				// throws unless there is exactly one.
				var parameterExpression = Expression.Parameter(pi.PropertyType.GenericTypeArguments.Single(), "");
				var collectionMethod = CollectionMethodParser.Parse(
					parameterExpression, innerCollectionQuery, memberExpression,
					pi.PropertyType.GenericTypeArguments.Single()
					);

				// The member is a collection property inside a lambda, not a queryable source, so
				// the nested method is built with its Enumerable entry point on the member access.
				var innerExpression = collectionMethod.ProduceQueryableExpressionUsingInstance(memberExpression);
				// The nested expression becomes the body of a lambda over the outer element
				// parameter, which is then passed quoted as LastOrDefault's predicate.
				var lambdaFinal = Expression.Lambda(innerExpression, ParameterExpression);
				return Expression.Call(typeof(Queryable), "LastOrDefault", new[] { CollectionType }, QueryableExpressionTree, Expression.Quote(lambdaFinal));
			}
		}

		public override Expression ProduceQueryableExpressionUsing(Expression expression) {
			if(string.IsNullOrWhiteSpace(InnerQuery)) {
				// The element type comes from the supplied expression's single generic argument,
				// e.g. IQueryable<Order> gives Order, rather than from CollectionType.
				if (InnerObjectMethod == null)
					return Expression.Call(typeof(Queryable), "LastOrDefault", new[] { expression.Type.GetGenericArguments().Single() },
										expression);
				var lambda = InnerObjectMethod.ProduceLambda();
				return Expression.Call(typeof(Queryable), "LastOrDefault", new[] { expression.Type.GetGenericArguments().Single() }, expression,
									Expression.Quote(lambda));
			}
			else if(InnerQuery[0] == '#' || InnerQuery[0] == '(') {
				// A fresh parameter of the supplied source's element type is made, since
				// ParameterExpression was typed for CollectionType.
				var par = Expression.Parameter(expression.Type.GetGenericArguments().Single(), "");
				var innerObjectMethodEvaluator = new ObjectMethodEvaluator(par, InnerQuery);
				var lambda = innerObjectMethodEvaluator.ProduceLambda();
				return Expression.Call(typeof(Queryable), "LastOrDefault", new[] { par.Type }, expression, Expression.Quote(lambda));
			}
			else {
				// Manipulating a collection member query
				// Property to obtain collection
				var collectionMemberName = new string(InnerQuery.TakeWhile(x => x != '.').ToArray());

				// Produce the inner collection segment
				var pi = CollectionType.GetProperty(collectionMemberName);
				// This branch still uses CollectionType and ParameterExpression from construction;
				// only the source of the outer call is replaced.
				if (pi == null)
					throw new ArgumentException("Specified property not found.");
				var memberExpression = Expression.MakeMemberAccess(ParameterExpression, pi);

				// Evaluate inner collection query segment
				var innerCollectionQuery = new string(InnerQuery.Skip(collectionMemberName.Length + 1).ToArray());
				var parameterExpression = Expression.Parameter(pi.PropertyType.GenericTypeArguments.Single(), "");
				var collectionMethod = CollectionMethodParser.Parse(
					parameterExpression, innerCollectionQuery, memberExpression,
					pi.PropertyType.GenericTypeArguments.Single()
					);

				var innerExpression = collectionMethod.ProduceQueryableExpressionUsingInstance(memberExpression);
				var lambdaFinal = Expression.Lambda(innerExpression, ParameterExpression);
				return Expression.Call(typeof(Queryable), "LastOrDefault", new[] { CollectionType }, expression, Expression.Quote(lambdaFinal));
			}
		}

		/// <summary>
		/// Enumerable.LastOrDefault takes a Func delegate, so lambdas are passed unquoted. Any
		/// non-blank InnerQuery goes to ObjectMethodEvaluator, with no '#', '(' or member-path
		/// test.
		/// </summary>
		public override Expression ProduceQueryableExpressionUsingInstance(Expression expression) {
			if(string.IsNullOrWhiteSpace(InnerQuery)) {
				if (InnerObjectMethod == null)
					return Expression.Call(typeof (Enumerable), "LastOrDefault", new[] {CollectionType}, expression);
				var lambda = InnerObjectMethod.ProduceLambda();
				return Expression.Call(typeof (Enumerable), "LastOrDefault", new[] {CollectionType}, expression, lambda);
			}
			else {
				var innerObjectMethodEvaluator = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
				var lambda = innerObjectMethodEvaluator.ProduceLambda();
				return Expression.Call(typeof(Enumerable), "LastOrDefault", new[] { CollectionType }, expression, lambda);
			}
		}

		#endregion
	}

	/// <summary>
	/// Builds an OrderBy or OrderByDescending call followed by one ThenBy or ThenByDescending for
	/// each further comma-separated key.
	/// </summary>
	[DebuggerDisplay("{ToFullString()}")]
	public class OrderByCollectionMethod : CollectionMethod {
		#region Constructors

		/// <summary>
		/// innerQuery must be non-blank and is split on commas in order, with entries not trimmed.
		/// "Name,-Age" queues "Name" then "-Age". A null parameterExpression is replaced by a new
		/// parameter of collectionType.
		/// </summary>
		internal OrderByCollectionMethod(ParameterExpression parameterExpression, string innerQuery, Expression queryableExpressionTree, Type
			                                collectionType) {
			if(collectionType == null) throw new ArgumentNullException("collectionType");
			if(string.IsNullOrWhiteSpace(innerQuery)) throw new ArgumentNullException("innerQuery");
			QueryableExpressionTree = queryableExpressionTree;
			CollectionType = collectionType;
			InnerQuery = innerQuery;
			if (parameterExpression == null) ParameterExpression = Expression.Parameter(collectionType, "");
			else ParameterExpression = parameterExpression;
			properties = new Queue<string>();
			var parameters = innerQuery.Split(',');
			foreach (string item in parameters) properties.Enqueue(item);
		}

		#endregion

		#region Properties

		public override string Anchor { get { return "orderby"; } }
		internal override CollectionMethodResult Result { get { return CollectionMethodResult.Collection; } }

		#endregion

		#region Fields

		/// <summary>
		/// Building dequeues every key, so one instance yields one expression; a second build finds
		/// the queue empty and Dequeue throws InvalidOperationException.
		/// </summary>
		private readonly Queue<string> properties;

		#endregion

		#region Methods

		/// <summary>
		/// Builds a throwaway instance and returns its queryable expression.
		/// </summary>
		public static Expression ProduceQueryableExpression(ParameterExpression parameterExpression, string innerQuery,
		                                                    Expression queryableExpressionTree, Type collectionType
			) {
			var orderByCollectionMethod = new OrderByCollectionMethod(parameterExpression, innerQuery, queryableExpressionTree,
			                                                          collectionType);
			return orderByCollectionMethod.ProduceQueryableExpression();
		}

		public override LambdaExpression ProduceEnumerableLambdaExpression() {
			throw new NotImplementedException();
		}

		/// <summary>
		/// A leading '-' selects descending order and is stripped before the property lookup; an
		/// empty entry, e.g. from a trailing comma, makes current[0] throw.
		/// </summary>
		public override Expression ProduceQueryableExpression() {
			var current = properties.Dequeue();
			if (current[0] == '-') {
				current = current.Remove(0, 1);
				return AssembleOrderBy("OrderByDescending", current, null);
			}
			return AssembleOrderBy("OrderBy", current, null);
		}

		/// <summary>
		/// Rebinds the source and the element parameter to the supplied expression, changing
		/// instance state, then reuses the queryable path.
		/// </summary>
		public override Expression ProduceQueryableExpressionUsing(Expression expression) {
			QueryableExpressionTree = expression;
			ParameterExpression = Expression.Parameter(expression.Type.GetGenericArguments().Single());
			return ProduceQueryableExpression();
		}


		/// <summary>
		/// Same first-key handling as ProduceQueryableExpression, but chained with Enumerable
		/// methods on a collection property.
		/// </summary>
		public override Expression ProduceQueryableExpressionUsingInstance(Expression expression) {
			QueryableExpressionTree = expression;
			var current = properties.Dequeue();
			if (current[0] == '-') {
				current = current.Remove(0, 1);
				return AssembleOrderByEnumerable("OrderByDescending", current, null);
			}
			return AssembleOrderByEnumerable("OrderBy", current, null);
		}

		/// <summary>
		/// Each call appends one ordering, then dequeues the next key as ThenBy or
		/// ThenByDescending. Both names null marks the end and returns the finished chain.
		/// "Name,-Age" traces to OrderBy(source, x =&gt; x.Name), then ThenByDescending(that, x
		/// =&gt; x.Age), then stops.
		/// </summary>
		private MethodCallExpression AssembleOrderBy(string orderingMethodName, string propertyName, MethodCallExpression lastExpression) {
			if (orderingMethodName == null && propertyName == null) return lastExpression;
			var me = ExtractMemberExpression(propertyName, null);
			var lambda = Expression.Lambda(me, ParameterExpression);
			// The first ordering reads from QueryableExpressionTree and later ones from the
			// previous call. Type arguments are the element type and the key type from the member
			// expression.
			if (lastExpression == null) {
				var callExpression = Expression.Call(typeof (Queryable), orderingMethodName, new[] {ParameterExpression.Type, me.Type},
				                                     QueryableExpressionTree, Expression.Quote(lambda));
				if (properties.Count <= 0) return AssembleOrderBy(null, null, callExpression);
				var current = properties.Dequeue();
				if (current[0] == '-') {
					current = current.Remove(0, 1);
					return AssembleOrderBy("ThenByDescending", current, callExpression);
				}
				return AssembleOrderBy("ThenBy", current, callExpression);
			}
			else {
				var callExpression = Expression.Call(typeof(Queryable), orderingMethodName, new[] { ParameterExpression.Type, me.Type },
													 lastExpression, Expression.Quote(lambda));
				if (properties.Count <= 0) return AssembleOrderBy(null, null, callExpression);
				var current = properties.Dequeue();
				if (current[0] == '-') {
					current = current.Remove(0, 1);
					return AssembleOrderBy("ThenByDescending", current, callExpression);
				}
				return AssembleOrderBy("ThenBy", current, callExpression);
			}
		}

		/// <summary>
		/// Mirrors AssembleOrderBy with Enumerable methods and unquoted lambdas, taking the element
		/// type from CollectionType instead of ParameterExpression.Type.
		/// </summary>
		private MethodCallExpression AssembleOrderByEnumerable(string orderingMethodName, string propertyName, MethodCallExpression lastExpression) {
			if (orderingMethodName == null && propertyName == null) return lastExpression;
			var me = ExtractMemberExpression(propertyName, null);
			var lambda = Expression.Lambda(me, ParameterExpression);
			if (lastExpression == null) {
				var callExpression = Expression.Call(typeof(Enumerable), orderingMethodName, new[] { CollectionType, me.Type },
													 QueryableExpressionTree, lambda);
				if (properties.Count <= 0) return AssembleOrderByEnumerable(null, null, callExpression);
				var current = properties.Dequeue();
				if (current[0] == '-') {
					current = current.Remove(0, 1);
					return AssembleOrderByEnumerable("ThenByDescending", current, callExpression);
				}
				return AssembleOrderByEnumerable("ThenBy", current, callExpression);
			}
			else {
				var callExpression = Expression.Call(typeof(Enumerable), orderingMethodName, new[] { CollectionType, me.Type },
													 lastExpression, lambda);
				if (properties.Count <= 0) return AssembleOrderByEnumerable(null, null, callExpression);
				var current = properties.Dequeue();
				if (current[0] == '-') {
					current = current.Remove(0, 1);
					return AssembleOrderByEnumerable("ThenByDescending", current, callExpression);
				}
				return AssembleOrderByEnumerable("ThenBy", current, callExpression);
			}
		}

		/// <summary>
		/// Resolves a dotted path one property at a time, starting from ParameterExpression.
		/// "Customer.Address.City" becomes Property(Property(Property(p, Customer), Address),
		/// City).
		/// </summary>
		private MemberExpression ExtractMemberExpression(string memberName, Expression lastExpression) {
			if (lastExpression == null) return ExtractMemberExpression(memberName, ParameterExpression);
			// Expression.Property throws ArgumentException when the type has no such property.
			if (!memberName.Contains(".")) return Expression.Property(lastExpression, memberName);
			var propertyName = new string(memberName.TakeWhile(x => x != '.').ToArray());
			var nextParameters = new string(memberName.Skip(propertyName.Length + 1).ToArray());
			return ExtractMemberExpression(nextParameters,
			                               Expression.Property(lastExpression, propertyName));
		}

		#endregion
	}

	/// <summary>
	/// Builds Reverse calls, which need no lambda and only reverse the source order.
	/// </summary>
	[DebuggerDisplay("{ToFullString()}")]
	public class ReverseCollectionMethod : CollectionMethod {
		#region Constructors

		internal ReverseCollectionMethod(Expression queryableExpressionTree, Type collectionType, string innerQuery) {
			if(collectionType == null) throw new ArgumentNullException("collectionType");
			QueryableExpressionTree = queryableExpressionTree;
			CollectionType = collectionType;
			InnerQuery = innerQuery;
			ParameterExpression = Expression.Parameter(collectionType, "");
		}

		// Used for subqueries
		internal ReverseCollectionMethod(ParameterExpression parameterExpression, string innerQuery, Expression queryableExpressionTree, Type collectionType) {
			if(parameterExpression == null) throw new ArgumentNullException("parameterExpression");
			QueryableExpressionTree = queryableExpressionTree;
			CollectionType = collectionType;
			ParameterExpression = parameterExpression;
			// As in LastOrDefault, CollectionType ends up as the parameter's type.
			CollectionType = ParameterExpression.Type;
			InnerQuery = innerQuery;
		}

		#endregion

		#region Properties

		public override string Anchor { get { return "reverse"; } }
		internal override CollectionMethodResult Result { get { return CollectionMethodResult.Collection; } }

		#endregion

		#region Methods

		public override LambdaExpression ProduceEnumerableLambdaExpression() {
			throw new NotImplementedException();
		}

		public static Expression ProduceQueryableExpression(Expression queryableExpressionTree, Type collectionType, string innerQuery) {
			var reverseCollectionMethod = new ReverseCollectionMethod(queryableExpressionTree, collectionType, innerQuery);
			return reverseCollectionMethod.ProduceQueryableExpression();
		}

		/// <summary>
		/// Queryable.Reverse on the stored tree, typed by CollectionType.
		/// </summary>
		public override Expression ProduceQueryableExpression() {
			return Expression.Call(typeof(Queryable), "Reverse", new[] { CollectionType },
				QueryableExpressionTree);
		}

		public override Expression ProduceQueryableExpressionUsing(Expression expression) {
			// The element type comes from the supplied expression's single generic argument, so
			// Single throws unless there is exactly one.
			return Expression.Call(typeof(Queryable), "Reverse", new[] { expression.Type.GetGenericArguments().Single() }, expression);
		}


		public override Expression ProduceQueryableExpressionUsingInstance(Expression expression) {
			// Enumerable.Reverse is used because the argument is a collection property inside a
			// lambda.
			return Expression.Call(typeof(Enumerable), "Reverse", new[] { CollectionType }, expression);
		}

		#endregion
	}
}

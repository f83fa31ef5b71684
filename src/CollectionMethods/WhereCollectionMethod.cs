/*
 * Builds LINQ Where calls from query text over a collection's element type. The constructors store
 * the source tree, the element type, the query text and one element parameter, which every lambda
 * made here binds to. When InnerQuery is empty, InnerObjectMethod supplies the predicate. Text
 * starting with '#' or '(' goes to ObjectMethodEvaluator. Any other text is read as a property
 * name and a nested query; the nested query is parsed and run on that property, and its result
 * becomes the outer predicate. The Queryable variants quote their lambdas for IQueryable sources,
 * while the instance variant calls Enumerable.Where for use inside another lambda.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Expression = System.Linq.Expressions.Expression;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
    /// <summary>
    /// In the debugger, this type shows the ToFullString text instead of the type name.
    /// </summary>
    [DebuggerDisplay("{ToFullString()}")]
    public class WhereCollectionMethod : CollectionMethod
    {
        /// <inheritdoc />
        public override string Anchor
        {
            get { return "where"; }
        }


        internal WhereCollectionMethod( Expression queryableExpressionTree, Type collectionType, string innerQuery )
        {
            // A null collectionType would leave no type to build the element parameter from.
            if( collectionType == null )
                throw new ArgumentNullException( "collectionType" );
            if( string.IsNullOrWhiteSpace( innerQuery ) )
                throw new ArgumentNullException( "innerQuery" );

            QueryableExpressionTree = queryableExpressionTree;
            CollectionType = collectionType;
            InnerQuery = innerQuery;
            // collectionType is the element type, not the sequence type: it is the lambda
            // parameter's type and the generic argument of Where.
            ParameterExpression = Expression.Parameter( collectionType );
        }

        /// <summary>
        /// The caller supplies the parameter, so nested lambdas can share it. CollectionType is set
        /// from collectionType and then replaced by the parameter's type, so the argument has no
        /// lasting effect.
        /// </summary>
        internal WhereCollectionMethod( ParameterExpression parameterExpression, string innerQuery, Expression queryableExpressionTree, Type collectionType )
        {
            if( parameterExpression == null )
                throw new ArgumentNullException( "parameterExpression" );
            if( string.IsNullOrWhiteSpace( innerQuery ) )
                throw new ArgumentNullException( "innerQuery" );

            QueryableExpressionTree = queryableExpressionTree;
            CollectionType = collectionType;
            ParameterExpression = parameterExpression;
            CollectionType = ParameterExpression.Type;
            InnerQuery = innerQuery;
        }

        /// <inheritdoc />
        internal override CollectionMethodResult Result
        {
            // Where filters elements, so its result stays a collection.
            get { return CollectionMethodResult.Collection; }
        }


        /// <summary>
        /// Produces a queryable expression.
        /// </summary>
        /// <param name="queryableExpressionTree">The queryable expression tree.</param>
        /// <param name="collectionType">Type of the collection.</param>
        /// <param name="innerQuery">The where string query.</param>
        public static Expression ProduceQueryableExpression( Expression queryableExpressionTree, Type collectionType, string innerQuery )
        {
            // Shortcut that builds a throwaway instance and returns its queryable expression.
            var method = new WhereCollectionMethod( queryableExpressionTree, collectionType, innerQuery );

            return method.ProduceQueryableExpression();
        }

        /// <inheritdoc />
        public override LambdaExpression ProduceEnumerableLambdaExpression()
        {
            // The lambda binds to ParameterExpression, so its parameter has the element type.
            if( string.IsNullOrWhiteSpace( InnerQuery ) )
                return InnerObjectMethod.ProduceLambda();


            var where = new ObjectMethodEvaluator( ParameterExpression, InnerQuery );
            return where.ProduceLambda();
        }

        /// <inheritdoc />
        public override Expression ProduceQueryableExpression()
        {
            if( string.IsNullOrWhiteSpace( InnerQuery ) )
            {
                var lambda = InnerObjectMethod.ProduceLambda();
                // Queryable.Where expects an Expression<Func<T,bool>>, so the lambda is wrapped in
                // Quote rather than passed as a delegate.
                return Expression.Call( typeof( Queryable ), "Where", new []{CollectionType}, QueryableExpressionTree, Expression.Quote( lambda ) );
            }
            else
            {
                // This branch only indexes InnerQuery[0] because the check above rules out an
                // empty string.
                if( InnerQuery[0] == '#' || InnerQuery[0] == '(' )
                {
                    var where = new ObjectMethodEvaluator( ParameterExpression, InnerQuery );
                    var lambda = where.ProduceLambda();
                    return Expression.Call( typeof( Queryable ), "Where", new[] { CollectionType }, QueryableExpressionTree, Expression.Quote( lambda ) );
                }
                else
                {
                    // Splits at the first dot: "Items.abc" gives memberName "Items", and the Skip
                    // below gives "abc". With no dot, memberName is the whole text and the rest is
                    // empty.
                    var memberName = new string( InnerQuery.TakeWhile( x => x != '.' ).ToArray() );
                    // GetProperty matches the exact, case-sensitive name among public properties,
                    // and an unknown name fails here.
                    PropertyInfo property = CollectionType.GetProperty( memberName );
                    if( property == null ) throw new ArgumentException( "Specified property not found." );

                    var memberAccess = Expression.MakeMemberAccess( ParameterExpression, property );

                    var innerQuery = new string( InnerQuery.Skip( memberName.Length + 1 ).ToArray() );
                    // The property type must have exactly one generic argument: List<Item> yields
                    // Item, while a Dictionary<K,V> or a non-generic type makes Single throw
                    // InvalidOperationException.
                    var innerQueryParameter = Expression.Parameter( property.PropertyType.GenericTypeArguments.Single() );
                    var innerMethod = CollectionMethodParser.Parse( innerQueryParameter, innerQuery, memberAccess, property.PropertyType.GenericTypeArguments.Single() );
                    // The nested method runs on the property value inside the outer lambda, so it
                    // uses its instance form.
                    var innerWhere = innerMethod.ProduceQueryableExpressionUsingInstance( memberAccess );

                    // Expression.Call below throws InvalidOperationException if no Where overload
                    // fits this lambda, for example when innerWhere is not bool.
                    var whereLambda = Expression.Lambda( innerWhere, ParameterExpression );

                    return Expression.Call( typeof( Queryable ), "Where", new[] { CollectionType }, QueryableExpressionTree, Expression.Quote( whereLambda ) );
                }
            }
        }

        /// <inheritdoc />
        public override Expression ProduceQueryableExpressionUsing( Expression expression )
        {
            // Same branches as ProduceQueryableExpression, but the Where source is the caller's
            // expression instead of QueryableExpressionTree.
            if( string.IsNullOrWhiteSpace( InnerQuery ) )
            {
                var lambda = InnerObjectMethod.ProduceLambda();
                return Expression.Call( typeof( Queryable ), "Where", new[] { CollectionType }, expression, Expression.Quote( lambda ) );
            }
            else
            {
                if( InnerQuery[0] == '#' || InnerQuery[0] == '(' )
                {
                    // The element type comes from the expression's single generic argument, not
                    // from CollectionType, so a fresh parameter is built here.
                    var parameter = Expression.Parameter( expression.Type.GetGenericArguments().Single() );
                    var where = new ObjectMethodEvaluator( parameter, InnerQuery );
                    var lambda = where.ProduceLambda();
                    return Expression.Call( typeof( Queryable ), "Where", new[] { parameter.Type }, expression, Expression.Quote( lambda ) );
                }
                else
                {
                    var memberName = new string( InnerQuery.TakeWhile( x => x != '.' ).ToArray() );
                    PropertyInfo property = CollectionType.GetProperty( memberName );
                    if( property == null ) throw new ArgumentException( "Specified property not found." );

                    // The property path still binds to ParameterExpression and CollectionType,
                    // whatever the type of expression.
                    var memberAccess = Expression.MakeMemberAccess( ParameterExpression, property );
                    var innerQuery = new string( InnerQuery.Skip( memberName.Length + 1 ).ToArray() );
                    var innerQueryParameter = Expression.Parameter( property.PropertyType.GenericTypeArguments.Single() );
                    var innerMethod = CollectionMethodParser.Parse( innerQueryParameter, innerQuery, memberAccess, property.PropertyType.GenericTypeArguments.Single() );
                    var innerWhere = innerMethod.ProduceQueryableExpressionUsingInstance( memberAccess );

                    var whereLambda = Expression.Lambda( innerWhere, ParameterExpression );

                    return Expression.Call( typeof( Queryable ), "Where", new[] { CollectionType }, expression, Expression.Quote( whereLambda ) );
                }
            }
        }

        /// <inheritdoc />
        public override Expression ProduceQueryableExpressionUsingInstance( Expression expression )
        {
            // For use inside an outer lambda: Enumerable.Where takes the lambda directly for its
            // Func parameter, so there is no Quote.
            if( string.IsNullOrWhiteSpace( InnerQuery ) )
            {
                var lambda = InnerObjectMethod.ProduceLambda();
                return Expression.Call( typeof( Enumerable ), "Where", new[] { CollectionType }, expression, lambda );
            }
            else
            {
                // Unlike the other producers, this one has no property-path branch: all non-empty
                // text goes to ObjectMethodEvaluator.
                var where = new ObjectMethodEvaluator( ParameterExpression, InnerQuery );
                var lambda = where.ProduceLambda();
                return Expression.Call( typeof( Enumerable ), "Where", new[] { CollectionType }, expression, lambda );
            }
        }
    }
}

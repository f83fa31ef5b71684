using System;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
    /// <summary>
    /// Base for query steps such as "where". Each step turns its InnerQuery text into an expression
    /// over ParameterExpression.
    /// </summary>
    public abstract class CollectionMethod
    {
        internal Type CollectionType { get; set; }

        internal ParameterExpression ParameterExpression { get; set; }

        internal Expression QueryableExpressionTree { get; set; }

        internal LambdaExpression InnerLambdaForCollection { get; set; }

        internal string InnerQuery { get; set; }

        internal abstract CollectionMethodResult Result { get; }

        /// <summary>
        /// Parses InnerQuery again on every read and throws if it is blank, so store the result
        /// instead of reading it repeatedly.
        /// </summary>
        internal CollectionMethod InnerMethod
        {
            get
            {
                if( string.IsNullOrWhiteSpace( InnerQuery ) )
                    throw new InvalidOperationException();

                return CollectionMethodParser.Parse( ParameterExpression, InnerQuery );
            }
        }

        /// <summary>
        /// Like InnerMethod, this parses on every read and throws on a blank InnerQuery.
        /// </summary>
        internal ObjectMethod InnerObjectMethod
        {
            get
            {
                if( string.IsNullOrWhiteSpace( InnerQuery ) )
                    throw new InvalidOperationException();


                return ObjectMethodParser.Parse( ParameterExpression, InnerQuery );
            }
        }

        /// <summary>
        /// Gets the anchor representing the collection method.
        /// </summary>
        /// <value>The anchor.</value>
        public abstract string Anchor { get; }

        /// <summary>
        /// Produces a lambda expression representing this method.
        /// </summary>
        /// <returns>A lambda expression that is ready to be compiled.</returns>
        /// <remarks>Used only if it is the first method on an object expression tree.</remarks>
        public abstract LambdaExpression ProduceEnumerableLambdaExpression();
        /// <summary>
        /// Produces a queryable expression ready to be compiled.
        /// </summary>
        public abstract Expression ProduceQueryableExpression();
        /// <summary>
        /// Produces a queryable expression ready ti be compiled.
        /// </summary>
        /// <param name="expression">The queryable expression tree to continue.</param>
        public abstract Expression ProduceQueryableExpressionUsing( Expression expression );
        /// <summary>
        /// Produces a queryable expression ready ti be compiled.
        /// </summary>
        /// <param name="expression">The queryable expression tree to continue.</param>
        public abstract Expression ProduceQueryableExpressionUsingInstance( Expression expression );

        /// <summary>
        /// Used by DebuggerDisplay. Reading InnerMethod parses InnerQuery, so a blank or
        /// unparseable query makes the debugger display fail.
        /// </summary>
        internal string ToFullString()
        {
            var s = string.Format( "[{0}][{1}]", Result, Anchor );

            // InnerMethod is read up to three times here, and each read parses InnerQuery again.
            if( InnerMethod != null )
            {
                s += string.Format( "[{0}][{1}]", InnerMethod.Result, InnerMethod.Anchor );
            }

            return s;
        }
    }
}

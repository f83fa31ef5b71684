using System;
using System.Linq.Expressions;
using com.galnotia.sw.core.net.http.StringToExpression.ObjectMethods;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
    /// <summary>
    /// Base for "$name[inner]" query fragments that turn into LINQ calls over a collection.
    /// ToFullString rebuilds the fragment text.
    /// </summary>
    public abstract partial class CollectionMethod
    {
            public const char AnchorChar = '$';

            /// <summary>
            /// Gets the anchor representing the collection method.
            /// </summary>
            /// <value>The anchor.</value>
            public abstract string Anchor { get; }

            public virtual string AnchorPrefix
            {
                get { return AnchorChar.ToString(); }
            }

            public virtual string OpenMethodDelimiter
            {
                get { return "["; }
            }

            public virtual string CloseMethodDelimiter
            {
                get { return "]"; }
            }

            public ParameterExpression ParameterExpression { get; protected set; }

            protected Expression QueryableExpressionTree { get; set; }

            public Type CollectionType { get; protected set; }

            /// <summary>
            /// The text between the delimiters. Empty or whitespace means no inner filter, unless
            /// InnerObjectMethod supplies one.
            /// </summary>
            protected string InnerQuery { get; set; }

            /// <summary>
            /// Whether the produced call yields a single value or a new collection, such as
            /// Distinct.
            /// </summary>
            internal abstract CollectionMethodResult Result { get; }

            internal ObjectMethod InnerObjectMethod { get; set; }

            /// <summary>
            /// Produces a queryable expression ready to be compiled.
            /// </summary>
            public abstract Expression ProduceQueryableExpression();

            /// <summary>
            /// Produces a lambda expression representing this method.
            /// </summary>
            /// <returns>A lambda expression that is ready to be compiled.</returns>
            /// <remarks>Used only if it is the first method on an object expression tree.</remarks>
            public abstract LambdaExpression ProduceEnumerableLambdaExpression();

            /// <summary>
            /// Produces a queryable expression ready ti be compiled.
            /// </summary>
            /// <param name="expression">The queryable expression tree to continue.</param>
            public abstract Expression ProduceQueryableExpressionUsingInstance(Expression expression);

            /// <summary>
            /// Produces a queryable expression ready ti be compiled.
            /// </summary>
            /// <param name="expression">The queryable expression tree to continue.</param>
            public abstract Expression ProduceQueryableExpressionUsing(Expression expression);

            public virtual string ToFullString()
            {
                // For example, "$count[#x]" is rebuilt from the prefix, anchor, delimiters and
                // inner query.
                return String.Format("{0}{1}{2}{3}{4}", AnchorPrefix, Anchor, OpenMethodDelimiter, InnerQuery, CloseMethodDelimiter);
            }
    }
}

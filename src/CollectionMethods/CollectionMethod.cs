using System;
using System.Linq.Expressions;
using com.galnotia.sw.core.net.http.StringToExpression.ObjectMethods;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
    /// <summary>
    /// Base for "$name[inner]" query fragments that turn into LINQ calls over a collection.
    /// ToFullString rebuilds the fragment text.
    /// </summary>
    public abstract class CollectionMethod
    {
            public const char AnchorChar = '$';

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

            public abstract Expression ProduceQueryableExpression();

            public abstract LambdaExpression ProduceEnumerableLambdaExpression();

            public abstract Expression ProduceQueryableExpressionUsingInstance(Expression expression);

            public abstract Expression ProduceQueryableExpressionUsing(Expression expression);

            public virtual string ToFullString()
            {
                // For example, "$count[#x]" is rebuilt from the prefix, anchor, delimiters and
                // inner query.
                return String.Format("{0}{1}{2}{3}{4}", AnchorPrefix, Anchor, OpenMethodDelimiter, InnerQuery, CloseMethodDelimiter);
            }
    }
}

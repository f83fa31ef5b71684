/*
 * Adds two members to CollectionMethod: a settable lambda slot and an InnerMethod property that
 * parses InnerQuery against the same ParameterExpression.
 */
using System;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
    public abstract partial class CollectionMethod
    {
        internal LambdaExpression InnerLambdaForCollection { get; set; }

        internal CollectionMethod InnerMethod
        {
            get
            {
                // A null, empty or whitespace InnerQuery has nothing to parse, so reading
                // InnerMethod throws. Nothing is cached: every read calls the parser again.
                if( string.IsNullOrWhiteSpace( InnerQuery ) )
                    throw new InvalidOperationException();

                return CollectionMethodParser.Parse( ParameterExpression, InnerQuery );
            }
        }
    }
}

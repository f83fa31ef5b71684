/*
 * Maps an object-method query to the ObjectMethod type named by its prefix.
 */
using com.galnotia.sw.core.net.http.StringToExpression.ObjectMethods;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace com.galnotia.sw.core.net.http.StringToExpression.Design
{
    internal static class ObjectMethodParser
    {
        public static ObjectMethod Parse(ParameterExpression parameterExpression, string query)
        {
            // The key is the text before the first '(', so "#gte(5)" selects "#gte"; matching is
            // exact and case-sensitive, and the full query, parentheses included, goes to the
            // chosen constructor.
            switch(new string(query.TakeWhile(x => { if (x != '(') return true; return false; }).ToArray()))
            {
                case "#eq":
                    return new EqualObjectMethod(parameterExpression, query);
                case "#neq":
                    return new NotEqualObjectMethod(parameterExpression, query);
                case "#gt":
                    return new GreaterThanObjectMethod(parameterExpression, query);
                case "#gte":
                    return new GreaterThanOrEqualObjectMethod(parameterExpression, query);
                case "#lt":
                    return new LessThanObjectMethod(parameterExpression, query);
                case "#lte":
                    return new LessThanOrEqualObjectMethod(parameterExpression, query);
                case "#contains":
                    return new StringContainsObjectMethod(parameterExpression, query);
                case "#startswith":
                    return new StringStartsWithObjectMethod(parameterExpression, query);
                // An unknown prefix, or a query without '(' that is not itself one of the listed
                // keys, throws ArgumentException.
                default:
                    throw new ArgumentException();
            }
        }
    }
}

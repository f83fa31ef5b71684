/*
 * Builds a call to a member's Contains method with a constant argument, from a query segment that
 * names a member and a value. The constructor parses the segment into member name, type and value
 * through the ObjectMethod base members. Produce returns the bare call, and ProduceLambda wraps
 * the same call in a lambda over the parameter.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;

namespace com.galnotia.sw.core.net.http.StringToExpression.ObjectMethods
{
    [DebuggerDisplay("{ToFullString()}")]
    class StringContainsObjectMethod : ObjectMethod
    {
        public StringContainsObjectMethod(ParameterExpression parameterExpression, string query)
        {
            if (parameterExpression == null)
                throw new ArgumentNullException("parameterExpression");
            if (string.IsNullOrWhiteSpace(query))
                throw new ArgumentNullException("query");

            ParameterExpression = parameterExpression;

            Parse(ParameterExpression.Type, query, ParameterExpression.Name);
        }

        /// <summary>
        /// After a fixed 10-character prefix is dropped, the member name runs up to the first
        /// character equal to MembersDelimiter. The value is the rest, minus its first character
        /// and minus a trailing ')' if present. Without a delimiter the value part is empty and
        /// Substring throws ArgumentOutOfRangeException.
        /// </summary>
        void Parse(Type declaringType, string query, string declaringQueryParameter)
        {
            DeclaringType = declaringType;

            DeclaringQueryParameter = declaringQueryParameter;

            query = query.Substring(10, query.Length - 10);

            var memberName = new string(query.TakeWhile(x => x.ToString() != MembersDelimiter).ToArray());

            MemberType = ExtractMemberReturnType(memberName, null);

            MemberName = memberName;

            var memberValue = new string(query.SkipWhile(x => x.ToString() != MembersDelimiter).ToArray());

            var actualValue = "";

            if (memberValue.EndsWith(")", StringComparison.InvariantCulture))
                actualValue = memberValue.Substring(1, memberValue.Length - 2);
            else
                actualValue = memberValue.Substring(1, memberValue.Length - 1);

            MemberValue = actualValue;
        }


        public override string Anchor
        {
            get
            {
                return "contains";
            }
        }

        public override Type ReturnType
        {
            get
            {
                return typeof(bool);
            }
        }

        public override Expression Produce()
        {
            var expression = ExtractMemberExpression(MemberName, lastExpression: null);
            // The constant is typed as the member's own type, found by ExtractMemberReturnType, so
            // Contains is looked up for an argument of that type.
            var eval = Expression.Constant(MemberValue, MemberType);
            var methodInfo = Expression.Call(
                expression,
                "Contains",
                null,
                eval);

            return methodInfo;
        }

        public override LambdaExpression ProduceLambda()
        {
            var expression = ExtractMemberExpression(MemberName, lastExpression: null);
            var eval = Expression.Constant(MemberValue, MemberType);
            var methodInfo = Expression.Call(
                expression,
                "Contains",
                null,
                eval);

            // Builds the same call as Produce, wrapped as a lambda whose only parameter is the one
            // given to the constructor.
            return Expression.Lambda(methodInfo, ParameterExpression);
        }
    }
}

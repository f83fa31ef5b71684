/*
 * Turns a text equality test into a LINQ expression that compares one member of a lambda parameter
 * with a constant. The constructor stores the parameter and calls Parse at once. Parse splits the
 * query into a member name and a value text, looks up the member's type, and converts the text
 * into a typed value, keeping all of it in properties inherited from ObjectMethod. Produce returns
 * only the comparison body, while ProduceLambda wraps the same comparison in a lambda over the
 * stored parameter. Enum members get an extra check that the parsed value is a named constant.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;

namespace com.galnotia.sw.core.net.http.StringToExpression.ObjectMethods
{
    [SuppressMessage("ReSharper", "UseStringInterpolation")]
    [DebuggerDisplay("{ToFullString()}")]
    internal class EqualObjectMethod : ObjectMethod
    {
        public EqualObjectMethod(ParameterExpression parameterExpression, string query)
        {
            if (parameterExpression == null) throw new ArgumentNullException(nameof(parameterExpression));
            if (string.IsNullOrWhiteSpace(query)) throw new ArgumentNullException(nameof(query));

            ParameterExpression = parameterExpression;
            // Because Parse runs inside the constructor, a query whose value cannot be converted
            // throws here, before the object is ever returned.
            Parse(ParameterExpression.Type, query, ParameterExpression.Name);
        }

        private void Parse(Type declaringType, string query, string declaringQueryParameter)
        {
            DeclaringType = declaringType;
            DeclaringQueryParameter = declaringQueryParameter;
            // Drops the first four characters, meaning "#eq("; for "#eq(Age,30)" this leaves
            // "Age,30)". A query shorter than four characters throws.
            query = query.Substring(4, query.Length - 4);

            // The member name is every character before the first members delimiter. Because each
            // char's ToString is compared with MembersDelimiter, only a one-character delimiter
            // can ever match.
            var memberName = new string(query.TakeWhile(x => x.ToString() != MembersDelimiter).ToArray());
            MemberType = ExtractMemberReturnType(memberName);
            MemberName = memberName;
            // The value part starts at the delimiter and keeps it as its first character. The
            // branch below drops it with Substring(1, ...) and also drops a trailing ')' when
            // present: for a value part of delimiter, '3', '0', ')' (length 4), Substring(1, 2)
            // gives "30". With no delimiter the value part is empty, and Substring(1, -1) throws
            // ArgumentOutOfRangeException.
            var memberValue = new string(query.SkipWhile(x => x.ToString() != MembersDelimiter).ToArray());
            var memberValueQuery = "";
            if (memberValue.EndsWith(")", StringComparison.InvariantCulture))
                memberValueQuery = memberValue.Substring(1, memberValue.Length - 2);
            else
                memberValueQuery = memberValue.Substring(1, memberValue.Length - 1);

            // The first matching type branch sets MemberValue. Enum.Parse is case-sensitive and
            // also accepts a number, so "99" becomes the enum value 99 even when no constant has
            // it; Produce rejects that later.
            if (MemberType.IsEnum)
                MemberValue = Enum.Parse(MemberType, memberValueQuery);
            else if (MemberType == typeof(Guid))
            {
                MemberValue = Guid.Parse(memberValueQuery);
            }
            else if (MemberType == typeof(DateTime))
            {
                long dateTime;
                // Text that parses as a long is read as a tick count, so "0" gives
                // DateTime.MinValue. Anything else goes to DateTime.Parse with the current
                // culture.
                if (long.TryParse(memberValueQuery, out dateTime))
                {
                    MemberValue = new DateTime(dateTime);
                }
                else
                    MemberValue = DateTime.Parse(memberValueQuery);
            }
            else if (MemberType == typeof(DateTimeOffset))
            {
                MemberValue = DateTimeOffset.Parse(memberValueQuery);
            }
            else if (MemberType == typeof(TimeSpan))
            {
                MemberValue = TimeSpan.Parse(memberValueQuery);
            }
            else if (MemberType == typeof(string) || MemberType == typeof(object))
            {
                // String and object members take the text exactly as cut, with no trimming or
                // unquoting.
                MemberValue = memberValueQuery;
            }
            else if (MemberType == typeof(char))
            {
                // char.Parse accepts exactly one character and throws FormatException for longer
                // or empty text.
                MemberValue = char.Parse(memberValueQuery);
            }
            else if (MemberType == typeof(decimal))
            {
                // The numeric branches pass InvariantCulture, so '.' is always the decimal
                // separator and "1.5" parses as 1.5 on any machine.
                MemberValue = decimal.Parse(memberValueQuery, CultureInfo.InvariantCulture);
            }
            else if (MemberType == typeof(double))
            {
                MemberValue = double.Parse(memberValueQuery, CultureInfo.InvariantCulture);
            }
            else if (MemberType == typeof(float))
            {
                MemberValue = float.Parse(memberValueQuery, CultureInfo.InvariantCulture);
            }
            else if (MemberType == typeof(Guid?))
            {
                // The nullable Guid, DateTime and decimal branches store a plain boxed value of
                // the underlying type, and none of them can produce null from text.
                MemberValue = Guid.Parse(memberValueQuery);
            }
            else if (MemberType == typeof(DateTime?))
            {
                long dateTime;
                if (long.TryParse(memberValueQuery, out dateTime))
                {
                    MemberValue = new DateTime(dateTime);
                }
                else
                    MemberValue = DateTime.Parse(memberValueQuery);
            }
            else if (MemberType == typeof(decimal?))
            {
                MemberValue = decimal.Parse(memberValueQuery, CultureInfo.InvariantCulture);
            }
            else if (MemberType == typeof(int))
            {
                MemberValue = int.Parse(memberValueQuery, CultureInfo.InvariantCulture);
            }
            else if (MemberType == typeof(bool))
            {
                // bool.Parse accepts "true" or "false" in any letter case and ignores surrounding
                // white space.
                MemberValue = bool.Parse(memberValueQuery);
            }
            else
            {
                //fallback mode
                var expressionEvaluator = new SimpleExpressionEvaluator.ExpressionEvaluator();
                // Any other type is evaluated as an arithmetic expression and converted; a
                // nullable type such as int? is converted to its underlying type.
                MemberValue = Convert.ChangeType(expressionEvaluator.Evaluate(memberValueQuery), Nullable.GetUnderlyingType(MemberType) ?? MemberType, CultureInfo.InvariantCulture);
            }
        }

        public override string Anchor => "eq";
        public override Type ReturnType => typeof(bool);

        /// <summary>
        /// Produce returns only the Equal node, for callers that wrap it in their own lambda; it
        /// uses the same member and constant as ProduceLambda.
        /// </summary>
        public override Expression Produce()
        {
            if (MemberType.IsEnum)
            {
                var memberExpression = ExtractMemberExpression(MemberName);
                // Values with no named constant of their own, such as the "99" case above or a
                // combined flags value, are rejected here with InvalidCastException. The
                // Enum.Parse of ToString that follows yields the same value again.
                if (Enum.IsDefined(MemberType, MemberValue) == false)
                    throw new InvalidCastException("Specified enum parameter is not defined.");
                var value = Enum.Parse(MemberType, MemberValue.ToString());
                var constantExpression = Expression.Constant(value, MemberType);
                return Expression.Equal(memberExpression, constantExpression);
            }
            else
            {
                var memberExpression = ExtractMemberExpression(MemberName);
                // Typing the constant as MemberType rather than by the boxed value's runtime type
                // lets a nullable member such as int? get an int? constant even though MemberValue
                // holds a plain int.
                var constantExpression = Expression.Constant(MemberValue, MemberType);
                return Expression.Equal(memberExpression, constantExpression);
            }
        }

        private MethodCallExpression ExtractStringMethodExpression()
        {
            var memberExpression = ExtractMemberExpression(MemberName);
            var constantExpression = Expression.Constant(MemberValue, MemberType);
            var stringComparisonExpression = Expression.Constant(StringComparison.InvariantCulture);
            var methodCallExpression = Expression.Call(memberExpression, "Equals", null, constantExpression, stringComparisonExpression);
            return methodCallExpression;
        }

        /// <summary>
        /// The lambda closes over the constructor's parameter, and Expression.Lambda infers a
        /// delegate type of Func taking the parameter type and returning bool.
        /// </summary>
        public override LambdaExpression ProduceLambda()
        {
            if (MemberType.IsEnum)
            {
                var memberExpression = ExtractMemberExpression(MemberName);
                if (Enum.IsDefined(MemberType, MemberValue) == false)
                    throw new InvalidCastException("Specified enum parameter is not defined.");
                var value = Enum.Parse(MemberType, MemberValue.ToString());
                var constantExpression = Expression.Constant(value, MemberType);
                var equalExpression = Expression.Equal(memberExpression, constantExpression);
                return Expression.Lambda(equalExpression, ParameterExpression);
            }
            else
            {
                var memberExpression = ExtractMemberExpression(MemberName);
                var constantExpression = Expression.Constant(MemberValue, MemberType);
                var equalExpression = Expression.Equal(memberExpression, constantExpression);
                return Expression.Lambda(equalExpression, ParameterExpression);
            }
        }
    }
}

/*
 * Turns one text filter clause into a not-equal test on a member of a lambda parameter. The
 * constructor validates its input and calls Parse. Parse cuts a fixed-length prefix off the query,
 * reads the member name up to the members delimiter, and converts the remaining text into a value
 * of the member's type. Produce and ProduceLambda build a NotEqual node from the stored name, type
 * and value. For enum members, both methods first check that the parsed value is a defined member
 * of the enum.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using SimpleExpressionEvaluator;

namespace com.galnotia.sw.core.net.http.StringToExpression.ObjectMethods
{
    internal class NotEqualObjectMethod : ObjectMethod
    {
        public NotEqualObjectMethod(ParameterExpression parameterExpression, string query)
        {
            if (parameterExpression == null)
                throw new ArgumentNullException("parameterExpression");

            // Empty and whitespace-only queries count as missing and raise ArgumentNullException.
            if (string.IsNullOrWhiteSpace(query))
                throw new ArgumentNullException("query");

            ParameterExpression = parameterExpression;
            Parse(ParameterExpression.Type, query, ParameterExpression.Name);
        }

        private void Parse(Type declaringType, string query, string declaringQueryParameter)
        {
            this.DeclaringType = declaringType;
            this.DeclaringQueryParameter = declaringQueryParameter;
            // The first five characters are dropped whatever they contain, so the member name must
            // begin exactly at index 5. A query shorter than five characters throws
            // ArgumentOutOfRangeException.
            query = query.Substring(5, query.Length - 5);
            // Unlike the ordering comparisons, the member name here is everything before the first
            // MembersDelimiter, with no search for OpenMethodDelimiter.
            var member = string.Concat(query.TakeWhile(x => x.ToString() != MembersDelimiter));
            MemberType = ExtractMemberReturnType(member);
            MemberName = member;
            // With no MembersDelimiter, memberValue is empty and the Substring calls below throw
            // ArgumentOutOfRangeException.
            var memberValue = string.Concat(query.SkipWhile(x => x.ToString() != MembersDelimiter));
            var val = "";
            if (memberValue.EndsWith(")", StringComparison.InvariantCulture))
                val = memberValue.Substring(1, memberValue.Length - 2);
            else val = memberValue.Substring(1, memberValue.Length - 1);

            if (MemberType.IsEnum)
                MemberValue = Enum.Parse(MemberType, val);
            else if (MemberType == typeof(Guid))
            {
                MemberValue = Guid.Parse(val);
            }
            else if (MemberType == typeof(DateTime))
            {
                long timestamp = 0;
                // A value made only of digits is read as ticks: 864000000000 becomes one day after
                // 0001-01-01. A negative tick count makes the DateTime constructor throw.
                if (long.TryParse(val, out timestamp))
                {
                    MemberValue = new DateTime(timestamp);
                }
                else MemberValue = DateTime.Parse(val);
            }
            else if (MemberType == typeof(DateTimeOffset))
            {
                MemberValue = DateTimeOffset.Parse(val);
            }
            else if (MemberType == typeof(TimeSpan))
            {
                MemberValue = TimeSpan.Parse(val);
            }
            else if (MemberType == typeof(string) || MemberType == typeof(object))
            {
                MemberValue = val;
            }
            else if (MemberType == typeof(char))
            {
                // char.Parse needs exactly one character, so val of ab or an empty val throws
                // FormatException.
                MemberValue = char.Parse(val);
            }
            else if (MemberType == typeof(decimal))
            {
                MemberValue = decimal.Parse(val, CultureInfo.InvariantCulture);
            }
            else if (MemberType == typeof(double))
            {
                MemberValue = double.Parse(val, CultureInfo.InvariantCulture);
            }
            else if (MemberType == typeof(float))
            {
                MemberValue = float.Parse(val, CultureInfo.InvariantCulture);
            }
            else if (MemberType == typeof(Guid?))
            {
                MemberValue = Guid.Parse(val);
            }
            else if (MemberType == typeof(DateTime?))
            {
                long timestamp = 0;
                if (long.TryParse(val, out timestamp))
                {
                    MemberValue = new DateTime(timestamp);
                }
                else MemberValue = DateTime.Parse(val);
            }
            else if (MemberType == typeof(decimal?))
            {
                MemberValue = decimal.Parse(val, CultureInfo.InvariantCulture);
            }
            else if (MemberType == typeof(int))
            {
                MemberValue = int.Parse(val, CultureInfo.InvariantCulture);
            }
            else if (MemberType == typeof(bool))
            {
                MemberValue = bool.Parse(val);
            }
            else
            {
                var evaluator = new ExpressionEvaluator();
                // Unlisted types, and nullable types other than Guid?, DateTime? and decimal?, go
                // through ExpressionEvaluator. The result is converted with Convert.ChangeType to
                // the non-nullable underlying type.
                MemberValue = Convert.ChangeType(evaluator.Evaluate(val), Nullable.GetUnderlyingType(MemberType) ?? MemberType, CultureInfo.InvariantCulture);
            }
        }

        public override Type ReturnType
        {
            get { return typeof(bool); }
        }

        public override string Anchor
        {
            get { return "neq"; }
        }

        public override Expression Produce()
        {
            if (MemberType.IsEnum)
            {
                var enumMemberExpression = ExtractMemberExpression(MemberName);

                // Enum.Parse in Parse accepts numbers that name no member. For example, 99 on an
                // enum without that value reaches this point and raises InvalidCastException
                // instead of producing a comparison.
                if (!Enum.IsDefined(MemberType, MemberValue))
                    throw new InvalidCastException("Specified enum parameter is not defined.");

                // Converts the value to text and parses it back, which yields an enum-typed value
                // for the constant.
                var value = Enum.Parse(MemberType, MemberValue.ToString());

                var enumConstant = Expression.Constant(value, MemberType);

                return Expression.NotEqual(enumMemberExpression, enumConstant);
            }

            var memberExpression = ExtractMemberExpression(MemberName);
            var constant = Expression.Constant(MemberValue, MemberType);
            // For non-enum members, NotEqual uses the type's inequality operator, so a string
            // member compares with string inequality (ordinal), not the InvariantCulture
            // comparison.
            return Expression.NotEqual(memberExpression, constant);
        }

        private UnaryExpression ExtractStringMethodExpression()
        {
            var memberExpression = ExtractMemberExpression(MemberName);

            ConstantExpression constant = Expression.Constant(MemberValue, MemberType);
            ConstantExpression stringComparison = Expression.Constant(StringComparison.InvariantCulture);

            var notMethod = Expression.Not(Expression.Call(memberExpression, "Equals", null, constant, stringComparison));
            return notMethod;
        }

        public override LambdaExpression ProduceLambda()
        {
            if (MemberType.IsEnum)
            {
                var enumMemberExpression = ExtractMemberExpression(MemberName);

                if (!Enum.IsDefined(MemberType, MemberValue))
                    throw new InvalidCastException("Specified enum parameter is not defined.");

                var value = Enum.Parse(MemberType, MemberValue.ToString());

                var enumConstant = Expression.Constant(value, MemberType);

                var notEqual = Expression.NotEqual(enumMemberExpression, enumConstant);
                // Both branches wrap the comparison in a lambda over ParameterExpression, so the
                // enum check happens whenever the lambda is built.
                return Expression.Lambda(notEqual, ParameterExpression);
            }

            var memberExpression = ExtractMemberExpression(MemberName);
            var constant = Expression.Constant(MemberValue, MemberType);
            var comparison = Expression.NotEqual(memberExpression, constant);
            return Expression.Lambda(comparison, ParameterExpression);
        }

    }
}

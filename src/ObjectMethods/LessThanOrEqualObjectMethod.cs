/*
 * Turns one text filter clause into a less-than-or-equal test on a member of a lambda parameter.
 * Construction validates the parameter and query, then Parse fills MemberName, MemberType and
 * MemberValue from the query text. Produce and ProduceLambda turn those three values into a
 * LessThanOrEqual node, either on its own or as the body of a lambda over the stored parameter.
 * Parsing happens once in the constructor, while the expression nodes are rebuilt on every Produce
 * or ProduceLambda call.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using SimpleExpressionEvaluator;

namespace com.galnotia.sw.core.net.http.StringToExpression.ObjectMethods
{
    [DebuggerDisplay("{ToFullString()}")]
    internal class LessThanOrEqualObjectMethod : ObjectMethod
    {
        public LessThanOrEqualObjectMethod(ParameterExpression parameterExpression, string query)
        {
            if (parameterExpression == null)
                throw new ArgumentNullException("parameterExpression");

            // Blank or whitespace-only queries are rejected with the same ArgumentNullException as
            // a null query.
            if (string.IsNullOrWhiteSpace(query))
                throw new ArgumentNullException("query");

            ParameterExpression = parameterExpression;
            Parse(ParameterExpression.Type, query, ParameterExpression.Name);
        }

        private void Parse(Type declaringType, string query, string declaringQueryParameter)
        {
            this.DeclaringType = declaringType;
            this.DeclaringQueryParameter = declaringQueryParameter;
            // Takes the text between the last OpenMethodDelimiter and the first MembersDelimiter.
            // The base class then resolves this name on DeclaringType, which must be set first.
            var member = string.Concat(query.TakeWhile(x => x.ToString() != MembersDelimiter).Reverse().TakeWhile(x => x.ToString() != OpenMethodDelimiter).Reverse());
            MemberType = ExtractMemberReturnType(member);
            MemberName = member;
            var memberValue = string.Concat(query.SkipWhile(x => x.ToString() != MembersDelimiter));
            var val = "";
            // val is memberValue without its first character, the delimiter, and without a
            // trailing parenthesis if there is one.
            if (memberValue.EndsWith(")", StringComparison.InvariantCulture))
                val = memberValue.Substring(1, memberValue.Length - 2);
            else val = memberValue.Substring(1, memberValue.Length - 1);

            // Enum.Parse accepts either a member name or a number, so an undefined numeric value
            // still yields an enum value here.
            if (MemberType.IsEnum)
                MemberValue = Enum.Parse(MemberType, val);
            else if (MemberType == typeof(Guid))
            {
                MemberValue = Guid.Parse(val);
            }
            else if (MemberType == typeof(DateTime))
            {
                long timestamp = 0;
                // Digits alone are treated as DateTime ticks, so 600000000 means one minute after
                // 0001-01-01. Text such as a formatted date falls through to DateTime.Parse, which
                // uses the current culture.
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
                // The nullable branches store the plain parsed value. Expression.Constant later
                // accepts it for the nullable MemberType.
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
                // The fallback handles member types without their own branch. It converts the
                // ExpressionEvaluator result to MemberType, or to its underlying type when
                // MemberType is nullable.
                MemberValue = Convert.ChangeType(evaluator.Evaluate(val), Nullable.GetUnderlyingType(MemberType) ?? MemberType, CultureInfo.InvariantCulture);
            }
        }


        public override string Anchor
        {
            get { return "lte"; }
        }

        public override Type ReturnType
        {
            get { return typeof(bool); }
        }

        public override Expression Produce()
        {
            var memberExpression = ExtractMemberExpression(MemberName);
            var constant = Expression.Constant(MemberValue, MemberType);
            // The constant is typed as MemberType, so the member and the value share one type: an
            // int? member is compared against an int? constant.
            return Expression.LessThanOrEqual(memberExpression, constant);
        }

        public override LambdaExpression ProduceLambda()
        {
            var memberExpression = ExtractMemberExpression(MemberName);
            var constant = Expression.Constant(MemberValue, MemberType);
            var comparison = Expression.LessThanOrEqual(memberExpression, constant);
            // The result is a one-parameter lambda returning bool, built over the same
            // ParameterExpression that the member expression was taken from.
            return Expression.Lambda(comparison, ParameterExpression);
        }
    }
}

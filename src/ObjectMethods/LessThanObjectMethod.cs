/*
 * Turns one text filter clause into a less-than test on a member of a lambda parameter. The
 * constructor checks its arguments, stores the parameter and runs Parse. Parse takes the member
 * name out of the query, gets that member's type from the base class, and converts the text after
 * the members delimiter into a value of that type. Produce and ProduceLambda read the stored
 * MemberName, MemberType and MemberValue, so they rely on Parse having run in the constructor.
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
    internal class LessThanObjectMethod : ObjectMethod
    {
        public LessThanObjectMethod(ParameterExpression parameterExpression, string query)
        {
            if (parameterExpression == null)
                throw new ArgumentNullException("parameterExpression");

            if (string.IsNullOrWhiteSpace(query))
                throw new ArgumentNullException("query");

            ParameterExpression = parameterExpression;
            Parse(ParameterExpression.Type, query, ParameterExpression.Name);
        }

        private void Parse(Type declaringType, string query, string declaringQueryParameter)
        {
            this.DeclaringType = declaringType;
            this.DeclaringQueryParameter = declaringQueryParameter;
            // The member name is the text before the first MembersDelimiter, trimmed to what
            // follows the last OpenMethodDelimiter in that prefix. Reversing twice lets TakeWhile
            // scan from the right. Each char is compared through ToString, so only
            // single-character delimiters can match.
            var member = string.Concat(query.TakeWhile(x => x.ToString() != MembersDelimiter).Reverse().TakeWhile(x => x.ToString() != OpenMethodDelimiter).Reverse());
            MemberType = ExtractMemberReturnType(member);
            MemberName = member;
            // memberValue keeps the delimiter as its first character. If the query has no
            // MembersDelimiter, memberValue is empty and the Substring below throws
            // ArgumentOutOfRangeException.
            var memberValue = string.Concat(query.SkipWhile(x => x.ToString() != MembersDelimiter));

            var val = "";
            // Drops the leading delimiter and, when present, one closing parenthesis: a tail of
            // the delimiter followed by 30) gives val 30.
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
                // A purely numeric value is read as a tick count, not as a formatted date: 1000
                // gives a DateTime 1000 ticks after 0001-01-01. Any other text goes through
                // DateTime.Parse with the current culture.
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
                // Types without a branch above, including nullable ones such as int?, are
                // evaluated by ExpressionEvaluator. The result is converted to the underlying
                // non-nullable type with the invariant culture.
                MemberValue = Convert.ChangeType(evaluator.Evaluate(val), Nullable.GetUnderlyingType(MemberType) ?? MemberType, CultureInfo.InvariantCulture);
            }
        }


        public override string Anchor
        {
            get { return "lt"; }
        }

        public override Type ReturnType
        {
            get { return typeof(bool); }
        }

        public override Expression Produce()
        {
            var memberExpression = ExtractMemberExpression(MemberName);
            // The constant is typed as MemberType rather than by the boxed value's runtime type. A
            // decimal? member therefore gets a decimal? constant, so both LessThan operands have
            // the same type.
            var constant = Expression.Constant(MemberValue, MemberType);
            return Expression.LessThan(memberExpression, constant);
        }

        public override LambdaExpression ProduceLambda()
        {
            var memberExpression = ExtractMemberExpression(MemberName);
            var constant = Expression.Constant(MemberValue, MemberType);
            var comparison = Expression.LessThan(memberExpression, constant);
            return Expression.Lambda(comparison, ParameterExpression);
        }
    }
}

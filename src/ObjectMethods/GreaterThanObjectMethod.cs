/*
 * Turns a text greater-than test into a LINQ expression comparing one member of a lambda parameter
 * with a constant. Parsing runs in the constructor and uses nearly the same type-by-type
 * conversion as EqualObjectMethod. The member name is found differently: it is cut from between
 * the last open-method delimiter and the first members delimiter, so the query's leading keyword
 * needs no fixed length. Produce returns the bare GreaterThan node, and ProduceLambda wraps it in
 * a lambda over the stored parameter.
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
    internal class GreaterThanObjectMethod : ObjectMethod
    {
        public GreaterThanObjectMethod(ParameterExpression parameterExpression, string query)
        {
            if (parameterExpression == null) throw new ArgumentNullException(nameof(parameterExpression));
            if (string.IsNullOrWhiteSpace(query)) throw new ArgumentNullException(nameof(query));

            ParameterExpression = parameterExpression;
            Parse(ParameterExpression.Type, query, ParameterExpression.Name);
        }

        private void Parse(Type declaringType, string query, string declaringQueryParameter)
        {
            DeclaringType = declaringType;
            DeclaringQueryParameter = declaringQueryParameter;

            // The text before the first members delimiter is reversed, cut at the first
            // open-method delimiter met, and reversed back, which leaves only what follows the
            // last open delimiter. For a prefix of keyword, open delimiter, "Age", the name is
            // "Age". Without any open delimiter, the whole prefix becomes the name.
            var memberName = new string(new string(query.TakeWhile(x => x.ToString() != MembersDelimiter).ToArray()).Reverse().TakeWhile(x => x.ToString() != OpenMethodDelimiter).Reverse().ToArray());
            MemberType = ExtractMemberReturnType(memberName);
            MemberName = memberName;
            // As in the equality parse, the value part keeps its leading delimiter, and a trailing
            // ')' is dropped below. For a value part of delimiter, '4', '2', ')', the text becomes
            // "42".
            var memberValue = new string(query.SkipWhile(x => x.ToString() != MembersDelimiter).ToArray());
            var memberValueQuery = "";
            if (memberValue.EndsWith(")", StringComparison.InvariantCulture))
                memberValueQuery = memberValue.Substring(1, memberValue.Length - 2);
            else
                memberValueQuery = memberValue.Substring(1, memberValue.Length - 1);

            // There is no char branch here, so a char member falls through to the fallback
            // evaluator at the end.
            if (MemberType.IsEnum)
                MemberValue = Enum.Parse(MemberType, memberValueQuery);
            else if (MemberType == typeof(Guid))
            {
                MemberValue = Guid.Parse(memberValueQuery);
            }
            else if (MemberType == typeof(DateTime))
            {
                long dateTime;
                // A long value is taken as ticks; other text goes to DateTime.Parse with the
                // current culture.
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
                MemberValue = memberValueQuery;
            }
            else if (MemberType == typeof(decimal))
            {
                // InvariantCulture makes '.' the decimal separator regardless of the machine's
                // culture.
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
                MemberValue = bool.Parse(memberValueQuery);
            }
            else 
            {
                //fallback mode
                var expressionEvaluator = new SimpleExpressionEvaluator.ExpressionEvaluator();
                // Types not matched above, such as long or int?, go through
                // SimpleExpressionEvaluator's Evaluate and are converted to the underlying type. A
                // result that does not fit, like 300 for a byte member, makes Convert.ChangeType
                // throw OverflowException.
                MemberValue = Convert.ChangeType(expressionEvaluator.Evaluate(memberValueQuery), Nullable.GetUnderlyingType(MemberType) ?? MemberType, CultureInfo.InvariantCulture);
            }
        }

        public override string Anchor => "gt";
        public override Type ReturnType => typeof(bool);

        /// <summary>
        /// Produce returns only the GreaterThan node. ProduceLambda builds the identical node and
        /// wraps it over the constructor's parameter.
        /// </summary>
        public override Expression Produce()
        {
            var memberExpression = ExtractMemberExpression(MemberName);
            // The constant carries MemberType, so an int? member gets an int? constant although
            // MemberValue holds a plain int. With both operands nullable, GreaterThan is lifted
            // and yields false when the member is null.
            var constantExpression = Expression.Constant(MemberValue, MemberType);
            return Expression.GreaterThan(memberExpression, constantExpression);
        }

        public override LambdaExpression ProduceLambda()
        {
            var memberExpression = ExtractMemberExpression(MemberName);
            var constantExpression = Expression.Constant(MemberValue, MemberType);
            var comparisonExpression = Expression.GreaterThan(memberExpression, constantExpression);
            return Expression.Lambda(comparisonExpression, ParameterExpression);
        }
    }
}

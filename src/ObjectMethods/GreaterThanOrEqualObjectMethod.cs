/*
 * Turns a text greater-than-or-equal test into a LINQ comparison between one member of a lambda
 * parameter and a constant. The constructor parses at once. The member name is cut from between
 * the last open-method delimiter and the first members delimiter, its type is looked up, and the
 * value text is converted by the first matching type branch. Produce yields the bare
 * GreaterThanOrEqual node for embedding in a larger tree, and ProduceLambda yields the same node
 * as a one-parameter lambda over the stored parameter.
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
    internal class GreaterThanOrEqualObjectMethod : ObjectMethod
    {
        public GreaterThanOrEqualObjectMethod(ParameterExpression parameterExpression, string query)
        {
            if (parameterExpression == null) throw new ArgumentNullException(nameof(parameterExpression));
            if (string.IsNullOrWhiteSpace(query)) throw new ArgumentNullException(nameof(query));

            ParameterExpression = parameterExpression;
            // Parsing inside the constructor means an unparsable value throws before the object
            // exists, so a constructed instance always holds a converted MemberValue.
            Parse(ParameterExpression.Type, query, ParameterExpression.Name);
        }

        private void Parse(Type declaringType, string query, string declaringQueryParameter)
        {
            DeclaringType = declaringType;
            DeclaringQueryParameter = declaringQueryParameter;

            // For a prefix of keyword, open delimiter, "Price", reversing, cutting at the first
            // open delimiter met, and reversing back yields "Price". Any text before the open
            // delimiter is dropped whatever its length, so "gte" and "gt" prefixes are handled
            // alike.
            var memberName = new string(new string(query.TakeWhile(x => x.ToString() != MembersDelimiter).ToArray()).Reverse().TakeWhile(x => x.ToString() != OpenMethodDelimiter).Reverse().ToArray());
            MemberType = ExtractMemberReturnType(memberName);
            MemberName = memberName;
            // Everything from the first members delimiter onward is kept; Substring(1, ...) below
            // removes that delimiter. With no delimiter the value part is empty, and Substring
            // throws ArgumentOutOfRangeException.
            var memberValue = new string(query.SkipWhile(x => x.ToString() != MembersDelimiter).ToArray());
            var memberValueQuery = "";
            if (memberValue.EndsWith(")", StringComparison.InvariantCulture))
                memberValueQuery = memberValue.Substring(1, memberValue.Length - 2);
            else
                memberValueQuery = memberValue.Substring(1, memberValue.Length - 1);

            // The first matching branch sets MemberValue. There is no char branch here, so char
            // members reach the fallback.
            if (MemberType.IsEnum)
                MemberValue = Enum.Parse(MemberType, memberValueQuery);
            else if (MemberType == typeof(Guid))
            {
                MemberValue = Guid.Parse(memberValueQuery);
            }
            else if (MemberType == typeof(DateTime))
            {
                long dateTime;
                // Numeric text is taken as a tick count, so "0" gives DateTime.MinValue. Other
                // text goes to DateTime.Parse with the current culture.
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
                // String and object members keep the raw text, untrimmed.
                MemberValue = memberValueQuery;
            }
            else if (MemberType == typeof(decimal))
            {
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
                // Nullable branches store the underlying value; the constant built in Produce
                // carries the nullable type itself.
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
                // Nullable.GetUnderlyingType returns null for a non-nullable type, hence the
                // fallback with ?? to MemberType. For a long? member, the evaluated result is
                // converted to long.
                MemberValue = Convert.ChangeType(expressionEvaluator.Evaluate(memberValueQuery), Nullable.GetUnderlyingType(MemberType) ?? MemberType, CultureInfo.InvariantCulture);
            }
        }

        public override string Anchor => "gte";
        public override Type ReturnType => typeof(bool);

        /// <summary>
        /// Produce hands back the bare node so that a caller can place it inside its own lambda or
        /// combine it with other conditions.
        /// </summary>
        public override Expression Produce()
        {
            var memberExpression = ExtractMemberExpression(MemberName);
            var constantExpression = Expression.Constant(MemberValue, MemberType);
            return Expression.GreaterThanOrEqual(memberExpression, constantExpression);
        }

        public override LambdaExpression ProduceLambda()
        {
            var memberExpression = ExtractMemberExpression(MemberName);
            // Typing the constant as MemberType keeps both operands alike for nullable members.
            // When both operands are nullable, the lifted comparison gives false for a null
            // member, so null rows never pass this filter.
            var constantExpression = Expression.Constant(MemberValue, MemberType);
            var comparisonExpression = Expression.GreaterThanOrEqual(memberExpression, constantExpression);
            return Expression.Lambda(comparisonExpression, ParameterExpression);
        }
    }
}

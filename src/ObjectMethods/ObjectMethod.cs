/*
 * Abstract base for methods read from a query string and turned into LINQ expression trees, such
 * as "(#anchor(Member,Value))". Subclasses supply the anchor, the return type and
 * Produce/ProduceLambda. The base supplies the delimiters, a text form, and two parallel recursive
 * walkers over member paths written as "A.B", "A[2]" or "Name{}". One walker finds the resulting
 * CLR type by reflection starting at DeclaringType. The other builds the matching Expression
 * starting at ParameterExpression. ParseMethod checks its arguments and passes them to
 * ObjectMethodParser.
 */
using com.galnotia.sw.core.net.http.StringToExpression.Design;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace com.galnotia.sw.core.net.http.StringToExpression.ObjectMethods
{
    internal abstract class ObjectMethod
    {
        public const char AnchorChar = '#';
        public const char OpenMethodDelimiterChar = '(';
        public const char CloseMethodDelimiterChar = ')';
        public const char MembersDelimiterChar = ',';

        #region Properties
        public abstract string Anchor
        {
            get;
        }
        public virtual string AnchorPrefix
        {
            get { return AnchorChar.ToString(); }
        }

        /// <summary>
        /// This is the only delimiter with a setter, so a subclass or caller can replace the
        /// default "," used by ToFullString.
        /// </summary>
        public virtual string MembersDelimiter
        {
            get;
            set;
        } = MembersDelimiterChar.ToString();

        public virtual string OpenMethodDelimiter
        {
            get { return OpenMethodDelimiterChar.ToString(); }
        }

        public virtual string CloseMethodDelimiter
        {
            get { return CloseMethodDelimiterChar.ToString(); }
        }

        /// <summary>
        /// Subclasses set these properties; DeclaringType and ParameterExpression must be set
        /// before the Extract helpers run, since those helpers start their walk from them.
        /// </summary>
        public string DeclaringQueryParameter { get; protected set; }

        public string MemberName { get; protected set; }

        public Type MemberType { get; protected set; }

        public object MemberValue { get; protected set; }

        public Type DeclaringType { get; protected set; }

        public abstract Type ReturnType { get; }

        public ParameterExpression ParameterExpression { get; protected set; }
        #endregion

        #region Methods

        public abstract Expression Produce();
        public abstract LambdaExpression ProduceLambda();
        public virtual string ToFullString()
        {
            // For Anchor "eq", MemberName "Name" and MemberValue 5 with default delimiters this
            // yields "(#eq(Name,5))"; a null MemberValue leaves the slot empty.
            return (string.Format("({0}{1}{2}{3}{4}{5}{6})", AnchorPrefix, Anchor, OpenMethodDelimiter, MemberName, MembersDelimiter, MemberValue, CloseMethodDelimiter));
        }

        /// <summary>
        /// Walks memberName one segment at a time and returns the type at its end: a plain segment
        /// gives the property type; "X[i]" gives char for strings, otherwise the array element or
        /// first generic argument; "X{}" gives the return type of a parameterless instance method,
        /// falling back to a one-argument Queryable operator closed over the first generic
        /// argument, e.g. "Count{}" on List&lt;int&gt; resolves to Queryable.Count&lt;int&gt; and
        /// yields int.
        /// </summary>
        protected Type ExtractMemberReturnType(string memberName, Type lastIterationType = null)
        {
            if (lastIterationType == null)
                return ExtractMemberReturnType(memberName, DeclaringType);
            else if (!memberName.Contains(".") && memberName.EndsWith("{}"))
                return (lastIterationType.GetMethod(memberName.Substring(0, memberName.Length - 2), Type.EmptyTypes) ?? typeof(Queryable).GetMethods().Where(x => x.Name == memberName.Substring(0, memberName.Length - 2) && x.GetParameters().Length == 1).Select(x => x.IsGenericMethodDefinition ? x.MakeGenericMethod(lastIterationType.GetGenericArguments()[0]) : x).FirstOrDefault(x => x.GetParameters()[0].ParameterType == typeof(IQueryable<>).MakeGenericType(lastIterationType.GetGenericArguments()[0]))).ReturnType;
            else if (!memberName.Contains(".") && !memberName.EndsWith("]", StringComparison.InvariantCulture))
                return lastIterationType.GetProperty(memberName).PropertyType;
            else if (!memberName.Contains(".") && memberName.EndsWith("]", StringComparison.InvariantCulture))
            {
                // "Tags[3]" becomes "Tags"; the index itself does not affect the type.
                var tempMemberName = string.Concat(memberName.TakeWhile(x => x != '['));
                var tempIterationType = lastIterationType.GetProperty(tempMemberName).PropertyType;
                if (tempIterationType == typeof(string))
                    return typeof(char);

                // Arrays report their element type; generic collections such as List<string> give
                // their first type argument, string.
                return tempIterationType.GetElementType() ?? tempIterationType.GetGenericArguments()[0];
            }
            else
            {
                // For "Orders[0].Total" the head is "Orders[0]" and the tail is "Total"; the extra
                // 1 skips the dot.
                var tempMemberName = string.Concat(memberName.TakeWhile(x => x != '.'));
                var propertyTail = string.Concat(memberName.Skip(1 + tempMemberName.Length));
                if (!tempMemberName.EndsWith("]", StringComparison.InvariantCulture))
                    return ExtractMemberReturnType(propertyTail, lastIterationType.GetProperty(tempMemberName).PropertyType);
                else
                {
                    // Strips the index from the head so the property itself can be looked up, and
                    // its element type becomes the start for the tail.
                    var prop = string.Concat(memberName.TakeWhile(x => x != '['));
                    var info = lastIterationType.GetProperty(prop);
                    return ExtractMemberReturnType(propertyTail, info.PropertyType.GetElementType() ?? info.PropertyType.GetGenericArguments()[0]);
                }

            }
        }

        /// <summary>
        /// Mirrors ExtractMemberReturnType segment for segment, so both must accept the same path
        /// syntax. This method builds property access, indexed access or method call expressions,
        /// chaining each result as the base for the next segment.
        /// </summary>
        protected Expression ExtractMemberExpression(string memberName, Expression lastExpression = null)
        {
            if (lastExpression == null)
                return ExtractMemberExpression(memberName, ParameterExpression);
            else if (!memberName.Contains(".") && !memberName.EndsWith("]", StringComparison.InvariantCulture) && !memberName.EndsWith("{}", StringComparison.InvariantCulture))
                return Expression.Property(lastExpression, memberName);
            else if (!memberName.Contains(".") && memberName.EndsWith("]", StringComparison.InvariantCulture))
            {
                // Takes the text between the last '[' and the closing ']': "Tags[12]" reversed is
                // "]21[sgaT", which is cut to "]21", then to "21", and reversed back to "12";
                // int.Parse throws on a non-numeric index.
                var index = string.Concat(memberName.Reverse().TakeWhile(x => x != '[').Skip(1).Reverse());
                var arrayIndex = int.Parse(index);
                var tempMemberName = string.Concat(memberName.TakeWhile(x => x != '['));
                var prop = Expression.Property(lastExpression, tempMemberName);
                if (prop.Type == typeof(string))
                {
                    // Expression.ArrayAccess needs an array, so a string is turned into a char
                    // array before it is indexed.
                    MethodInfo asCharArray = typeof(string).GetMethod("ToCharArray", Type.EmptyTypes);
                    MethodCallExpression cte = Expression.Call(prop, asCharArray);
                    return Expression.ArrayAccess(cte, Expression.Constant(arrayIndex));
                }
                else
                {
                    MethodInfo toArray = prop.Type.GetMethod("ToArray", Type.EmptyTypes);
                    // Arrays are indexed directly; otherwise the type's own parameterless ToArray
                    // is used, else Enumerable.ToArray with the property's generic arguments.
                    Expression cte = prop.Type.IsArray ? prop : toArray != null ? Expression.Call(prop, toArray) : Expression.Call(typeof(Enumerable), "ToArray", prop.Type.GetGenericArguments(), prop);
                    return Expression.ArrayAccess(cte, Expression.Constant(arrayIndex));
                }
            }
            else if (!memberName.Contains(".") && memberName.EndsWith("{}", StringComparison.InvariantCulture))
            {
                var tempMemberName = string.Concat(memberName.TakeWhile(x => x != '{'));

                //Now check if the method exists on the object itself
                var ownMethod = lastExpression.Type.GetMethod(tempMemberName, Type.EmptyTypes);
                // An instance method such as a parameterless method on the member's own type takes
                // priority over a Queryable operator of the same name.
                if (ownMethod != null)
                    return Expression.Call(lastExpression, ownMethod);

                // Chooses the single-parameter Queryable overload whose argument is IQueryable<T>,
                // with T the first generic argument of the current expression's type.
                var methodLinq = typeof(Queryable).GetMethods().Where(x => x.Name == tempMemberName && x.GetParameters().Length == 1).Select(x => x.IsGenericMethodDefinition ? x.MakeGenericMethod(lastExpression.Type.GetGenericArguments()[0]) : x).FirstOrDefault(x => x.GetParameters()[0].ParameterType == typeof(IQueryable<>).MakeGenericType(lastExpression.Type.GetGenericArguments()[0]));

                var asEnumerableInfo = typeof(Enumerable).GetMethods().FirstOrDefault(x => x.Name == "AsEnumerable").MakeGenericMethod(lastExpression.Type.GetGenericArguments()[0]);
                var asQueryableInfo = typeof(Queryable).GetMethods().FirstOrDefault(x => x.Name == "AsQueryable").MakeGenericMethod(lastExpression.Type.GetGenericArguments()[0]);

                // The collection is wrapped in AsEnumerable and then AsQueryable so that its
                // static type matches the IQueryable<T> parameter of the chosen operator.
                var asEnumerable = Expression.Call(null, asEnumerableInfo, lastExpression);
                var asQueryable = Expression.Call(null, asQueryableInfo, asEnumerable);

                return Expression.Call(null, methodLinq, asQueryable);
            }
            else
            {
                // Splits off the first dotted segment; the remainder is handled by the recursive
                // call with the new base expression.
                var firstPart = string.Concat(memberName.TakeWhile(x => x != '.'));
                var tail = string.Concat(memberName.Skip(1 + firstPart.Length));
                if (!firstPart.EndsWith("]", StringComparison.InvariantCulture))
                    return ExtractMemberExpression(tail, Expression.Property(lastExpression, firstPart));
                else
                {

                    // The index is taken from the head segment only, because the tail may hold
                    // further indexers of its own.
                    var index = string.Concat(firstPart.Reverse().TakeWhile(x => x != '[').Skip(1).Reverse());
                    var arrayIndex = int.Parse(index);
                    var tempMemberName = string.Concat(firstPart.TakeWhile(x => x != '['));
                    var prop = Expression.Property(lastExpression, tempMemberName);
                    if (prop.Type == typeof(string))
                    {
                        MethodInfo asCharArray = typeof(string).GetMethod("ToCharArray", Type.EmptyTypes);
                        MethodCallExpression cte = Expression.Call(prop, asCharArray);
                        // The indexed element becomes the base expression for resolving the rest
                        // of the path.
                        return ExtractMemberExpression(tail, Expression.ArrayAccess(cte, Expression.Constant(arrayIndex)));
                    }
                    else
                    {
                        MethodInfo toArray = prop.Type.GetMethod("ToArray", Type.EmptyTypes);
                        Expression cte = prop.Type.IsArray ? prop : toArray != null ? Expression.Call(prop, toArray) : Expression.Call(typeof(Enumerable), "ToArray", prop.Type.GetGenericArguments(), prop);
                        return ExtractMemberExpression(tail, Expression.ArrayAccess(cte, Expression.Constant(arrayIndex)));
                    }
                }
            }
        }

        public static ObjectMethod ParseMethod(ParameterExpression parameterExpression, string query)
        {
            if (parameterExpression == null)
                throw new ArgumentNullException("parameterExpression");
            // Whitespace-only text is rejected the same way as null, with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(query))
                throw new ArgumentNullException("query");

            return ObjectMethodParser.Parse(parameterExpression, query);
        }
        #endregion
    }
}

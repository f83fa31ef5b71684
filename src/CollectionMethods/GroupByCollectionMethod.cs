/*
 * Builds a Queryable.GroupBy call whose key comes from a comma-separated list of member paths,
 * each optionally renamed with " as ". The constructors split and trim the list once.
 * ProduceQueryableExpression turns each path into a member expression through the recursive
 * ExtractMemberExpression. For several paths or an alias, it packs the values into a dynamic class
 * from ClassFactory, binding each value to the property of matching name.
 * ProduceQueryableExpressionUsing rebinds the source, parameter and element type before producing
 * the same call, and the Enumerable entry points throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
	[DebuggerDisplay("{ToFullString()}")]
	public class GroupByCollectionMethod : CollectionMethod
	{
        internal GroupByCollectionMethod(Expression queryableExpressionTree, System.Type collectionType, string innerQuery)
        {
            if (collectionType == null) throw new System.ArgumentNullException(nameof(collectionType));
            // A blank key list is rejected because the grouping key needs at least one member.
            if (string.IsNullOrWhiteSpace(innerQuery)) throw new System.ArgumentNullException(nameof(innerQuery));

            this.QueryableExpressionTree = queryableExpressionTree;
            this.CollectionType = collectionType;
            this.InnerQuery = innerQuery;

            this.ParameterExpression = Expression.Parameter(collectionType, "");

            // "City, Year as Y" becomes ["City", "Year as Y"]; trimming removes the spaces left
            // around each comma.
            properties = InnerQuery.Split(',').ToList();
            for (int i = 0; i < properties.Count; i++)
            {
                properties[i] = properties[i].Trim();
            }
        }

        internal GroupByCollectionMethod(ParameterExpression parameterExpression, string innerQuery, Expression queryableExpressionTree, System.Type collectionType)
        {
            if (parameterExpression == null) throw new System.ArgumentNullException(nameof(parameterExpression));
            if (string.IsNullOrWhiteSpace(innerQuery)) throw new System.ArgumentNullException(nameof(innerQuery));

            this.QueryableExpressionTree = queryableExpressionTree;
            this.CollectionType = collectionType;

            if (parameterExpression == null) this.ParameterExpression = Expression.Parameter(collectionType, "");
            else this.ParameterExpression = parameterExpression;

            this.InnerQuery = innerQuery;

            properties = InnerQuery.Split(',').ToList();
            for (int i = 0; i < properties.Count; i++)
            {
                properties[i] = properties[i].Trim();
            }

            // The parameter's type overrides the collectionType argument, so the element type
            // always matches the lambda parameter.
            this.CollectionType = ParameterExpression.Type;
        }

        public override string Anchor => "groupby";

        internal override CollectionMethodResult Result => CollectionMethodResult.Collection;

        /// <summary>
        /// Trimmed key entries in the order written; this order sets the order of the dynamic
        /// class's properties and their bindings.
        /// </summary>
        private readonly List<string> properties;

		public static Expression ProduceQueryableExpression(Expression queryableExpressionTree, System.Type collectionType, string innerQuery)
		{
			var query = new GroupByCollectionMethod(queryableExpressionTree, collectionType, innerQuery);
		    return query.ProduceQueryableExpression();
		}

		public override Expression ProduceQueryableExpression()
		{

		    // Several entries produce a composite key. Each becomes a member expression over the
		    // element parameter and a property of the same type. The property is named by the
		    // alias, by the last segment of a dotted path, or by the entry itself.
		    if (properties.Count > 1)
		    {
		        var dynamicProperties = new List<DynamicProperty>();
		        var expressions = new List<Expression>();

		        foreach (var property in properties)
		        {
		            if (property.Contains(" as "))
		            {
		                // For "Customer.City as Town", the path "Customer.City" is resolved and
		                // the property is named "Town".
		                var items = property.Split(new string[] {" as "}, StringSplitOptions.RemoveEmptyEntries);
		                var accessExpression = ExtractMemberExpression(items[0], this.ParameterExpression);
		                expressions.Add(accessExpression);
		                dynamicProperties.Add(new DynamicProperty(items[1], accessExpression.Type, false));
                    }
		            else
		            {

		                var accessExpression = ExtractMemberExpression(property, this.ParameterExpression);
		                expressions.Add(accessExpression);
		                if (property.Contains("."))
		                {
		                    // Reverses the path, keeps characters up to the first dot, and
		                    // reverses back: "Customer.Address.City" gives "City". Two entries
		                    // ending in the same member name therefore yield the same property
		                    // name.
		                    var lastMemberName = new string(new string(property.Reverse().TakeWhile(x => x != '.').ToArray()).Reverse().ToArray());
		                    dynamicProperties.Add(new DynamicProperty(lastMemberName, accessExpression.Type, false));
		                }
		                else
		                    dynamicProperties.Add(new DynamicProperty(property, accessExpression.Type, false));
		            }
		        }

                // Property i of the dynamic class is bound to expression i, so dynamicProperties
                // and expressions must stay in the same order.
                var tupleType = ClassFactory.Instance.GetDynamicClass(dynamicProperties);
                var bindings = new MemberBinding[dynamicProperties.Count];
                for (int i = 0; i < bindings.Length; i++)
                {
                    bindings[i] = Expression.Bind(tupleType.GetProperty(dynamicProperties[i].Name), expressions[i]);
                }
                var newExpression = Expression.MemberInit(Expression.New(tupleType), bindings);
                var accessLambda = Expression.Lambda(newExpression, this.ParameterExpression);

                // GroupBy's type arguments are the element type and the key type, here the dynamic
                // class, so groups are keyed by instances of that class.
                return Expression.Call(typeof(Queryable), "GroupBy", new System.Type[] { this.CollectionType, accessLambda.Body.Type }, this.QueryableExpressionTree, Expression.Quote(accessLambda));
			}


            var name = properties[0];
            // A single aliased entry still goes through a one-property dynamic class so the alias
            // survives as the key's property name.
            if (name.Contains(" as "))
            {
                var items = name.Split(new string[] { " as " }, StringSplitOptions.RemoveEmptyEntries);
                var accessExpression = ExtractMemberExpression(items[0], this.ParameterExpression);
                var dynamicProperties = new List<DynamicProperty>();
                var expressions = new List<Expression>();
                expressions.Add(accessExpression);
                dynamicProperties.Add(new DynamicProperty(items[1], accessExpression.Type, false));

                var tupleType = ClassFactory.Instance.GetDynamicClass(dynamicProperties);
                var bindings = new MemberBinding[dynamicProperties.Count];
                for (int i = 0; i < bindings.Length; i++)
                {
                    bindings[i] = Expression.Bind(tupleType.GetProperty(dynamicProperties[i].Name), expressions[i]);
                }
                var newExpression = Expression.MemberInit(Expression.New(tupleType), bindings);
                var accessLambda = Expression.Lambda(newExpression, this.ParameterExpression);

                return Expression.Call(typeof(Queryable), "GroupBy", new System.Type[] { this.CollectionType, accessLambda.Body.Type }, this.QueryableExpressionTree, Expression.Quote(accessLambda));
            }
            else
            {
                // A single plain entry uses the member's own value as the key, for example a
                // string when grouping by City.
                var accessExpression = ExtractMemberExpression(name, this.ParameterExpression);
                var accessLambda = Expression.Lambda(accessExpression, this.ParameterExpression);

                return Expression.Call(typeof(Queryable), "GroupBy", new System.Type[] { this.CollectionType, accessLambda.Body.Type }, this.QueryableExpressionTree, Expression.Quote(accessLambda));
            }
        }

        public override Expression ProduceQueryableExpressionUsing(Expression expression)
        {
            // Overwrites this instance's source, parameter and element type with those of the
            // supplied queryable, whose single generic argument is the element type. It then
            // reuses ProduceQueryableExpression; later calls on the instance see this new state.
            QueryableExpressionTree = expression;
            this.ParameterExpression = Expression.Parameter(expression.Type.GetGenericArguments().Single(), "");
	        this.CollectionType = ParameterExpression.Type;

            return ProduceQueryableExpression();
        }

        /// <summary>
        /// Grouping is built only as a Queryable call; both Enumerable-oriented entry points throw.
        /// </summary>
        public override LambdaExpression ProduceEnumerableLambdaExpression()
        {
            throw new NotSupportedException();
        }

        public override Expression ProduceQueryableExpressionUsingInstance(Expression expression)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Resolves a member path against lastExpression one segment at a time and recurses on the
        /// rest. The segments it handles are a property name, Name[i] indexing, a parameterless
        /// Name() call, and a leading $param that stands for the current expression.
        /// </summary>
        private Expression ExtractMemberExpression(string memberName, Expression lastExpression)
        {
            // "$param", in any letter case, is the current expression itself. "$param.Name" drops
            // the prefix and the one character after it, then resolves "Name".
            if (memberName.ToLowerInvariant() == "$param" && lastExpression != null)
            {
                return lastExpression;
            }
            else if (memberName.ToLowerInvariant().StartsWith("$param", StringComparison.InvariantCulture))
            {
                var nextMemberName = new string(memberName.Skip("$param".Length + 1).ToArray());
                return ExtractMemberExpression(nextMemberName, lastExpression);
            }

            // A null start falls back to the element parameter, so top-level paths resolve against
            // one collection element.
            if (lastExpression == null) return ExtractMemberExpression(memberName, ParameterExpression);

            // A single segment with no index and no call is a plain property read.
            if (!memberName.Contains(".") && !memberName.EndsWith("]", StringComparison.InvariantCulture) && !memberName.EndsWith("()", StringComparison.InvariantCulture))
                return Expression.Property(lastExpression, memberName);

            if (!memberName.Contains(".") && memberName.EndsWith("]", StringComparison.InvariantCulture))
            {
                // Takes the text between the last '[' and the trailing ']': "Items[2]" reversed is
                // "]2[smetI", and skipping ']' and stopping at '[' leaves "2". int.Parse throws on
                // a non-numeric index.
                var indexString = new string(memberName.Reverse().Skip(1).TakeWhile(x => x != '[').Reverse().ToArray());
                var index = int.Parse(indexString);
                var indexedMemberName = new string(memberName.TakeWhile(x => x != '[').ToArray());
                var memberExp = Expression.Property(lastExpression, indexedMemberName);

                // A string is indexed by character through ToCharArray, so "Name[0]" yields the
                // first char of Name.
                if (memberExp.Type == typeof (string))
                {
                    var tempMethod = typeof(string).GetMethod("ToCharArray", new Type[] { });
                    var tempExpression = Expression.Call(memberExp, tempMethod);
                    return Expression.ArrayAccess(tempExpression, Expression.Constant(index));
                }

                // An array is indexed as it is; other members through an instance method named
                // ToArray with no parameters, or else through Enumerable.ToArray.
                var method = memberExp.Type.GetMethod("ToArray", new Type[] { });
                Expression methodExpression = memberExp.Type.IsArray ? memberExp : method != null ? Expression.Call(memberExp, method) : Expression.Call(typeof(Enumerable), "ToArray", memberExp.Type.GetGenericArguments(), memberExp);
                return Expression.ArrayAccess(methodExpression, Expression.Constant(index));
            }

            // "Name()" first tries a parameterless instance method, then the Queryable method
            // with that name that takes the source alone, applied to the value after AsEnumerable
            // and AsQueryable.
            if (!memberName.Contains(".") && memberName.EndsWith("()", StringComparison.InvariantCulture))
            {
                // "Count()" gives the method name "Count".
                var tempMemberName = new string(memberName.TakeWhile(x => x != '(').ToArray());
                var possibleMethod = lastExpression.Type.GetMethod(tempMemberName, new Type[] { });

                if (possibleMethod != null) return Expression.Call(lastExpression, possibleMethod);

                // Uses the value's first generic argument as the element type; of the overloads
                // with that name, the one whose only parameter is IQueryable of that type is taken.
                var queryableMethodInfo = typeof(System.Linq.Queryable).GetMethods().Where(x => x.Name == tempMemberName && x.GetParameters().Length == 1).Select(x => x.IsGenericMethodDefinition ? x.MakeGenericMethod(new System.Type[] { lastExpression.Type.GetGenericArguments()[0] }) : x).FirstOrDefault(x => x.GetParameters()[0].ParameterType == typeof(IQueryable<>).MakeGenericType(lastExpression.Type.GetGenericArguments()[0]));
                var asEnumerableMethodInfo = typeof(System.Linq.Enumerable).GetMethods().FirstOrDefault(x => x.Name == "AsEnumerable").MakeGenericMethod(new System.Type[] { lastExpression.Type.GetGenericArguments()[0] });
                var asQueryableMethodInfo = typeof(System.Linq.Queryable).GetMethods().FirstOrDefault(x => x.Name == "AsQueryable").MakeGenericMethod(new System.Type[] { lastExpression.Type.GetGenericArguments()[0] });

                // The value is wrapped as AsQueryable(AsEnumerable(value)) so it fits the
                // IQueryable<T> parameter of the chosen Queryable method, which is then called
                // statically.
                var asEnumerableExpression = Expression.Call(null, asEnumerableMethodInfo, lastExpression);
                var asQueryableExpression = Expression.Call(null, asQueryableMethodInfo, asEnumerableExpression);

                return Expression.Call(null, queryableMethodInfo, asQueryableExpression);
            }

            // A dotted path splits at its first dot: "Orders[0].Total" gives first "Orders[0]" and
            // second "Total". A first segment without an index becomes a property read, and the
            // rest is resolved from there.
            var first = new string(memberName.TakeWhile(x => x != '.').ToArray());
            var second = new string(memberName.Skip(1 + first.Length).ToArray());
            if (!first.EndsWith("]", StringComparison.InvariantCulture))
	            return ExtractMemberExpression(second, Expression.Property(lastExpression, first));
            {
                // An indexed first segment is resolved as in the single-segment case, and the
                // element at that index becomes the starting expression for the rest of the path.
                var indexString = new string(first.Reverse().Skip(1).TakeWhile(x => x != '[').Reverse().ToArray());
                var index = int.Parse(indexString);
                var indexedMemberName = new string(memberName.TakeWhile(x => x != '[').ToArray());
                var memberExp = Expression.Property(lastExpression, indexedMemberName);

                if (memberExp.Type == typeof (string))
                {
                    var tempMethod = typeof(string).GetMethod("ToCharArray", new Type[] { });
                    var tempExpression = Expression.Call(memberExp, tempMethod);
                    return ExtractMemberExpression(second, Expression.ArrayAccess(tempExpression, Expression.Constant(index)));
                }

                var method = memberExp.Type.GetMethod("ToArray", new Type[] { });
                Expression methodExpression = memberExp.Type.IsArray ? memberExp : method != null ? Expression.Call(memberExp, method) : Expression.Call(typeof(Enumerable), "ToArray", memberExp.Type.GetGenericArguments(), memberExp);
                return ExtractMemberExpression(second, Expression.ArrayAccess(methodExpression, Expression.Constant(index)));
            }
        }
	}
}

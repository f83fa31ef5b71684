/*
 * Turns a comma-separated projection list into a Queryable.Select call on a stored query
 * expression. The constructors split and trim the list, and ProduceQueryableExpression resolves
 * each entry with the recursive ExtractMemberExpression, starting from a parameter of the element
 * type. Several entries, or one aliased entry, fill a runtime type obtained from ClassFactory
 * through a member initializer. One plain entry is projected as its bare value.
 * ProduceQueryableExpressionUsing first rebinds the source, the parameter and the element type, so
 * the same instance can target another source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
   [DebuggerDisplay("{ToFullString()}")]
   public class  SelectCollectionMethod : CollectionMethod
   {
      /// <summary>
      /// Trimmed entries in the order they were written; each is a path, optionally followed by "
      /// as " and an alias.
      /// </summary>
      private readonly List<string> properties;

      public override string Anchor => "select";

      internal  SelectCollectionMethod(
         Expression queryableExpressionTree,
         Type collectionType, string innerQuery)
      {
         if (collectionType == null) throw new ArgumentNullException(nameof(collectionType));
         if (string.IsNullOrWhiteSpace(innerQuery)) throw new ArgumentNullException(nameof(innerQuery));
         QueryableExpressionTree = queryableExpressionTree;
         CollectionType = collectionType;
         InnerQuery = innerQuery;
         ParameterExpression = Expression.Parameter(collectionType, string.Empty);
         // Every comma splits, so no entry may contain one: "Name, Address.City as Town" gives
         // "Name" and "Address.City as Town" after trimming.
         properties = InnerQuery.Split(',').ToList();
         for (var index = 0; index < properties.Count; index++)
         {
            properties[index] = properties[index].Trim();
         }
      }

      /// <summary>
      /// The element type comes from the supplied parameter, which replaces the collectionType
      /// argument at the end.
      /// </summary>
      internal SelectCollectionMethod(ParameterExpression parameterExpression, string innerQuery, Expression queryableExpressionTree, Type collectionType)
      {
         if (parameterExpression == null) throw new ArgumentNullException(nameof(parameterExpression));
         if (string.IsNullOrWhiteSpace(innerQuery)) throw new ArgumentNullException(nameof(innerQuery));
         QueryableExpressionTree = queryableExpressionTree;
         CollectionType = collectionType;
         ParameterExpression = parameterExpression;
         InnerQuery = innerQuery;
         properties = InnerQuery.Split(',').ToList();
         for (var index = 0; index < properties.Count; index++)
         {
            properties[index] = properties[index].Trim();
         }

         CollectionType = ParameterExpression.Type;
      }

      internal override CollectionMethodResult Result => CollectionMethodResult.Collection;

      public static Expression ProduceQueryableExpression(
         Expression queryableExpressionTree,
         Type collectionType, string innerQuery)
      {
         var collectionMethod = new SelectCollectionMethod(queryableExpressionTree, collectionType, innerQuery);
         return collectionMethod.ProduceQueryableExpression();
      }

      public override LambdaExpression ProduceEnumerableLambdaExpression()
      {
         // Select is produced only as a queryable call; this form and the instance form throw.
         throw new NotSupportedException();
      }

      public override Expression ProduceQueryableExpression()
      {
         var dynamicProperties = new List<DynamicProperty>();
         var expression = new List<Expression>();
         if (properties.Count > 1)
         {
            
            foreach (var propertyName in properties)
            {
               if (propertyName.Contains(" as "))
               {
                  // The split is case-sensitive and needs a space on each side of as:
                  // "Address.City as Town" yields path Address.City and property name Town.
                  var pathAndAlias = propertyName.Split(new[] {" as "}, StringSplitOptions.RemoveEmptyEntries);
                  var memberExpression = ExtractMemberExpression(pathAndAlias[0], ParameterExpression);
                  expression.Add(memberExpression);
                  dynamicProperties.Add(new DynamicProperty(pathAndAlias[1], memberExpression.Type, false));
               }
               else
               {
                  var memberExpression = ExtractMemberExpression(propertyName, ParameterExpression);
                  expression.Add(memberExpression);
                  // Unaliased entries are named after their last segment, read backwards up to the
                  // last dot: "Address.City" becomes City.
                  if (propertyName.Contains("."))
                  {
                     var nameToUse = new string(propertyName.Reverse().TakeWhile(x => x != '.').Reverse().ToArray());
                     dynamicProperties.Add(new DynamicProperty(nameToUse, memberExpression.Type, false));
                  }
                  else
                     dynamicProperties.Add(new DynamicProperty(propertyName, memberExpression.Type, false));
               }
            }

            // The type gets one property per entry, typed as its member. The descriptor list keeps
            // entry order, and the bindings rely on that order to pair each property with the
            // expression at the same index.
            var dynamicClass = ClassFactory.Instance.GetDynamicClass(dynamicProperties);

            var bindings = new MemberBinding[dynamicProperties.Count];
            for (var index = 0; index < bindings.Length; index++)
            {
               bindings[index] = Expression.Bind(dynamicClass.GetProperty((dynamicProperties[index].Name)), expression[index]);
            }

            // For the example list this builds p => new T { Name = p.Name, Town = p.Address.City
            // }, where T is the obtained type.
            var memberInit = Expression.MemberInit(Expression.New(dynamicClass), bindings);
            var lambdaExpr = Expression.Lambda(memberInit, ParameterExpression);

            // The type arguments are the element type and the projected type; Quote keeps the
            // selector an expression tree, as Queryable.Select requires.
            var result = Expression.Call(
               typeof(Queryable), nameof(Queryable.Select), new[] { CollectionType, lambdaExpr.Body.Type },
               QueryableExpressionTree, Expression.Quote(lambdaExpr));


            return result;
         }

         var propertyTemp = properties[0];


         // One aliased entry still gets a one-property type, so the alias stays a property name.
         if (propertyTemp.Contains(" as "))
         {
            var pathAndAlias = propertyTemp.Split(new[] { " as " }, StringSplitOptions.RemoveEmptyEntries);
            var memberExpression = ExtractMemberExpression(pathAndAlias[0], ParameterExpression);
            expression.Add(memberExpression);
            dynamicProperties.Add(new DynamicProperty(pathAndAlias[1], memberExpression.Type, false));
            var dynamicClass = ClassFactory.Instance.GetDynamicClass(dynamicProperties);

            var bindings = new MemberBinding[dynamicProperties.Count];
            for (var index = 0; index < bindings.Length; index++)
            {
               bindings[index] = Expression.Bind(dynamicClass.GetProperty((dynamicProperties[index].Name)), expression[index]);
            }

            var memberInit = Expression.MemberInit(Expression.New(dynamicClass), bindings);
            var lambdaExpr = Expression.Lambda(memberInit, ParameterExpression);

            var result = Expression.Call(
               typeof(Queryable), nameof(Queryable.Select), new[] { CollectionType, lambdaExpr.Body.Type  },
               QueryableExpressionTree, Expression.Quote(lambdaExpr));


            return result;
         }

         // One plain entry projects the value itself: p => p.Address.City gives a sequence of the
         // member's type.
         var memberExpressionX = ExtractMemberExpression(propertyTemp, ParameterExpression);

         var lambdaExprX = Expression.Lambda(memberExpressionX, ParameterExpression);

         var resultX = Expression.Call(
            typeof(Queryable), nameof(Queryable.Select), new[] { CollectionType, lambdaExprX.Body.Type },
            QueryableExpressionTree, Expression.Quote(lambdaExprX));

         return resultX;
      }

      public override Expression ProduceQueryableExpressionUsing(Expression expression)
      {
         QueryableExpressionTree = expression;
         // The element type is the new source's single generic argument, such as T in
         // IQueryable<T>, and Single throws otherwise. The stored tree, parameter and element type
         // are overwritten.
         ParameterExpression = Expression.Parameter(expression.Type.GetGenericArguments().Single(), string.Empty);
         CollectionType = ParameterExpression.Type;
         return ProduceQueryableExpression();
      }

      public override Expression ProduceQueryableExpressionUsingInstance(Expression expression)
      {
         throw new NotSupportedException();
      }

      /// <summary>
      /// Resolves a path step by step. Each call handles the $param marker, a plain property, an
      /// indexed property, a parameterless method or the head of a dotted path, then recurses on
      /// the rest with the member reached so far as lastExpression.
      /// </summary>
      private Expression ExtractMemberExpression(string memberName, Expression lastExpression)
      {
         if (memberName.ToLowerInvariant() == "$param" && lastExpression != null)
         {
            return lastExpression;
         }

         if (memberName.ToLowerInvariant().StartsWith("$param", StringComparison.InvariantCulture))
         {
            // The marker is matched case-insensitively, and the character after it is skipped, so
            // "$param.Name" continues with Name on the same expression.
            var restOfMemberName = new string(memberName.Skip("$param".Length + 1).ToArray());
            return ExtractMemberExpression(restOfMemberName, lastExpression);
         }

         if (lastExpression == null) return ExtractMemberExpression(memberName, ParameterExpression);
         if (!memberName.Contains(".") && !memberName.EndsWith("]", StringComparison.InvariantCulture) && !memberName.EndsWith("()", StringComparison.InvariantCulture)) return Expression.Property(lastExpression, memberName);
         if (!memberName.Contains(".") && memberName.EndsWith("]", StringComparison.InvariantCulture))
         {
            // For "Items[3]" the reversed text up to '[' is "]3"; dropping ']' and reversing gives
            // "3". int.Parse throws on non-numeric text.
            var tempIndex = new string(memberName.Reverse().TakeWhile(x => x != '[').Skip(1).Reverse().ToArray());
            var index = int.Parse(tempIndex);

            var tempMemberName = new string(memberName.TakeWhile(x => x != '[').ToArray());
            var memberExpression = Expression.Property(lastExpression, tempMemberName);

            // Strings are indexed through their char array and arrays directly. Other types go
            // through their own parameterless ToArray, such as List<T>.ToArray, or else through
            // Enumerable.ToArray with their generic arguments.
            if (memberExpression.Type == typeof(string))
            {
               var mToCharArray = typeof(string).GetMethod("ToCharArray", Type.EmptyTypes);
               var charArr = Expression.Call(memberExpression, mToCharArray);
               return Expression.ArrayAccess(charArr, Expression.Constant(index));
            }
            else
            {
               var mToArray = memberExpression.Type.GetMethod("ToArray", Type.EmptyTypes);
               Expression itemArr = memberExpression.Type.IsArray ? memberExpression : mToArray != null ? Expression.Call(memberExpression, mToArray) : Expression.Call(typeof(Enumerable), "ToArray", memberExpression.Type.GetGenericArguments(), memberExpression);
               return Expression.ArrayAccess(itemArr, Expression.Constant(index));
            }
         }

         if (!memberName.Contains(".") && memberName.EndsWith("()", StringComparison.InvariantCulture))
         {
            var tempMemberName = new string(memberName.TakeWhile(x => x != '(').ToArray());

            // A parameterless instance method of the current type wins. Otherwise a one-parameter
            // Queryable operator of that name is matched on IQueryable<T> of the first generic
            // argument: for "Tags.Count()" on a List<string>, List has no Count method, so
            // Queryable.Count<string> is used.
            var mOwnMethod = lastExpression.Type.GetMethod(tempMemberName, Type.EmptyTypes);
            if (mOwnMethod != null) return Expression.Call(lastExpression, mOwnMethod);

            var mQueryableMethod = typeof(Queryable).GetMethods().Where(x =>  x.Name == tempMemberName && x.GetParameters().Length == 1).Select(x => x.IsGenericMethodDefinition ? x.MakeGenericMethod(lastExpression.Type.GetGenericArguments()[0]) : x).FirstOrDefault(x => x.GetParameters()[0].ParameterType == typeof(IQueryable<>).MakeGenericType(lastExpression.Type.GetGenericArguments()[0]));
            var mAsEnumerable = typeof(Enumerable).GetMethods().FirstOrDefault(x => x.Name == "AsEnumerable").MakeGenericMethod(lastExpression.Type.GetGenericArguments()[0]);
            var mAsQueryableOf = typeof(Queryable).GetMethods().FirstOrDefault(x => x.Name == "AsQueryable").MakeGenericMethod(lastExpression.Type.GetGenericArguments()[0]);

            // Wrapping the collection as AsQueryable(AsEnumerable(collection)) gives the argument
            // the IQueryable<T> type the operator expects.
            return Expression.Call(null, mQueryableMethod, Expression.Call(null, mAsQueryableOf, Expression.Call(null, mAsEnumerable, lastExpression)));
         }


         // "Address.City" splits into head Address and rest City. A head without brackets becomes
         // a property access that the rest is resolved against.
         var memberNameInner = new string(memberName.TakeWhile(x => x != '.').ToArray());
         var memberNameInnerRest = new string(memberName.Skip(1 + memberNameInner.Length).ToArray());
         if (!memberNameInner.EndsWith("]", StringComparison.InvariantCulture)) return ExtractMemberExpression(memberNameInnerRest, Expression.Property(lastExpression, memberNameInner));

         var tempIndexInner = new string(memberNameInner.Reverse().TakeWhile(x => x != '[').Skip(1).Reverse().ToArray());
         var indexInner = int.Parse(tempIndexInner);

         // The text before '[' in the whole path is the head's property name, since that bracket
         // comes before the first dot.
         var tempMemberNameInner = new string(memberName.TakeWhile(x => x != '[').ToArray());
         var memberExpressionInner = Expression.Property(lastExpression, tempMemberNameInner);

         if (memberExpressionInner.Type == typeof(string))
         {
            var mToCharArray = typeof(string).GetMethod("ToCharArray", Type.EmptyTypes);
            var charArr = Expression.Call(memberExpressionInner, mToCharArray);
            return ExtractMemberExpression(memberNameInnerRest, Expression.ArrayAccess(charArr, Expression.Constant(indexInner)));
         }

         var mToArrayInner = memberExpressionInner.Type.GetMethod("ToArray", Type.EmptyTypes);
         Expression itemArrInner = memberExpressionInner.Type.IsArray ? memberExpressionInner : mToArrayInner != null ? Expression.Call(memberExpressionInner, mToArrayInner) : Expression.Call(typeof(Enumerable), "ToArray", memberExpressionInner.Type.GetGenericArguments(), memberExpressionInner);
         // The indexed item, converted as above, is the base for the rest: "Lines[0].Total" reads
         // Total from the first item of Lines.
         return ExtractMemberExpression(memberNameInnerRest, Expression.ArrayAccess(itemArrInner, Expression.Constant(indexInner)));
      }
   }
}

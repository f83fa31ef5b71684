/*
 * Builds a SingleOrDefault call whose predicate is chosen from the inner query text. The predicate
 * can be absent, a lambda from InnerObjectMethod, a predicate parsed by ObjectMethodEvaluator, or
 * a nested collection method over one of the element's collection properties. The three producers
 * differ in their source: the stored query tree, a supplied queryable, or an in-memory collection
 * inside an outer lambda, the last calling Enumerable rather than Queryable. The result is one
 * element or the default value, not a collection.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
   [DebuggerDisplay("{ToFullString()}")]
   public class  SingleOrDefaultCollectionMethod : CollectionMethod
   {
      /// <summary>
      /// Unlike the Select and Skip constructors, this one accepts an empty inner query, which
      /// means no predicate text.
      /// </summary>
      internal  SingleOrDefaultCollectionMethod(
         Expression queryableExpressionTree, Type collectionType, string innerQuery)
      {
         if (collectionType == null) throw new ArgumentNullException(nameof(collectionType));
         QueryableExpressionTree = queryableExpressionTree;
         CollectionType = collectionType;
         InnerQuery = innerQuery;
         ParameterExpression = Expression.Parameter(collectionType, string.Empty);
      }

      /// <summary>
      /// The element type comes from the supplied parameter, overriding the collectionType
      /// argument.
      /// </summary>
      internal SingleOrDefaultCollectionMethod(ParameterExpression parameterExpression, string innerQuery, Expression queryableExpressionTree, Type collectionType)
      {
         if (parameterExpression == null) throw new ArgumentNullException(nameof(parameterExpression));
         QueryableExpressionTree = queryableExpressionTree;
         CollectionType = collectionType;
         ParameterExpression = parameterExpression;
         CollectionType = ParameterExpression.Type;
         InnerQuery = innerQuery;


      }

      public override string Anchor => "single";

      internal override CollectionMethodResult Result => CollectionMethodResult.Object;

      public static Expression ProduceQueryableExpression(
         Expression queryableExpressionTree,
         Type collectionType, string innerQuery)
      {
         var collectionMethod =
           new SingleOrDefaultCollectionMethod(queryableExpressionTree, collectionType, innerQuery);
         return collectionMethod.ProduceQueryableExpression();
      }

      public override LambdaExpression ProduceEnumerableLambdaExpression()
      {
         // Without inner text the lambda comes from InnerObjectMethod, which must then be set.
         if (string.IsNullOrWhiteSpace(InnerQuery))
         {
            return InnerObjectMethod.ProduceLambda();
         }

         var objectMethodResult = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
         return objectMethodResult.ProduceLambda();


      }

      public override Expression ProduceQueryableExpression()
      {
         if (string.IsNullOrWhiteSpace(InnerQuery))
         {
            // With neither inner text nor InnerObjectMethod, the parameterless overload returns
            // the only element, or the default on an empty source, and throws when there are
            // several.
            if (InnerObjectMethod == null)
               return Expression.Call(
                  typeof(Queryable), nameof(Queryable.SingleOrDefault), new[] { CollectionType },
                  QueryableExpressionTree);

            var lambda = InnerObjectMethod.ProduceLambda();

            return Expression.Call(
               typeof(Queryable), nameof(Queryable.SingleOrDefault), new[] { CollectionType },
               QueryableExpressionTree, Expression.Quote(lambda));
         }

         // Text starting with '#' or '(' goes whole to ObjectMethodEvaluator as a predicate on the
         // element parameter.
         if (InnerQuery[0] == '#' || InnerQuery[0] == '(')
         {
            var objectMethodResult = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
            var lambda = objectMethodResult.ProduceLambda();


            return Expression.Call(
               typeof(Queryable), nameof(Queryable.SingleOrDefault), new[] { CollectionType },
               QueryableExpressionTree, Expression.Quote(lambda));
         }

         // Any other text is read as Property.rest. The first segment must be a property of the
         // element type whose type has exactly one generic argument, such as an Orders of type
         // List<Order>, and rest is parsed into a nested collection method over that property.
         var propertyName = new string(InnerQuery.TakeWhile(x => x != '.').ToArray());
         var propertyInfo = CollectionType.GetProperty(propertyName);
         if (propertyInfo == null) throw new ArgumentException("Specified property not found.");
         var memberAccess = Expression.MakeMemberAccess(ParameterExpression, propertyInfo);
         var rest = new string(InnerQuery.Skip(propertyName.Length + 1).ToArray());
         var innerParameterExpression = Expression.Parameter(propertyInfo.PropertyType.GenericTypeArguments.Single(), string.Empty);
         var resultMethod = CollectionMethodParser.Parse(innerParameterExpression, rest, memberAccess, propertyInfo.PropertyType.GenericTypeArguments.Single());
         // The nested method's instance form runs on the member access and is wrapped as a lambda
         // over the outer element. That lambda serves as the predicate, so the nested result has
         // to be a bool.
         var queryableExpression = resultMethod.ProduceQueryableExpressionUsingInstance(memberAccess);
         var lambda3 = Expression.Lambda(queryableExpression, ParameterExpression);
         return Expression.Call(
            typeof(Queryable), nameof(Queryable.SingleOrDefault), new[] { CollectionType },
            QueryableExpressionTree, Expression.Quote(lambda3));
         
      }

      public override Expression ProduceQueryableExpressionUsing(Expression expression)
      {
         if (string.IsNullOrWhiteSpace(InnerQuery))
         {
            if (InnerObjectMethod == null)
               return Expression.Call(
                  typeof(Queryable), nameof(Queryable.SingleOrDefault), new[] { expression.Type.GetGenericArguments().Single() },
                  expression);
            var lambda = InnerObjectMethod.ProduceLambda();

            return Expression.Call(
               typeof(Queryable), nameof(Queryable.SingleOrDefault), new[] { expression.Type.GetGenericArguments().Single() },
               expression, Expression.Quote(lambda));
         }

         // A fresh parameter is made from the supplied source's element type here. The property
         // branch below still uses CollectionType and ParameterExpression from construction.
         if (InnerQuery[0] == '#' || InnerQuery[0] == '(')
         {
            var parameterExpression =
               Expression.Parameter(expression.Type.GetGenericArguments().Single(), string.Empty);
            var objectMethodResult = new ObjectMethodEvaluator(parameterExpression, InnerQuery);
            var lambda = objectMethodResult.ProduceLambda();


            return Expression.Call(
               typeof(Queryable), nameof(Queryable.SingleOrDefault), new[] { parameterExpression.Type },
               expression, Expression.Quote(lambda));
         }

         var propertyName = new string(InnerQuery.TakeWhile(x => x != '.').ToArray());
         var propertyInfo = CollectionType.GetProperty(propertyName);
         if (propertyInfo == null) throw new ArgumentException("Specified property not found.");
         var memberAccess = Expression.MakeMemberAccess(ParameterExpression, propertyInfo);
         var rest = new string(InnerQuery.Skip(propertyName.Length + 1).ToArray());
         var innerParameterExpression = Expression.Parameter(propertyInfo.PropertyType.GenericTypeArguments.Single(), string.Empty);
         var resultMethod = CollectionMethodParser.Parse(innerParameterExpression, rest, memberAccess, propertyInfo.PropertyType.GenericTypeArguments.Single());
         var queryableExpression = resultMethod.ProduceQueryableExpressionUsingInstance(memberAccess);
         var lambda3 = Expression.Lambda(queryableExpression, ParameterExpression);
         return Expression.Call(
            typeof(Queryable), nameof(Queryable.SingleOrDefault), new[] { CollectionType },
            expression, Expression.Quote(lambda3));
      }

      /// <summary>
      /// Enumerable.SingleOrDefault takes a Func, and a lambda node's type is that delegate type,
      /// so the lambda is passed without Quote.
      /// </summary>
      public override Expression ProduceQueryableExpressionUsingInstance(Expression expression)
      {
         if (string.IsNullOrWhiteSpace(InnerQuery))
         {
            if (InnerObjectMethod == null)
               return Expression.Call(
                  typeof(Enumerable), nameof(Enumerable.SingleOrDefault), new[] { CollectionType },
                  expression);
            var lambda = InnerObjectMethod.ProduceLambda();

            return Expression.Call(
               typeof(Enumerable), nameof(Enumerable.SingleOrDefault), new[] { CollectionType },
               expression, lambda);
         }
         
         // Any non-empty inner text goes to ObjectMethodEvaluator here; the '#' or '(' check and
         // the property branch are not applied.
         var objectMethodResult = new ObjectMethodEvaluator(ParameterExpression, InnerQuery);
         var lambdaX = objectMethodResult.ProduceLambda();
         return Expression.Call(
            typeof(Enumerable), nameof(Enumerable.SingleOrDefault), new[] { CollectionType },
            expression, lambdaX);
      }
   }
}

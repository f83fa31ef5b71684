/*
 * Builds a Skip call whose count is the inner query text parsed as an integer, so "10" drops the
 * first ten elements. Both constructors reject blank text. The three producers differ in their
 * source: the stored query tree, a supplied queryable whose element type is its single generic
 * argument, or an in-memory collection through Enumerable.Skip.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
   [DebuggerDisplay("{ToFullString()}")]
   public class  SkipCollectionMethod : CollectionMethod
   {
      internal  SkipCollectionMethod(
         Expression queryableExpressionTree,
         Type collectionType, string innerQuery)
      {
         if (collectionType == null) throw new ArgumentNullException(nameof(collectionType));
         if (string.IsNullOrWhiteSpace(innerQuery)) throw new ArgumentNullException(nameof(innerQuery));
         QueryableExpressionTree = queryableExpressionTree;
         CollectionType = collectionType;
         InnerQuery = innerQuery;
         ParameterExpression = Expression.Parameter(collectionType, string.Empty);
      }

      /// <summary>
      /// The element type comes from the supplied parameter, replacing the collectionType argument.
      /// </summary>
      internal SkipCollectionMethod(ParameterExpression parameterExpression, string innerQuery, Expression queryableExpressionTree, Type collectionType)
      {
         if (parameterExpression == null) throw new ArgumentNullException(nameof(parameterExpression));
         if (string.IsNullOrWhiteSpace(innerQuery)) throw new ArgumentNullException(nameof(innerQuery));
         QueryableExpressionTree = queryableExpressionTree;
         CollectionType = collectionType;
         ParameterExpression = parameterExpression;
         CollectionType = ParameterExpression.Type;
         InnerQuery = innerQuery;


      }

      public override string Anchor => "skip";

      internal override CollectionMethodResult Result => CollectionMethodResult.Collection;

      public override LambdaExpression ProduceEnumerableLambdaExpression()
      {
         // Skip is only produced as a call on a source, never as a standalone lambda.
         throw new NotSupportedException();
      }
      public static Expression ProduceQueryableExpression(
         Expression queryableExpressionTree,
         Type collectionType, string innerQuery)
      {
         var collectionMethod =
           new SkipCollectionMethod(queryableExpressionTree, collectionType, innerQuery);
         return collectionMethod.ProduceQueryableExpression();
      }

      public override Expression ProduceQueryableExpression()
      {
         // The count is parsed on each call, not at construction, so non-numeric or out-of-range
         // text fails only here, with int.Parse's FormatException or OverflowException.
         var skipCount = Expression.Constant(int.Parse(InnerQuery), typeof(int));
         return Expression.Call(typeof(Queryable), nameof(Queryable.Skip), new[] { CollectionType }, QueryableExpressionTree, skipCount);
      }

      public override Expression ProduceQueryableExpressionUsing(Expression expression)
      {
         var skipCount = Expression.Constant(int.Parse(InnerQuery), typeof(int));
         // The element type is the supplied expression's single generic argument, such as T from
         // IQueryable<T>; Single throws unless there is exactly one.
         return Expression.Call(typeof(Queryable), nameof(Queryable.Skip), new[] { expression.Type.GetGenericArguments().Single() }, expression, skipCount);
      }

      public override Expression ProduceQueryableExpressionUsingInstance(Expression expression)
      {
         var skipCount = Expression.Constant(int.Parse(InnerQuery), typeof(int));
         // Enumerable rather than Queryable, because the source here is a collection value inside
         // another expression, as in the other instance producers.
         return Expression.Call(typeof(Enumerable), nameof(Enumerable.Skip), new[] { CollectionType }, expression, skipCount);
      }
   }
}

/*
 * Extension methods that let an IQueryable<T> be filtered, projected, grouped, ordered, paged,
 * tested or counted by a query string instead of a compiled lambda. Each method first checks its
 * two arguments. All but EvaluateQuery then pass the queryable's current Expression and the
 * element type T to a matching collection-method builder, which returns a larger tree wrapping the
 * old one. Methods that return a sequence hand that tree to the provider's CreateQuery, so nothing
 * runs until enumeration. Methods that return one element, a bool or a number call Execute, which
 * runs the query at once. The class keeps no state between calls, so the IQueryable<T> results can
 * be chained into further calls.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods;
using com.galnotia.sw.core.net.http.StringToExpression.Design;

namespace com.galnotia.sw.core.net.http.StringToExpression
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public static class Extensions
    {
        /// <summary>
        /// The string is turned into a predicate by WhereCollectionMethod. The generic
        /// CreateQuery&lt;T&gt; keeps element type T, so the result stays typed and deferred.
        /// </summary>
        public static IQueryable<T> Where<T>(this IQueryable<T> queryable, string expression)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            // A whitespace-only string is also rejected with ArgumentNullException rather than
            // ArgumentException, so callers that catch by exception type must expect that.
            if (string.IsNullOrWhiteSpace(expression)) throw new ArgumentNullException(nameof(expression));
            var queryableExpression = WhereCollectionMethod.ProduceQueryableExpression(queryable.Expression, typeof(T), expression);
            return queryable.Provider.CreateQuery<T>(queryableExpression);
        }

        /// <summary>
        /// Select returns the non-generic IQueryable because the projected shape comes from the
        /// parsed string. The non-generic CreateQuery reads the element type from the built
        /// expression itself.
        /// </summary>
        public static IQueryable Select<T>(this IQueryable<T> queryable, string expression)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            if (string.IsNullOrWhiteSpace(expression)) throw new ArgumentNullException(nameof(expression));
            var queryableExpression = SelectCollectionMethod.ProduceQueryableExpression(queryable.Expression, typeof(T), expression);
            return queryable.Provider.CreateQuery(queryableExpression);
        }

        /// <summary>
        /// GroupBy is untyped for the same reason as Select: the grouped shape is decided by the
        /// parsed string, not by T.
        /// </summary>
        public static IQueryable GroupBy<T>(this IQueryable<T> queryable, string expression)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            if (string.IsNullOrWhiteSpace(expression)) throw new ArgumentNullException(nameof(expression));
            var queryableExpression = GroupByCollectionMethod.ProduceQueryableExpression(queryable.Expression, typeof(T), expression);
            return queryable.Provider.CreateQuery(queryableExpression);
        }

        public static IQueryable<T> SkipWhile<T>(this IQueryable<T> queryable, string expression)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            if (string.IsNullOrWhiteSpace(expression)) throw new ArgumentNullException(nameof(expression));
            var queryableExpression = SkipWhileCollectionMethod.ProduceQueryableExpression(queryable.Expression, typeof(T), expression);
            return queryable.Provider.CreateQuery<T>(queryableExpression);
        }

        public static IQueryable<T> TakeWhile<T>(this IQueryable<T> queryable, string expression)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            if (string.IsNullOrWhiteSpace(expression)) throw new ArgumentNullException(nameof(expression));
            var queryableExpression = TakeWhileCollectionMethod.ProduceQueryableExpression(queryable.Expression, typeof(T), expression);
            return queryable.Provider.CreateQuery<T>(queryableExpression);
        }

        public static IOrderedQueryable<T> OrderBy<T>(this IQueryable<T> queryable, string parameters)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            if (string.IsNullOrWhiteSpace(parameters)) throw new ArgumentNullException(nameof(parameters));
            // Unlike the other builders, this one takes a leading null and the string before the
            // source expression and element type.
            var queryableExpression = OrderByCollectionMethod.ProduceQueryableExpression(null, parameters, queryable.Expression, typeof(T));
            // The cast relies on the provider's query object implementing IOrderedQueryable<T>, as
            // EnumerableQuery<T> does; a provider whose query does not would make this cast throw
            // InvalidCastException.
            return (IOrderedQueryable<T>) queryable.Provider.CreateQuery<T>(queryableExpression);
        }

        public static T SingleOrDefault<T>(this IQueryable<T> queryable, string expression)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            if (string.IsNullOrWhiteSpace(expression)) throw new ArgumentNullException(nameof(expression));
            var queryableExpression = SingleOrDefaultCollectionMethod.ProduceQueryableExpression(queryable.Expression, typeof(T), expression);
            // Execute<T> runs the query immediately instead of composing it, so any provider error
            // surfaces in this call rather than at enumeration.
            return queryable.Provider.Execute<T>(queryableExpression);
        }

        public static T FirstOrDefault<T>(this IQueryable<T> queryable, string expression)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            if (string.IsNullOrWhiteSpace(expression)) throw new ArgumentNullException(nameof(expression));
            var queryableExpression = FirstOrDefaultCollectionMethod.ProduceQueryableExpression(queryable.Expression, typeof(T), expression);
            return queryable.Provider.Execute<T>(queryableExpression);
        }

        public static T LastOrDefault<T>(this IQueryable<T> queryable, string expression)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            if (string.IsNullOrWhiteSpace(expression)) throw new ArgumentNullException(nameof(expression));
            var queryableExpression = LastOrDefaultCollectionMethod.ProduceQueryableExpression(queryable.Expression, typeof(T), expression);
            return queryable.Provider.Execute<T>(queryableExpression);
        }

        public static IQueryable<T> Take<T>(this IQueryable<T> queryable, string count)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            if (string.IsNullOrWhiteSpace(count)) throw new ArgumentNullException(nameof(count));
            // The count is not parsed here; only emptiness is checked, and turning the text into a
            // number is left to TakeCollectionMethod.
            var queryableExpression = TakeCollectionMethod.ProduceQueryableExpression(queryable.Expression, typeof(T), count);
            return queryable.Provider.CreateQuery<T>(queryableExpression);
        }

        public static IQueryable<T> Skip<T>(this IQueryable<T> queryable, string count)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            if (string.IsNullOrWhiteSpace(count)) throw new ArgumentNullException(nameof(count));
            var queryableExpression = SkipCollectionMethod.ProduceQueryableExpression(queryable.Expression, typeof(T), count);
            return queryable.Provider.CreateQuery<T>(queryableExpression);
        }

        public static bool Any<T>(this IQueryable<T> queryable, string expression)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            if (string.IsNullOrWhiteSpace(expression)) throw new ArgumentNullException(nameof(expression));
            var queryableExpression = AnyCollectionMethod.ProduceQueryableExpression(queryable.Expression, typeof(T), expression);
            // Non-generic Execute returns object. The cast unboxes it and throws
            // InvalidCastException if the built expression does not yield a bool.
            return (bool) queryable.Provider.Execute(queryableExpression);
        }

        public static bool All<T>(this IQueryable<T> queryable, string expression)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            if (string.IsNullOrWhiteSpace(expression)) throw new ArgumentNullException(nameof(expression));
            var queryableExpression = AllCollectionMethod.ProduceQueryableExpression(queryable.Expression, typeof(T), expression);
            return (bool) queryable.Provider.Execute(queryableExpression);
        }

        public static int Count<T>(this IQueryable<T> queryable, string expression)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            if (string.IsNullOrWhiteSpace(expression)) throw new ArgumentNullException(nameof(expression));
            var queryableExpression = CountCollectionMethod.ProduceQueryableExpression(queryable.Expression, typeof(T), expression);
            // Unboxing needs the built expression to yield exactly an int; a boxed long, even one
            // holding 5, would not pass this cast.
            return (int) queryable.Provider.Execute(queryableExpression);
        }

        public static IQueryable<T> Distinct<T>(this IQueryable<T> queryable, string property)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            if (string.IsNullOrWhiteSpace(property)) throw new ArgumentNullException(nameof(property));
            // Distinct takes a property name rather than a predicate, and the result keeps element
            // type T.
            var queryableExpression = DistinctCollectionMethod.ProduceQueryableExpression(queryable.Expression, typeof(T), property);
            return queryable.Provider.CreateQuery<T>(queryableExpression);
        }

        public static object EvaluateQuery<T>(this IQueryable<T> queryable, string expression)
        {
            if (queryable == null) throw new ArgumentNullException(nameof(queryable));
            if (string.IsNullOrWhiteSpace(expression)) throw new ArgumentNullException(nameof(expression));
            // Here the whole queryable and the string go to CollectionMethodEvaluator<T>, and its
            // Produce result comes back as object. The caller must know what the string yields and
            // cast it accordingly.
            var collectionMethodExecutor = new CollectionMethodEvaluator<T>(queryable, expression);
            return collectionMethodExecutor.Produce();
        }
    }
}

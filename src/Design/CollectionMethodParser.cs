/*
 * Maps one $anchor[body] segment to the CollectionMethod subclass that handles that anchor,
 * passing it the body without its outer brackets.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods;
using System.Linq;

namespace com.galnotia.sw.core.net.http.StringToExpression.Design
{
    static class CollectionMethodParser
    {
        /// <summary>
        /// Anchor matching is exact and case-sensitive, and an unknown anchor throws
        /// ArgumentException. The optional expression tree and collection type go unchanged to the
        /// chosen method.
        /// </summary>
        public static CollectionMethod Parse(ParameterExpression parameterExpression, string query, Expression queryableExpressionTree = null,  Type collectionType = null)
        {
            // Takes everything before the first '[', e.g. "$where" from "$where[x > 1]".
            var anchor = new string(query.TakeWhile(x => x != '[').ToArray());

            // IndexOf never returns query.Length, so TakeWhile keeps every character after the
            // anchor, giving "[x > 1]".
            var middle = new string(query.Skip(anchor.Length).TakeWhile(x => query.IndexOf(x) != query.Length).ToArray());

            // The second Remove reads the length of middle before the first Remove, so it deletes
            // the final character: "[x > 1]" becomes "x > 1". With no '[' in the query, middle is
            // empty and Remove throws ArgumentOutOfRangeException.
            middle = middle.Remove(0, 1).Remove(middle.Length - 2, 1);

            switch (anchor)
            {
                case "$where":
                    return new WhereCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                case "$skipwhile":
                    return new SkipWhileCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                case "$takewhile":
                    return new TakeWhileCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                case "$single":
                    return new SingleOrDefaultCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                case "$first":
                    return new FirstOrDefaultCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                case "$last":
                    return new LastOrDefaultCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                case "$count":
                    return new CountCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                case "$all":
                    return new AllCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                case "$any":
                    return new AnyCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                case "$orderby":
                    return new OrderByCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                case "$take":
                    return new TakeCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                case "$skip":
                    return new SkipCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                case "$reverse":
                    return new ReverseCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                case "$distinct":
                    return new DistinctCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                case "$select":
                    return new SelectCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                case "$groupby":
                    return new GroupByCollectionMethod(parameterExpression, middle, queryableExpressionTree, collectionType);
                default:
                    throw new ArgumentException();
            }
        }
    }
}

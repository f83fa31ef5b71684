/*
 * Tells whether a collection method yields a collection or a single object.
 */
using System;
using System.Linq.Expressions;

namespace com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods
{
    internal enum CollectionMethodResult
    {
        Collection, Object,
    }
}

/*
 * Turns a query string made of one or more $anchor[body] segments into a chain of LINQ query
 * methods. Produce scans the string, cuts out each segment with its bracketed body and hands it to
 * CollectionMethodParser. The resulting CollectionMethod objects are queued in query order.
 * EvaluateWhile then drains the queue, giving each method the expression built by the one before
 * it through a stack that holds the running result. The non-generic class returns the combined
 * expression tree. The generic class wraps each step in the source queryable's provider, runs
 * methods with an Object result at once, and returns either the last queryable or that executed
 * value.
 */
using com.galnotia.sw.core.net.http.StringToExpression.CollectionMethods;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.IO;

namespace com.galnotia.sw.core.net.http.StringToExpression.Design
{
    public class CollectionMethodEvaluator
    {
        object finalResult;
        readonly ParameterExpression parameterExpression;
        readonly Expression expression;
        readonly string query;
        /// <summary>
        /// Filled by Produce in query order and emptied by EvaluateWhile; first-in, first-out order
        /// makes each method apply to the result of the one written before it.
        /// </summary>
        readonly Queue<CollectionMethod> collectionQueue = new Queue<CollectionMethod>();
        /// <summary>
        /// Holds the running expression; each step pops the previous result and pushes the composed
        /// one, so a single item is carried from step to step.
        /// </summary>
        readonly Stack<Expression> expressionStack = new Stack<Expression>();
        /// <summary>
        /// A blank query raises ArgumentNullException and one not starting with '$' raises
        /// ArgumentException, so the scan in Produce always reaches at least one anchor.
        /// </summary>
        public CollectionMethodEvaluator(Expression expression, string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                throw new ArgumentNullException("query");
            if (query[0] != '$')
                throw new ArgumentException("Invalid query passed.");

            this.query = query;
            // The lambda parameter has the element type, taken from the source type's generic
            // arguments; Single() throws InvalidOperationException unless there is exactly one.
            // The parameter name is empty.
            this.parameterExpression = Expression.Parameter(expression.Type.GetGenericArguments().Single(), "");
            this.expression = expression;
        }

        public Expression Produce()
        {
            // Clearing lets Produce run again without re-queueing methods left from an earlier
            // call.
            collectionQueue.Clear();

            using (var reader = new StringReader(query))
            {
                int i;
                while ((i = reader.Peek()) > -1)
                {
                    var c = (char)i;
                    // A '$' starts an anchor: characters up to but not including the first '['
                    // become the anchor, '$' included, e.g. "$where" from "$where[x > 1]".
                    if (c == '$')
                    {
                        // See if we have a collection anchor
                        int n;
                        var builder = new StringBuilder();

                        while ((n = reader.Peek()) > -1)
                        {
                            var j = (char)n;
                            if (j != '[')
                            {
                                builder.Append(j);
                                reader.Read();
                            }

                            else
                            {
                                break;
                            }
                        }

                        // The reader now sits on the '[' (or at the end), so the bracketed body is
                        // read next and the whole segment is queued.
                        EnqueueCollectionMethod(builder.ToString(), reader);
                    }

                    else if (c == ' ')
                    {
                        // Spaces, like every other character outside a segment in the branch
                        // below, are read and discarded; only '$' starts a segment.
                        reader.Read();
                    }

                    else
                    {
                        reader.Read();
                    }
                }

            }

            // Every segment is parsed before any is evaluated, so a parse error in a later segment
            // stops the call before any expression is built.
            EvaluateWhile(() => collectionQueue.Count > 0);

            var result = expressionStack.Pop();

            return result;
        }

        /// <summary>
        /// The first method builds from the source with ProduceQueryableExpression. Each later one
        /// pops the previous expression and wraps it with ProduceQueryableExpressionUsing, so
        /// "$where[..]$take[..]" yields the take call over the where call. Collection and Object
        /// results are handled alike here.
        /// </summary>
        void EvaluateWhile(Func<bool> condition)
        {
            while(condition.Invoke())
            {
                var func = collectionQueue.Dequeue();

                switch(func.Result)
                {
                    case CollectionMethodResult.Collection:
                        {
                            if (expressionStack.Count > 0)
                            {
                                var lastExpression = expressionStack.Pop();
                                expressionStack.Push(func.ProduceQueryableExpressionUsing(lastExpression));
                            }
                            else
                            {
                                expressionStack.Push(func.ProduceQueryableExpression());
 
                            }
                        }
                        break;
                    case CollectionMethodResult.Object:
                        {
                            if (expressionStack.Count > 0)
                            {
                                var lastExpression = expressionStack.Pop();
                                expressionStack.Push(func.ProduceQueryableExpressionUsing(lastExpression));

                            }
                            else
                            {
                                expressionStack.Push(func.ProduceQueryableExpression());
  
                            }
                        }
                        break;
                }
            }

        }

        /// <summary>
        /// Copies the bracketed body after anchor into one segment string, tracking bracket depth
        /// so nested brackets stay inside. In "$where[a[0] &gt; 1]" the depth goes 1, 2, 1, 0, and
        /// reading stops after the ']' that brings it back to 0, leaving the reader at the next
        /// segment. A '$' inside the brackets is copied as text.
        /// </summary>
        void EnqueueCollectionMethod(string anchor, StringReader stringReader)
        {
            var builder = new StringBuilder(anchor);

            int i = 0;
            int n = 0;
            while ((n = stringReader.Peek()) > -1)
            {
                var c = (char)n;

                // A backslash is dropped and the next character is copied as-is, so an escaped '['
                // or ']' does not change the depth. For '(', ')' and '\' the backslash is put back
                // so the escape survives in the body. A trailing lone backslash ends the read.
                if (c == '\\')
                {
                    stringReader.Read(); // read and discard '\\';

                    n = stringReader.Peek();

                    if (n <= -1) // Nothing left to read
                        break;

                    c = (char)n;

                    if (c == '(' || c == ')' || c == '\\')
                        builder.Append('\\');

                    builder.Append(c);

                    stringReader.Read();
                }

                else 
                {
                    if (c == '[') i++;
                    if (c == ']')
                    {
                        i--;
                        if (i == 0)
                        {
                            builder.Append(c);
                            stringReader.Read();
                            break;
                        }
                    }

                    builder.Append(c);
                    stringReader.Read();
                }
            }

            this.collectionQueue.Enqueue(CollectionMethodParser.Parse(this.parameterExpression, builder.ToString(), expression, expression.Type.GetGenericArguments().Single()));
        }

    }

    /// <summary>
    /// Uses the same scan and queueing as the non-generic class. Each composed expression becomes
    /// an IQueryable through the source's query provider, and methods whose result is Object are
    /// executed immediately.
    /// </summary>
    public class CollectionMethodEvaluator<TEntity>
    {
        /// <summary>
        /// Holds the last value returned by Provider.Execute; Produce returns it only when no
        /// queryable is left on the stack.
        /// </summary>
        object finalResult;
        readonly ParameterExpression parameterExpression;
        readonly IQueryable queryable;
        readonly string query;
        readonly Queue<CollectionMethod> collectionQueue = new Queue<CollectionMethod>();
        readonly Stack<IQueryable> queryableStack = new Stack<IQueryable>();
        /// <summary>
        /// The query is checked before queryable, so a bad query combined with a null queryable
        /// reports the query.
        /// </summary>
        public CollectionMethodEvaluator(IQueryable<TEntity> queryable, string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                throw new ArgumentNullException("query");
            if (query[0] != '$')
                throw new ArgumentException("Invalid query passed.");
            if (queryable == null)
                throw new ArgumentNullException("queryable");

            this.query = query;
            this.queryable = queryable;
            this.parameterExpression = Expression.Parameter(typeof(TEntity), "");
        }

        public object Produce()
        {
            collectionQueue.Clear();
            
            using (var reader = new StringReader(query))
            {
                int i;
                while ((i = reader.Peek()) > -1)
                {
                    var c = (char)i;
                    if (c == '$')
                    {
                        // See if we have a collection anchor
                        int n;
                        var builder = new StringBuilder();
                        
                        while ((n = reader.Peek()) > -1)
                        {
                            var j = (char)n;
                            if (j != '[')
                            {
                                builder.Append(j);
                                reader.Read();
                            }

                            else
                            {
                                break;
                            }
                        }

                        EnqueueCollectionMethod(builder.ToString(), reader);
                    }

                    else if (c == ' ')
                    {
                        reader.Read();
                    }

                    else
                    {
                        reader.Read();
                    }
                }
            }

            EvaluateWhile(() => collectionQueue.Count > 0);

            // With "$where[..]$count[..]" the where step pushes a queryable and the count step
            // pops and executes it, leaving the stack empty, so the count value is returned. With
            // "$count[..]$where[..]" the where queryable is on the stack and is returned instead.
            var result = queryableStack.Count > 0 ? queryableStack.Pop() : finalResult;

            return result;
        }

        void EvaluateWhile(Func<bool> condition)
        {
            while(condition.Invoke())
            {
                var func = collectionQueue.Dequeue();

                switch(func.Result)
                {
                    // Collection results stay lazy: the composed expression is wrapped by
                    // CreateQuery on the source provider and pushed for the next step.
                    case CollectionMethodResult.Collection:
                        {
                            if (queryableStack.Count > 0)
                            {
                                var lastQueryable = queryableStack.Pop();
                                queryableStack.Push(queryable.Provider.CreateQuery(func.ProduceQueryableExpressionUsing(lastQueryable.Expression)));

                            }
                            else
                            {
                                queryableStack.Push(queryable.Provider.CreateQuery(func.ProduceQueryableExpression()));
 
                            }
                        }
                        break;
                    // Object results run at once through Provider.Execute. The popped queryable is
                    // not pushed back, so a following method starts again from the source via
                    // ProduceQueryableExpression.
                    case CollectionMethodResult.Object:
                        {
                            if (queryableStack.Count > 0)
                            {
                                var lastQueryable = queryableStack.Pop();
                                var expression = func.ProduceQueryableExpressionUsing(lastQueryable.Expression);

                                finalResult = lastQueryable.Provider.Execute(expression);

                            }
                            else
                            {
                                finalResult = queryable.Provider.Execute(func.ProduceQueryableExpression());
 
                            }
                        }
                        break;
                }
            }

        }

        void EnqueueCollectionMethod(string anchor, StringReader stringReader)
        {
            var builder = new StringBuilder(anchor);

            int i = 0;
            int n = 0;
            while ((n = stringReader.Peek()) > -1)
            {
                var c = (char)n;

                if (c == '\\')
                {
                    stringReader.Read(); // read and discard '\\';

                    n = stringReader.Peek();

                    if (n <= -1) // Nothing left to read
                        break;

                    c = (char)n;

                    if (c == '(' || c == ')' || c == '\\')
                        builder.Append('\\');

                    builder.Append(c);

                    stringReader.Read();
                }

                else 
                {
                    if (c == '[') i++;
                    if (c == ']')
                    {
                        i--;
                        if (i == 0)
                        {
                            builder.Append(c);
                            stringReader.Read();
                            break;
                        }
                    }

                    builder.Append(c);
                    stringReader.Read();
                }
            }

            // The parser gets the source queryable's expression and TEntity as the element type.
            this.collectionQueue.Enqueue(
                CollectionMethodParser.Parse(
                    this.parameterExpression,
                    builder.ToString(),
                    this.queryable.Expression,
                    typeof(TEntity)));
        }

    }
}

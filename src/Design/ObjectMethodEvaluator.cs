/*
 * Turns a predicate string such as "#eq(a) && (#gt(b) || #lt(c))" into one Boolean expression over
 * a given parameter, using an operator-precedence parse with two stacks. Produce scans the text
 * character by character. Each '#' term is cut out by ExtractSingleObjectMethod, built through
 * ObjectMethod.ParseMethod and pushed as an expression, while && and || go on an operator stack
 * and parentheses group them. EvaluateWhile pops an operator and its two operands and pushes the
 * combined AndAlso or OrElse node, so a well-formed query ends with one expression. The stacks are
 * instance state cleared at the start of each Produce.
 */
using com.galnotia.sw.core.net.http.StringToExpression.ObjectMethods;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace com.galnotia.sw.core.net.http.StringToExpression.Design
{
    internal class ObjectMethodEvaluator
    {
        /// <summary>
        /// Common base so parentheses markers and operators can share one stack.
        /// </summary>
        internal class Symbol { }

        /// <summary>
        /// Private constructor with two singletons; the stack tests compare entries against Left by
        /// reference.
        /// </summary>
        internal class Parentheses : Symbol
        {
            private Parentheses() { }

            public static readonly Parentheses Left = new Parentheses();
            public static readonly Parentheses Right = new Parentheses();
        }

        internal class LogicalOperation : Symbol
        {
            public string Name { get; private set; }

            public int NumberOfOperands { get; private set; }

            /// <summary>
            /// Higher binds tighter: &amp;&amp; is 2 and || is 1, so "a || b &amp;&amp; c" groups
            /// as a || (b &amp;&amp; c).
            /// </summary>
            public int Precedence { get; private set; }

            private LogicalOperation(int precedence, string name)
            {
                Name = name;
                Precedence = precedence;
            }

            private LogicalOperation(int precedence, Func<Expression, Expression, Expression> operation, string name) : this(precedence, name)
            {
                this.operation = operation;
                NumberOfOperands = 2;
            }

            /// <summary>
            /// AndAlso and OrElse short-circuit, so the right term is evaluated only when the left
            /// one does not already decide the result.
            /// </summary>
            public static readonly LogicalOperation LogicalAnd = new LogicalOperation(2, Expression.AndAlso, nameof(LogicalAnd));
            public static readonly LogicalOperation LogicalOr = new LogicalOperation(1, Expression.OrElse, nameof(LogicalOr));

            static readonly Dictionary<string, LogicalOperation> Operations =
                new Dictionary<string, LogicalOperation>
                {
                    {"&&", LogicalAnd},
                    {"||", LogicalOr}
                };

            /// <summary>
            /// Looks up the exact text, so "&amp;&amp;" and "||" convert, and anything else, such
            /// as "&amp;" or "&amp;|", throws InvalidCastException.
            /// </summary>
            public static explicit operator LogicalOperation(string @operator)
            {
                if (Operations.TryGetValue(@operator, out LogicalOperation operation))
                {
                    return operation;
                }
                else
                {
                    throw new InvalidCastException();
                }
            }

            public Expression Apply(Expression left, Expression right)
            {
                return operation(left, right);
            }

            public static bool IsDefined(string @operator)
            {
                return Operations.ContainsKey(@operator);
            }

            readonly Func<Expression, Expression, Expression> operation;
        }

        /// <summary>
        /// Operands waiting for an operator; each '#' term pushes one and each applied operator
        /// replaces two with one.
        /// </summary>
        readonly Stack<Expression> expressionStack =
            new Stack<Expression>();

        /// <summary>
        /// Pending &amp;&amp; and || plus Left markers for open parentheses.
        /// </summary>
        readonly Stack<Symbol> operatorStack =
            new Stack<Symbol>();

        private ParameterExpression parameterExpression;
        private readonly string query;

        public ObjectMethodEvaluator(ParameterExpression parameterExpression, string query)
        {
            if (parameterExpression == null) throw new ArgumentNullException(nameof(parameterExpression));
            if (string.IsNullOrWhiteSpace(query)) throw new ArgumentNullException(nameof(query));

            this.parameterExpression = parameterExpression;
            this.query = query;
        }

        /// <summary>
        /// Replaces the stored parameter before parsing; the new one stays in place, so a later
        /// ProduceLambda builds its lambda over it.
        /// </summary>
        public Expression ProduceUsing(ParameterExpression parameterExpression)
        {
            this.parameterExpression = parameterExpression;
            return Produce();
        }

        public Expression Produce()
        {
            if (string.IsNullOrWhiteSpace(query)) throw new ArgumentNullException(nameof(query));

            // Clearing both stacks lets the same instance parse its query again without leftovers
            // from an earlier or failed run.
            operatorStack.Clear();
            expressionStack.Clear();

            using (var stringReader = new System.IO.StringReader(query))
            {
                var value = 0;

                // Any character other than '#', '&', '|', '(', ')' and ' ' at this level throws
                // ArgumentException.
                while ((value = stringReader.Peek()) > -1)
                {
                    var character = (char)value;

                    if (character == '#')
                    {
                        // Collects the anchor up to the opening '(', e.g. "#eq" from "#eq(x)";
                        // spaces before the '(' are kept as part of it.
                        var sb = new StringBuilder();
                        var innerValue = 0;
                        while ((innerValue = stringReader.Peek()) > -1)
                        {
                            var c = (char)innerValue;

                            if (c != '(') { sb.Append(c); stringReader.Read(); continue; }
                            break;
                        }
                        ExtractSingleObjectMethod(sb.ToString(), stringReader);
                        continue;
                    }

                    if (character == '&' || character == '|')
                    {
                        // Gathers operator characters, skipping spaces, until the next term or '('
                        // begins, so "& &" reads as "&&"; an operator at the end of the text is
                        // accepted here and later fails when no second operand is left to pop.
                        var sb = new StringBuilder();
                        var innerValue = 0;
                        while ((innerValue = stringReader.Peek()) > -1)
                        {
                            var c = (char)innerValue;

                            if (c == '&') { sb.Append(c); stringReader.Read(); continue; }
                            if (c == '|') { sb.Append(c); stringReader.Read(); continue; }
                            if (c == '(' || c == '#') break;
                            if (c == ' ') { stringReader.Read(); continue; }

                            throw new ArgumentException();
                        }
                        if (LogicalOperation.IsDefined(sb.ToString()))
                        {
                            var currentOperation = (LogicalOperation)sb.ToString();

                            // Applies stacked operators of equal or higher precedence first,
                            // giving left association: in "a && b || c", a && b is reduced before
                            // || is pushed. It stops at a Left marker so a group is not reduced
                            // past its opening.
                            EvaluateWhile(() =>
                                operatorStack.Count > 0 &&
                                operatorStack.Peek() != Parentheses.Left &&
                                currentOperation.Precedence <= ((LogicalOperation)operatorStack.Peek()).Precedence);

                            operatorStack.Push(currentOperation);
                            continue;
                        }
                        throw new ArgumentException();
                    }

                    if (character == '(')
                    {
                        stringReader.Read();
                        operatorStack.Push(Parentheses.Left);
                    }
                    else if (character == ')')
                    {
                        // Reduces back to the nearest Left marker and removes it; an unmatched ')'
                        // reduces everything on the stack and removes nothing.
                        stringReader.Read();

                        EvaluateWhile(() =>
                            operatorStack.Count > 0 &&
                            operatorStack.Peek() != Parentheses.Left);

                        if (operatorStack.Count > 0) operatorStack.Pop();
                    }
                    else if (character == ' ')
                    {
                        stringReader.Read();
                    }
                    else throw new ArgumentException();
                }

                // Any '(' left unclosed is still on the stack here and fails the cast to
                // LogicalOperation in EvaluateWhile.
                EvaluateWhile(() => operatorStack.Count > 0);

                // An empty expression stack throws InvalidOperationException; terms with no
                // operator between them throw ArgumentException.
                if (expressionStack.Count > 1) throw new ArgumentException();
                return expressionStack.Pop();
            }
        }

        public LambdaExpression ProduceLambda()
        {
            var body = Produce();
            // Uses the same parameter field the terms were built over, so the lambda's parameter
            // binds them.
            return Expression.Lambda(body, parameterExpression);
        }

        /// <summary>
        /// Operands are popped into the array from the end, so values[0] is the left-hand term in
        /// text order; both defined operators take two.
        /// </summary>
        void EvaluateWhile(Func<bool> condition)
        {
            while (condition())
            {
                var operation = (LogicalOperation)operatorStack.Pop();
                var values = new Expression[operation.NumberOfOperands];

                for (var i = operation.NumberOfOperands - 1; i >= 0; i--)
                    values[i] = expressionStack.Pop();

                expressionStack.Push(operation.Apply(values[0], values[1]));
            }
        }
        
        private void ExtractSingleObjectMethod(string anchor, System.IO.StringReader stringReader)
        {
            var sb = new StringBuilder(anchor);
            var value = 0;

            while ((value = stringReader.Peek()) > -1)
            {
                var character = (char)value;

                // A backslash is dropped and the next character is kept literally, so "#eq(a\)b)"
                // yields "#eq(a)b)"; a backslash at the very end is dropped.
                if (character == '\\')
                {
                    stringReader.Read();

                    value = stringReader.Peek();
                    if (!(value > -1)) { break; }

                    character = (char)value;
                    sb.Append(character);
                    stringReader.Read();
                    continue;
                }

                // The first unescaped ')' ends the term and is kept in the text passed on; without
                // one, the rest of the query is taken.
                if (character == ')') { sb.Append(character); stringReader.Read(); break; }

                sb.Append(character); stringReader.Read();
            }

            // Builds the term over the current parameter, so all terms in one predicate refer to
            // the same lambda parameter.
            var objectMethod = ObjectMethod.ParseMethod(parameterExpression, sb.ToString());
            expressionStack.Push(objectMethod.Produce());
        }
    }
}

// Stand-in for the NuGet package SimpleExpressionEvaluator, which the registry here does not serve.
// It holds only what the comparison classes call: new ExpressionEvaluator() and Evaluate(string),
// handing the arithmetic text on to System.Data's DataTable.Compute.
using System.Data;

namespace SimpleExpressionEvaluator
{
    public class ExpressionEvaluator
    {
        public object Evaluate(string expression)
        {
            return new DataTable().Compute(expression, null);
        }
    }
}

/*
 * Checks EvalExpression on one row given as a name-to-value dictionary: bracketed names read
 * cells, a doubled quote inside single quotes stands for one quote, and AND joins comparisons.
 */
using System.Collections.Generic;
using RWizard;
using Xunit;

namespace Tests.RWizardTests
{
    public class EvalExpressionTests
    {
        [Fact]
        public void FilterExpressionOnARowGivesNumberAndBool()
        {
            var row = new Dictionary<string, object> { { "x", 2.5 }, { "name", "O'Brien" } };
            // 2.5 * 2 + 1 = 6.
            Assert.Equal(6.0, EvalExpression.EvaluateAsDouble("[x] * 2 + 1", row));
            Assert.True(EvalExpression.EvaluateAsBool("[name] = 'O''Brien' AND [x] > 2", row));
            Assert.False(EvalExpression.EvaluateAsBool("[x] < 1", row));
            // an integer cell is a number, not text
            Assert.Equal(4.0, EvalExpression.EvaluateAsDouble("[n] + 1", new Dictionary<string, object> { { "n", 3 } }));
        }
    }
}

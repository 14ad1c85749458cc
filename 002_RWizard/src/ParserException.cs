using System;
using System.Collections.Generic;

namespace RWizard
{
    /// <summary>
    /// Error of the script parser: the reason and the (0-based) script line where it was found.
    /// When several lines are involved (unclosed brackets), LineNumberStack holds them, innermost first.
    /// </summary>
    public class ParserException : Exception
    {
        public string Reason;
        public int LineNumber;
        public List<int> LineNumberStack = null;

        public ParserException(string Reason, int LineNumber) : base(Reason)
        {
            this.Reason = Reason;
            this.LineNumber = LineNumber;
        }

        public ParserException(string Reason, List<int> LineNumberStack) : base(Reason)
        {
            this.Reason = Reason;
            this.LineNumberStack = LineNumberStack;
            if (LineNumberStack != null && LineNumberStack.Count > 0) this.LineNumber = LineNumberStack[0];
        }
    }
}

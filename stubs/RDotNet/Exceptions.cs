// Stands for R.NET's ParseException and its evaluation error: own replacement written from the callers
// (lordaFenR.cs catches RDotNet.ParseException and then any Exception, and reads geterrmessage()).
using System;

namespace RDotNet
{
    /// <summary>The R code given to REngine.Evaluate is not valid R syntax (or ends inside a statement).</summary>
    public class ParseException : Exception
    {
        public ParseException(string message) : base(message) { }
    }

    /// <summary>R signalled an error while evaluating; the message is R's (geterrmessage() holds it too).</summary>
    public class EvaluationException : Exception
    {
        public EvaluationException(string message) : base(message) { }
    }
}

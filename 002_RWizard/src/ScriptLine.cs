/*
 * Holds one script line or line range: its number, an optional end number, its text, optional
 * alternate text and a ScriptLineType. ToString gives a readable form.
 */
using System;

namespace RWizard
{
    public class ScriptLine
    {
        public ScriptLineType Type;
        public string LineText;
        public string LineTextElse;
        public int LineNumber;
        /// <summary>
        /// -1 means a single line with no end. ToString tests this value to pick its format.
        /// </summary>
        public int LineNumberEnd = -1;

        public ScriptLine()
        {
        }

        public ScriptLine(int LineNumber, string LineText, ScriptLineType Type)
        {
            this.LineNumber = LineNumber;
            this.LineText = LineText;
            this.Type = Type;
        }

        /// <summary>
        /// LineNumberEnd keeps its -1 default here, so ToString prints only one number.
        /// </summary>
        public ScriptLine(int LineNumber, string LineText, string LineTextElse, ScriptLineType Type)
        {
            this.LineNumber = LineNumber;
            this.LineTextElse = LineTextElse;
            this.LineText = LineText;
            this.Type = Type;
        }

        public ScriptLine(int LineNumber, int LineNumberEnd, string LineText, ScriptLineType Type)
        {
            this.LineNumber = LineNumber;
            this.LineNumberEnd = LineNumberEnd;
            this.LineText = LineText;
            this.Type = Type;
        }

        public override string ToString()
        {
            if (LineNumberEnd == -1)
            {
                return LineNumber.ToString() + " [" + Type.ToString() + "] : " + LineText;
            }
            else
            {
                return LineNumber.ToString() + "-" + LineNumberEnd + " [" + Type.ToString() + "] : " + LineText;
            }
        }
    }
}

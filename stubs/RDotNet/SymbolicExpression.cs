// Stands for R.NET's SymbolicExpression, CharacterVector, CharacterMatrix, Language, Pairlist, REnvironment
// and StartupParameter: own replacement written from the callers in part 002 (lordaFenR.cs, RConsole.cs).
// A SymbolicExpression is the value of one REngine.Evaluate call. It stays in the R session (REngine keeps
// the last values there) and is read as text only when the caller asks for it (AsCharacter ...).
using System;
using System.Collections;
using System.Collections.Generic;

namespace RDotNet
{
    public class SymbolicExpression
    {
        internal readonly REngine Engine;
        internal readonly int Id;
        private readonly bool isVector;
        private readonly bool isMatrix;

        internal SymbolicExpression(REngine engine, int id, bool isVector, bool isMatrix)
        {
            Engine = engine;
            Id = id;
            this.isVector = isVector;
            this.isMatrix = isMatrix;
        }

        /// <summary>True for R's vector types (logical, integer, double, complex, character, raw, list, expression).</summary>
        public bool IsVector()
        {
            return isVector;
        }

        /// <summary>True for a vector with a two-element dim attribute.</summary>
        public bool IsMatrix()
        {
            return isMatrix;
        }

        /// <summary>The names of the value's attributes (empty when it has none).</summary>
        public string[] GetAttributeNames()
        {
            if (Engine == null) return new string[0];
            List<string> names = Engine.FetchLines(Id, "attr");
            if (names == null) return new string[0];
            return names.ToArray();
        }

        /// <summary>The value as R's as.character gives it (factors give their labels); null when it is not a vector.</summary>
        public CharacterVector AsCharacter()
        {
            if (Engine == null || !isVector) return null;
            List<string> values = Engine.FetchLines(Id, "chr");
            if (values == null) return null;
            return new CharacterVector(values);
        }

        /// <summary>The value as a character matrix; null when it is not a vector.</summary>
        public CharacterMatrix AsCharacterMatrix()
        {
            if (Engine == null || !isVector) return null;
            List<string> lines = Engine.FetchLines(Id, "mat");
            if (lines == null || lines.Count < 3) return null;
            int nrow = int.Parse(lines[0]);
            int ncol = int.Parse(lines[1]);
            int pos = 3;
            string[] colNames = null;
            if (lines[2] == "1")
            {
                colNames = lines.GetRange(pos, ncol).ToArray();
                pos += ncol;
            }
            string[,] values = new string[nrow, ncol];
            for (int j = 0; j < ncol; j++)
                for (int i = 0; i < nrow; i++)
                    values[i, j] = lines[pos + j * nrow + i];
            return new CharacterMatrix(values, colNames);
        }
    }

    /// <summary>A call (parameter type of the history callbacks).</summary>
    public class Language : SymbolicExpression
    {
        internal Language() : base(null, 0, false, false) { }
    }

    /// <summary>A pairlist (parameter type of the history callbacks).</summary>
    public class Pairlist : SymbolicExpression
    {
        internal Pairlist() : base(null, 0, false, false) { }
    }

    /// <summary>An environment (parameter type of the history callbacks).</summary>
    public class REnvironment : SymbolicExpression
    {
        internal REnvironment() : base(null, 0, false, false) { }
    }

    /// <summary>R character vector, enumerated as strings (NA as null).</summary>
    public class CharacterVector : IEnumerable<string>
    {
        private readonly List<string> values;

        internal CharacterVector(List<string> values)
        {
            this.values = values;
        }

        public IEnumerator<string> GetEnumerator()
        {
            return values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }

    /// <summary>R character matrix: cells by row and column, and the column names (null when it has none).</summary>
    public class CharacterMatrix
    {
        private readonly string[,] values;
        private readonly string[] columnNames;

        internal CharacterMatrix(string[,] values, string[] columnNames)
        {
            this.values = values;
            this.columnNames = columnNames;
        }

        public int RowCount { get { return values.GetLength(0); } }

        public int ColumnCount { get { return values.GetLength(1); } }

        public string this[int row, int column] { get { return values[row, column]; } }

        public string[] ColumnNames { get { return columnNames; } }
    }

    /// <summary>Start-up options of R (the callers pass null: R starts with its defaults).</summary>
    public class StartupParameter
    {
    }
}

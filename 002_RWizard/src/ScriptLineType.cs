namespace RWizard
{
    /// <summary>
    /// Kind of one entry of the script parser (ParseScript2). Statement, EmptyLine, Comment, Block,
    /// IfElse and FunctionDefinition are produced by the parser; Exec, IfClause, BeginData and
    /// EndData are kinds of lines that can be run as they stand.
    /// </summary>
    public enum ScriptLineType
    {
        Statement,
        EmptyLine,
        Comment,
        Block,
        IfElse,
        FunctionDefinition,
        Exec,
        IfClause,
        BeginData,
        EndData
    }
}

namespace RWizard
{
    /// <summary>
    /// Evaluation modes of the script editor, in the order of the toolbar combo box
    /// (toolStripComboBoxEvalMethod: "Parse", "Eager", "RGui", "ScriptMode").
    /// </summary>
    public enum EvaluationMethod
    {
        Parse,
        Eager,
        RGui,
        ScriptMode
    }
}

// Stands for R.NET's RDotNet.Internals enums (ConsoleOutputType, BusyType, YesNoCancel, StartupSaveAction):
// own replacement written from the callers in part 002 (RConsole.cs); the values follow R's own meaning.
namespace RDotNet.Internals
{
    /// <summary>Which of R's console streams a text came from.</summary>
    public enum ConsoleOutputType
    {
        Output = 0,
        Error = 1
    }

    /// <summary>What R reports through the Busy callback.</summary>
    public enum BusyType
    {
        None = 0,
        ExtendedComputation = 1
    }

    /// <summary>Answer to a yes/no/cancel question of R (R's own codes).</summary>
    public enum YesNoCancel
    {
        Yes = 1,
        No = -1,
        Cancel = 0
    }

    /// <summary>What R does with the workspace when it ends.</summary>
    public enum StartupSaveAction
    {
        Default = 0,
        NoSave = 1,
        Save = 2,
        Ask = 3,
        Suicide = 4
    }
}

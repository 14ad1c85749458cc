// Stands for R.NET's RDotNet.Devices.ICharacterDevice: own replacement written from its one implementer
// in part 002 (RConsole.cs). REngine (child-process R) calls WriteConsole with R's console text and
// ReadConsole when R waits for a line of input; the other callbacks are part of the contract.
using RDotNet.Internals;

namespace RDotNet.Devices
{
    public interface ICharacterDevice
    {
        string ReadConsole(string prompt, int capacity, bool history);
        void WriteConsole(string output, int length, ConsoleOutputType outputType);
        void ShowMessage(string message);
        void Busy(BusyType which);
        void Callback();
        YesNoCancel Ask(string question);
        void Suicide(string message);
        void ResetConsole();
        void FlushConsole();
        void ClearErrorConsole();
        void CleanUp(StartupSaveAction saveAction, int status, bool runLast);
        bool ShowFiles(string[] files, string[] headers, string title, bool delete, string pager);
        string ChooseFile(bool create);
        void EditFile(string file);
        SymbolicExpression LoadHistory(Language call, SymbolicExpression operation, Pairlist args, REnvironment environment);
        SymbolicExpression SaveHistory(Language call, SymbolicExpression operation, Pairlist args, REnvironment environment);
        SymbolicExpression AddHistory(Language call, SymbolicExpression operation, Pairlist args, REnvironment environment);
    }
}

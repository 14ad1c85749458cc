// Stands for R.NET's RDotNet.Devices.ConsoleDevice (part 002 only names it as a field type, lordaFenR.cs):
// own replacement, a character device on the process console.
using System;
using System.IO;
using RDotNet.Internals;

namespace RDotNet.Devices
{
    public class ConsoleDevice : ICharacterDevice
    {
        public string ReadConsole(string prompt, int capacity, bool history)
        {
            Console.Write(prompt);
            return Console.ReadLine();
        }

        public void WriteConsole(string output, int length, ConsoleOutputType outputType)
        {
            if (outputType == ConsoleOutputType.Error) Console.Error.Write(output);
            else Console.Write(output);
        }

        public void ShowMessage(string message) { Console.Error.WriteLine(message); }
        public void Busy(BusyType which) { }
        public void Callback() { }

        public YesNoCancel Ask(string question)
        {
            Console.Write(question + " [y/n/c]: ");
            string a = (Console.ReadLine() ?? "").Trim().ToLowerInvariant();
            if (a.StartsWith("y")) return YesNoCancel.Yes;
            if (a.StartsWith("n")) return YesNoCancel.No;
            return YesNoCancel.Cancel;
        }

        public void Suicide(string message) { Console.Error.WriteLine(message); }
        public void ResetConsole() { }
        public void FlushConsole() { Console.Out.Flush(); }
        public void ClearErrorConsole() { }
        public void CleanUp(StartupSaveAction saveAction, int status, bool runLast) { }

        public bool ShowFiles(string[] files, string[] headers, string title, bool delete, string pager)
        {
            for (int i = 0; i < files.Length; i++)
            {
                if (headers != null && i < headers.Length) Console.WriteLine(headers[i]);
                if (File.Exists(files[i])) Console.WriteLine(File.ReadAllText(files[i]));
                if (delete) try { File.Delete(files[i]); } catch (Exception) { }
            }
            return true;
        }

        public string ChooseFile(bool create)
        {
            return Console.ReadLine();
        }

        public void EditFile(string file) { }
        public SymbolicExpression LoadHistory(Language call, SymbolicExpression operation, Pairlist args, REnvironment environment) { return null; }
        public SymbolicExpression SaveHistory(Language call, SymbolicExpression operation, Pairlist args, REnvironment environment) { return null; }
        public SymbolicExpression AddHistory(Language call, SymbolicExpression operation, Pairlist args, REnvironment environment) { return null; }
    }
}

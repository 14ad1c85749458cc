namespace RWizard
{
    /// <summary>Raised by RWFunctionEditor when the command is accepted: {precommand, package, datafile[|filter], command}.</summary>
    public delegate void CommandCreatedEventHandler(object sender, string[] Command);

    /// <summary>Raised by RWFunctionEditor when the help of a function is requested: {package, function}.</summary>
    public delegate void HelpRequestedEventHandler(object sender, string[] Command);

    /// <summary>Raised by RWFunctionEditor when the package manuals must be reloaded.</summary>
    public delegate void ManualUpdatRequestEventHandler(object sender, object o);
}

namespace RWizard
{
    /// <summary>
    /// Type of an R data variable (DataInfo.DataType).
    /// </summary>
    public enum RDataTypes
    {
        Unknown
    }
}

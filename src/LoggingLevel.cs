namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// Severity of a SAVAPI log message; a registered level lets through that level and the ones above it.
    /// </summary>
    public enum LoggingLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// Whether Savapi.Initialize starts On-Access scanning.
    /// </summary>
    public enum OnAccessScan
    {
        Disabled,
        Enabled
    }
}

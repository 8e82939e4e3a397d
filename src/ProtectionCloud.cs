namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// Whether Savapi.Initialize starts the Protection Cloud.
    /// </summary>
    public enum ProtectionCloud
    {
        Disabled,
        Enabled
    }
}

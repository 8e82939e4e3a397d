namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// On-Access scanning, created anew by every Savapi.Initialize.
    /// </summary>
    public class OnAccess
    {
    }
}

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// Notification categories that can be enabled on a scanner.
    /// </summary>
    public enum NotifyCategory
    {
        Repair,
        Office,
        OfficeMacro,
        AlertUrl
    }
}

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// SAVAPI updater, held by Savapi.Updater.
    /// </summary>
    public class Updater
    {
    }
}

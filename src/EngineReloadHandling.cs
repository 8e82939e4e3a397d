namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// How the engine reload is handled.
    /// </summary>
    public enum EngineReloadHandling
    {
        Automatic
    }
}

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// What an engine reload tells the scanners and the EngineReloaded subscribers.
    /// </summary>
    public enum ReloadEvent
    {
        ReleaseScannerForEngineReload,
        ReinitializeScanner,
        SignalReloadDone
    }
}

using System;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// Tells the scanners, and then the Savapi.EngineReloaded subscribers, how an engine reload went.
    /// </summary>
    public class ReloadEngineEventArgs : EventArgs
    {
        public ReloadEngineEventArgs(ReloadEvent reloadEvent)
        {
            ReloadEvent = reloadEvent;
        }

        public ReloadEvent ReloadEvent { get; private set; }
    }
}

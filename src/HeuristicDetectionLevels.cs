namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// Heuristic detection levels, sent to SAVAPI as their numbers.
    /// </summary>
    public enum HeuristicDetectionLevels
    {
        Off = 0,
        Low = 1,
        Medium = 2,
        High = 3
    }
}

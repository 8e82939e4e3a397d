namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// Result of every SAVAPI_* call; anything other than Success is turned into a SavapiException.
    /// </summary>
    public enum Status
    {
        Success,
        BufferTooSmall,
        NotInitialized,
        InvalidParameter,
        FileNotFound,
        NotSupported
    }
}

using System;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// An On-Access instance handle and the scanner that wraps it.
    /// </summary>
    internal class OnAccessPtrScanners
    {
        public IntPtr savapi_fd;
        public Scanner scanner;
    }
}

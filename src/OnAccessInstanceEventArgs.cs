using System;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// An On-Access instance created or released by SAVAPI. Handlers may configure scanner, or
    /// replace it; Savapi tracks whatever it holds after the init handlers ran.
    /// </summary>
    public class OnAccessInstanceEventArgs : EventArgs
    {
        public Scanner scanner;

        public OnAccessInstanceEventArgs(ref IntPtr savapi_fd)
        {
            scanner = new Scanner(ref savapi_fd);
        }
    }
}

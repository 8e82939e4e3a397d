/*
 * Wraps a non-success native Status in an exception. Savapi.CheckResult throws it, and Message is
 * built from the status, optionally prefixed by the caller's text.
 */
using System;

namespace Dalrotia.SavapiNET
{
    /// <summary>
    /// Inner exception takes values from Status enumeration.
    /// </summary>
    public class SavapiException : Exception
    {
        private string message;

        public SavapiException(Status status)
        {
            Code = status;
            message = "Status: " + status;
        }
        public SavapiException(string message, Status status)
        {
            Code = status;
            this.message = message + "Status: " + status;
        }
        public override string Message
        {
            get { return message; }
        }

        /// <summary>
        /// Code can be reassigned, but Message is composed once in the constructor, so it keeps
        /// reporting the original status.
        /// </summary>
        public Status Code
        {
            get;
            set;
        }
    }
}

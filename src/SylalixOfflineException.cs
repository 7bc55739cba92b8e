/*
 * Exception type that wraps another exception together with a message.
 */
using System;

namespace Sylalix.Desktop.Host
{
    public class SylalixOfflineException : Exception
    {
        /// <summary>
        /// Both arguments go to Exception, so InnerException keeps the cause.
        /// </summary>
        public SylalixOfflineException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}

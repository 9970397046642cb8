/*
 * Defines exceptions that carry only a message and add no state, so a caller tells which login
 * field was missing by the type it catches.
 */
using System;

namespace SelmeDex
{
    /// <summary>
    /// Thrown by PlayersApi.Login when a caller field is missing.
    /// </summary>
    public class CallerApplicationMissingException : Exception
    {
        public CallerApplicationMissingException(string message) : base(message)
        {
        }
    }

    public class ConnectionChannelMissingException : Exception
    {
        public ConnectionChannelMissingException(string message) : base(message)
        {
        }
    }

    public class SoftwareVersionMissingException : Exception
    {
        public SoftwareVersionMissingException(string message) : base(message)
        {
        }
    }
}

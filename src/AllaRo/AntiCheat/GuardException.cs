/*
 * An exception that carries a message and, optionally, the inner exception that caused it.
 */
using System;

namespace AntiCheat
{
    internal sealed class GuardException : Exception
    {
        internal GuardException(string message)
            : base(message)
        {
        }

        internal GuardException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

using System;

namespace pridarix
{
    /// <summary>
    /// An error the user is told about: the program shows its message.
    /// </summary>
    public class CsException : Exception
    {
        public CsException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Ends the program quietly.
    /// </summary>
    public class CsQuitException : Exception
    {
    }

    /// <summary>
    /// A state that should not happen; the message is a format string with its arguments.
    /// </summary>
    public class ImpossibleException : Exception
    {
        public ImpossibleException(string format, params object[] args) : base(string.Format(format, args))
        {
        }
    }
}

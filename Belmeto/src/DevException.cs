using System;

namespace Belmeto
{
    /// <summary>
    /// A programming error: a state the code should never reach.
    /// </summary>
    public class DevException : Exception
    {
        public DevException(string message) : base(message)
        {
        }
    }
}

using System;

namespace Dms.Common.CSProtocol.WS
{
    /// <summary>
    /// A command as one text frame: "Command JSON" or "Command#Id JSON".
    /// </summary>
    public interface IMessage
    {
        string Text { get; }
    }

    /// <summary>
    /// One open connection of the page.
    /// </summary>
    public interface IClient
    {
        SessionData SessionData { get; }
    }

    /// <summary>
    /// Raised for each received frame. The handler sets CommandResult and Handled.
    /// </summary>
    public interface IMessageReceivedEventArgs
    {
        IMessage Message { get; }
        IClient Client { get; }
        ResponseBaseMessage CommandResult { get; set; }
        bool Handled { get; set; }
    }

    public interface IMessageService
    {
        ResponseBaseMessage Run();
    }

    /// <summary>
    /// A service that needs the connection it serves.
    /// </summary>
    public interface IMessageServiceEx : IMessageService
    {
        IClient Client { get; set; }
    }

    /// <summary>
    /// A service that takes the number after '#' in the command.
    /// </summary>
    public interface ICommandId
    {
        int CommandId { get; set; }
    }

    public class WSException : Exception
    {
        public WSException(string message) : base(message)
        {
        }
    }
}

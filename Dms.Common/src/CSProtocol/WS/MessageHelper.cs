namespace Dms.Common.CSProtocol.WS
{
    /// <summary>
    /// Splits "Command#Id JSON": "WIAScan#5 {...}" gives command "WIAScan", id 5 and "{...}".
    /// </summary>
    public static class MessageHelper
    {
        public static string GetCommand(IMessage message)
        {
            var head = GetHead(message);
            var hash = head.IndexOf('#');
            return hash < 0 ? head : head.Substring(0, hash);
        }

        /// <summary>
        /// Null without '#' or when the rest is not a number.
        /// </summary>
        public static int? GetCommandId(IMessage message)
        {
            var head = GetHead(message);
            var hash = head.IndexOf('#');
            return hash >= 0 && int.TryParse(head.Substring(hash + 1), out var id) ? id : (int?)null;
        }

        /// <summary>
        /// The text after the command, "{}" when there is none.
        /// </summary>
        public static string GetJSON(IMessage message)
        {
            var text = (message?.Text ?? string.Empty).Trim();
            var space = IndexOfWhiteSpace(text);
            var json = space < 0 ? string.Empty : text.Substring(space).Trim();
            return json.Length == 0 ? "{}" : json;
        }

        private static string GetHead(IMessage message)
        {
            var text = (message?.Text ?? string.Empty).Trim();
            var space = IndexOfWhiteSpace(text);
            return space < 0 ? text : text.Substring(0, space);
        }

        private static int IndexOfWhiteSpace(string text)
        {
            for (int i = 0; i < text.Length; i++)
                if (char.IsWhiteSpace(text[i]))
                    return i;
            return -1;
        }
    }
}

/*
 * Keeps a process-wide registry of numeric error codes and their messages in a static list.
 * Register throws DevException when the code is already present, so each code maps to one message.
 */
using System.Collections.Generic;

namespace Belmeto
{
    public static class ErrorCodes
    {
        public static void Register(int code, string message)
        {
            Register(new Item(code, message));
        }

        public static void Register(Item item)
        {
            // Only Code is compared, so two items with the same message but different codes both
            // register.
            var existing = Items.Find(i => i.Code == item.Code);
            if (existing != null)
                throw new DevException($"ErrorCode {item.HexCode} ({item.Message}) is already registered as {existing.Message}");

            Items.Add(item);
        }

        public class Item
        {
            public Item(int code, string message)
            {
                Code    = code;
                Message = message;
            }

            public int Code { get; }

            /// <summary>
            /// Formats the code as eight upper-case hex digits; for example, code 255 gives
            /// 0x000000FF.
            /// </summary>
            public string HexCode => $"0x{Code:X8}";

            public string Message { get; }
        }

        private static readonly List<Item> Items = new List<Item>();
    }
}

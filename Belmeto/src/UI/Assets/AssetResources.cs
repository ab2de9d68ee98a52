/*
 * Exposes named images as file URIs so they can be referenced by path. On its first request, each
 * Item copies the one embedded PNG to its own temp file and then keeps returning that URI. The
 * nested classes only group the items.
 */
using System;
using System.IO;

namespace Belmeto.UI.Assets
{
    /// <summary>
    /// Images for toasts. The art is missing, so every item is the same blank 48x48 PNG
    /// (embedded as Belmeto.UI.Assets.blank.png), each under its own file name.
    /// </summary>
    public static class AssetResources
    {
        public static readonly Item DmsIcon = new Item("DmsIcon");

        public static readonly Item ZaldaTorWhiteIcon = new Item("ZaldaTorWhiteIcon");

        public static class MaterialOutline
        {
            public static readonly Item info_white_48dp = new Item("info_white_48dp");
            public static readonly Item warning_white_48dp = new Item("warning_white_48dp");
            public static readonly Item error_white_48dp = new Item("error_white_48dp");
            public static readonly Item library_books_white_48dp = new Item("library_books_white_48dp");
            public static readonly Item photo_white_48dp = new Item("photo_white_48dp");
            public static readonly Item scanner_white_48dp = new Item("scanner_white_48dp");
            public static readonly Item chat_bubble_outline_white_48dp = new Item("chat_bubble_outline_white_48dp");
        }

        public class Item
        {
            private const string ResourceName = "Belmeto.UI.Assets.blank.png";

            /// <summary>
            /// One lock per item, so two threads asking for the same image at once do not both
            /// write its file.
            /// </summary>
            private readonly object _sync = new object();

            private readonly string _name;

            private Uri _tempFilePathUri;

            internal Item(string name)
            {
                _name = name;
            }

            /// <summary>
            /// File URI of a temp file holding the image, written on first use:
            /// &lt;temp&gt;/belmeto-assets/&lt;name&gt;.png.
            /// </summary>
            public Uri TempFilePathUri
            {
                get
                {
                    lock (_sync)
                    {
                        // If the copy throws, the field stays null and the next call tries again.
                        if (_tempFilePathUri == null)
                        {
                            var folder = Path.Combine(Path.GetTempPath(), "belmeto-assets");
                            var path = Path.Combine(folder, _name + ".png");
                            // CreateDirectory does nothing when the folder already exists, so
                            // every item can call it.
                            Directory.CreateDirectory(folder);
                            // The resource is read from this library's own assembly, and
                            // File.Create overwrites a file left from an earlier run.
                            using (var resource = typeof(Item).Assembly.GetManifestResourceStream(ResourceName))
                            using (var file = File.Create(path))
                            {
                                resource.CopyTo(file);
                            }
                            // Built from an absolute path, the Uri is a file: URI.
                            _tempFilePathUri = new Uri(path);
                        }
                        return _tempFilePathUri;
                    }
                }
            }
        }
    }
}

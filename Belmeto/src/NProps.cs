/*
 * Declares shared typed property keys for tree items, each pairing ITreeItem with one value type:
 * font style, icon image and text colour.
 */
using System.Drawing;
using Belmeto.Data;
using Belmeto.Data.Tree;

namespace Belmeto
{
    public static class NProps
    {
        public static readonly NCustomProperty<ITreeItem, FontStyle> TreeItemFontStyle = new NCustomProperty<ITreeItem, FontStyle>();
        public static readonly NCustomProperty<ITreeItem, Image>     TreeItemIcon      = new NCustomProperty<ITreeItem, Image>();
        public static readonly NCustomProperty<ITreeItem, Color>     TreeItemTextColor = new NCustomProperty<ITreeItem, Color>();
    }
}

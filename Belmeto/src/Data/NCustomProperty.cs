namespace Belmeto.Data
{
    /// <summary>
    /// Identifies a custom property of TOwner objects with values of TValue.
    /// </summary>
    public class NCustomProperty<TOwner, TValue>
    {
    }
}

namespace Belmeto.Data.Tree
{
    public interface ITreeItem
    {
    }
}

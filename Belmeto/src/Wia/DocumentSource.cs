namespace Belmeto.Wia
{
    /// <summary>
    /// Auto takes the feeder when it holds paper, else the flatbed.
    /// </summary>
    public enum DocumentSource
    {
        Flatbed,
        Adf,
        Auto
    }
}

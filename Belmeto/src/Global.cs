/*
 * Holds one options object for the whole process, reached through Global.Options; its nested
 * groups are created once and only their flags change.
 */
namespace Belmeto
{
    /// <summary>
    /// The library's options.
    /// </summary>
    public static class Global
    {
        public static GlobalOptions Options { get; } = new GlobalOptions();
    }

    public class GlobalOptions
    {
        public CommonOptions Common { get; } = new CommonOptions();
    }

    public class CommonOptions
    {
        public bool IsExecReadCacheEnabled { get; set; }
        public bool IsExecWriteCacheEnabled { get; set; }
    }
}

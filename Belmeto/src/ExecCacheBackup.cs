/*
 * Saves the global exec read and write cache flags on construction and restores them on Dispose,
 * so a using block changes them only for its scope. The second constructor chains to the first, so
 * the current values are captured before the new ones are written. A null argument leaves that
 * flag as it was.
 */
using System;
using Newtonsoft.Json;

namespace Belmeto {
    [JsonObject]
    public class ExecCacheBackup : IDisposable {
        /// <summary>
        /// JsonIgnore keeps the saved flags out of any serialized form of the object.
        /// </summary>
        [JsonIgnore]
        private readonly bool _savedIsExecReadCacheEnabled;

        [JsonIgnore]
        private readonly bool _savedIsExecWriteCacheEnabled;

        public ExecCacheBackup() {
            _savedIsExecReadCacheEnabled  = Global.Options.Common.IsExecReadCacheEnabled;
            _savedIsExecWriteCacheEnabled = Global.Options.Common.IsExecWriteCacheEnabled;
        }

        public ExecCacheBackup(bool? isExecReadCacheEnabled, bool? isExecWriteCacheEnabled) : this() {
            Global.Options.Common.IsExecReadCacheEnabled  = isExecReadCacheEnabled  ?? _savedIsExecReadCacheEnabled;
            Global.Options.Common.IsExecWriteCacheEnabled = isExecWriteCacheEnabled ?? _savedIsExecWriteCacheEnabled;
        }

        public void Dispose() {
            Global.Options.Common.IsExecReadCacheEnabled  = _savedIsExecReadCacheEnabled;
            Global.Options.Common.IsExecWriteCacheEnabled = _savedIsExecWriteCacheEnabled;
        }
    }
}

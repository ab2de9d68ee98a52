using System;

namespace pridarix.Common.Converter
{
    partial class StrictConverter
    {
        /// <summary>
        /// Only ever named in [JsonConverter], so it converts whatever it is put on.
        /// </summary>
        public override bool CanConvert(Type objectType) => true;
    }
}

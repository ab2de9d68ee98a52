/*
 * JSON.NET converter that refuses non-string tokens when the target type is String, instead of
 * letting a number or boolean be read as text; every other target type, and all writing, is handed
 * straight back to the serializer.
 */
using System;
using Newtonsoft.Json;

namespace pridarix.Common.Converter
{
    /// <summary>
    /// JSON.NET strict converter...
    /// </summary>
    partial class StrictConverter:JsonConverter
    {
        /// <summary>
        /// Standard output...
        /// </summary>
        public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }

        /// <summary>
        /// Check types for deserialization...
        /// </summary>
        public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
        {
            if(objectType==typeof(String))
            {
                // Only String and Null tokens pass for a string target; e.g. the token 42 arrives
                // as Integer and throws "Invalid string deserialization: Integer".
                if(reader.TokenType==JsonToken.String||reader.TokenType==JsonToken.Null)
                {
                    return serializer.Deserialize(reader, objectType);
                }
                else
                {
                    throw new JsonReaderException(String.Format("Invalid string deserialization: {0}",reader.TokenType));
                }
            }
            return serializer.Deserialize(reader, objectType);
        }

    }
}

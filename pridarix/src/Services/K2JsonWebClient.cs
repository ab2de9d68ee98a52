/*
 * A WebClient that authenticates with the current Windows user's credentials. It turns a
 * StdResponse JSON payload, taken from the X-JSON response header or from a file, into an object.
 */
using System;
using System.IO;
using System.Net;
using Dms.Common.Transport;
using log4net;
using Newtonsoft.Json;
using Belmeto.Configuration.Application;

namespace pridarix.Services
{
    class K2JsonWebClient : WebClient
    {
        private static readonly ILog Log = LogManager.GetLogger("K2JsonWebClient");
        
        public K2JsonWebClient() {
            UseDefaultCredentials = true;
        }

        public object ParseResponse(bool nullOnDeserializationError = true) {
            WebHeaderCollection headers = ResponseHeaders;
            // Returns null when the header is missing or empty. GetFile uses this to detect
            // servers that put the JSON in the body instead.
            string body = headers["X-JSON"];
            if (string.IsNullOrEmpty(body)) 
                return null;
            return ParseResponseData(body, nullOnDeserializationError);
        }

        public object ParseResponse(string jsonDataFilename, bool nullOnDeserializationError = true) {
            string jsonData = File.ReadAllText(jsonDataFilename);
            return ParseResponseData(jsonData, nullOnDeserializationError);
        }


        /// <summary>
        /// Empty input gives null. Only a JsonException becomes null, and only when
        /// nullOnDeserializationError is true; ServerException and every other exception propagate.
        /// </summary>
        public object ParseResponseData(string jsonData, bool nullOnDeserializationError = true) {
            if (string.IsNullOrEmpty(jsonData))
                return null;

            try {
                return StdResponse<object>.Deserialize(jsonData);
            } catch (ServerException) {
                throw;
            } catch (JsonException) {
                if (nullOnDeserializationError)
                    return null;
                throw;
            } catch (Exception) {
                throw;
            }
        }
    }
}

using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;
using WebSocketSharp;

namespace PMS105CL
{
    /// <summary>
    /// JSON helpers for the objects exchanged over websocket-sharp.
    /// </summary>
    public static class WSExtensions
    {
        /// <summary>
        /// Serializes with the runtime type of node. By default the JSON is UTF-8 encoded and then
        /// Base64 encoded, and the receiver must decode with the same flag.
        /// </summary>
        public static string JsonStringfy(this object node, bool returnBase64 = true)
        {
            var settings = new DataContractJsonSerializerSettings
            {
                DateTimeFormat = new System.Runtime.Serialization.DateTimeFormat("yyyy-MM-dd'T'HH:mm:ssK")
            };

            var serializer = new DataContractJsonSerializer(typeof(object), settings);

            var dcjs = new DataContractJsonSerializer(node.GetType());
            var ms = new MemoryStream();
            dcjs.WriteObject(ms, node);
            ms.Position = 0;

            var sr = new StreamReader(ms);

            if (!returnBase64) return sr.ReadToEnd();
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sr.ReadToEnd()));
        }

        public static T ToNode<T>(this string buf, bool isBase64 = true)
        {
            // isBase64 must match the returnBase64 flag the sender used, or decoding throws or
            // yields bad JSON.
            var ms = new MemoryStream(!isBase64 ? Encoding.UTF8.GetBytes(buf) : Convert.FromBase64String(buf));
            var dcjs = new DataContractJsonSerializer(typeof(T));
            ms.Position = 0;

            return (T)dcjs.ReadObject(ms);
        }

    }



}

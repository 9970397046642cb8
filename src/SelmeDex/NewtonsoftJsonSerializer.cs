/*
 * Adapts a Newtonsoft JsonSerializer to RestSharp's ISerializer and IDeserializer interfaces, so
 * request bodies and response bodies both go through one configured serializer. Serialize writes
 * the object through a JsonTextWriter into a StringWriter and returns the text. Deserialize reads
 * the response content back through a JsonTextReader. Default builds a fresh instance whose
 * serializer leaves out null-valued members.
 */
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serializers;
using RestSharp.Deserializers;
using SQLite;
using Newtonsoft.Json.Linq;

namespace SelmeDex
{
    public class NewtonsoftJsonSerializer : ISerializer, IDeserializer
    {
        private JsonSerializer serializer;

        public NewtonsoftJsonSerializer(JsonSerializer serializer)
        {
            this.serializer = serializer;
        }

        public string ContentType
        {
            get { return "application/json"; }
            // The setter discards its value, so ContentType always reports application/json.
            set { }
        }

        /// <summary>
        /// DateFormat, Namespace and RootElement only satisfy the interfaces; nothing in this class
        /// reads them.
        /// </summary>
        public string DateFormat { get; set; }

        public string Namespace { get; set; }

        public string RootElement { get; set; }

        public string Serialize(object obj)
        {
            using (var stringWriter = new System.IO.StringWriter())
            using (var jsonTextWriter = new JsonTextWriter(stringWriter))
            {
                serializer.Serialize(jsonTextWriter, obj);
                return stringWriter.ToString();
            }
        }


        public T Deserialize<T>(IRestResponse response)
        {
            var content = response.Content;
            using (var stringReader = new System.IO.StringReader(content))
            using (var jsonTextReader = new JsonTextReader(stringReader))
            {
                return serializer.Deserialize<T>(jsonTextReader);
            }
        }
        /// <summary>
        /// Each access builds a new serializer, so callers never share settings or state; with
        /// NullValueHandling.Ignore a null field such as an unset Comment is left out of the JSON.
        /// </summary>
        public static NewtonsoftJsonSerializer Default
        {
            get
            {
                return new NewtonsoftJsonSerializer(new JsonSerializer
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
            }
        }
    }
}

/*
 * Converts objects to and from UTF-8 JSON text with DataContractJsonSerializer, buffering through
 * a memory stream.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

using SSOAgentWindowsUI.Contracts;

namespace SSOAgentWindowsUI.Utilities
{
    public class JsonSerializer
    {

        public JsonSerializer()
        {
        }

        public static String Serialize(Object obj)
        {
            // The serializer is built for the runtime type of obj, so a null argument throws
            // NullReferenceException here.
            DataContractJsonSerializer json = new DataContractJsonSerializer(obj.GetType());
            using (MemoryStream stream = new MemoryStream())
            {

                json.WriteObject(stream, obj);

                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
        /// <summary>
        /// Deserialize
        /// </summary>
        public static T Deserialize<T>(string jsonString)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
            {
                // Only DataMember members are filled; malformed text throws
                // SerializationException, which AgentListener answers with 400.
                return (T)ser.ReadObject(stream);
            }
        }
    }
}

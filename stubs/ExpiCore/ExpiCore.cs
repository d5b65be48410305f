// Stand-in for the maker's ExpiCore library: only what MotoHoursService calls.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace ExpiCore
{
    public class HashService
    {
        public static HashService Instance { get; } = new HashService();

        //SHA-256 of the UTF-8 text as lowercase hex, as sha256sum prints it
        public string ComputeHashCode(string text)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }

    public class SerializationService
    {
        public static SerializationService Instance { get; } = new SerializationService();

        public T Deserialize<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}

namespace ExpiCore.Serialization
{
    public class PlcOpcUaNodeSerialization
    {
        public string Endpoint { get; set; }
        public string NodeId { get; set; }
        public string AasProperty { get; set; }
    }
}

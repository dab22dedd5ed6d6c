using System;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;

namespace OblaRo.Extensions
{
    public static class XmlExtensions
    {
        private delegate bool TryParseDelegate<TValue>(string input, out TValue value);
        private delegate bool TryParseNumericDelegate<TValue>(string input, NumberStyles s, IFormatProvider f, out TValue value);
        
        /// <summary>
        /// Builds a new serializer on each call. Returns default when the root does not deserialize
        /// to TValue.
        /// </summary>
        public static TValue? Deserialize<TValue>(this XmlReader reader)
        {
            var xml_serializer = new XmlSerializer(typeof(TValue));

            return xml_serializer.Deserialize(reader) is TValue result 
                ? result 
                : default;
        }
        
        public static void Serialize<TValue>(this XmlWriter writer, TValue value)
        {
            var xml_serializer = new XmlSerializer(typeof(TValue));
            
            xml_serializer.Serialize(writer, value);
        }

        private static void Log(string message)
        {
        }        
    }
}

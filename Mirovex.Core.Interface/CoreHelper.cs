using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Mirovex.Core.Interface
{
    public static class CoreHelper
    {
        /// <summary>
        /// True for a value that a CmdResult carries as it is: null, a primitive or a string.
        /// </summary>
        public static bool IsMessageSupported(object value)
        {
            return value == null || value is string || value.GetType().IsPrimitive;
        }

        /// <summary>
        /// The value as XmlSerializer writes it, in UTF-8.
        /// </summary>
        public static string ToXMLString(object value, bool indent)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = indent };
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    new XmlSerializer(value.GetType()).Serialize(writer, value);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}

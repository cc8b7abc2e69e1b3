/*
 * Converts a value to an XElement with XmlSerializer and back; Deserialize needs the value's
 * original type, since the root element name follows that type.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace ZalbeLio.Extensions
{
    /// <summary>
    /// XML serialization of setting values (lists, points, ...) for the settings store.
    /// </summary>
    public static class SerializationExtensions
    {
        public static XElement Serialize(this object aValue)
        {
            var lDocument = new XDocument();
            // The writer must be disposed before Root is read, so the written XML is flushed into
            // the document.
            using (var lWriter = lDocument.CreateWriter())
                new XmlSerializer(aValue.GetType()).Serialize(lWriter, aValue);
            return lDocument.Root;
        }

        public static object Deserialize(this XElement aElement, Type aType)
        {
            using (var lReader = aElement.CreateReader())
                return new XmlSerializer(aType).Deserialize(lReader);
        }
    }
}

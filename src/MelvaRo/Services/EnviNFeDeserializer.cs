/*
 * Loads the string into an XmlDocument, so malformed XML fails before any typing, saves it to a
 * MemoryStream and lets XmlSerializer build a TEnviNFe from it.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using DalroRa.Types.NFe.EnviNFe;

namespace MelvaRo.Services
{
    public static class EnviNFeDeserializer
    {
        public static TEnviNFe Deserialize(string xmlString)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xmlString);
            var stream = new MemoryStream();
            xmlDocument.Save(stream);
            // Rewinds so the reader starts at the beginning of the saved document.
            stream.Position = 0;
            var xmlTextReader = new XmlTextReader(stream);
            var serializer = new XmlSerializer(typeof(TEnviNFe));
            return (TEnviNFe)serializer.Deserialize(xmlTextReader);
        }
    }
}

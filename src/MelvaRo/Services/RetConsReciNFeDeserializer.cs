/*
 * Converts the XML string into a TRetConsReciNFe: LoadXml checks that it is well formed, the
 * document is saved to a MemoryStream, the position is reset to 0, and XmlSerializer reads the
 * stream from its root element.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using DalroRa.Types.NFe.RetconsReciNFe;

namespace MelvaRo.Services
{
    public static class RetConsReciNFeDeserializer
    {
        public static TRetConsReciNFe Deserialize(string xmlString)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xmlString);
            var stream = new MemoryStream();
            xmlDocument.Save(stream);
            stream.Position = 0;
            var xmlTextReader = new XmlTextReader(stream);
            var serializer = new XmlSerializer(typeof(TRetConsReciNFe));
            return (TRetConsReciNFe)serializer.Deserialize(xmlTextReader);
        }
    }
}

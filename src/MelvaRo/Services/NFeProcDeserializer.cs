/*
 * Produces a TNfeProc by passing the string through XmlDocument and a MemoryStream into
 * XmlSerializer, with the same steps as ProcNFeDeserializer; LoadXml rejects malformed input
 * first.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using nfe400;

namespace MelvaRo.Services
{
    public static class NFeProcDeserializer
    {
        public static TNfeProc Deserialize(string xmlString)
        {
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xmlString);
            var stream = new MemoryStream();
            xmlDocument.Save(stream);
            stream.Position = 0;
            var xmlTextReader = new XmlTextReader(stream);
            var serializer = new XmlSerializer(typeof(TNfeProc));
            return (TNfeProc)serializer.Deserialize(xmlTextReader);
        }
    }
}

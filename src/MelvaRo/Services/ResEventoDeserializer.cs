/*
 * Builds a resEvento object by reloading the XML through a rewound MemoryStream into
 * XmlSerializer; the resEvento summary builder then checks it against the known event types.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using MelvaRo.Types.DFe.resEvento;

namespace MelvaRo.Services
{
  public static class ResEventoDeserializer
  {
    public static resEvento Deserialize(string xmlString)
    {
      var xmlDocument = new XmlDocument();
      xmlDocument.LoadXml(xmlString);
      var stream = new MemoryStream();
      xmlDocument.Save(stream);
      stream.Position = 0;
      var xmlTextReader = new XmlTextReader(stream);
      var serializer = new XmlSerializer(typeof(resEvento));
      return (resEvento)serializer.Deserialize(xmlTextReader);
    }
  }
}

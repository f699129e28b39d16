/*
 * Deserializes a TRetEnvEvento from a response that may wrap it, by starting XmlSerializer at the
 * first retEnvEvento element instead of at the document root.
 */
using DalroRa.Types.EventoGenerico.retEnvEvento;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace MelvaRo.Services
{
  public static class RetEnvEventoDeserializer
  {
    public static TRetEnvEvento Deserialize(string xmlString)
    {
      var xmlDocument = new XmlDocument();
      xmlDocument.LoadXml(xmlString);
      var stream = new MemoryStream();
      xmlDocument.Save(stream);
      stream.Position = 0;
      var xmlTextReader = new XmlTextReader(stream);
      // Matched by qualified name, so a prefixed retEnvEvento is not found.
      xmlTextReader.ReadToDescendant("retEnvEvento");
      var serializer = new XmlSerializer(typeof(TRetEnvEvento));
      return (TRetEnvEvento)serializer.Deserialize(xmlTextReader.ReadSubtree());
    }
  }
}

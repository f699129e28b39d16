/*
 * Parses a document-distribution response in its constructor: header fields first, then a
 * rejection check that throws, then the response time, the two NSU counters and each entry of
 * loteDistDFeInt, decompressed into a DocZip. A constructed instance starts with a non-null Lote,
 * whose list may be empty.
 */
using Infra.Service;
using Infra.TypeExtension;
using System;
using System.Collections.Generic;
using System.Xml;

namespace MelvaRo.Conector
{
  public class RetDistDFeInt
  {
    public int TpAmb { get; set; }
    public string VerAplic { get; set; }
    public int CStat { get; set; }
    public string XMotivo { get; set; }
    public DateTime DhResp { get; set; }
    public int UltNsu { get; set; }
    public int MaxNsu { get; set; }
    public LoteDistDFeInt Lote { get; set; }
    public RetDistDFeInt(string xmlString)
    {
      XmlDocument xml = new XmlDocument();
      xml.LoadXml(xmlString);
      var rootElement = xml.DocumentElement;
      
      TpAmb = rootElement.FindNode("tpAmb").InnerText.ToInt();
      VerAplic = rootElement.FindNode("verAplic").InnerText;
      CStat = rootElement.FindNode("cStat").InnerText.ToInt();
      XMotivo = rootElement.FindNode("xMotivo").InnerText;
      // Status 137, or a reason containing either spelling of Rejeição, throws with "cStat -
      // xMotivo" before dhResp or the lot are read; the text match is case-sensitive.
      if (CStat == 137 || XMotivo.Contains("Rejeição") || XMotivo.Contains("Rejeicao"))
      {
        throw new Exception($"{CStat} - {XMotivo}");
      }
      
      DhResp = rootElement.FindNode("dhResp").InnerText.ToDateTime("yyyy-MM-ddTHH:mm:ss").Value;
      // A missing ultNSU or maxNsu element gives 0, while a present one must convert through
      // ToInt.
      UltNsu = rootElement.FindNode("ultNSU")?.InnerText == null? 0: rootElement.FindNode("ultNSU").InnerText.ToInt();
      MaxNsu = rootElement.FindNode("maxNsu")?.InnerText == null? 0: rootElement.FindNode("maxNsu").InnerText.ToInt();
      
      Lote = new LoteDistDFeInt
      {
        DocsZip = new List<DocZip>()
      };
      
      // loteDistDFeInt is dereferenced without a check. Each child needs a schema attribute and
      // may lack NSU, which is then stored as null. Its text is passed to
      // ZipUtility.DecompressUTF8 and the result is kept as Documento.
      foreach (XmlNode docZipXmlNode in rootElement.FindNode("loteDistDFeInt").ChildNodes)
      {
        var docZip = new DocZip
        {
          Nsu = docZipXmlNode.Attributes["NSU"] == null? null : docZipXmlNode.Attributes["NSU"].Value,
          Schema = docZipXmlNode.Attributes["schema"].Value,
          Documento = ZipUtility.DecompressUTF8(docZipXmlNode.InnerText)
        };
        Lote.DocsZip.Add(docZip);
      }
    }
    public bool IsRejeicao
    {
      get { return XMotivo != null && (XMotivo.Contains("Rejeição") || XMotivo.Contains("Rejeicao")); }
    }

    public class LoteDistDFeInt
    {
      public List<DocZip> DocsZip { get; set; }
    }

    public class DocZip
    {
      public string Nsu { get; set; }
      public string Schema { get; set; }
      public string Documento { get; set; }
    }
  }

}

using System.Xml.Serialization;
using nfe400;

namespace DalroRa.Types.NFe.RetconsReciNFe
{
    /// <summary>
    /// The authorizer's reply to a receipt query (element retConsReciNFe).
    /// </summary>
    [XmlType(Namespace = "http://www.portalfiscal.inf.br/nfe")]
    [XmlRoot("retConsReciNFe", Namespace = "http://www.portalfiscal.inf.br/nfe", IsNullable = false)]
    public class TRetConsReciNFe
    {
        public string cStat { get; set; }
        public string xMotivo { get; set; }
        [XmlElement("protNFe")]
        public TProtNFe[] protNFe { get; set; }
    }
}

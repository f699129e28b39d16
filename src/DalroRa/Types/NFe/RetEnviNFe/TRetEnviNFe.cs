using System.Xml.Serialization;
using nfe400;

namespace DalroRa.Types.NFe.RetEnviNFe
{
    /// <summary>
    /// The authorizer's reply to a lot (element retEnviNFe): a receipt, or the protocol of a
    /// synchronous lot.
    /// </summary>
    [XmlType(Namespace = "http://www.portalfiscal.inf.br/nfe")]
    [XmlRoot("retEnviNFe", Namespace = "http://www.portalfiscal.inf.br/nfe", IsNullable = false)]
    public class TRetEnviNFe
    {
        public string cStat { get; set; }
        public string xMotivo { get; set; }
        public InfRec infRec { get; set; }
        public TProtNFe protNFe { get; set; }

        [XmlType("TRetEnviNFeInfRec", Namespace = "http://www.portalfiscal.inf.br/nfe")]
        public class InfRec
        {
            public string nRec { get; set; }
        }
    }
}

using System.Xml.Serialization;

namespace nfe400
{
    /// <summary>
    /// The authorizer's protocol for one note (element protNFe).
    /// </summary>
    [XmlType(Namespace = "http://www.portalfiscal.inf.br/nfe")]
    public class TProtNFe
    {
        public InfProt infProt { get; set; }
        [XmlAttribute]
        public string versao { get; set; }

        [XmlType("TProtNFeInfProt", Namespace = "http://www.portalfiscal.inf.br/nfe")]
        public class InfProt
        {
            public string tpAmb { get; set; }
            public string verAplic { get; set; }
            public string chNFe { get; set; }
            public string dhRecbto { get; set; }
            public string nProt { get; set; }
            /// <summary>
            /// The note signature's DigestValue, as its base64 text.
            /// </summary>
            public string digVal { get; set; }
            public string cStat { get; set; }
            public string xMotivo { get; set; }
        }
    }
}

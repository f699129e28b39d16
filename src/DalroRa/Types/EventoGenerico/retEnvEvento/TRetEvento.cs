/*
 * Maps one event result for XmlSerializer, giving the nested InfEvento its own schema type name,
 * TRetEventoInfEvento. Every field stays a string, dhRegEvento included, so neither dates nor
 * status codes are parsed here.
 */
using System.Xml.Serialization;

namespace DalroRa.Types.EventoGenerico.retEnvEvento
{
    /// <summary>
    /// The authorizer's result for one event (element retEvento).
    /// </summary>
    [XmlType(Namespace = "http://www.portalfiscal.inf.br/nfe")]
    public class TRetEvento
    {
        public InfEvento infEvento { get; set; }

        [XmlType("TRetEventoInfEvento", Namespace = "http://www.portalfiscal.inf.br/nfe")]
        public class InfEvento
        {
            public string cStat { get; set; }
            public string xMotivo { get; set; }
            public string chNFe { get; set; }
            public string tpEvento { get; set; }
            public string dhRegEvento { get; set; }
            public string nProt { get; set; }
        }
    }
}

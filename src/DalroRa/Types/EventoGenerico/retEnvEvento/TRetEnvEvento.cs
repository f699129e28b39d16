using System.Xml.Serialization;

namespace DalroRa.Types.EventoGenerico.retEnvEvento
{
    /// <summary>
    /// The authorizer's reply to a lot of events (element retEnvEvento).
    /// </summary>
    [XmlType(Namespace = "http://www.portalfiscal.inf.br/nfe")]
    [XmlRoot("retEnvEvento", Namespace = "http://www.portalfiscal.inf.br/nfe", IsNullable = false)]
    public class TRetEnvEvento
    {
        public string cStat { get; set; }
        public string xMotivo { get; set; }
        [XmlElement("retEvento")]
        public TRetEvento[] retEvento { get; set; }
    }
}

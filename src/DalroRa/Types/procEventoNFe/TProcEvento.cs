using System.Xml.Serialization;
using DalroRa.Types.EventoGenerico.retEnvEvento;

namespace DalroRa.Types.procEventoNFe
{
    /// <summary>
    /// An event with the authorizer's result for it (element procEventoNFe).
    /// </summary>
    [XmlType(Namespace = "http://www.portalfiscal.inf.br/nfe")]
    [XmlRoot("procEventoNFe", Namespace = "http://www.portalfiscal.inf.br/nfe", IsNullable = false)]
    public class TProcEvento
    {
        public TRetEvento retEvento { get; set; }
    }
}

using System.Xml.Serialization;
using MelvaRo.Types.NFe;

namespace DalroRa.Types.NFe.EnviNFe
{
    /// <summary>
    /// A lot of notes sent for authorization (element enviNFe).
    /// </summary>
    [XmlType(Namespace = "http://www.portalfiscal.inf.br/nfe")]
    [XmlRoot("enviNFe", Namespace = "http://www.portalfiscal.inf.br/nfe", IsNullable = false)]
    public class TEnviNFe
    {
        [XmlElement("NFe")]
        public TNFe[] NFe { get; set; }
    }
}

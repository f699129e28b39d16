using System.Xml.Serialization;
using MelvaRo.Types.NFe;

namespace nfe400
{
    /// <summary>
    /// An authorized note with its protocol (element nfeProc).
    /// </summary>
    [XmlType(Namespace = "http://www.portalfiscal.inf.br/nfe")]
    [XmlRoot("nfeProc", Namespace = "http://www.portalfiscal.inf.br/nfe", IsNullable = false)]
    public class TNfeProc
    {
        public TNFe NFe { get; set; }
        public TProtNFe protNFe { get; set; }
    }
}

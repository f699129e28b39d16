/*
 * Maps the resEvento summary for XmlSerializer, keeping every value as its XML text.
 */
using System.Xml.Serialization;

namespace MelvaRo.Types.DFe.resEvento
{
    /// <summary>
    /// The summary of an event the distribution service sends (element resEvento).
    /// </summary>
    [XmlType(Namespace = "http://www.portalfiscal.inf.br/nfe")]
    [XmlRoot(Namespace = "http://www.portalfiscal.inf.br/nfe", IsNullable = false)]
    public class resEvento
    {
        /// <summary>
        /// XmlChoiceIdentifier links Item to ItemElementName: reading sets ItemElementName to the
        /// element found, and writing uses it to choose between CNPJ and CPF, so set both together.
        /// </summary>
        [XmlElement("CNPJ", typeof(string))]
        [XmlElement("CPF", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item { get; set; }
        [XmlIgnore]
        public ItemChoiceType ItemElementName { get; set; }
        public string chNFe { get; set; }
        public string dhEvento { get; set; }
        public string tpEvento { get; set; }
        public string xEvento { get; set; }
        public string dhRecbto { get; set; }
        public string nProt { get; set; }
    }
}

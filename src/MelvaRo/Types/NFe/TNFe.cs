/*
 * Maps only the part of an NF-e 4.00 note that the application reads, for XmlSerializer, under the
 * NFe root in the portal's namespace. On reading, elements with no matching member are skipped,
 * and every value stays as its XML text for the caller to parse.
 */
using System.Xml.Serialization;
using nfe400;

namespace MelvaRo.Types.NFe
{
    /// <summary>
    /// The NF-e 4.00 note (element NFe), with the members the application reads.
    /// </summary>
    [XmlType(Namespace = "http://www.portalfiscal.inf.br/nfe")]
    [XmlRoot("NFe", Namespace = "http://www.portalfiscal.inf.br/nfe", IsNullable = false)]
    public class TNFe
    {
        public InfNFe infNFe { get; set; }

        /// <summary>
        /// The XmlType names keep these nested classes from clashing with other types of the same
        /// short name in this namespace, which XmlSerializer does not allow within one mapping.
        /// </summary>
        [XmlType("TNFeInfNFe", Namespace = "http://www.portalfiscal.inf.br/nfe")]
        public class InfNFe
        {
            /// <summary>
            /// Id is an attribute of infNFe: the letters NFe followed by the 44-digit access key.
            /// </summary>
            [XmlAttribute]
            public string Id { get; set; }
            public Ide ide { get; set; }
            public Emit emit { get; set; }
            public Dest dest { get; set; }
            public Total total { get; set; }
        }

        [XmlType("TNFeInfNFeIde", Namespace = "http://www.portalfiscal.inf.br/nfe")]
        public class Ide
        {
            public string natOp { get; set; }
            public string serie { get; set; }
            public string nNF { get; set; }
            public string dhEmi { get; set; }
            public string tpNF { get; set; }
        }

        [XmlType("TNFeInfNFeEmit", Namespace = "http://www.portalfiscal.inf.br/nfe")]
        public class Emit
        {
            [XmlElement("CNPJ", typeof(string))]
            [XmlElement("CPF", typeof(string))]
            [XmlChoiceIdentifier("ItemElementName")]
            public string Item { get; set; }
            [XmlIgnore]
            public ItemChoiceType2 ItemElementName { get; set; }
            public string xNome { get; set; }
            public string IE { get; set; }
        }

        [XmlType("TNFeInfNFeDest", Namespace = "http://www.portalfiscal.inf.br/nfe")]
        public class Dest
        {
            public string IE { get; set; }
        }

        [XmlType("TNFeInfNFeTotal", Namespace = "http://www.portalfiscal.inf.br/nfe")]
        public class Total
        {
            public IcmsTot ICMSTot { get; set; }
        }

        [XmlType("TNFeInfNFeTotalICMSTot", Namespace = "http://www.portalfiscal.inf.br/nfe")]
        public class IcmsTot
        {
            /// <summary>
            /// vNF uses a dot as its decimal separator, so with ToDecimal's default comma the text
            /// "1234.56" would read as 123456.
            /// </summary>
            public string vNF { get; set; }
        }
    }
}

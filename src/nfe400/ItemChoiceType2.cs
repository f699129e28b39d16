using System.Xml.Serialization;

namespace nfe400
{
    /// <summary>
    /// Which document identifies the issuer of a note: CNPJ or CPF.
    /// </summary>
    [XmlType(Namespace = "http://www.portalfiscal.inf.br/nfe", IncludeInSchema = false)]
    public enum ItemChoiceType2
    {
        CNPJ,
        CPF
    }
}

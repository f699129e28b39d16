using System.Xml.Serialization;

namespace MelvaRo.Types.DFe.resEvento
{
    /// <summary>
    /// Which document identifies the author of an event summary: CNPJ or CPF.
    /// </summary>
    [XmlType(Namespace = "http://www.portalfiscal.inf.br/nfe", IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        CNPJ,
        CPF
    }
}

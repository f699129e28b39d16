/*
 * Holds five settable string properties with no logic, validation or defaults; callers fill and
 * read them directly.
 */
namespace MelvaRo.Conector
{
    public class ProtocoloNFe
    {
        public string ChaveDeAcesso { get; set; }
        public string NumeroProtocolo { get; set; }
        public string CodigoSituacao { get; set; }
        public string Motivo { get; set; }
        public string ArquivoXml { get; set; }
    }
}

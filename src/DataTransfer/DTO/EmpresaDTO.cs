/*
 * Holds the issuer fields the connector reads, with no checks. CodigoRegimeTributario takes a CRT
 * number such as RegimeTributarioVO's 1 to 3, and the example gives NomeCertificadoNFe as a full
 * path to a .pfx file.
 */
namespace DataTransfer.DTO
{
    /// <summary>
    /// The issuing company as the NF-e connector reads it.
    /// </summary>
    public class EmpresaDTO
    {
        public string CnpjApenasNumeros { get; set; }
        public int CodigoRegimeTributario { get; set; }
        public EnderecoDaSedeDTO EnderecoDaSede { get; set; }
        public bool IsJuridica { get; set; }
        public string Nome { get; set; }
        public string NomeCertificadoNFe { get; set; }
        public string RazaoSocial { get; set; }
        public string Telefone { get; set; }

        public class EnderecoDaSedeDTO
        {
            public string SiglaDoEstado { get; set; }
        }
    }
}

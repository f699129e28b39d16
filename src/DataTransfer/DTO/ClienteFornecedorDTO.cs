/*
 * Carries one party of a note as plain settable properties with no checks: identity, state
 * registration flags, address and contact. Cnpj and Cpf sit side by side next to Juridica. The
 * city is held twice, by IdMunicipio and by Municipio, and the example fills both with the same
 * IBGE code.
 */
namespace DataTransfer.DTO
{
    /// <summary>
    /// A client, carrier or delivery place of a note.
    /// </summary>
    public class ClienteFornecedorDTO
    {
        public string Nome { get; set; }
        public bool Juridica { get; set; }
        public string Cnpj { get; set; }
        public string Cpf { get; set; }
        public bool IsEstrangeiro { get; set; }
        public string InscricaoEstadual { get; set; }
        public string InscricaoMunicipal { get; set; }
        /// <summary>
        /// The three registration flags are independent booleans; nothing here stops more than one
        /// from being true.
        /// </summary>
        public bool IsPossuiInscricaoEstadual { get; set; }
        public bool IsIsentoDeInscricaoEstadual { get; set; }
        public bool IsNaoContribuinteInscricaoEstadual { get; set; }
        public string Logradouro { get; set; }
        public string Numero { get; set; }
        public string Complemento { get; set; }
        public string Bairro { get; set; }
        public string Cep { get; set; }
        public int IdMunicipio { get; set; }
        public MunicipioDTO Municipio { get; set; }
        public PaisDTO Pais { get; set; }
        public string Telefone { get; set; }
        public string EmailNFe { get; set; }

        public class MunicipioDTO
        {
            public string CodigoIBGE { get; set; }
            public string Nome { get; set; }
            public string SiglaDoEstado { get; set; }
        }

        public class PaisDTO
        {
            public string CodigoRfb { get; set; }
            public string Nome { get; set; }
        }
    }
}

/*
 * Holds the issuer's registration address down to its state, the environment and mode strings, and
 * one CSRT per environment on the state. Only the two environment flags compute anything; the rest
 * are plain properties.
 */
using System;

namespace DataTransfer.DTO
{
    /// <summary>
    /// The issuer's state registration: its address and the NF-e environment and mode it works in.
    /// </summary>
    public class InscricaoEstadualDTO
    {
        /// <summary>
        /// "Produção" or "Homologação".
        /// </summary>
        public string AmbienteNFe { get; set; }
        /// <summary>
        /// Exact ordinal comparison: case and accents must match, and any other value, null
        /// included, leaves both flags false.
        /// </summary>
        public bool IsAmbienteNFeProducao => AmbienteNFe == "Produção";
        public bool IsAmbienteNFeHomologacao => AmbienteNFe == "Homologação";
        public string ModoNFe { get; set; }
        public DateTime? DataEHoraContingencia { get; set; }
        public EnderecoDTO Endereco { get; set; }

        public class EnderecoDTO
        {
            public string Logradouro { get; set; }
            public string Numero { get; set; }
            public string Bairro { get; set; }
            public string Cep { get; set; }
            public MunicipioDTO Municipio { get; set; }
        }

        public class MunicipioDTO
        {
            public string CodigoIbge { get; set; }
            public string Nome { get; set; }
            public UnidadeDaFederacaoDTO UnidadeDaFederacao { get; set; }
        }

        public class UnidadeDaFederacaoDTO
        {
            public string Sigla { get; set; }
            public string CodigoIbge { get; set; }
            public CsrtDTO CsrtHomologacao { get; set; }
            public CsrtDTO CsrtProducao { get; set; }
        }

        public class CsrtDTO
        {
            public int Id { get; set; }
            public string Codigo { get; set; }
        }
    }
}

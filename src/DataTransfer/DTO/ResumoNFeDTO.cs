/*
 * Holds one document of the distribution service, note or event, flattened into settable
 * properties with no logic of its own.
 */
using System;

namespace DataTransfer.DTO
{
    /// <summary>
    /// One document of the distribution service (a note or an event) as a summary.
    /// </summary>
    public class ResumoNFeDTO
    {
        public string ArquivoXml { get; set; }
        public string ChaveDeAcesso { get; set; }
        public string CnpjCpfDestinatario { get; set; }
        public string Cnpj { get; set; }
        public string Cpf { get; set; }
        /// <summary>
        /// Both dates are non-nullable, so a date never set reads as DateTime.MinValue rather than
        /// null.
        /// </summary>
        public DateTime DataDeEmissao { get; set; }
        public DateTime DataDoRecebimento { get; set; }
        public string DigestValue { get; set; }
        public string InscricaoEstadual { get; set; }
        public string InscricaoEstadualDestinatario { get; set; }
        public string NaturezaDaOperacao { get; set; }
        public string Nsu { get; set; }
        public string NumeroDoProtocolo { get; set; }
        public string NumeroNotaFiscal { get; set; }
        public string RazaoSocial { get; set; }
        public string SerieNotaFiscal { get; set; }
        /// <summary>
        /// These three codes are ints, so a code never set reads as 0, the same as a real 0; Valor
        /// below is likewise 0 when unset.
        /// </summary>
        public int SituacaoNFe { get; set; }
        public int TipoDeOperacao { get; set; }
        public string TipoDeSchema { get; set; }
        public string TipoDeEvento { get; set; }
        public int CodigoManifestacao { get; set; }
        public decimal Valor { get; set; }
    }
}

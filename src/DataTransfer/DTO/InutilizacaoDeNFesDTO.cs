/*
 * Holds one voiding request as plain properties. The range runs from NumeroInicialNFe to
 * NumeroFinalNFe, and nothing here checks that the start does not exceed the end.
 */
using System;

namespace DataTransfer.DTO
{
    /// <summary>
    /// A range of NF-e numbers to void.
    /// </summary>
    public class InutilizacaoDeNFesDTO
    {
        public DateTime Data { get; set; }
        public string CnpjCpf { get; set; }
        public string ModeloNFe { get; set; }
        public string SerieNFe { get; set; }
        public int NumeroInicialNFe { get; set; }
        public int NumeroFinalNFe { get; set; }
        public string Justificativa { get; set; }
    }
}

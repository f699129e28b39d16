using System.Collections.Generic;

namespace MelvaRo.Conector
{
    /// <summary>
    /// An import declaration (DI) of an item, as read from DeclaracaoDeImportacao.txt; every value
    /// is kept as the text of the file.
    /// </summary>
    public class DeclaracaoDeImportacao
    {
        public string nDI { get; set; }
        public string dDI { get; set; }
        public string xLocDesemb { get; set; }
        public string UFDesemb { get; set; }
        public string dDesemb { get; set; }
        public string tpViaTransp { get; set; }
        public string vAFRMM { get; set; }
        public string tpIntermedio { get; set; }
        public string CNPJ { get; set; }
        public string UFTerceiro { get; set; }
        public string cExportador { get; set; }
        public List<adi> Adicoes { get; set; }
        public II Imposto { get; set; }

        public class adi
        {
            public string nAdicao { get; set; }
            public string nSeqAdic { get; set; }
            public string cFabricante { get; set; }
            public string vDescDI { get; set; }
            public string nDraw { get; set; }
        }

        /// <summary>
        /// The import tax (II) of the declaration's item.
        /// </summary>
        public class II
        {
            public string vBC { get; set; }
            public string vDespAdu { get; set; }
            public string vII { get; set; }
            public string vIOF { get; set; }
        }
    }
}

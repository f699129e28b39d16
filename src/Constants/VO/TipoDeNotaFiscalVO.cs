namespace Constants.VO
{
    /// <summary>
    /// Tipo de operação da nota (tpNF) of the NF-e layout.
    /// </summary>
    public class TipoDeNotaFiscalVO
    {
        public static readonly TipoDeNotaFiscalVO Saida = new TipoDeNotaFiscalVO(1);

        private TipoDeNotaFiscalVO(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }
}

namespace Constants.VO
{
    /// <summary>
    /// Finalidade de emissão da NF-e (finNFe) of the NF-e layout.
    /// </summary>
    public class FinalidadeDeNFeVO
    {
        public static readonly FinalidadeDeNFeVO Normal = new FinalidadeDeNFeVO(1);
        public static readonly FinalidadeDeNFeVO Complementar = new FinalidadeDeNFeVO(2);
        public static readonly FinalidadeDeNFeVO Ajuste = new FinalidadeDeNFeVO(3);
        public static readonly FinalidadeDeNFeVO Devolucao = new FinalidadeDeNFeVO(4);

        private FinalidadeDeNFeVO(int codigo)
        {
            Codigo = codigo;
        }

        public int Codigo { get; }
    }
}

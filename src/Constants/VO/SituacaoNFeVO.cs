namespace Constants.VO
{
    /// <summary>
    /// Situação da NF-e (cSitNFe) of the distribution service's summaries.
    /// </summary>
    public class SituacaoNFeVO
    {
        public static readonly SituacaoNFeVO Autorizada = new SituacaoNFeVO(1);
        public static readonly SituacaoNFeVO Denegada = new SituacaoNFeVO(2);
        public static readonly SituacaoNFeVO Cancelada = new SituacaoNFeVO(3);

        private SituacaoNFeVO(int codigo)
        {
            Codigo = codigo;
        }

        public int Codigo { get; }

        /// <summary>
        /// The situation an authorizer's status code (cStat) leaves the note in, or null for a
        /// status that leaves none, such as a rejection.
        /// </summary>
        public static SituacaoNFeVO SituacaoCompativelComCStat(string cStat)
        {
            switch (cStat)
            {
                case "100":
                case "150":
                    return Autorizada;
                case "110":
                case "301":
                case "302":
                case "303":
                    return Denegada;
                case "101":
                case "151":
                case "155":
                    return Cancelada;
                default:
                    return null;
            }
        }
    }
}

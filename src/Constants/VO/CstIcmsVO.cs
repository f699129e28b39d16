namespace Constants.VO
{
    /// <summary>
    /// ICMS tax situation codes (CST) of the NF-e layout.
    /// </summary>
    public class CstIcmsVO
    {
        public static readonly CstIcmsVO TributacaoMonofasica02 = new CstIcmsVO("02");
        public static readonly CstIcmsVO TributacaoMonofasica61 = new CstIcmsVO("61");

        private CstIcmsVO(string codigo)
        {
            Codigo = codigo;
        }

        public string Codigo { get; }
    }
}

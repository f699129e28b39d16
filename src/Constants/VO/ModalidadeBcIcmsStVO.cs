namespace Constants.VO
{
    /// <summary>
    /// Modalidade de determinação da BC do ICMS ST (modBCST) of the NF-e layout.
    /// </summary>
    public class ModalidadeBcIcmsStVO
    {
        public static readonly ModalidadeBcIcmsStVO MargemValorAgregado = new ModalidadeBcIcmsStVO(4);

        private ModalidadeBcIcmsStVO(int codigo)
        {
            Codigo = codigo;
        }

        public int Codigo { get; }
    }
}

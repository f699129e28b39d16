namespace Constants.VO
{
    /// <summary>
    /// Modalidade do frete (modFrete) of the NF-e layout.
    /// </summary>
    public class ModalidadeFreteVO
    {
        public static readonly ModalidadeFreteVO SemOcorrenciaDeTransporte = new ModalidadeFreteVO(9);

        private ModalidadeFreteVO(int codigo)
        {
            Codigo = codigo;
        }

        public int Codigo { get; }
    }
}

namespace Constants.VO
{
    /// <summary>
    /// Código de regime tributário (CRT) of the NF-e layout.
    /// </summary>
    public class RegimeTributarioVO
    {
        public static readonly RegimeTributarioVO SimplesNacional = new RegimeTributarioVO(1);
        public static readonly RegimeTributarioVO SimplesNacionalComExcecao = new RegimeTributarioVO(2);
        public static readonly RegimeTributarioVO RegimeNormal = new RegimeTributarioVO(3);

        private RegimeTributarioVO(int codigo)
        {
            Codigo = codigo;
        }

        public int Codigo { get; }
    }
}

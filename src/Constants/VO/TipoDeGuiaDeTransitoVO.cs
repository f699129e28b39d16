using System.Linq;

namespace Constants.VO
{
    /// <summary>
    /// Tipo da guia de trânsito (tpGuia) of the NF-e layout's agricultural group, by the guide's
    /// abbreviation.
    /// </summary>
    public class TipoDeGuiaDeTransitoVO
    {
        public static readonly TipoDeGuiaDeTransitoVO GTA = new TipoDeGuiaDeTransitoVO("GTA", 1);
        public static readonly TipoDeGuiaDeTransitoVO TTA = new TipoDeGuiaDeTransitoVO("TTA", 2);
        public static readonly TipoDeGuiaDeTransitoVO DTA = new TipoDeGuiaDeTransitoVO("DTA", 3);
        public static readonly TipoDeGuiaDeTransitoVO ATV = new TipoDeGuiaDeTransitoVO("ATV", 4);
        public static readonly TipoDeGuiaDeTransitoVO PTV = new TipoDeGuiaDeTransitoVO("PTV", 5);
        public static readonly TipoDeGuiaDeTransitoVO GTV = new TipoDeGuiaDeTransitoVO("GTV", 6);
        public static readonly TipoDeGuiaDeTransitoVO GuiaFlorestal = new TipoDeGuiaDeTransitoVO("GF", 7);

        private readonly string sigla;

        private TipoDeGuiaDeTransitoVO(string sigla, int codigo)
        {
            this.sigla = sigla;
            Codigo = codigo;
        }

        public int Codigo { get; }

        /// <summary>
        /// The type whose abbreviation is the one given, or null for an unknown one.
        /// </summary>
        public static TipoDeGuiaDeTransitoVO Tipo(string sigla)
        {
            return new[] { GTA, TTA, DTA, ATV, PTV, GTV, GuiaFlorestal }.FirstOrDefault(t => t.sigla == sigla);
        }
    }
}

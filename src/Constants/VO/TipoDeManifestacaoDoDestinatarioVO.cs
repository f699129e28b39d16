/*
 * Defines a closed set of the four recipient-manifestation events, each with its tpEvento number
 * as an int. The same numbers appear as strings in TipoDeEventoNFeVO, so matching one against the
 * other needs a conversion between text and number.
 */
namespace Constants.VO
{
    /// <summary>
    /// The recipient's manifestation events, by their event number (tpEvento).
    /// </summary>
    public class TipoDeManifestacaoDoDestinatarioVO
    {
        public static readonly TipoDeManifestacaoDoDestinatarioVO Confirmacao = new TipoDeManifestacaoDoDestinatarioVO(210200);
        public static readonly TipoDeManifestacaoDoDestinatarioVO Ciencia = new TipoDeManifestacaoDoDestinatarioVO(210210);
        public static readonly TipoDeManifestacaoDoDestinatarioVO Desconhecimento = new TipoDeManifestacaoDoDestinatarioVO(210220);
        public static readonly TipoDeManifestacaoDoDestinatarioVO OperacaoNaoRealizada = new TipoDeManifestacaoDoDestinatarioVO(210240);

        private TipoDeManifestacaoDoDestinatarioVO(int codigo)
        {
            Codigo = codigo;
        }

        public int Codigo { get; }
    }
}

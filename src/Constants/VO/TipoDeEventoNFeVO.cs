/*
 * Defines a closed set of NF-e event types, each carrying its tpEvento number as a six-digit
 * string. The constructor is private, so the six static fields are the only instances and
 * reference equality identifies a type.
 */
using System.Collections.Generic;

namespace Constants.VO
{
    /// <summary>
    /// NF-e event types (tpEvento) the application handles.
    /// </summary>
    public class TipoDeEventoNFeVO
    {
        public static readonly TipoDeEventoNFeVO CartaDeCorrecao = new TipoDeEventoNFeVO("110110");
        public static readonly TipoDeEventoNFeVO Cancelamento = new TipoDeEventoNFeVO("110111");
        public static readonly TipoDeEventoNFeVO ConfirmacaoDaOperacao = new TipoDeEventoNFeVO("210200");
        public static readonly TipoDeEventoNFeVO CienciaDaOperacao = new TipoDeEventoNFeVO("210210");
        public static readonly TipoDeEventoNFeVO DesconhecimentoDaOperacao = new TipoDeEventoNFeVO("210220");
        public static readonly TipoDeEventoNFeVO OperacaoNaoRealizada = new TipoDeEventoNFeVO("210240");

        private TipoDeEventoNFeVO(string codigo)
        {
            Codigo = codigo;
        }

        public string Codigo { get; }

        /// <summary>
        /// Returns a new list of all six on each call, in declaration order, so a caller can change
        /// it without affecting others.
        /// </summary>
        public static List<TipoDeEventoNFeVO> Tipos()
        {
            return new List<TipoDeEventoNFeVO> { CartaDeCorrecao, Cancelamento, ConfirmacaoDaOperacao, CienciaDaOperacao, DesconhecimentoDaOperacao, OperacaoNaoRealizada };
        }
    }
}

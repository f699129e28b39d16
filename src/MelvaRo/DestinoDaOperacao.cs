/*
 * Defines three string constants, Interna, Interestadual and Exterior, holding the codes "1", "2"
 * and "3".
 */
namespace MelvaRo
{
    public class DestinoDaOperacao
    {
        public const string Interna = "1";

        public const string Interestadual = "2";

        public const string Exterior = "3";
    }
}

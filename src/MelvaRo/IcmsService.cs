/*
 * Computes the percentage by which the second base exceeds the first, rounded to two decimal
 * places.
 */
namespace MelvaRo
{
    public class IcmsService
    {
        public decimal CalculaPercentualDeMargemDeValorAgregado(decimal valorBcIcms, decimal valorBcIcmsSt)
        {
            // A zero first base skips the division: the result is 100 if the second base is
            // positive, otherwise 0.
            if (valorBcIcms == 0)
            {
                if (valorBcIcmsSt > 0)
                {
                    return 100;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                // For example, bases of 100 and 140 give 40.00, and a smaller second base gives a
                // negative result.
                return decimal.Round((valorBcIcmsSt - valorBcIcms) / valorBcIcms * 100, 2);
            }
        }
    }
}

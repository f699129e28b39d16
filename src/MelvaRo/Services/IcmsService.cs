/*
 * Returns how far the ST base exceeds the ICMS base as a percentage rounded to two places, e.g.
 * 100 and 130 give 30.
 */
using System;

namespace MelvaRo.Services
{
    public class IcmsService
    {
        public decimal CalculaPercentualDeMargemDeValorAgregado(decimal valorBcIcms, decimal valorBcIcmsSt)
        {
            // Avoids dividing by zero: 100 if an ST base exists, else 0.
            if (valorBcIcms == 0)
            {
                if (valorBcIcmsSt > 0)
                {
                    return 100;
                }
                return 0;
            }
            return Decimal.Round(((valorBcIcmsSt - valorBcIcms) / valorBcIcms) * 100, 2);
        }
    }
}

using System;
using System.Globalization;
using System.Linq;

namespace Infra.TypeExtension
{
    public static class StringExtension
    {
        /// <summary>
        /// The first characters of the text, as many as it has up to the length given.
        /// </summary>
        public static string Left(this string texto, int tamanho)
        {
            return texto == null || texto.Length <= tamanho ? texto : texto.Substring(0, tamanho);
        }

        /// <summary>
        /// The last characters of the text, as many as it has up to the length given.
        /// </summary>
        public static string Right(this string texto, int tamanho)
        {
            return texto == null || texto.Length <= tamanho ? texto : texto.Substring(texto.Length - tamanho);
        }

        /// <summary>
        /// The text without its last characters.
        /// </summary>
        public static string RemoveRight(this string texto, int tamanho)
        {
            return texto.Left(Math.Max(texto.Length - tamanho, 0));
        }

        /// <summary>
        /// The text cut to the length given.
        /// </summary>
        public static string Truncate(this string texto, int tamanho)
        {
            return texto.Left(tamanho);
        }

        public static string RemoveNonNumericChars(this string texto)
        {
            return new string(texto.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// The whole number the text holds, or 0.
        /// </summary>
        public static int ToInt(this string texto)
        {
            return int.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numero) ? numero : 0;
        }

        /// <summary>
        /// The number the text holds in Brazilian notation ("1.234,56"), or with the decimal
        /// separator given ("1234.56" with "."); 0 when it holds none.
        /// </summary>
        public static decimal ToDecimal(this string texto, string separadorDecimal = ",")
        {
            var formato = new NumberFormatInfo
            {
                NumberDecimalSeparator = separadorDecimal,
                NumberGroupSeparator = separadorDecimal == "," ? "." : ","
            };
            return decimal.TryParse(texto, NumberStyles.Number, formato, out var numero) ? numero : 0;
        }

        /// <summary>
        /// Reads as many leading characters as the format has, so "2024-05-10T08:30:00-03:00" with
        /// "yyyy-MM-ddTHH:mm:ss" gives 10/05/2024 08:30 and the offset is left out; null when they
        /// are no date in that format.
        /// </summary>
        public static DateTime? ToDateTime(this string texto, string formato)
        {
            return DateTime.TryParseExact(texto.Left(formato.Length), formato, CultureInfo.InvariantCulture, DateTimeStyles.None, out var data) ? data : (DateTime?)null;
        }
    }
}

using System.Collections.Generic;

namespace Facilities.Caches
{
    public static class Cache
    {
        /// <summary>
        /// The system parameters the application loads, by name.
        /// </summary>
        public static class ParametroDeSistemaCache
        {
            public static Dictionary<string, string> Parametros { get; } = new Dictionary<string, string>();

            /// <summary>
            /// The parameter's value as a bool, or null when it is not set or holds no bool.
            /// </summary>
            public static bool? ValorDeParametroAsBool(string nome)
            {
                return Parametros.TryGetValue(nome, out var valor) && bool.TryParse(valor, out var resultado) ? resultado : (bool?)null;
            }
        }
    }
}

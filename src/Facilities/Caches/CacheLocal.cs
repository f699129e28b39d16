using System.Collections.Generic;
using DataTransfer.DTO;

namespace Facilities.Caches
{
    /// <summary>
    /// Tables the application loads once and keeps in memory.
    /// </summary>
    public static class CacheLocal
    {
        public static List<SituacaoTributariaDTO> SituacoesTributarias { get; } = new List<SituacaoTributariaDTO>();
        public static List<ClasseTributariaDTO> ClassesTributarias { get; } = new List<ClasseTributariaDTO>();
    }
}

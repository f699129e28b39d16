using System.Collections.Generic;

namespace DataTransfer.DTO
{
    /// <summary>
    /// The summaries of a distribution query and the highest NSU the service reported.
    /// </summary>
    public class ResumosNFeDTO
    {
        public long MaxNSU { get; set; }
        public List<ResumoNFeDTO> Resumos { get; set; }
    }
}

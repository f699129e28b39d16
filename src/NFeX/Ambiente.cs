using System.Runtime.InteropServices;

namespace NFeX
{
    /// <summary>
    /// COM-visible with explicit values: 1 is production and 2 homologation, the numbers tpAmb uses.
    /// </summary>
    [GuidAttribute("423EC5D3-FEBF-456E-B641-33BF0C3E58BF")]
    [ComVisible(true)]
    public enum Ambiente
    {
        akProducao = 1,
        akHomologacao = 2
    };
}

/*
 * COM-visible two-member enum, where nkUltimo is 0 and nkEspecifico is 1.
 */
using System.Runtime.InteropServices;

namespace NFeX
{
    [GuidAttribute("217417F4-EA47-4E63-BAF1-9B00B84B8846")]
    [ComVisible(true)]
    public enum TipoNSU
    {
        nkUltimo,
        nkEspecifico,
    };
}

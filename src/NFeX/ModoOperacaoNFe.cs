/*
 * COM-visible enum of operating modes, numbered implicitly 0 to 3 in declaration order.
 */
using System.Runtime.InteropServices;

namespace NFeX
{
    [GuidAttribute("3D44181A-78D4-40AE-886C-826AC9D41832")]
    [ComVisible(true)]
    public enum ModoOperacaoNFe
    {
        moNormal,
        moSVCAN,
        moSVCRS,
        moEPEC
    };
}

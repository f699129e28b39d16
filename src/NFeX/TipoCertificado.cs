/*
 * COM-visible enum of certificate kinds, numbered implicitly 0 to 4 in declaration order, so COM
 * callers see integer values.
 */
using System.Runtime.InteropServices;

namespace NFeX
{
    [GuidAttribute("5ACC5DC0-0E09-49A0-B24F-EA303AEDF21D")]
    [ComVisible(true)]
    public enum TipoCertificado
    {
        ckFile,
        ckSmartCard,
        ckMemory,
        ckLocalMashine,
        ckActiveDirectory
    };
}

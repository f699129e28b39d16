namespace NFeX
{
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Embedded COM interop type: the empty base interface of IspdNFeX.
    /// </summary>
    [Guid("EEDCFA77-EBC2-4418-A31E-46A2D037F656")]
    [TypeIdentifier]
    [ComImport]
    public interface IspdCustomNFe
    {
    }
}

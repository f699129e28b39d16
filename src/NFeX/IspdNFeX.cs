/*
 * Declares a managed COM interface through which .NET code drives an external COM component,
 * adding configuration properties and operations on top of those inherited from IspdCustomNFe.
 * Every member is marked InternalCall, so none has a managed body and each call goes through the
 * runtime to the underlying COM object. Strings cross the boundary as BSTRs, bools follow COM
 * interop's default VARIANT_BOOL marshaling, and enums pass as their underlying integers.
 * Early-bound callers reach members by vtable slot, which follows declaration order, while
 * late-bound callers reach them by the DispId on each member.
 */
namespace NFeX
{
    using global::System;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// The GUID must equal the IID the COM object answers in QueryInterface; if it differs, casting
    /// the runtime-callable wrapper to this interface fails with InvalidCastException.
    /// TypeIdentifier marks this as an embedded type, so the runtime treats it as equivalent to
    /// other definitions with the same identity.
    /// </summary>
    [Guid("7B83E236-4BC7-457D-92E7-B9CD2A5E6815")]
    [TypeIdentifier]
    [ComImport]
    public interface IspdNFeX : IspdCustomNFe
    {
        /// <summary>
        /// A property's getter and setter share one DispId, here 0x65 (101); IDispatch::Invoke
        /// tells them apart by its get and put flags. The returned BSTR is copied into a managed
        /// string, and the runtime frees the native copy.
        /// </summary>
        [DispId(0x65)]
        string DiretorioTemplates { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x65)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x65)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x66)]
        string NomeCertificado { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x66)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x66)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// The enum is passed by value as its underlying integer, so its member values must match
        /// the numbers the COM side expects.
        /// </summary>
        [DispId(0x67)]
        TipoCertificado TipoCertificado { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x67)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x67)] [param: In] set; }
        [DispId(0x6c)]
        Ambiente Ambiente { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6c)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6c)] [param: In] set; }
        [DispId(0x6d)]
        string ArquivoServidoresHom { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6d)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6d)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x6e)]
        string ArquivoServidoresProd { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6e)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6e)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x6f)]
        string DiretorioLog { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6f)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x6f)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// The result is one string rather than a collection. DefaultParameterValue only records
        /// "|" as the default in metadata; C# callers still have to pass the argument because the
        /// parameter has no Optional attribute.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(0x70)]
        string ListarCertificados([DefaultParameterValue("|"), In, MarshalAs(UnmanagedType.BStr)] string aDelimiter);
        [DispId(0x2bc)]
        string LogotipoEmitente { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2bc)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2bc)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x2bd)]
        string UF { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2bd)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2bd)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x2be)]
        string CNPJ { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2be)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2be)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x2bf)]
        string DiretorioEsquemas { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2bf)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2bf)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// With no MarshalAs, a bool on a COM interface is marshaled as a 2-byte VARIANT_BOOL,
        /// where true is -1. This also applies to the other bool properties and parameters here.
        /// </summary>
        [DispId(0x2c0)]
        bool ValidarEsquemaAntesEnvio { [DispId(0x2c0), MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2c0)] [param: In] set; }
        [DispId(0x2c9)]
        string FraseContingencia { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2c9)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2c9)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x2ca)]
        string FraseHomologacao { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2ca)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2ca)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x2cb)]
        string ModeloRetrato { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2cb)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2cb)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x2cc)]
        string ModeloPaisagem { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2cc)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2cc)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x2cd)]
        string VersaoManual { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2cd)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2cd)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x2ce)]
        bool AnexarDanfePDF { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2ce)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2ce)] [param: In] set; }
        /// <summary>
        /// QtdeCopias crosses as a 32-bit signed integer, and the declaration puts no range check
        /// on it.
        /// </summary>
        [DispId(0x2cf)]
        int QtdeCopias { [DispId(0x2cf), MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x2cf)] [param: In] set; }
        /// <summary>
        /// DispIds are not contiguous: they jump from 0x2cf (719) to 0x38b (907). Late binding
        /// needs only uniqueness, not sequence.
        /// </summary>
        [DispId(0x38b)]
        bool IgnoreInvalidCertificates { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x38b)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x38b)] [param: In] set; }
        [DispId(0x39a)]
        bool ImprimirVolume { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x39a)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x39a)] [param: In] set; }
        [DispId(0x39b)]
        bool ImprimirDuplicata { [DispId(0x39b), MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x39b)] [param: In] set; }
        [DispId(0x39f)]
        string DiretorioLogErro { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x39f)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x39f)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x3a0)]
        string DiretorioTemporario { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3a0)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3a0)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// The DispId 0x29a (666) is lower than those declared around it, which shows DispIds do
        /// not follow declaration order. Vtable slots still come from declaration order, so moving
        /// this member would shift every early-bound call after it.
        /// </summary>
        [DispId(0x29a)]
        ModoOperacaoNFe ModoOperacao { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x29a)] get; [DispId(0x29a), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        [DispId(0x3a7)]
        bool AtualizarArquivoServidores { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3a7)] get; [DispId(0x3a7), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        [DispId(0x3a8)]
        string IdCSRT { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3a8)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3a8)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x3a9)]
        string CSRT { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3a9)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x3a9)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Without PreserveSig, a failing HRESULT from any member, this one included, is thrown as
        /// an exception instead of being returned, and the declared string is the COM method's
        /// out-retval.
        /// </summary>
        [DispId(0xd7)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string AssinarNota([In, MarshalAs(UnmanagedType.BStr)] string aXML);
        /// <summary>
        /// All eight arguments are BSTRs, including values named as years and numbers, so nothing
        /// is converted to numbers on the managed side and any formatting rules belong to the COM
        /// object.
        /// </summary>
        [DispId(0xdd)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string InutilizarNF([MarshalAs(UnmanagedType.BStr), In] string aNotaID, [In, MarshalAs(UnmanagedType.BStr)] string aAno, [MarshalAs(UnmanagedType.BStr), In] string aCNPJ, [In, MarshalAs(UnmanagedType.BStr)] string aModelo, [MarshalAs(UnmanagedType.BStr), In] string aSerie, [In, MarshalAs(UnmanagedType.BStr)] string aNFIni, [In, MarshalAs(UnmanagedType.BStr)] string aNFFin, [MarshalAs(UnmanagedType.BStr), In] string aJustificativa);
        /// <summary>
        /// aCompactado is marshaled as a VARIANT_BOOL, while the two lot arguments go as BSTRs.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0xde)]
        string EnviarNF([In, MarshalAs(UnmanagedType.BStr)] string aNumLote, [MarshalAs(UnmanagedType.BStr), In] string aLoteNotas, [In] bool aCompactado);
        /// <summary>
        /// The receipt number is passed as a string, and the reply comes back as a single BSTR.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(0xdf)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string ConsultarRecibo([In, MarshalAs(UnmanagedType.BStr)] string aNumRecibo);
        /// <summary>
        /// aFormato is a plain int; the set of accepted values is not declared in this interface.
        /// </summary>
        [DispId(0xe4)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string ExportarDanfe([MarshalAs(UnmanagedType.BStr), In] string aNumLote, [MarshalAs(UnmanagedType.BStr), In] string aLoteNotas, [In, MarshalAs(UnmanagedType.BStr)] string aArquivoModelo, [In] int aFormato, [In, MarshalAs(UnmanagedType.BStr)] string aExportarParaArquivo);
        /// <summary>
        /// Four BSTR inputs go in and one BSTR comes back; none of them is checked on the managed
        /// side.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(0xe8)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string GerarXMLEnvioDestinatario([In, MarshalAs(UnmanagedType.BStr)] string aIdNFe, [MarshalAs(UnmanagedType.BStr), In] string aLogEnvLote, [In, MarshalAs(UnmanagedType.BStr)] string aLogConsRecibo, [In, MarshalAs(UnmanagedType.BStr)] string aSalvarComo);
        [DispId(0x1f5)]
        string UltimoLogEnvio { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x1f5)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x1f5), MethodImpl(MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x263)]
        string DiretorioXmlDestinatario { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x263)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x263)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x3af)]
        bool DanfeSimplificado { [DispId(0x3af), MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(0x3af), MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }
        /// <summary>
        /// aTpEvento and aSequenciaEvento cross as 32-bit ints, and the other six arguments go as
        /// BSTRs.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(0x3b8)]
        string EnviarManifestacaoDestinatario([In] int aTpEvento, [In, MarshalAs(UnmanagedType.BStr)] string aNotaID, [In, MarshalAs(UnmanagedType.BStr)] string aCNPJCPF, [MarshalAs(UnmanagedType.BStr), In] string aJustificativa, [In, MarshalAs(UnmanagedType.BStr)] string aDataHoraEvento, [In] int aSequenciaEvento, [In, MarshalAs(UnmanagedType.BStr)] string aFusoHorario, [In, MarshalAs(UnmanagedType.BStr)] string aCOrgao);
        /// <summary>
        /// The DispIds 0x13d and 0x13e (317 and 318) sit next to each other, although the property
        /// and the method are unrelated in type.
        /// </summary>
        [DispId(0x13d)]
        string DiretorioDownloads { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x13d)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x13d)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// aFusoHorario has a recorded default in metadata, but as with ListarCertificados, C#
        /// callers must still supply it because it is not marked Optional.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(0x13e), MethodImpl(MethodImplOptions.InternalCall)]
        string EnviarCCe([In, MarshalAs(UnmanagedType.BStr)] string aNotaID, [In, MarshalAs(UnmanagedType.BStr)] string aTextoCorrecao, [MarshalAs(UnmanagedType.BStr), In] string aDataHoraEvento, [MarshalAs(UnmanagedType.BStr), In] string aOrgao, [MarshalAs(UnmanagedType.BStr), In] string aIdLote, [In] int aSequenciaEvento, [MarshalAs(UnmanagedType.BStr), In, DefaultParameterValue("")] string aFusoHorario);
        /// <summary>
        /// It returns void, so a failure can only show up as an exception raised from a failing
        /// HRESULT.
        /// </summary>
        [DispId(0x144), MethodImpl(MethodImplOptions.InternalCall)]
        void ExportarCCe([In, MarshalAs(UnmanagedType.BStr)] string aXmlCCe, [MarshalAs(UnmanagedType.BStr), In] string aSalvarComo);
        /// <summary>
        /// This method mixes two int parameters with five BSTRs, and for early-bound calls their
        /// positions must match the COM signature exactly.
        /// </summary>
        [DispId(0x3bc)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string CancelarNFeEventoIdLote([In, MarshalAs(UnmanagedType.BStr)] string aNotaID, [MarshalAs(UnmanagedType.BStr), In] string aNumProtocolo, [MarshalAs(UnmanagedType.BStr), In] string aJustificativa, [In, MarshalAs(UnmanagedType.BStr)] string aDataHoraEvento, [In] int aSequenciaEvento, [In, MarshalAs(UnmanagedType.BStr)] string aFusoHorario, [In, MarshalAs(UnmanagedType.BStr)] string aIdLote);
        /// <summary>
        /// The second parameter is named aLoteNota here but aLoteNotas in EnviarNF; parameter names
        /// matter only to late-bound callers that pass named arguments.
        /// </summary>
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x12e)]
        string EnviarNFSincrono([MarshalAs(UnmanagedType.BStr), In] string aNumLote, [MarshalAs(UnmanagedType.BStr), In] string aLoteNota, [In] bool aCompactado);
        /// <summary>
        /// It returns nothing, so whatever it produces is left to the COM object, for example at
        /// the path given in aLocalNomeArquivo.
        /// </summary>
        [DispId(0x132)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ExportarPreverDanfe([MarshalAs(UnmanagedType.BStr), In] string aLoteNotas, [MarshalAs(UnmanagedType.BStr), In] string aArquivoModelo, [MarshalAs(UnmanagedType.BStr), In] string aLocalNomeArquivo);
        /// <summary>
        /// TipoNSU is passed by value as its underlying integer, next to three BSTR arguments.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(0x165)]
        string ConsultarDistribuicaoDFe([In, MarshalAs(UnmanagedType.BStr)] string aCodigoUF, [MarshalAs(UnmanagedType.BStr), In] string aCNPJCPF, [MarshalAs(UnmanagedType.BStr), In] string aNSU, [In] TipoNSU aTipoNSU);
        /// <summary>
        /// ConexaoSegura is a bool and is marshaled as a VARIANT_BOOL.
        /// </summary>
        [DispId(0x167)]
        bool ConexaoSegura { [DispId(0x167), MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x167)] [param: In] set; }
        /// <summary>
        /// The DispId 0x16d (365) comes after 0x167 (359) with no members in between, which is
        /// allowed because DispIds only have to be unique.
        /// </summary>
        [DispId(0x16d), MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string ConsultarDistribuicaoDFeChave([In, MarshalAs(UnmanagedType.BStr)] string aCodigoUF, [In, MarshalAs(UnmanagedType.BStr)] string aCNPJCPF, [MarshalAs(UnmanagedType.BStr), In] string aChave);
        [DispId(0x16e)]
        string UltimoLogReciboInutilizacao { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x16e)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x16e)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Both arguments are BSTRs and nothing is returned, so a rejected value can only be
        /// reported through an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x173)]
        void ConfigurarSoftwareHouse([In, MarshalAs(UnmanagedType.BStr)] string aCNPJSH, [MarshalAs(UnmanagedType.BStr), In] string aKey);
        /// <summary>
        /// Unlike most methods here, this one returns an int directly instead of a BSTR.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x179)]
        int ObterCodigoUF([In, MarshalAs(UnmanagedType.BStr)] string aUF);
        /// <summary>
        /// HttpLibs is the last declared member and so takes the last vtable slot. A member added
        /// after it does not move any existing slot, while one inserted earlier would.
        /// </summary>
        [DispId(0x17a)]
        string HttpLibs { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x17a)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x17a)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }
}

/*
 * Holds an outbound note as a tree of plain settable properties. These cover header data, totals,
 * optional groups for referenced notes, delivery, transport, volumes, installments and
 * agricultural data, and the item list with each item's stock and tax fields. Nothing here
 * validates or computes, so keeping the values consistent, such as the total against the items,
 * falls to whoever fills the tree. Several integer fields carry layout codes from Constants.VO.
 * IBS and CBS appear per item under IbsCbsIs and as note totals under IBSCBSTot.
 */
using System;
using System.Collections.Generic;

namespace DataTransfer.DTO
{
    /// <summary>
    /// An outbound note with its items and the groups the NF-e connector writes from it.
    /// </summary>
    public class NotaFiscalDeSaidaDTO
    {
        public int NumeroNotaFiscal { get; set; }
        public string SerieNotaFiscal { get; set; }
        public DateTime DataDeEmissao { get; set; }
        public DateTime DataDeSaida { get; set; }
        /// <summary>
        /// Null when no expected delivery date is set, unlike the two non-nullable dates above.
        /// </summary>
        public DateTime? DataPrevistaDeEntrega { get; set; }
        public NaturezaDeOperacaoDTO NaturezaDeOperacao { get; set; }
        public int TipoDeNotaFiscal { get; set; }
        /// <summary>
        /// Holds a FinalidadeDeNFeVO code from 1 (Normal) to 4 (Devolucao), or null when unset.
        /// </summary>
        public int? Finalidade { get; set; }
        /// <summary>
        /// indFinal: 1 for a final consumer, 0 otherwise.
        /// </summary>
        public int? IsConsumidorFinal { get; set; }
        /// <summary>
        /// A separate flag from Finalidade; nothing here keeps it in step with Finalidade 4.
        /// </summary>
        public bool IsDevolucao { get; set; }
        public string NumeroDaInscricaoEstadual { get; set; }
        /// <summary>
        /// Not derived from Itens; the example sets it to 350, the sum of the two item totals 150
        /// and 200.
        /// </summary>
        public decimal ValorLiquido { get; set; }
        public List<ItemDTO> Itens { get; set; }
        public List<NotaReferenciadaDTO> NotasReferenciadas { get; set; }
        /// <summary>
        /// The delivery place is held both as an id and as a full ClienteFornecedorDTO, which
        /// reuses the client shape for its address.
        /// </summary>
        public int? IdLocalDeEntrega { get; set; }
        public ClienteFornecedorDTO LocalDeEntrega { get; set; }
        /// <summary>
        /// Holds a ModalidadeFreteVO code, such as 9 for no transport.
        /// </summary>
        public int? ModalidadeFrete { get; set; }
        public string PlacaDoVeiculo { get; set; }
        public string SiglaDoEstadoDoVeiculo { get; set; }
        public string PlacaDoReboque { get; set; }
        public string SiglaDoEstadoDoReboque { get; set; }
        public List<VolumeDTO> Volumes { get; set; }
        public List<DuplicataDTO> Duplicatas { get; set; }
        public string InformacoesAdicionaisFisco { get; set; }
        public string InformacoesComplementares { get; set; }
        public DadosAgropecuariosDTO DadosAgropecuarios { get; set; }
        /// <summary>
        /// This flag is separate from IBSCBSTot; the totals object can be set or null regardless of
        /// it.
        /// </summary>
        public bool IsPossuiIbsCbs { get; set; }
        public IBSCBSTotDTO IBSCBSTot { get; set; }

        public class NaturezaDeOperacaoDTO
        {
            public string Descricao { get; set; }
        }

        public class NotaReferenciadaDTO
        {
            public string ChaveDeAcesso { get; set; }
        }

        public class VolumeDTO
        {
            public int? Quantidade { get; set; }
            public string Especie { get; set; }
            public decimal? PesoLiquido { get; set; }
            public decimal? PesoBruto { get; set; }
        }

        public class DuplicataDTO
        {
            public string NumeroParcela { get; set; }
            public DateTime DataVencimento { get; set; }
            public decimal Valor { get; set; }
            public decimal ValorDasRetencoes { get; set; }
        }

        /// <summary>
        /// Each agricultural group sits next to its own flag, IsDefensivos with Defensivos and
        /// IsGuiaDeTransito with GuiaDeTransito, so a group and its flag are set separately.
        /// </summary>
        public class DadosAgropecuariosDTO
        {
            public bool IsDefensivos { get; set; }
            public List<DefensivoDTO> Defensivos { get; set; }
            public bool IsGuiaDeTransito { get; set; }
            public GuiaDeTransitoDTO GuiaDeTransito { get; set; }
        }

        public class DefensivoDTO
        {
            public string NumeroDoReceituario { get; set; }
            public string CpfDoResponsavel { get; set; }
        }

        public class GuiaDeTransitoDTO
        {
            /// <summary>
            /// The guide's abbreviation, such as "GTA"; TipoDeGuiaDeTransitoVO gives its tpGuia code.
            /// </summary>
            public string Tipo { get; set; }
            public string UFDeEmissao { get; set; }
            public string Serie { get; set; }
            public string Numero { get; set; }
        }

        /// <summary>
        /// Note-level IBS and CBS totals: one shared base, VBCIBSCBS, then IBS split into a state
        /// part and a city part under GIBS, and CBS under GCBS.
        /// </summary>
        public class IBSCBSTotDTO
        {
            public decimal VBCIBSCBS { get; set; }
            public GIBSDTO GIBS { get; set; }
            public GCBSDTO GCBS { get; set; }
        }

        public class GIBSDTO
        {
            public GIBSUFDTO GIBSUF { get; set; }
            public GIBSMunDTO GIBSMun { get; set; }
            public decimal VIBS { get; set; }
            public decimal VCredPres { get; set; }
            public decimal VCredPresCondSus { get; set; }
        }

        public class GIBSUFDTO
        {
            /// <summary>
            /// The state and city parts each hold a deferred amount, a returned-tax amount and the
            /// tax itself.
            /// </summary>
            public decimal VDif { get; set; }
            public decimal VDevTrib { get; set; }
            public decimal VIBSUF { get; set; }
        }

        public class GIBSMunDTO
        {
            public decimal VDif { get; set; }
            public decimal VDevTrib { get; set; }
            public decimal VIBSMun { get; set; }
        }

        public class GCBSDTO
        {
            public decimal VDif { get; set; }
            public decimal VDevTrib { get; set; }
            public decimal VCBS { get; set; }
            public decimal VCredPres { get; set; }
            public decimal VCredPresCondSus { get; set; }
        }

        public class ItemDTO
        {
            /// <summary>
            /// Stock data that belongs to the product rather than the line: NCM, CEST, origin, GTIN
            /// and the ANP code.
            /// </summary>
            public ItemDeEstoqueDTO ItemDeEstoque { get; set; }
            public string Especificacoes { get; set; }
            public string InformacoesAdicionais { get; set; }
            public string CodigoBeneficioFiscalUF { get; set; }
            /// <summary>
            /// Holds the CFOP as a number, 5102 in the example; it is nullable, so a line may leave
            /// it unset.
            /// </summary>
            public int? CfopSaida { get; set; }
            public string AbreviaturaDaUnidadeDeMedida { get; set; }
            /// <summary>
            /// Commercial and taxable units and quantities are held apart; the example sets each
            /// pair to the same value.
            /// </summary>
            public string AbreviaturaDaUnidadeDeMedidaTributavel { get; set; }
            public decimal Quantidade { get; set; }
            public decimal QuantidadeTributavel { get; set; }
            public decimal ValorUnitario { get; set; }
            public decimal ValorUnitarioDeTributacao { get; set; }
            /// <summary>
            /// ValorTotal and ValorLiquido are not derived here; the example sets both to quantity
            /// × unit price, 10 × 15 = 150.
            /// </summary>
            public decimal ValorTotal { get; set; }
            public decimal ValorLiquido { get; set; }
            public decimal ValorFrete { get; set; }
            public decimal ValorSeguro { get; set; }
            public decimal ValorDesconto { get; set; }
            public decimal ValorOutrasDespesas { get; set; }
            public decimal ValorDosTributos { get; set; }
            /// <summary>
            /// Two ICMS codes sit side by side, CstIcms for the normal regime and Csosn for the
            /// Simples Nacional; the example, at CRT 3, fills only CstIcms, with 00.
            /// </summary>
            public string CstIcms { get; set; }
            public string Csosn { get; set; }
            /// <summary>
            /// Nullable modBC code; the example uses 3, with the base equal to the line total.
            /// </summary>
            public int? ModalidadeBcIcms { get; set; }
            public decimal PercReducaoBcIcms { get; set; }
            public decimal ValorBcIcms { get; set; }
            public decimal AliquotaIcms { get; set; }
            /// <summary>
            /// ValorIcms and ValorIcmsDevido are separate. The example sets only ValorIcmsDevido,
            /// to 18% of the base (150 × 0.18 = 27), and leaves ValorIcms at zero.
            /// </summary>
            public decimal ValorIcms { get; set; }
            public decimal ValorIcmsDevido { get; set; }
            public decimal PercDiferimentoIcms { get; set; }
            public decimal ValorIcmsDiferido { get; set; }
            public decimal ValorIcmsDesonerado { get; set; }
            public string MotivoDesoneracaoIcms { get; set; }
            /// <summary>
            /// Holds a ModalidadeBcIcmsStVO code, such as 4 for added-value margin.
            /// </summary>
            public int? ModalidadeBcIcmsSt { get; set; }
            public decimal ValorBcIcmsSt { get; set; }
            public decimal AliquotaIcmsSt { get; set; }
            public decimal ValorIcmsSt { get; set; }
            /// <summary>
            /// Holds the destination state's ICMS share, with its own base plus the internal and
            /// interstate rates.
            /// </summary>
            public decimal ValorBcIcmsUfDestino { get; set; }
            public decimal AliquotaIcmsUfDestino { get; set; }
            public decimal AliquotaIcmsInterestadual { get; set; }
            public decimal ValorIcmsUfDestino { get; set; }
            public string CstIpi { get; set; }
            public string CEnqIpi { get; set; }
            public decimal AliquotaIpi { get; set; }
            public decimal ValorIpi { get; set; }
            /// <summary>
            /// PIS and COFINS each have a regular set and an ST set of base, rate and value; the
            /// example sets only the CST, 07, leaving every amount at zero.
            /// </summary>
            public string CstPis { get; set; }
            public decimal ValorBcPis { get; set; }
            public decimal AliquotaPis { get; set; }
            public decimal ValorPis { get; set; }
            public decimal ValorBcPisSt { get; set; }
            public decimal AliquotaPisSt { get; set; }
            public decimal ValorPisSt { get; set; }
            public string CstCofins { get; set; }
            public decimal ValorBcCofins { get; set; }
            public decimal AliquotaCofins { get; set; }
            public decimal ValorCofins { get; set; }
            public decimal ValorBcCofinsSt { get; set; }
            public decimal AliquotaCofinsSt { get; set; }
            public decimal ValorCofinsSt { get; set; }
            /// <summary>
            /// Per-item IS and IBS/CBS groups; each of the two can be set or left null
            /// independently.
            /// </summary>
            public IbsCbsIsDTO IbsCbsIs { get; set; }
        }

        public class ItemDeEstoqueDTO
        {
            public int Id { get; set; }
            public string Gtin { get; set; }
            public string CodigoNcm { get; set; }
            public string Cest { get; set; }
            public string OrigemMercadoria { get; set; }
            public decimal? AliquotaIcmsAdRem { get; set; }
            public string CodigoAnp { get; set; }
            public string NomeAnp { get; set; }
        }

        public class IbsCbsIsDTO
        {
            public IsDTO Is { get; set; }
            public IbsCbsDTO IbsCbs { get; set; }
        }

        public class IsDTO
        {
            /// <summary>
            /// Every amount is nullable, and the group can hold both an ad valorem rate and a
            /// specific rate with its unit and quantity.
            /// </summary>
            public SituacaoTributariaDTO SituacaoTributaria { get; set; }
            public ClasseTributariaDTO ClasseTributaria { get; set; }
            public decimal? ValorBcIs { get; set; }
            public decimal? AliquotaIs { get; set; }
            public decimal? AliquotaIsEspecifica { get; set; }
            public string UTribIs { get; set; }
            public decimal? QuantidadeTributavelIs { get; set; }
            public decimal? ValorIs { get; set; }
        }

        public class IbsCbsDTO
        {
            public SituacaoTributariaDTO SituacaoTributaria { get; set; }
            public ClasseTributariaDTO ClasseTributaria { get; set; }
            /// <summary>
            /// Next to the classification sits one group per treatment: general regime, presumed
            /// credit, monophasic, credit transfer and the ZFM presumed IBS credit. Each is a
            /// separate reference that may be null.
            /// </summary>
            public IbsCbsRegimeGeralDTO IbsCbsRegimeGeral { get; set; }
            public CreditoPresumidoOperacaoDTO CreditoPresumidoOperacao { get; set; }
            public IbsCbsMonofasicoDTO IbsCbsMonofasico { get; set; }
            public TransferenciaDeCreditoDTO TransferenciaDeCredito { get; set; }
            public CreditoPresumidoIbsZfmDTO CreditoPresumidoIbsZfm { get; set; }
        }

        public class IbsCbsRegimeGeralDTO
        {
            public decimal ValorBcIbsCbs { get; set; }
            /// <summary>
            /// TributoDTO is used three times, for the state IBS, the city IBS and the CBS;
            /// ValorIbs is a separate total, not computed here from the two IBS parts.
            /// </summary>
            public TributoDTO IbsDaUF { get; set; }
            public TributoDTO IbsDoMunicipio { get; set; }
            public decimal? ValorIbs { get; set; }
            public TributoDTO Cbs { get; set; }
            public TributacaoRegularDTO TributacaoRegular { get; set; }
        }

        /// <summary>
        /// One tax on the shared base: its rate, optional deferral and rate-reduction groups, and
        /// nullable returned and final amounts.
        /// </summary>
        public class TributoDTO
        {
            public decimal Aliquota { get; set; }
            public DiferimentoDTO Diferido { get; set; }
            public decimal? ValorDevolucaoTributo { get; set; }
            public ReducaoDeAliquotaDTO ReducaoDeAliquota { get; set; }
            public decimal? ValorTributo { get; set; }
        }

        public class DiferimentoDTO
        {
            public decimal PercDiferimento { get; set; }
            public decimal ValorDiferimento { get; set; }
        }

        public class ReducaoDeAliquotaDTO
        {
            public decimal PercReducaoAliquota { get; set; }
            public decimal AliquotaEfetiva { get; set; }
        }

        public class TributacaoRegularDTO
        {
            /// <summary>
            /// Refers to situation and class by id, unlike the parent groups, which hold the full
            /// objects.
            /// </summary>
            public int IdSituacaoTributaria { get; set; }
            public int IdClasseTributaria { get; set; }
            public decimal? AliquotaIbsUf { get; set; }
            public decimal? ValorIbsUf { get; set; }
            public decimal? AliquotaIbsMunicipio { get; set; }
            public decimal? ValorIbsMunicipio { get; set; }
            public decimal? AliquotaCbs { get; set; }
            public decimal? ValorCbs { get; set; }
        }

        /// <summary>
        /// Presumed credit over its own base and code, split into IBS and CBS, each with a nullable
        /// percentage, credit and suspended-credit amount.
        /// </summary>
        public class CreditoPresumidoOperacaoDTO
        {
            public decimal ValorBaseDeCalculo { get; set; }
            public string Codigo { get; set; }
            public CreditoPresumidoDTO CreditoPresumidoIbs { get; set; }
            public CreditoPresumidoDTO CreditoPresumidoCbs { get; set; }
        }

        public class CreditoPresumidoDTO
        {
            public decimal? PercentagemCredito { get; set; }
            public decimal? ValorCredito { get; set; }
            public decimal? ValorCreditoCondicaoSuspensiva { get; set; }
        }

        public class IbsCbsMonofasicoDTO
        {
            /// <summary>
            /// Four monophasic variants, each with quantity, IBS and CBS rates and values; the two
            /// totals are plain decimals, not computed from them here.
            /// </summary>
            public MonofasicoDTO IbsCbsMonofasicoPadrao { get; set; }
            public MonofasicoDTO IbsCbsMonofasicoSujeitoARetencao { get; set; }
            public MonofasicoDTO IbsCbsMonofasicoRetidoAnteriormente { get; set; }
            public MonofasicoDTO IbsCbsMonofasicoDiferido { get; set; }
            public decimal TotalIbsMonofasico { get; set; }
            public decimal TotalCbsMonofasico { get; set; }
        }

        public class MonofasicoDTO
        {
            public decimal? QuantidadeTributada { get; set; }
            public decimal? AliquotaIbs { get; set; }
            public decimal? AliquotaCbs { get; set; }
            public decimal? ValorIbs { get; set; }
            public decimal? ValorCbs { get; set; }
        }

        public class TransferenciaDeCreditoDTO
        {
            public decimal ValorIbs { get; set; }
            public decimal ValorCbs { get; set; }
        }

        public class CreditoPresumidoIbsZfmDTO
        {
            public string Tipo { get; set; }
            public decimal Valor { get; set; }
        }
    }
}

/*
 * Turns one XML document of four possible shapes into a ResumoNFeDTO, stamping TipoDeSchema with
 * the shape's name and copying the caller's recipient CNPJ/CPF and NSU unchanged. The resNFe
 * summary is read element by element from an XmlDocument, while procNFe, procEventoNFe and
 * resEvento go through typed deserializers from MelvaRo.Services. The two event methods turn
 * tpEvento into SituacaoNFe, which is the Cancelada code only for the cancellation code, and into
 * CodigoManifestacao through the same four-way mapping. The class keeps no state, so the methods
 * can be called in any order, and fields a shape does not carry stay at their DTO defaults.
 */
using DataTransfer.DTO;
using DalroRa.Types.procEventoNFe;
using MelvaRo.Services;
using Infra.TypeExtension;
using nfe400;
using System;
using System.Linq;
using System.Xml;

namespace MelvaRo.Conector
{
    public class ResumoNFeBuilder
    {
        /// <summary>
        /// Only CNPJ, CPF and IE are read with ?. so they may be absent and become null; every
        /// other element is dereferenced with no null check, so chNFe, dhEmi, dhRecbto, digVal,
        /// nProt, xNome, cSitNFe, tpNF and vNF must all be present. Both dates must match
        /// yyyy-MM-ddTHH:mm:ss, since .Value throws when ToDateTime yields null. Valor is the
        /// ToDecimal result of vNF divided by 100, so 15000 becomes 150. ArquivoXml and the number,
        /// series and natureza fields are left unset.
        /// </summary>
        public ResumoNFeDTO CriaResumoUsandoSchemaResNFe(string xmlString, string cnpjCpfDestinatario, string nsu)
        {
            var xml = new XmlDocument();
            xml.LoadXml(xmlString);
            var rootElement = xml.DocumentElement;
            ResumoNFeDTO resumo = new ResumoNFeDTO
            {
                ChaveDeAcesso = rootElement.FindNode("chNFe").InnerText,
                CnpjCpfDestinatario = cnpjCpfDestinatario,
                Cnpj = rootElement.FindNode("CNPJ")?.InnerText,
                Cpf = rootElement.FindNode("CPF")?.InnerText,
                DataDeEmissao = rootElement.FindNode("dhEmi").InnerText.ToDateTime("yyyy-MM-ddTHH:mm:ss").Value,
                DataDoRecebimento = rootElement.FindNode("dhRecbto").InnerText.ToDateTime("yyyy-MM-ddTHH:mm:ss").Value,
                DigestValue = rootElement.FindNode("digVal").InnerText,
                InscricaoEstadual = rootElement.FindNode("IE")?.InnerText,
                Nsu = nsu,
                NumeroDoProtocolo = rootElement.FindNode("nProt").InnerText,
                RazaoSocial = rootElement.FindNode("xNome").InnerText,
                SituacaoNFe = rootElement.FindNode("cSitNFe").InnerText.ToInt(),
                TipoDeOperacao = rootElement.FindNode("tpNF").InnerText.ToInt(),
                TipoDeSchema = "resNFe",
                Valor = rootElement.FindNode("vNF").InnerText.ToDecimal() / 100
            };
            return resumo;
        }
        /// <summary>
        /// Reads the full invoice through the typed deserializer, so malformed XML fails there.
        /// </summary>
        public ResumoNFeDTO CriaResumoUsandoSchemaProcNFe(string xmlString, string cnpjCpfDestinatario, string nsu)
        {
            TNfeProc nfeProc = ProcNFeDeserializer.Deserialize(xmlString);
            // ChaveDeAcesso removes every "NFe" in infNFe.Id, e.g. "NFe123" yields "123".
            // emit.Item holds the emitter's CNPJ or CPF and ItemElementName says which, so at most
            // one of Cnpj and Cpf is filled. DataDeEmissao keeps only the date, unlike the resNFe
            // method, while DataDoRecebimento keeps the time. A cStat with no matching
            // SituacaoNFeVO gives SituacaoNFe 0. dest is dereferenced, so the invoice must name a
            // recipient. Valor divides vNF by 100 as in the resNFe method.
            ResumoNFeDTO resumo = new ResumoNFeDTO
            {
                ArquivoXml = xmlString,
                ChaveDeAcesso = nfeProc.NFe.infNFe.Id.Replace("NFe", ""),
                CnpjCpfDestinatario = cnpjCpfDestinatario,
                Cnpj = ((nfeProc.NFe.infNFe.emit.ItemElementName == ItemChoiceType2.CNPJ) ? nfeProc.NFe.infNFe.emit.Item : null),
                Cpf = ((nfeProc.NFe.infNFe.emit.ItemElementName == ItemChoiceType2.CPF) ? nfeProc.NFe.infNFe.emit.Item : null),
                DataDeEmissao = Convert.ToDateTime(nfeProc.NFe.infNFe.ide.dhEmi).Date,
                DataDoRecebimento = Convert.ToDateTime(nfeProc.protNFe.infProt.dhRecbto),
                DigestValue = nfeProc.protNFe.infProt.digVal.ToString(),
                InscricaoEstadual = nfeProc.NFe.infNFe.emit.IE,
                InscricaoEstadualDestinatario = nfeProc.NFe.infNFe.dest.IE,
                NaturezaDaOperacao = nfeProc.NFe.infNFe.ide.natOp,
                Nsu = nsu,
                NumeroDoProtocolo = nfeProc.protNFe.infProt.nProt,
                NumeroNotaFiscal = nfeProc.NFe.infNFe.ide.nNF,
                RazaoSocial = nfeProc.NFe.infNFe.emit.xNome,
                SerieNotaFiscal = nfeProc.NFe.infNFe.ide.serie,
                SituacaoNFe = Constants.VO.SituacaoNFeVO.SituacaoCompativelComCStat(nfeProc.protNFe.infProt.cStat)?.Codigo ?? 0,
                TipoDeOperacao = Convert.ToInt32(nfeProc.NFe.infNFe.ide.tpNF),
                TipoDeSchema = "procNFe",
                Valor = nfeProc.NFe.infNFe.total.ICMSTot.vNF.ToDecimal() / 100
            };
            return resumo;
        }

        /// <summary>
        /// Builds the summary from the registration data in retEvento.infEvento; emitter CNPJ/CPF,
        /// emission date and RazaoSocial stay unset. dhRegEvento must match yyyy-MM-ddTHH:mm:ss or
        /// .Value throws. SituacaoNFe is the Cancelada code only when tpEvento equals the
        /// cancellation code, otherwise 0.
        /// </summary>
        public ResumoNFeDTO CriaResumoUsandoSchemaProcEventoNFe(string xmlString, string cnpjCpfDestinatario, string nsu)
        {
            TProcEvento procEvento = ProcEventoNFeDeserializer.Deserialize(xmlString);
            ResumoNFeDTO resumo = new ResumoNFeDTO
            {
                ArquivoXml = xmlString,
                ChaveDeAcesso = procEvento.retEvento.infEvento.chNFe,
                CnpjCpfDestinatario = cnpjCpfDestinatario,
                DataDoRecebimento = procEvento.retEvento.infEvento.dhRegEvento.ToDateTime("yyyy-MM-ddTHH:mm:ss").Value,
                Nsu = nsu,
                NumeroDoProtocolo = procEvento.retEvento.infEvento.nProt,
                SituacaoNFe = procEvento.retEvento.infEvento.tpEvento == Constants.VO.TipoDeEventoNFeVO.Cancelamento.Codigo ? Constants.VO.SituacaoNFeVO.Cancelada.Codigo : 0,
                TipoDeEvento = procEvento.retEvento.infEvento.tpEvento,
                TipoDeSchema = "procEventoNFe"
            };
            // Maps the four recipient-response event codes to their manifestation codes; any other
            // tpEvento, cancellation included, gives 0. The resEvento method repeats this chain,
            // so a new event type has to be added to both.
            if (procEvento.retEvento.infEvento.tpEvento == Constants.VO.TipoDeEventoNFeVO.ConfirmacaoDaOperacao.Codigo)
            {
                resumo.CodigoManifestacao = Constants.VO.TipoDeManifestacaoDoDestinatarioVO.Confirmacao.Codigo;
            }
            else if (procEvento.retEvento.infEvento.tpEvento == Constants.VO.TipoDeEventoNFeVO.CienciaDaOperacao.Codigo)
            {
                resumo.CodigoManifestacao = Constants.VO.TipoDeManifestacaoDoDestinatarioVO.Ciencia.Codigo;
            }
            else if (procEvento.retEvento.infEvento.tpEvento == Constants.VO.TipoDeEventoNFeVO.OperacaoNaoRealizada.Codigo)
            {
                resumo.CodigoManifestacao = Constants.VO.TipoDeManifestacaoDoDestinatarioVO.OperacaoNaoRealizada.Codigo;
            }
            else if (procEvento.retEvento.infEvento.tpEvento == Constants.VO.TipoDeEventoNFeVO.DesconhecimentoDaOperacao.Codigo)
            {
                resumo.CodigoManifestacao = Constants.VO.TipoDeManifestacaoDoDestinatarioVO.Desconhecimento.Codigo;
            }
            else
            {
                resumo.CodigoManifestacao = 0;
            }
            return resumo;
        }
        /// <summary>
        /// Returns null when tpEvento is not among TipoDeEventoNFeVO.Tipos(), so callers must
        /// expect no summary for unrecognised events. RazaoSocial is filled with the event code and
        /// its description, e.g. tpEvento "X" and xEvento "Y" give "X - Y". DataDeEmissao takes the
        /// event time dhEvento, and both dates must match yyyy-MM-ddTHH:mm:ss.
        /// </summary>
        public ResumoNFeDTO CriaResumoUsandoSchemaResEvento(string xmlString, string cnpjCpfDestinatario, string nsu)
        {
            var resEvento = ResEventoDeserializer.Deserialize(xmlString);
            if (!Constants.VO.TipoDeEventoNFeVO.Tipos().Any(e => e.Codigo == resEvento.tpEvento))
            {
                return null;
            }
            ResumoNFeDTO resumo = new ResumoNFeDTO
            {
                ChaveDeAcesso = resEvento.chNFe,
                CnpjCpfDestinatario = cnpjCpfDestinatario,
                Cnpj = resEvento.ItemElementName == MelvaRo.Types.DFe.resEvento.ItemChoiceType.CNPJ ? resEvento.Item : null,
                Cpf = resEvento.ItemElementName == MelvaRo.Types.DFe.resEvento.ItemChoiceType.CPF ? resEvento.Item : null,
                DataDeEmissao = resEvento.dhEvento.ToDateTime("yyyy-MM-ddTHH:mm:ss").Value,
                DataDoRecebimento = resEvento.dhRecbto.ToDateTime("yyyy-MM-ddTHH:mm:ss").Value,
                Nsu = nsu,
                NumeroDoProtocolo = resEvento.nProt,
                RazaoSocial = resEvento.tpEvento + " - " + resEvento.xEvento,
                SituacaoNFe = resEvento.tpEvento == Constants.VO.TipoDeEventoNFeVO.Cancelamento.Codigo ? Constants.VO.SituacaoNFeVO.Cancelada.Codigo : 0,
                TipoDeSchema = "resEvento"
            };
            // Same tpEvento-to-manifestation mapping as the procEventoNFe method, with 0 for
            // anything else.
            if (resEvento.tpEvento == Constants.VO.TipoDeEventoNFeVO.ConfirmacaoDaOperacao.Codigo)
            {
                resumo.CodigoManifestacao = Constants.VO.TipoDeManifestacaoDoDestinatarioVO.Confirmacao.Codigo;
            }
            else if (resEvento.tpEvento == Constants.VO.TipoDeEventoNFeVO.CienciaDaOperacao.Codigo)
            {
                resumo.CodigoManifestacao = Constants.VO.TipoDeManifestacaoDoDestinatarioVO.Ciencia.Codigo;
            }
            else if (resEvento.tpEvento == Constants.VO.TipoDeEventoNFeVO.OperacaoNaoRealizada.Codigo)
            {
                resumo.CodigoManifestacao = Constants.VO.TipoDeManifestacaoDoDestinatarioVO.OperacaoNaoRealizada.Codigo;
            }
            else if (resEvento.tpEvento == Constants.VO.TipoDeEventoNFeVO.DesconhecimentoDaOperacao.Codigo)
            {
                resumo.CodigoManifestacao = Constants.VO.TipoDeManifestacaoDoDestinatarioVO.Desconhecimento.Codigo;
            }
            else
            {
                resumo.CodigoManifestacao = 0;
            }
            return resumo;
        }
        
    }
}

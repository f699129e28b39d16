/*
 * Builds a ResumoNFeDTO from one of four kinds of XML (resNFe, procNFe, procEventoNFe and
 * resEvento), each paired with the recipient's CNPJ/CPF and an NSU that are copied straight into
 * the result. The resNFe and procNFe methods walk an XmlDocument with FindNode lookups, while the
 * two event methods use typed deserializers. The methods share no state and can be called in any
 * order. Each one stamps TipoDeSchema with the schema it parsed, and the event methods turn the
 * event type into a manifestation code.
 */
using DataTransfer.DTO;
using MelvaRo.Services;
using MelvaRo.Types.DFe.resEvento;
using DalroRa.Types.procEventoNFe;
using Infra.TypeExtension;
using System.Linq;
using System.Xml;

namespace MelvaRo.Conector
{
    /// <summary>
    /// Holds no fields, so one instance can serve any number of calls.
    /// </summary>
    public class ResumoNFeFactory
    {
        public ResumoNFeDTO CriaResumoUsandoSchemaResNFe(string xmlString, string cnpjCpfDestinatario, string nsu)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // LoadXml throws on malformed XML, and nothing here catches it, so the exception
            // reaches the caller.
            xmlDoc.LoadXml(xmlString);
            XmlElement root = xmlDoc.DocumentElement;

            // Only CNPJ, CPF and IE are read with ?., so only they may be absent and become null;
            // a null from any other lookup throws. Dates must match "yyyy-MM-ddTHH:mm:ss", and
            // .Value throws if ToDateTime returns no value. Valor divides the parsed vNF by 100,
            // so a parsed 12345 becomes 123.45.
            var resumo = new ResumoNFeDTO()
            {
                ChaveDeAcesso = root.FindNode("chNFe").InnerText,
                CnpjCpfDestinatario = cnpjCpfDestinatario,
                Cnpj = root.FindNode("CNPJ")?.InnerText,
                Cpf = root.FindNode("CPF")?.InnerText,
                DataDeEmissao = root.FindNode("dhEmi").InnerText.ToDateTime("yyyy-MM-ddTHH:mm:ss").Value,
                DataDoRecebimento = root.FindNode("dhRecbto").InnerText.ToDateTime("yyyy-MM-ddTHH:mm:ss").Value,
                DigestValue = root.FindNode("digVal").InnerText,
                InscricaoEstadual = root.FindNode("IE")?.InnerText,
                Nsu = nsu,
                NumeroDoProtocolo = root.FindNode("nProt").InnerText,
                RazaoSocial = root.FindNode("xNome").InnerText,
                SituacaoNFe = root.FindNode("cSitNFe").InnerText.ToInt(),
                TipoDeOperacao = root.FindNode("tpNF").InnerText.ToInt(),
                TipoDeSchema = "resNFe",
                Valor = root.FindNode("vNF").InnerText.ToDecimal() / 100,
            };

            return resumo;
        }

        public ResumoNFeDTO CriaResumoUsandoSchemaProcNFe(string xmlString, string cnpjCpfDestinatario, string nsu)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlString);
            XmlElement root = xmlDoc.DocumentElement;

            // Each path is resolved step by step before the DTO is built, and every step is
            // dereferenced directly, so a null at any level throws here.
            var totais = root.FindNode("NFe").FindNode("infNFe").FindNode("total").FindNode("icmsTot");
            var identificacao = root.FindNode("NFe").FindNode("infNFe").FindNode("ide");
            var protocolo = root.FindNode("protNFe").FindNode("infProt");
            var emitente = root.FindNode("NFe").FindNode("infNFe").FindNode("emit");

            // Unlike the resNFe path, the situation comes from the protocol's cStat through
            // SituacaoCompativelComCStat. When no situation matches, ?.Codigo yields null and ??
            // turns it into 0.
            return new ResumoNFeDTO()
            {
                ChaveDeAcesso = protocolo.FindNode("chNFe").InnerText,
                CnpjCpfDestinatario = cnpjCpfDestinatario,
                Cnpj = emitente.FindNode("CNPJ")?.InnerText,
                Cpf = emitente.FindNode("CPF")?.InnerText,
                DataDeEmissao = identificacao.FindNode("dhEmi").InnerText.ToDateTime("yyyy-MM-ddTHH:mm:ss").Value,
                DataDoRecebimento = protocolo.FindNode("dhRecbto").InnerText.ToDateTime("yyyy-MM-ddTHH:mm:ss").Value,
                DigestValue = protocolo.FindNode("digVal").InnerText,
                InscricaoEstadual = emitente.FindNode("IE")?.InnerText,
                Nsu = nsu,
                NumeroDoProtocolo = protocolo.FindNode("nProt").InnerText,
                RazaoSocial = emitente.FindNode("xNome").InnerText,
                SituacaoNFe = Constants.VO.SituacaoNFeVO.SituacaoCompativelComCStat(protocolo.FindNode("cStat").InnerText)?.Codigo ?? 0,
                TipoDeOperacao = identificacao.FindNode("tpNF").InnerText.ToInt(),
                TipoDeSchema = "procNFe",
                Valor = totais.FindNode("vNF").InnerText.ToDecimal() / 100,
            };
        }

        public ResumoNFeDTO CriaResumoUsandoSchemaProcEventoNFe(string xmlString, string cnpjCpfDestinatario, string nsu)
        {
            // Every field below is read through retEvento.infEvento, so a deserialized object
            // without those parts fails on first access.
            TProcEvento procEvento = ProcEventoNFeDeserializer.Deserialize(xmlString);
            // This is the only method that stores the raw XML in ArquivoXml. Emission date,
            // CNPJ/CPF, name and value are never set, so they keep their default values.
            // SituacaoNFe becomes Cancelada only for the cancellation event type and is 0 for
            // every other type.
            ResumoNFeDTO resumo = new ResumoNFeDTO()
            {
                ArquivoXml = xmlString,
                ChaveDeAcesso = procEvento.retEvento.infEvento.chNFe,
                CnpjCpfDestinatario = cnpjCpfDestinatario,
                DataDoRecebimento = procEvento.retEvento.infEvento.dhRegEvento.ToDateTime("yyyy-MM-ddTHH:mm:ss").Value,
                Nsu = nsu,
                NumeroDoProtocolo = procEvento.retEvento.infEvento.nProt,
                SituacaoNFe = procEvento.retEvento.infEvento.tpEvento == Constants.VO.TipoDeEventoNFeVO.Cancelamento.Codigo ? Constants.VO.SituacaoNFeVO.Cancelada.Codigo : 0,
                TipoDeEvento = procEvento.retEvento.infEvento.tpEvento,
                TipoDeSchema = "procEventoNFe",
            };

            // Four event types map to their manifestation codes. Any other type, cancellation
            // included, falls through to 0, so CodigoManifestacao is always assigned.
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

        public ResumoNFeDTO CriaResumoUsandoSchemaResEvento(string xmlString, string cnpjCpfDestinatario, string nsu)
        {
            resEvento resEvento = ResEventoDeserializer.Deserialize(xmlString);

            // Event types missing from TipoDeEventoNFeVO.Tipos() yield null rather than a summary,
            // so callers must check for null.
            if (!Constants.VO.TipoDeEventoNFeVO.Tipos().Any(e => e.Codigo == resEvento.tpEvento))
            {
                return null;
            }

            // The choice element fills at most one of Cnpj or Cpf, depending on ItemElementName.
            // The event time dhEvento goes into DataDeEmissao. RazaoSocial joins the type code and
            // the description, so tpEvento "A" with xEvento "B" gives "A - B".
            var resumo = new ResumoNFeDTO()
            {
                ChaveDeAcesso = resEvento.chNFe,
                CnpjCpfDestinatario = cnpjCpfDestinatario,
                Cnpj = resEvento.ItemElementName == ItemChoiceType.CNPJ ? resEvento.Item : null,
                Cpf = resEvento.ItemElementName == ItemChoiceType.CPF ? resEvento.Item : null,
                DataDeEmissao = resEvento.dhEvento.ToDateTime("yyyy-MM-ddTHH:mm:ss").Value,
                DataDoRecebimento = resEvento.dhRecbto.ToDateTime("yyyy-MM-ddTHH:mm:ss").Value,
                Nsu = nsu,
                NumeroDoProtocolo = resEvento.nProt,
                RazaoSocial = $"{resEvento.tpEvento} - {resEvento.xEvento}",
                SituacaoNFe = resEvento.tpEvento == Constants.VO.TipoDeEventoNFeVO.Cancelamento.Codigo ? Constants.VO.SituacaoNFeVO.Cancelada.Codigo : 0,
                TipoDeSchema = "resEvento",
            };

            // Repeats the procEventoNFe mapping: unlisted types that pass the Tipos() check still
            // get 0.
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

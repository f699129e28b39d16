/*
 * Feeds replies and text built here straight into the parsers, builders and calculators, with no
 * connector or authorizer involved. The cases cover distribution replies whose documents are
 * gzipped and base64 encoded, event replies both bare and inside a SOAP envelope, summaries per
 * schema, the XML deserializers, the import-declaration text parser and the value-added margin.
 * The documents are concatenated strings with no whitespace, so a decompressed or stored document
 * can be compared with its source using plain string equality.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using Constants.VO;
using MelvaRo.Conector;
using MelvaRo.Services;
using Xunit;

namespace MelvaRo.Tests
{
    /// <summary>
    /// Job 15: the parsers and builders on their own, fed replies built here.
    /// </summary>
    public class LeituraDeRespostasTests
    {
        /// <summary>
        /// One key shared by every document here, so key assertions can compare against this
        /// constant.
        /// </summary>
        private const string Chave = "35261211222333000181550010000000071123456780";
        /// <summary>
        /// Inserted into each root element so that the whole document sits in the NFe namespace.
        /// </summary>
        private const string Ns = "xmlns=\"http://www.portalfiscal.inf.br/nfe\"";

        /// <summary>
        /// The issuer is identified by CNPJ, the value is 1234.56 and cSitNFe is 1.
        /// </summary>
        private const string ResNFe = "<resNFe " + Ns + " versao=\"1.01\"><chNFe>" + Chave + "</chNFe><CNPJ>11222333000181</CNPJ><xNome>EMPRESA EXEMPLO LTDA</xNome>"
            + "<IE>110042490114</IE><dhEmi>2026-12-18T10:00:00-03:00</dhEmi><tpNF>1</tpNF><vNF>1234.56</vNF><digVal>q1w2e3=</digVal>"
            + "<dhRecbto>2026-12-18T10:05:00-03:00</dhRecbto><nProt>135260000000007</nProt><cSitNFe>1</cSitNFe></resNFe>";

        /// <summary>
        /// Here the issuer is identified by CPF rather than CNPJ. That exercises the CPF branch:
        /// summaries built from it must leave Cnpj null.
        /// </summary>
        private const string NfeProc = "<nfeProc " + Ns + " versao=\"4.00\"><NFe><infNFe versao=\"4.00\" Id=\"NFe" + Chave + "\"><ide><natOp>Venda</natOp>"
            + "<serie>1</serie><nNF>7</nNF><dhEmi>2026-12-18T10:00:00-03:00</dhEmi><tpNF>1</tpNF></ide><emit><CPF>12345678909</CPF><xNome>PRODUTOR RURAL</xNome>"
            + "<IE>110042490114</IE></emit><dest><CNPJ>44555666000199</CNPJ><IE>0620012340011</IE></dest><total><ICMSTot><vNF>1234.56</vNF></ICMSTot></total>"
            + "</infNFe></NFe><protNFe versao=\"4.00\"><infProt><chNFe>" + Chave + "</chNFe><dhRecbto>2026-12-18T10:05:00-03:00</dhRecbto>"
            + "<nProt>135260000000007</nProt><digVal>q1w2e3=</digVal><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe></nfeProc>";

        /// <summary>
        /// The event type is the only thing that varies. The authorizer's part always carries cStat
        /// 135 and the same protocol.
        /// </summary>
        private static string ProcEvento(string tipo)
        {
            return "<procEventoNFe " + Ns + " versao=\"1.00\"><evento versao=\"1.00\"><infEvento><chNFe>" + Chave + "</chNFe></infEvento></evento>"
                + "<retEvento versao=\"1.00\"><infEvento><cStat>135</cStat><chNFe>" + Chave + "</chNFe><tpEvento>" + tipo + "</tpEvento>"
                + "<dhRegEvento>2026-12-18T11:00:00-03:00</dhRegEvento><nProt>135260000000009</nProt></infEvento></retEvento></procEventoNFe>";
        }

        /// <summary>
        /// xEvento is always "Cancelamento" whatever the type, so the description checked later
        /// comes from this text and not from the type code.
        /// </summary>
        private static string ResEvento(string tipo)
        {
            return "<resEvento " + Ns + " versao=\"1.01\"><cOrgao>35</cOrgao><CNPJ>11222333000181</CNPJ><chNFe>" + Chave + "</chNFe>"
                + "<dhEvento>2026-12-18T11:00:00-03:00</dhEvento><tpEvento>" + tipo + "</tpEvento><nSeqEvento>1</nSeqEvento><xEvento>Cancelamento</xEvento>"
                + "<dhRecbto>2026-12-18T11:00:05-03:00</dhRecbto><nProt>135260000000009</nProt></resEvento>";
        }

        /// <summary>
        /// Produces docZip content: UTF-8 bytes, gzipped, then base64 encoded.
        /// </summary>
        private static string Compacta(string documento)
        {
            var compactado = new MemoryStream();
            // The GZipStream must be disposed before ToArray so that its final block and trailer
            // are written. Disposing it also closes the MemoryStream, whose ToArray still works
            // once closed.
            using (var gzip = new GZipStream(compactado, CompressionMode.Compress))
            {
                var bytes = Encoding.UTF8.GetBytes(documento);
                gzip.Write(bytes, 0, bytes.Length);
            }

            return Convert.ToBase64String(compactado.ToArray());
        }

        /// <summary>
        /// Wraps an optional batch in a distribution reply whose ultNSU is always 2 and maxNSU
        /// always 5. Only the status, the reason and the batch change.
        /// </summary>
        private static string RetDistDFeInt(string cStat, string xMotivo, string lote)
        {
            return "<retDistDFeInt " + Ns + " versao=\"1.01\"><tpAmb>2</tpAmb><verAplic>1.0</verAplic><cStat>" + cStat + "</cStat><xMotivo>" + xMotivo + "</xMotivo>"
                + "<dhResp>2026-12-18T12:00:00-03:00</dhResp><ultNSU>000000000000002</ultNSU><maxNSU>000000000000005</maxNSU>" + lote + "</retDistDFeInt>";
        }

        [Fact]
        public void RetDistDFeInt_LeEDescompactaOsDocumentosDoLote()
        {
            // Two documents with NSUs 1 and 2, each compressed with Compacta.
            var retorno = new RetDistDFeInt(RetDistDFeInt("138", "Documento(s) localizado(s)", "<loteDistDFeInt>"
                + "<docZip NSU=\"000000000000001\" schema=\"resNFe_v1.01.xsd\">" + Compacta(ResNFe) + "</docZip>"
                + "<docZip NSU=\"000000000000002\" schema=\"resEvento_v1.01.xsd\">" + Compacta(ResEvento("110111")) + "</docZip></loteDistDFeInt>"));

            Assert.Equal(138, retorno.CStat);
            // The clock time of dhResp is kept and its offset dropped: 12:00 at -03:00 reads as
            // 12:00.
            Assert.Equal(new DateTime(2026, 12, 18, 12, 0, 0), retorno.DhResp);
            // The padded NSUs are read as numbers, 2 and 5, while the NSU attributes on the
            // documents stay padded strings.
            Assert.Equal(2, retorno.UltNsu);
            Assert.Equal(5, retorno.MaxNsu);
            Assert.Equal(new[] { "000000000000001", "000000000000002" }, retorno.Lote.DocsZip.Select(d => d.Nsu));
            // Decompression must return exactly the original text.
            Assert.Equal(ResNFe, retorno.Lote.DocsZip[0].Documento);
            Assert.Equal("resEvento_v1.01.xsd", retorno.Lote.DocsZip[1].Schema);
        }

        [Fact]
        public void RetDistDFeInt_SemDocumentosOuRejeitadoLancaExcecao()
        {
            // Both "nothing found" and a rejection throw a plain Exception, whose message is cStat
            // and xMotivo joined by " - ".
            var nenhum = Assert.Throws<Exception>(() => new RetDistDFeInt(RetDistDFeInt("137", "Nenhum documento localizado", "")));
            var rejeicao = Assert.Throws<Exception>(() => new RetDistDFeInt(RetDistDFeInt("589", "Rejeição: Número do NSU informado superior ao maior NSU da base", "")));

            Assert.Equal("137 - Nenhum documento localizado", nenhum.Message);
            Assert.StartsWith("589 - Rejeição", rejeicao.Message);
        }

        [Fact]
        public void RetEnvEvento_LeOResultadoSozinhoOuDentroDoEnvelopeSoap()
        {
            // A processed batch (128) holding an event rejected with 573, the duplicate-event
            // rejection.
            const string retEnvEvento = "<retEnvEvento " + Ns + " versao=\"1.00\"><idLote>1</idLote><tpAmb>2</tpAmb><verAplic>1.0</verAplic><cOrgao>91</cOrgao>"
                + "<cStat>128</cStat><xMotivo>Lote de Evento Processado</xMotivo><retEvento versao=\"1.00\"><infEvento><tpAmb>2</tpAmb><cOrgao>91</cOrgao>"
                + "<cStat>573</cStat><xMotivo>Rejeição: Duplicidade de Evento</xMotivo><chNFe>" + Chave + "</chNFe><tpEvento>210210</tpEvento>"
                + "<nSeqEvento>1</nSeqEvento><dhRegEvento>2026-12-18T11:00:00-03:00</dhRegEvento></infEvento></retEvento></retEnvEvento>";
            const string wsdl = "xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4\"";

            // The same reply is given first inside the bare result element and then inside a SOAP
            // 1.2 envelope. The parser must find retEnvEvento in both.
            var resultado = new RetEnvEvento("<nfeRecepcaoEventoNFResult " + wsdl + ">" + retEnvEvento + "</nfeRecepcaoEventoNFResult>");
            var envelope = new RetEnvEvento("<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Header/><soap:Body>"
                + "<nfeRecepcaoEventoNFResult " + wsdl + ">" + retEnvEvento + "</nfeRecepcaoEventoNFResult></soap:Body></soap:Envelope>");

            foreach (var retorno in new[] { resultado, envelope })
            {
                Assert.Equal(128, retorno.CStat);
                Assert.Equal(91, retorno.COrgao);
                Assert.Equal("210210", retorno.Evento.InfEvento.TpEvento);
                Assert.Equal(new DateTime(2026, 12, 18, 11, 0, 0), retorno.Evento.InfEvento.DhRegEvento);
                Assert.True(retorno.Evento.InfEvento.IsRejeicaoPorDuplicidade);
            }
        }

        [Fact]
        public void ResumoNFeBuilder_ResumeCadaSchema()
        {
            var builder = new ResumoNFeBuilder();

            // Each builder call takes the document text, the recipient CNPJ and the document's
            // NSU.
            var resNFe = builder.CriaResumoUsandoSchemaResNFe(ResNFe, "44555666000199", "1");
            Assert.Equal(Chave, resNFe.ChaveDeAcesso);
            Assert.Equal("11222333000181", resNFe.Cnpj);
            Assert.Null(resNFe.Cpf);
            Assert.Equal(1234.56M, resNFe.Valor);
            // The receipt time keeps its clock time and drops the offset, as dhResp does above.
            Assert.Equal(new DateTime(2026, 12, 18, 10, 5, 0), resNFe.DataDoRecebimento);

            // The emitter's CPF fills Cpf and leaves Cnpj null. cStat 100 maps to Autorizada, and
            // the whole nfeProc is kept as ArquivoXml.
            var procNFe = builder.CriaResumoUsandoSchemaProcNFe(NfeProc, "44555666000199", "2");
            Assert.Equal(1234.56M, procNFe.Valor);
            Assert.Equal("12345678909", procNFe.Cpf);
            Assert.Null(procNFe.Cnpj);
            Assert.Equal(SituacaoNFeVO.Autorizada.Codigo, procNFe.SituacaoNFe);
            Assert.Equal("q1w2e3=", procNFe.DigestValue);
            Assert.Equal(NfeProc, procNFe.ArquivoXml);

            // A cancellation event sets the note's situation and leaves the manifestation code at
            // 0. A ciência event does the opposite.
            var cancelamento = builder.CriaResumoUsandoSchemaProcEventoNFe(ProcEvento("110111"), "44555666000199", "3");
            Assert.Equal(SituacaoNFeVO.Cancelada.Codigo, cancelamento.SituacaoNFe);
            Assert.Equal(0, cancelamento.CodigoManifestacao);
            var ciencia = builder.CriaResumoUsandoSchemaProcEventoNFe(ProcEvento("210210"), "44555666000199", "4");
            Assert.Equal(TipoDeManifestacaoDoDestinatarioVO.Ciencia.Codigo, ciencia.CodigoManifestacao);
            Assert.Equal(0, ciencia.SituacaoNFe);

            // A known event type puts the type code and the event's xEvento into RazaoSocial.
            Assert.Equal("110111 - Cancelamento", builder.CriaResumoUsandoSchemaResEvento(ResEvento("110111"), "44555666000199", "5").RazaoSocial);
            // An unrecognized event type gives null instead of throwing.
            Assert.Null(builder.CriaResumoUsandoSchemaResEvento(ResEvento("999999"), "44555666000199", "6"));
        }

        [Fact]
        public void ResumoNFeFactory_ResumeResNFeEProcNFe()
        {
            // The factory is checked on resNFe and procNFe only, including the state registration
            // number and the protocol number taken from protNFe.
            var factory = new ResumoNFeFactory();

            var resNFe = factory.CriaResumoUsandoSchemaResNFe(ResNFe, "44555666000199", "1");
            var procNFe = factory.CriaResumoUsandoSchemaProcNFe(NfeProc, "44555666000199", "2");

            Assert.Equal(1234.56M, resNFe.Valor);
            Assert.Equal("110042490114", resNFe.InscricaoEstadual);
            Assert.Equal(Chave, procNFe.ChaveDeAcesso);
            Assert.Equal("12345678909", procNFe.Cpf);
            Assert.Equal(1234.56M, procNFe.Valor);
            Assert.Equal(SituacaoNFeVO.Autorizada.Codigo, procNFe.SituacaoNFe);
            Assert.Equal("135260000000007", procNFe.NumeroDoProtocolo);
        }

        [Fact]
        public void Deserializadores_LeemONFeOLoteEONfeProc()
        {
            // Cuts the NFe element out of the nfeProc (from "<NFe>" up to "<protNFe") and adds the
            // namespace, which it otherwise inherited from the nfeProc root.
            var nfe = NfeProc.Substring(NfeProc.IndexOf("<NFe>"), NfeProc.IndexOf("<protNFe") - NfeProc.IndexOf("<NFe>")).Replace("<NFe>", "<NFe " + Ns + ">");

            Assert.Equal("NFe" + Chave, NFeDeserializer.Deserialize(nfe).infNFe.Id);
            // A batch holding the same note twice. NFe[1] is the second copy.
            Assert.Equal("7", EnviNFeDeserializer.Deserialize("<enviNFe " + Ns + " versao=\"4.00\"><idLote>3</idLote>" + nfe + nfe + "</enviNFe>").NFe[1].infNFe.ide.nNF);
            Assert.Equal("135260000000007", NFeProcDeserializer.Deserialize(NfeProc).protNFe.infProt.nProt);
            // An unclosed root must surface as an XmlException or a subtype of it.
            Assert.ThrowsAny<XmlException>(() => RetEnviNFeDeserializer.Deserialize("<retEnviNFe>"));
        }

        [Fact]
        public void DeclaracaoDeImportacaoDeserializer_LeDeclaracoesComAdicoesEImposto()
        {
            // Lines starting with "#" open a declaration (#DI), an addition (#ADI) or the import
            // tax (#II), matched without regard to case. Each name=value line sets a field on the
            // section opened last. Values stay strings, so "12.50" is kept as written.
            var declaracoes = new DeclaracaoDeImportacaoDeserializer().DesserializaDeclaracoes(new[]
            {
                "#DI", "nDI=2612345678", "dDI=2026-12-01", "UFDesemb=SP", "#ADI", "nAdicao=1", "nSeqAdic=1", "cFabricante=FAB01", "#ADI", "nAdicao=2", "#II", "vBC=100.00", "vII=12.50",
                "#di", "nDI=2698765432", "#adi", "nAdicao=1", "#ii", "vII=3.00"
            });

            Assert.Equal(new[] { "2612345678", "2698765432" }, declaracoes.Select(d => d.nDI));
            Assert.Equal(new[] { "1", "2" }, declaracoes[0].Adicoes.Select(a => a.nAdicao));
            Assert.Equal("FAB01", declaracoes[0].Adicoes[0].cFabricante);
            Assert.Equal("12.50", declaracoes[0].Imposto.vII);
            // The second declaration, written in lower case, has one addition and its own tax, so
            // each #DI begins empty sections.
            Assert.Single(declaracoes[1].Adicoes);
            Assert.Equal("3.00", declaracoes[1].Imposto.vII);

            // A field of an addition before any #ADI, or a field before any #DI, throws, and the
            // message ends by naming the missing tag.
            var semAdicao = Assert.Throws<Exception>(() => new DeclaracaoDeImportacaoDeserializer().DesserializaDeclaracoes(new[] { "#DI", "nDI=1", "nAdicao=1" }));
            var semDI = Assert.Throws<Exception>(() => new DeclaracaoDeImportacaoDeserializer().DesserializaDeclaracoes(new[] { "nDI=1", "#DI" }));
            Assert.EndsWith("Falta a tag #adi", semAdicao.Message);
            Assert.EndsWith("Falta a tag #DI", semDI.Message);
        }

        [Fact]
        public void IcmsService_CalculaAMargemDeValorAgregado()
        {
            // Two IcmsService types expose the same calculation, and both must meet the same
            // expectations.
            Func<decimal, decimal, decimal>[] calculos =
            {
                new IcmsService().CalculaPercentualDeMargemDeValorAgregado,
                new Services.IcmsService().CalculaPercentualDeMargemDeValorAgregado
            };

            foreach (var calcula in calculos)
            {
                // (140 − 100) / 100 × 100 = 40.00. With a base of 0, an ST base of 50 gives 100,
                // and 0 with 0 gives 0, so the division is never reached.
                Assert.Equal(40.00M, calcula(100, 140));
                Assert.Equal(100, calcula(0, 50));
                Assert.Equal(0, calcula(0, 0));
            }
        }
    }
}

/*
 * Covers the recipient side of distribution: notes are authorized as the issuer, then a connector
 * started as the client company queries distribution from NSU 0, pages through many documents, and
 * fetches a single note by key. Each test starts in a fresh data folder, so only the documents a
 * test creates can appear in its results.
 */
using System;
using System.Linq;
using Constants.VO;
using MelvaRo.Conector;
using Xunit;

namespace MelvaRo.Tests
{
    /// <summary>
    /// Jobs 11 and 12: the recipient's view of another company's notes through the distribution
    /// service.
    /// </summary>
    public class DistribuicaoTests
    {
        /// <summary>
        /// Equals the default CNPJ of Dados.Cliente, so every note built by Dados.Nota names this
        /// company as recipient.
        /// </summary>
        private const string CnpjDoDestinatario = "44555666000199";

        public DistribuicaoTests()
        {
            Dados.NovaPastaDeDados();
        }

        /// <summary>
        /// Same registration defaults as the issuer, SP in homologation, but started with the
        /// recipient's CNPJ.
        /// </summary>
        private static NFeConector Destinatario()
        {
            var destinatario = new NFeConector();
            destinatario.InicializaComponente(Dados.Empresa(CnpjDoDestinatario), Dados.Inscricao());
            return destinatario;
        }

        [Fact]
        public void ConsultaDistribuicaoDFes_ResumeAsNotasEOsEventosDoDestinatario()
        {
            // Two notes are authorized, then the first is cancelled and the second receives the
            // recipient's ciência. That makes five documents in all for the recipient.
            var cancelada = Dados.Autoriza(Dados.Nota(1));
            var recebida = Dados.Autoriza(Dados.Nota(2));
            cancelada.Conector.CancelaNota(cancelada.Chave, cancelada.Protocolo, "Cancelamento por erro de digitação");
            var destinatario = Destinatario();
            destinatario.TransmiteManifestacaoDoDestinatario(TipoDeManifestacaoDoDestinatarioVO.Ciencia.Codigo, CnpjDoDestinatario, null, recebida.Chave);

            // The arguments are the recipient CNPJ, the state code 35 (matching SP's CodigoIbge in
            // the registration fixture) and 0, which starts from the first NSU.
            var resumos = destinatario.ConsultaDistribuicaoDFes(CnpjDoDestinatario, 35, 0);
            // Given the log folder, this must produce the same key and schema sequence and the
            // same MaxNSU as the live query.
            var dosArquivos = destinatario.TestaDistribuicaoDFes(CnpjDoDestinatario, destinatario.NFe.DiretorioLog);

            // The order is by NSU: the two note summaries, the cancellation summary, the recorded
            // ciência event, and finally the full nfeProc of the received note.
            Assert.Equal(new[] { "resNFe", "resNFe", "resEvento", "procEventoNFe", "procNFe" }, resumos.Resumos.Select(r => r.TipoDeSchema));
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, resumos.Resumos.Select(r => r.Nsu.TrimStart('0')));
            Assert.Equal(5, resumos.MaxNSU);
            // 326.40 is the net value of Dados.Nota, so the summary value comes from the note's
            // total.
            Assert.Equal(326.40M, resumos.Resumos[0].Valor);
            Assert.Equal(SituacaoNFeVO.Cancelada.Codigo, resumos.Resumos[2].SituacaoNFe);
            Assert.Equal(cancelada.Chave, resumos.Resumos[2].ChaveDeAcesso);
            Assert.Equal(TipoDeManifestacaoDoDestinatarioVO.Ciencia.Codigo, resumos.Resumos[3].CodigoManifestacao);
            // The full document must equal the nfeProc string that Autoriza built, not merely
            // match it in content.
            Assert.Equal(recebida.NfeProc, resumos.Resumos[4].ArquivoXml);
            Assert.Equal(recebida.Protocolo, resumos.Resumos[4].NumeroDoProtocolo);
            Assert.Equal(resumos.Resumos.Select(r => r.ChaveDeAcesso + r.TipoDeSchema), dosArquivos.Resumos.Select(r => r.ChaveDeAcesso + r.TipoDeSchema));
            Assert.Equal(5, dosArquivos.MaxNSU);
            // Asking again from MaxNSU finds nothing. The reply code and reason reach the caller
            // as an exception message joined by " - ".
            Assert.Equal("137 - Nenhum documento localizado", Assert.Throws<Exception>(() => destinatario.ConsultaDistribuicaoDFes(CnpjDoDestinatario, 35, resumos.MaxNSU)).Message);
        }

        [Fact]
        public void ConsultaDistribuicaoDFes_PercorreMaisDeUmaPagina()
        {
            var autorizada = Dados.Autoriza();
            // Fifty correction letters with sequence numbers 1 to 50 on one note. Together with
            // the note itself, that is enough documents to need more than one page of results.
            for (var sequencia = 1; sequencia <= 50; sequencia++)
            {
                autorizada.Conector.EnviaCartaDeCorrecao(autorizada.Chave, "Correção número " + sequencia + " do endereço", "35", sequencia);
            }

            var resumos = Destinatario().ConsultaDistribuicaoDFes(CnpjDoDestinatario, 35, 0);

            // 51 is the note plus the 50 letters. Every page must be gathered, and MaxNSU tracks
            // the last one.
            Assert.Equal(51, resumos.Resumos.Count);
            Assert.Equal(51, resumos.MaxNSU);
            // Event summaries put the event type and its description in RazaoSocial.
            Assert.Equal("110110 - Carta de Correcao", resumos.Resumos.Last().RazaoSocial);
        }

        [Fact]
        public void ConsultaDistribuicaoNFePelaChave_DevolveONfeProc()
        {
            var autorizada = Dados.Autoriza();

            // The arguments are the state code, the recipient CNPJ and the access key. A single
            // procNFe document is expected back whose text is the authorized nfeProc.
            var retorno = Destinatario().ConsultaDistribuicaoNFePelaChave("35", CnpjDoDestinatario, autorizada.Chave);

            Assert.Equal(138, retorno.CStat);
            Assert.Equal("procNFe_v4.00.xsd", retorno.Lote.DocsZip.Single().Schema);
            Assert.Equal(autorizada.NfeProc, retorno.Lote.DocsZip[0].Documento);
        }
    }
}

/*
 * Runs each fiscal event against a note authorized earlier in the same test: cancellation,
 * correction letter, voiding of a number range and the recipient's manifestation. Each test checks
 * both an accepted case and a rejected one. Rejections come back as results carrying a code and a
 * reason, with no protocol, instead of exceptions. The constructor gives every test its own data
 * folder, so the authorizer starts each test with only the notes that test issues.
 */
using System;
using System.Xml.Linq;
using Constants.VO;
using DataTransfer.DTO;
using MelvaRo.Conector;
using Xunit;

namespace MelvaRo.Tests
{
    /// <summary>
    /// Jobs 7 to 10: cancelling, correction letters, voiding numbers and the recipient's
    /// manifestation, each on a note the authorizer knows.
    /// </summary>
    public class EventosTests
    {
        /// <summary>
        /// A key the test authorizer never issued, used to provoke rejections.
        /// </summary>
        private const string ChaveDesconhecida = "35261211222333000181550010000099991000099990";

        public EventosTests()
        {
            Dados.NovaPastaDeDados();
        }

        [Fact]
        public void CancelaNota_CancelaComOProtocoloDaAutorizacao()
        {
            var autorizada = Dados.Autoriza();

            // The wrong protocol is tried first. Because a rejected request registers nothing, the
            // real cancellation right after it must still succeed.
            var protocoloErrado = autorizada.Conector.CancelaNota(autorizada.Chave, "135269999999999", "Cancelamento por erro de digitação");
            var cancelamento = autorizada.Conector.CancelaNota(autorizada.Chave, autorizada.Protocolo, "Cancelamento por erro de digitação");

            // The batch carries 128 while the event inside carries 135. The protocol number is 135
            // followed by twelve digits, fifteen characters in all.
            Assert.Equal("128", cancelamento.cStat);
            Assert.Equal("135", cancelamento.retEvento[0].infEvento.cStat);
            Assert.Equal(autorizada.Chave, cancelamento.retEvento[0].infEvento.chNFe);
            Assert.Matches("^135[0-9]{12}$", cancelamento.retEvento[0].infEvento.nProt);
            // The rejection keeps cStat and a reason starting with "Rejeição", and leaves nProt
            // null.
            Assert.Equal("222", protocoloErrado.retEvento[0].infEvento.cStat);
            Assert.StartsWith("Rejeição", protocoloErrado.retEvento[0].infEvento.xMotivo);
            Assert.Null(protocoloErrado.retEvento[0].infEvento.nProt);
        }

        [Fact]
        public void EnviaCartaDeCorrecao_RegistraACorrecaoEDevolveAsRejeicoes()
        {
            var autorizada = Dados.Autoriza();

            var carta = autorizada.Conector.EnviaCartaDeCorrecao(autorizada.Chave, "Correção do número do endereço do destinatário", "35", 1);

            Assert.Equal("135", carta.CodigoSituacao);
            Assert.Matches("^135[0-9]{12}$", carta.NumeroProtocolo);
            // A four-letter correction text is rejected with 225. Sequence 2 is used so that the
            // sequence is not what the authorizer objects to.
            var curta = autorizada.Conector.EnviaCartaDeCorrecao(autorizada.Chave, "erro", "35", 2);
            // An unknown key is rejected with 217, again with no protocol number.
            var desconhecida = autorizada.Conector.EnviaCartaDeCorrecao(ChaveDesconhecida, "Correção do número do endereço do destinatário", "35", 1);

            Assert.Equal("225", curta.CodigoSituacao);
            Assert.Null(curta.NumeroProtocolo);
            Assert.StartsWith("Rejeição", curta.Motivo);
            Assert.Equal("217", desconhecida.CodigoSituacao);
            Assert.Null(desconhecida.NumeroProtocolo);
            Assert.StartsWith("Rejeição", desconhecida.Motivo);
        }

        [Fact]
        public void TransmiteInutilizacaoDeNotas_InutilizaFaixaLivreERecusaFaixaUsada()
        {
            var autorizada = Dados.Autoriza();
            // The CNPJ is given with punctuation, while the Id checked below holds only digits.
            InutilizacaoDeNFesDTO faixa(int inicio, int fim) => new InutilizacaoDeNFesDTO
            {
                Data = new DateTime(2026, 12, 18), CnpjCpf = "11.222.333/0001-81", ModeloNFe = "55", SerieNFe = "1",
                NumeroInicialNFe = inicio, NumeroFinalNFe = fim, Justificativa = "Numeração pulada por falha do sistema"
            };

            // Only note 1 has been issued, so the range 10 to 15 is free and the range 1 to 3
            // overlaps a used number, which gives 241 and no XML.
            var livre = autorizada.Conector.TransmiteInutilizacaoDeNotas(faixa(10, 15));
            var usada = autorizada.Conector.TransmiteInutilizacaoDeNotas(faixa(1, 3));

            Assert.Equal("102", livre.CodigoSituacao);
            var procInutNFe = XElement.Parse(livre.ArquivoXml);
            Assert.Equal("procInutNFe", procInutNFe.Name.LocalName);
            // The Id joins "ID", state 35, year 26, the issuer's CNPJ digits, model 55, series
            // 001, and start 10 and end 15 padded to nine digits each.
            Assert.Equal("ID35261122233300018155001000000010000000015", procInutNFe.Element(Dados.Nfe + "inutNFe").Element(Dados.Nfe + "infInut").Attribute("Id").Value);
            Assert.Equal("241", usada.CodigoSituacao);
            Assert.StartsWith("Rejeição", usada.Motivo);
            Assert.Null(usada.ArquivoXml);
        }

        [Fact]
        public void TransmiteManifestacaoDoDestinatario_RegistraACienciaDoDestinatario()
        {
            var autorizada = Dados.Autoriza();
            var destinatario = new NFeConector();
            // The manifestation is sent by a connector started as the recipient company, not by
            // the issuer's.
            destinatario.InicializaComponente(Dados.Empresa("44555666000199"), Dados.Inscricao());

            var ciencia = destinatario.TransmiteManifestacaoDoDestinatario(TipoDeManifestacaoDoDestinatarioVO.Ciencia.Codigo, "44555666000199", null, autorizada.Chave);
            var desconhecida = destinatario.TransmiteManifestacaoDoDestinatario(TipoDeManifestacaoDoDestinatarioVO.Ciencia.Codigo, "44555666000199", null, ChaveDesconhecida);

            // This reply model exposes CStat as an int, while CancelaNota's reply uses strings.
            // The event type 210210 is the ciência code sent above.
            Assert.Equal(128, ciencia.CStat);
            Assert.Equal(135, ciencia.Evento.InfEvento.CStat);
            Assert.Equal("210210", ciencia.Evento.InfEvento.TpEvento);
            Assert.False(ciencia.Evento.InfEvento.IsRejeicao);
            Assert.True(desconhecida.Evento.InfEvento.IsRejeicao);
        }
    }
}

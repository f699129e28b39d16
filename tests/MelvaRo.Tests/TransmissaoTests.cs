/*
 * Tests signing and sending the loaded invoice, asynchronously with a later receipt query or
 * synchronously, and then fetching the authorized XML back. Assertions tie the results together:
 * the status codes, the signature's Reference URI against the invoice key, and the protocol's
 * digVal against the DigestValue of the signature in the batch sent. Other tests check a duplicate
 * send, an unknown receipt and a missing certificate file.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace MelvaRo.Tests
{
    /// <summary>
    /// Jobs 4 to 6: signing and transmitting, consulting the receipt and the recipient's XML.
    /// </summary>
    public class TransmissaoTests
    {
        /// <summary>
        /// XML Signature namespace, used to find the Signature element inside the NFe of the sent
        /// batch.
        /// </summary>
        private static readonly XNamespace Ds = "http://www.w3.org/2000/09/xmldsig#";

        public TransmissaoTests()
        {
            Dados.NovaPastaDeDados();
        }

        [Fact]
        public void TransmissaoAssincrona_DaUmReciboQueAutorizaANota()
        {
            var conector = Dados.NotaCarregada();
            var chave = Dados.NotaDoLote(conector).Element(Dados.Nfe + "infNFe").Attribute("Id").Value.Substring(3);

            // The asynchronous send returns only a receipt number, and ConsultaRecibo with that
            // number then gives the authorization.
            var envio = conector.TransmiteNFeModoAssincrono();
            var loteEnviado = XElement.Parse(conector.RecuperaXmlEnvio());
            var recibo = conector.ConsultaRecibo(envio.infRec.nRec);

            Assert.Equal("103", envio.cStat);
            // The receipt must be 15 digits: "35" followed by 13 more.
            Assert.Matches("^35[0-9]{13}$", envio.infRec.nRec);
            var assinatura = loteEnviado.Element(Dados.Nfe + "NFe").Element(Ds + "Signature");
            Assert.Equal("#NFe" + chave, assinatura.Descendants(Ds + "Reference").Single().Attribute("URI").Value);
            Assert.Equal("104", recibo.cStat);
            Assert.Equal(chave, recibo.protNFe.Single().infProt.chNFe);
            Assert.Equal("100", recibo.protNFe[0].infProt.cStat);
            Assert.Matches("^135[0-9]{12}$", recibo.protNFe[0].infProt.nProt);
            // The digVal in the protocol must match the digest in the signature that was sent,
            // linking the authorization to that exact signed XML.
            Assert.Equal(assinatura.Descendants(Ds + "DigestValue").Single().Value, recibo.protNFe[0].infProt.digVal);
        }

        [Fact]
        public void TransmissaoSincrona_DevolveOProtocolo()
        {
            var conector = Dados.NotaCarregada();

            var retorno = conector.TransmiteNFeModoSincrono();

            Assert.Equal("104", retorno.cStat);
            Assert.Equal("100", retorno.protNFe.infProt.cStat);
            // Unlike the receipt query, the synchronous reply holds a single protNFe rather than a
            // list.
            Assert.Equal(Dados.NotaDoLote(conector).Element(Dados.Nfe + "infNFe").Attribute("Id").Value, "NFe" + retorno.protNFe.infProt.chNFe);
        }

        [Fact]
        public void GeraXmlEnvioDestinatario_ConsultaXmlDevolveOMesmoNfeProc()
        {
            var autorizada = Dados.Autoriza();

            var nfeProc = XElement.Parse(autorizada.NfeProc);
            var consultado = XElement.Parse(autorizada.Conector.ConsultaXml(autorizada.Chave));

            Assert.Equal(autorizada.Protocolo, nfeProc.Element(Dados.Nfe + "protNFe").Descendants(Dados.Nfe + "nProt").Single().Value);
            Assert.NotNull(nfeProc.Element(Dados.Nfe + "NFe").Element(Ds + "Signature"));
            // Querying by key must give back an nfeProc deep-equal to the one returned at
            // authorization.
            Assert.True(XNode.DeepEquals(nfeProc, consultado));
        }

        [Fact]
        public void Transmissao_RejeitaANotaJaAutorizadaEOReciboDesconhecido()
        {
            var conector = Dados.NotaCarregada();
            conector.TransmiteNFeModoSincrono();

            // The same invoice is sent a second time, and the reply's status must be 204 with a
            // reason that mentions duplication.
            var segundoEnvio = conector.TransmiteNFeModoSincrono();
            // The number fits the 15-digit receipt format but was never issued, so the reply is a
            // rejection with no protNFe.
            var reciboDesconhecido = conector.ConsultaRecibo("359999999999999");

            Assert.Equal("204", segundoEnvio.protNFe.infProt.cStat);
            Assert.Contains("Duplicidade", segundoEnvio.protNFe.infProt.xMotivo);
            Assert.StartsWith("Rejeição", reciboDesconhecido.xMotivo);
            Assert.Null(reciboDesconhecido.protNFe);
        }

        [Fact]
        public void Transmissao_FalhaSemOArquivoDoCertificado()
        {
            var empresa = Dados.Empresa();
            empresa.NomeCertificadoNFe = Dados.Certificado + ".inexistente";
            var conector = Dados.NotaCarregada(empresa);

            Assert.ThrowsAny<Exception>(() => conector.TransmiteNFeModoAssincrono());
            // After the failed send no outgoing XML is kept, so RecuperaXmlEnvio returns null.
            Assert.Null(conector.RecuperaXmlEnvio());
        }
    }
}

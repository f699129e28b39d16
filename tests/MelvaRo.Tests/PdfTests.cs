/*
 * Checks the PDFs the connector writes for an authorized invoice, for an unsent preview, for a
 * batch of invoices and for a correction letter. Each test opens the written file with iTextSharp
 * and searches the raw content stream of each page for expected text, or checks whether the first
 * page holds an image. A fresh data folder is prepared before each test, since xUnit builds a new
 * instance of the class for every test method.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;
using Xunit;

namespace MelvaRo.Tests
{
    /// <summary>
    /// Jobs 13 and 14: DANFE and CC-e PDFs.
    /// </summary>
    public class PdfTests
    {
        public PdfTests()
        {
            Dados.NovaPastaDeDados();
        }

        /// <summary>
        /// Returns one string per page, pages 1 to NumberOfPages, from the page's content stream.
        /// ISO-8859-1 turns each byte into one character, so literal text drawn on the page can be
        /// found with Contains.
        /// </summary>
        private static string[] Paginas(string arquivo)
        {
            var leitor = new PdfReader(arquivo);
            return Enumerable.Range(1, leitor.NumberOfPages).Select(p => Encoding.GetEncoding("ISO-8859-1").GetString(leitor.GetPageContent(p))).ToArray();
        }

        /// <summary>
        /// Only page 1 is inspected, and an image counts as present when its Resources dictionary
        /// has an XObject entry.
        /// </summary>
        private static bool TemImagem(string arquivo)
        {
            var recursos = new PdfReader(arquivo).GetPageN(1).GetAsDict(PdfName.Resources);
            return recursos.GetAsDict(PdfName.Xobject) != null;
        }

        /// <summary>
        /// A blank 40 by 20 PNG is enough, since the tests only check that a logo is embedded, not
        /// what it shows.
        /// </summary>
        private static byte[] Logotipo()
        {
            using (var imagem = new Bitmap(40, 20))
            using (var png = new MemoryStream())
            {
                imagem.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        [Fact]
        public void GeraDanfeEmPdf_FazUmaPaginaComOsDadosDaNota()
        {
            var autorizada = Dados.Autoriza();

            var semLogotipo = autorizada.Conector.GeraDanfeEmPdf(autorizada.NfeProc);
            var comLogotipo = autorizada.Conector.GeraDanfeEmPdf(autorizada.NfeProc, Logotipo());
            // This overload takes a file name and a null logo, and the returned path must end with
            // that name plus ".pdf".
            var nomeado = autorizada.Conector.GeraDanfeEmPdf(autorizada.NfeProc, "danfe-" + autorizada.Chave, null);

            var pagina = Paginas(semLogotipo).Single();
            Assert.Contains(autorizada.Chave, pagina);
            Assert.Contains(autorizada.Protocolo, pagina);
            Assert.Contains("SEM VALOR FISCAL", pagina);
            // The amount is expected on the page with a dot as the decimal separator.
            Assert.Contains("326.40", pagina);
            Assert.False(TemImagem(semLogotipo));
            Assert.True(TemImagem(comLogotipo));
            Assert.EndsWith("danfe-" + autorizada.Chave + ".pdf", nomeado);
            Assert.Contains(autorizada.Chave, Paginas(nomeado).Single());
        }

        [Fact]
        public void GeraDanfePreviewEmPdf_MostraANotaCarregada()
        {
            var conector = Dados.NotaCarregada();
            // The Id attribute is "NFe" followed by the key, so Substring(3) leaves the bare key.
            var chave = Dados.NotaDoLote(conector).Element(Dados.Nfe + "infNFe").Attribute("Id").Value.Substring(3);

            var pagina = Paginas(conector.GeraDanfePreviewEmPdf(null)).Single();

            Assert.Contains(chave, pagina);
            // The preview is made from the loaded, unsent invoice, so no protocol section may be
            // printed.
            Assert.DoesNotContain("Protocolo", pagina);
        }

        [Fact]
        public void GeraDanfeEmPdfEmLote_JuntaAsNotasNaOrdemDada()
        {
            // Invoices are authorized in the order 3, 1, 2, so a batch that sorted them would fail
            // the page-by-page check below.
            var notas = new[] { 3, 1, 2 }.Select(n => Dados.Autoriza(Dados.Nota(n))).ToList();

            // The trailing blank entry must be skipped, because exactly three pages are expected
            // for three invoices.
            var lote = notas[0].Conector.GeraDanfeEmPdfEmLote(notas.Select(n => n.NfeProc).Concat(new[] { " " }));
            var umaNota = notas[0].Conector.GeraDanfeEmPdfEmLote(new[] { notas[1].NfeProc }, Logotipo());

            var paginas = Paginas(lote);
            Assert.Equal(3, paginas.Length);
            // Zip pairs page i with invoice i, so each page must carry the key of the invoice at
            // the same position.
            Assert.All(paginas.Zip(notas, (pagina, nota) => (pagina, nota.Chave)), p => Assert.Contains(p.Chave, p.pagina));
            // A batch of one invoice is named without the "-lote" suffix.
            Assert.DoesNotContain("-lote", umaNota);
            Assert.Contains(notas[1].Chave, Paginas(umaNota).Single());
            Assert.Throws<ArgumentException>(() => notas[0].Conector.GeraDanfeEmPdfEmLote(new string[0]));
        }

        [Fact]
        public void GeraCceEmPdf_MostraACorrecao()
        {
            var conector = new MelvaRo.Conector.NFeConector();
            // The connector is only initialized and has no loaded invoice, so the PDF is built
            // from the event XML passed in alone.
            conector.InicializaComponente(Dados.Empresa(), Dados.Inscricao());
            const string procEventoNFe = "<procEventoNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\"><evento versao=\"1.00\"><infEvento>"
                + "<chNFe>35261211222333000181550010000000071123456780</chNFe><dhEvento>2026-12-18T11:00:00-03:00</dhEvento><tpEvento>110110</tpEvento>"
                + "<nSeqEvento>2</nSeqEvento><detEvento versao=\"1.00\"><descEvento>Carta de Correcao</descEvento><xCorrecao>Numero do endereco: 1500</xCorrecao>"
                + "</detEvento></infEvento></evento><retEvento versao=\"1.00\"><infEvento><cStat>135</cStat><nProt>135260000000042</nProt>"
                + "<dhRegEvento>2026-12-18T11:00:05-03:00</dhRegEvento></infEvento></retEvento></procEventoNFe>";

            var pagina = Paginas(conector.GeraCceEmPdf(procEventoNFe)).Single();

            Assert.Contains("35261211222333000181550010000000071123456780", pagina);
            Assert.Contains("Numero do endereco: 1500", pagina);
            Assert.Contains("135260000000042", pagina);
        }
    }
}

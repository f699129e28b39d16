/*
 * Checks that starting the connector unpacks its support files into the current data folder and
 * copies the issuer's and registration's settings onto the NFe component. It also checks that
 * contingency picks a service by the registration's state, that the CSRT follows the environment,
 * and that the certificate list names a certificate placed in the user's store. The constructor
 * gives every test a fresh data folder. That means each file-existence check proves the files were
 * unpacked by that test's own start, not left behind by another test.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using MelvaRo.Conector;
using NFeX;
using Presentation.Infra.Context;
using Xunit;

namespace MelvaRo.Tests
{
    /// <summary>
    /// Jobs 1 and 2: configuring the component, with its support files, and listing certificates.
    /// </summary>
    public class ConfiguracaoTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs once per test and points
        /// Context.AppDataFolder at a folder nothing has written to yet.
        /// </summary>
        public ConfiguracaoTests()
        {
            Dados.NovaPastaDeDados();
        }

        [Fact]
        public void InicializaComponente_DesempacotaOsArquivosEConfiguraOComponente()
        {
            var conector = new NFeConector();
            conector.InicializaComponente(Dados.Empresa(), Dados.Inscricao());

            Assert.True(File.Exists(Path.Combine(Context.CaminhoArquivosNFe, "nfeServidoresProd.ini")));
            Assert.True(Directory.Exists(Path.Combine(Context.CaminhoArquivosNFe, "Esquemas")));
            Assert.True(File.Exists(Path.Combine(Context.CaminhoArquivosNFe, "Templates", "Conversor", "NFeDataSets.xml")));
            // Both fixtures default to SP, homologation and normal mode, which must map to these
            // enum values. The certificate is file based and named by the issuer's
            // NomeCertificadoNFe.
            Assert.Equal("SP", conector.NFe.UF);
            Assert.Equal("11222333000181", conector.NFe.CNPJ);
            Assert.Equal(Ambiente.akHomologacao, conector.NFe.Ambiente);
            Assert.Equal(ModoOperacaoNFe.moNormal, conector.NFe.ModoOperacao);
            Assert.Equal(TipoCertificado.ckFile, conector.NFe.TipoCertificado);
            Assert.Equal(Dados.Certificado, conector.NFe.NomeCertificado);
            // The expected paths are built from backslash literals rather than Path.Combine, so
            // they must match the connector's strings character for character.
            Assert.Equal(Context.CaminhoArquivosNFe + "\\Log\\", conector.NFe.DiretorioLog);
            Assert.Equal(Context.CaminhoArquivosNFe + "\\Templates\\Conversor\\NFeDataSets.xml", conector.NFeDataSet.DicionarioXML);

            // A later start finds the files in place.
            new NFeConector().InicializaComponente(Dados.Empresa(), Dados.Inscricao());
        }

        [Fact]
        public void InicializaComponente_ForaDoModoNormalUsaAContingenciaDoEstado()
        {
            // Builds a contingency registration for the given state with its entry time set
            // earlier in the day than the note's emission.
            DataTransfer.DTO.InscricaoEstadualDTO emContingencia(string uf)
            {
                var inscricao = Dados.Inscricao(modo: "Contingência", uf: uf);
                inscricao.DataEHoraContingencia = new System.DateTime(2026, 12, 18, 9, 0, 0);
                return inscricao;
            }

            var emSaoPaulo = Dados.NotaCarregada(inscricao: emContingencia("SP"));
            var noParana = Dados.NotaCarregada(inscricao: emContingencia("PR"));
            // Started in contingency but with no entry time. Starting succeeds, and the error only
            // surfaces when a note is loaded, as the assertion at the end shows.
            var semDataDeContingencia = new NFeConector();
            semDataDeContingencia.InicializaComponente(Dados.Empresa(), Dados.Inscricao(modo: "Contingência"));

            // SP must map to moSVCAN with tpEmis 6 and PR to moSVCRS with tpEmis 7. Each tpEmis is
            // read from the last note in the generated batch.
            Assert.Equal(ModoOperacaoNFe.moSVCAN, emSaoPaulo.NFe.ModoOperacao);
            Assert.Equal("6", Dados.NotaDoLote(emSaoPaulo).Descendants(Dados.Nfe + "tpEmis").Single().Value);
            // dhCont is the entry time written to the second, followed by the connector's
            // UtcOffset, so the expected text follows that property rather than a fixed zone.
            Assert.Equal("2026-12-18T09:00:00" + emSaoPaulo.UtcOffset, Dados.NotaDoLote(emSaoPaulo).Descendants(Dados.Nfe + "dhCont").Single().Value);
            Assert.Equal(ModoOperacaoNFe.moSVCRS, noParana.NFe.ModoOperacao);
            Assert.Equal("7", Dados.NotaDoLote(noParana).Descendants(Dados.Nfe + "tpEmis").Single().Value);
            // The carrier and accountant arguments are null here. The call must throw a plain
            // Exception carrying the message checked next.
            var erro = Assert.Throws<System.Exception>(() => semDataDeContingencia.CarregaNota(Dados.Nota(), Dados.Empresa(), Dados.Inscricao(modo: "Contingência"), Dados.Cliente(), null, null));
            Assert.Equal("Data e hora da entrada em contingência não informada!", erro.Message);
        }

        [Fact]
        public void InicializaComponente_UsaOCsrtDoAmbiente()
        {
            var inscricao = Dados.Inscricao();
            // Both environments get a CSRT with distinct ids. The default registration is
            // homologation, so only the id 1 entry may be used.
            inscricao.Endereco.Municipio.UnidadeDaFederacao.CsrtHomologacao = new DataTransfer.DTO.InscricaoEstadualDTO.CsrtDTO { Id = 1, Codigo = "CSRT-HOMOLOGACAO" };
            inscricao.Endereco.Municipio.UnidadeDaFederacao.CsrtProducao = new DataTransfer.DTO.InscricaoEstadualDTO.CsrtDTO { Id = 2, Codigo = "CSRT-PRODUCAO" };

            var conector = Dados.NotaCarregada(inscricao: inscricao);

            Assert.Equal("CSRT-HOMOLOGACAO", conector.NFe.CSRT);
            Assert.Equal("1", conector.NFe.IdCSRT);
            // The idCSRT in the note's XML equals IdCSRT, so the chosen CSRT must reach the
            // generated batch and not just the component.
            Assert.Equal("1", Dados.NotaDoLote(conector).Descendants(Dados.Nfe + "idCSRT").Single().Value);
        }

        [Fact]
        public void InicializaComponente_AsFormasCurtasDesempacotamEConfiguram()
        {
            var daEmpresa = new NFeConector();
            // With only the issuer, the component must end in production with the issuer's SP as
            // its state.
            daEmpresa.InicializaComponente(Dados.Empresa());
            var daInscricao = new NFeConector();
            // With only a registration set to production in PR, the component must still be in
            // production and point at the unpacked production server list.
            daInscricao.InicializaComponente(Dados.Inscricao(ambiente: "Produção", uf: "PR"));

            // The homologation server list must be unpacked too, alongside the production one
            // checked in the first test.
            Assert.True(File.Exists(Path.Combine(Context.CaminhoArquivosNFe, "nfeServidoresHom.ini")));
            Assert.Equal(Ambiente.akProducao, daEmpresa.NFe.Ambiente);
            Assert.Equal("SP", daEmpresa.NFe.UF);
            Assert.Equal(Ambiente.akProducao, daInscricao.NFe.Ambiente);
            Assert.Equal(Context.CaminhoArquivosNFe + "\\nfeServidoresProd.ini", daInscricao.NFe.ArquivoServidoresProd);
        }

        [Fact]
        public void ListaCertificados_NomeiaOsCertificadosDoUsuario()
        {
            // The test PFX is opened with an empty password and added to the current user's
            // personal store, which the listing must read.
            var certificado = new X509Certificate2(Dados.Certificado, "");
            var repositorio = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            repositorio.Open(OpenFlags.ReadWrite);
            repositorio.Add(certificado);
            try
            {
                // Each entry reads as the certificate subject, a colon, and the CNPJ digits.
                Assert.Contains("CN=EMPRESA EXEMPLO LTDA:11222333000181", new NFeConector().ListaCertificados());
            }
            finally
            {
                // Removing the certificate in finally leaves the user's store as it was even when
                // the assertion fails.
                repositorio.Remove(certificado);
                repositorio.Close();
            }
        }
    }
}

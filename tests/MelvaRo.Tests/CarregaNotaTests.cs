/*
 * Exercises the step that turns a note DTO into the lot XML. Each test builds a note with
 * Dados.Nota, changes fields, side files or cache parameters, loads it through
 * Dados.NotaCarregada, extracts it with Dados.NotaDoLote and reads values back through the Valor
 * path helper. The assertions compare exact formatted strings, so decimal places, padding and
 * numbering are part of what is checked. Two tests touch shared state (files in
 * Context.AppDataFolder and the system parameter cache), and the last test expects loading to
 * throw on missing data.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DataTransfer.DTO;
using Facilities.Caches;
using Presentation.Infra.Context;
using Xunit;

namespace MelvaRo.Tests
{
    /// <summary>
    /// Job 3: loading a note into the data set, field by field.
    /// </summary>
    public class CarregaNotaTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this call to Dados.NovaPastaDeDados runs
        /// before every test.
        /// </summary>
        public CarregaNotaTests()
        {
            Dados.NovaPastaDeDados();
        }

        private static string Valor(XElement pai, string caminho)
        {
            // Walks a slash-separated path from pai, taking the first child with that name in the
            // Dados.Nfe namespace at each step. If any step is missing, the next Element call runs
            // on null and throws NullReferenceException instead of returning an empty value.
            return caminho.Split('/').Aggregate(pai, (elemento, nome) => elemento.Element(Dados.Nfe + nome)).Value;
        }

        [Fact]
        public void CarregaNota_DaANotaUmaChaveComDigitoVerificador()
        {
            var nota = Dados.NotaDoLote(Dados.NotaCarregada(nota: Dados.Nota(4321)));

            var infNFe = nota.Element(Dados.Nfe + "infNFe");
            var chave = infNFe.Attribute("Id").Value.Substring(3);
            var cNF = Valor(infNFe, "ide/cNF");
            Assert.Matches("^NFe[0-9]{44}$", infNFe.Attribute("Id").Value);
            // The first 43 digits are the fixed parts from the test data, then note number 4321
            // padded to nine digits, then "1", then the generated cNF.
            Assert.Equal("352612" + "11222333000181" + "55" + "001" + "000004321" + "1" + cNF, chave.Substring(0, 43));
            // Reversing makes the rightmost of the 43 digits get weight 2. Weights then cycle 2
            // through 9 and restart at 2 on the ninth digit from the right.
            var soma = chave.Take(43).Reverse().Select((digito, i) => (digito - '0') * (i % 8 + 2)).Sum();
            // A remainder of 0 or 1 gives digit 0. Any other remainder r gives 11 - r; for
            // example, remainder 7 gives 4.
            var digitoVerificador = soma % 11 < 2 ? 0 : 11 - soma % 11;
            Assert.Equal(digitoVerificador.ToString(), chave.Substring(43));
            Assert.Equal(chave.Substring(43), Valor(infNFe, "ide/cDV"));
        }

        [Fact]
        public void CarregaNota_PoeCadaCampoNoSeuLugarDoLeiaute()
        {
            var nota = Dados.Nota();
            nota.DadosAgropecuarios = new NotaFiscalDeSaidaDTO.DadosAgropecuariosDTO
            {
                IsGuiaDeTransito = true, GuiaDeTransito = new NotaFiscalDeSaidaDTO.GuiaDeTransitoDTO { Tipo = "PTV", UFDeEmissao = "SP", Numero = "123" }
            };

            // The contabilista CPF passed here is expected to come back under autXML.
            var infNFe = Dados.NotaDoLote(Dados.NotaCarregada(nota: nota, contabilista: "12345678909")).Element(Dados.Nfe + "infNFe");
            var itens = infNFe.Elements(Dados.Nfe + "det").ToList();

            Assert.Equal("12345678909", Valor(infNFe, "autXML/CPF"));
            // The guide type is given as "PTV" in the DTO, but the XML is expected to carry the
            // code "5".
            Assert.Equal("5", Valor(infNFe, "agropecuario/guiaTransito/tpGuia"));
            // With the default inscription the recipient name is replaced by this fixed text. The
            // Simples Nacional test, which uses "Produção", gets the real client name.
            Assert.Equal("NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL", Valor(infNFe, "dest/xNome"));
            Assert.Equal("2", Valor(infNFe, "ide/idDest"));
            Assert.Equal("9", Valor(infNFe, "dest/indIEDest"));
            Assert.Equal(new[] { "1", "2" }, itens.Select(i => i.Attribute("nItem").Value));
            Assert.Equal("12.00", Valor(itens[0], "imposto/ICMS/ICMS00/vICMS"));
            Assert.Equal("40.00", Valor(itens[1], "imposto/ICMS/ICMS10/pMVAST"));
            Assert.Equal("26.40", Valor(itens[1], "imposto/ICMS/ICMS10/vICMSST"));
            Assert.Equal("3.30", Valor(itens[1], "imposto/PIS/PISAliq/vPIS"));
            Assert.Equal("12.00", Valor(itens[1], "imposto/ICMSUFDest/vICMSUFDest"));

            var totais = infNFe.Element(Dados.Nfe + "total").Element(Dados.Nfe + "ICMSTot");
            Assert.Equal("300.00", Valor(totais, "vProd"));
            Assert.Equal("36.00", Valor(totais, "vICMS"));
            Assert.Equal("280.00", Valor(totais, "vBCST"));
            Assert.Equal("26.40", Valor(totais, "vST"));
            Assert.Equal("18.00", Valor(totais, "vICMSUFDest"));
            // vNF is vProd plus ST: 300.00 + 26.40 = 326.40.
            Assert.Equal("326.40", Valor(totais, "vNF"));

            Assert.Equal("TRANSPORTES RAPIDOS LTDA", Valor(infNFe, "transp/transporta/xNome"));
            Assert.Equal("ABC1234", Valor(infNFe, "transp/veicTransp/placa"));
            Assert.Equal("10.500", Valor(infNFe, "transp/vol/pesoL"));
            Assert.Equal("326.40", Valor(infNFe, "cobr/fat/vLiq"));
            // Installments are numbered with three-digit zero padding, in order.
            Assert.Equal(new[] { "001", "002" }, infNFe.Descendants(Dados.Nfe + "nDup").Select(n => n.Value));
            Assert.Equal("14", Valor(infNFe, "pag/detPag/tPag"));
        }

        [Fact]
        public void CarregaNota_ReduzABaseSobreOTotalEGuardaAAliquotaDoPisPorUnidade()
        {
            var nota = Dados.Nota();
            nota.Itens[0].CstIcms = "70";
            nota.Itens[0].ValorBcIcms = 80;
            nota.Itens[0].ModalidadeBcIcmsSt = Constants.VO.ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo;
            nota.Itens[0].CstPis = "03";
            nota.Itens[0].ValorPis = 0.25M;
            nota.Itens[1].CstIcms = "60";
            nota.Itens[1].ValorBcIcms = 160;

            var itens = Dados.NotaDoLote(Dados.NotaCarregada(nota: nota)).Element(Dados.Nfe + "infNFe").Elements(Dados.Nfe + "det").ToList();

            // A base of 80 on a 100.00 item is a 20.00 percent reduction. The same holds below for
            // the second item: 160 on 200.00.
            Assert.Equal("20.00", Valor(itens[0], "imposto/ICMS/ICMS70/pRedBC"));
            Assert.Equal("20.00", Valor(itens[1], "imposto/ICMS/ICMS60/pRedBCEfet"));
            // The expected 0.125 is half of the 0.25 set as ValorPis, so the value is stored per
            // unit for a two-unit item.
            Assert.Equal("0.125", Valor(itens[0], "imposto/PIS/PISQtde/vAliqProd"));
        }

        [Fact]
        public void CarregaNota_SimplesNacionalUsaOGrupoDoCsosn()
        {
            var nota = Dados.Nota();
            nota.Itens.ForEach(i => i.Csosn = "102");

            // Regime 1 switches ICMS to the CSOSN groups. The production environment keeps the
            // real recipient name.
            var infNFe = Dados.NotaDoLote(Dados.NotaCarregada(Dados.Empresa(regime: 1), Dados.Inscricao(ambiente: "Produção"), nota)).Element(Dados.Nfe + "infNFe");

            // Each of the two items gets its own ICMSSN102 group.
            Assert.Equal(2, infNFe.Descendants(Dados.Nfe + "ICMSSN102").Count());
            Assert.Equal("102", infNFe.Descendants(Dados.Nfe + "CSOSN").First().Value);
            Assert.Empty(infNFe.Descendants(Dados.Nfe + "ICMSUFDest"));
            Assert.Equal("CLIENTE DESTINO LTDA", Valor(infNFe, "dest/xNome"));
        }

        [Fact]
        public void CarregaNota_AcrescentaOsGruposDosArquivosOpcionais()
        {
            // File.WriteAllLines throws if the folder does not exist, so the folder is created
            // first.
            Directory.CreateDirectory(Context.AppDataFolder);
            File.WriteAllLines(Context.AppDataFolder + "DeclaracaoDeImportacao.txt", new[]
            {
                "#DI", "nDI=2612345678", "UFDesemb=SP", "#ADI", "nAdicao=1", "cFabricante=FAB01", "#II", "vBC=100.00", "vII=12.50",
                "#DI", "nDI=2698765432", "#ADI", "nAdicao=1", "#II", "vII=3.00"
            });
            File.WriteAllLines(Context.AppDataFolder + "NFProdutorReferenciada.txt", new[] { "cUF=35", "AAMM=2611", "CPF=12345678909", "IE=ISENTO", "mod=04", "serie=1", "nNF=55" });
            // The export file has a single set of values, and every item is expected to receive
            // it.
            File.WriteAllLines(Context.AppDataFolder + "DetExport.txt", new[] { "nDraw=20260000001", "nRE=123456789012", "chNFe=35261211222333000181550010000000991000000990", "qExport=2" });

            var infNFe = Dados.NotaDoLote(Dados.NotaCarregada()).Element(Dados.Nfe + "infNFe");
            var itens = infNFe.Elements(Dados.Nfe + "det").ToList();

            Assert.Equal("2612345678", Valor(itens[0], "prod/DI/nDI"));
            Assert.Equal("FAB01", Valor(itens[0], "prod/DI/adi/cFabricante"));
            Assert.Equal("2698765432", Valor(itens[1], "prod/DI/nDI"));
            Assert.Equal("12.50", Valor(itens[0], "imposto/II/vII"));
            // The II total is the sum over both blocks: 12.50 + 3.00 = 15.50.
            Assert.Equal("15.50", Valor(infNFe, "total/ICMSTot/vII"));
            // vNF stays at 300.00, so II is not expected to be added to the note total.
            Assert.Equal("300.00", Valor(infNFe, "total/ICMSTot/vNF"));
            Assert.Equal("12345678909", Valor(infNFe, "ide/NFref/refNFP/CPF"));
            Assert.Equal("55", Valor(infNFe, "ide/NFref/refNFP/nNF"));
            Assert.All(itens, i => Assert.Equal("123456789012", Valor(i, "prod/detExport/exportInd/nRE")));
        }

        [Fact]
        public void CarregaNota_GruposDoIbsCbsDependemDoParametro()
        {
            // The helper gives a tax whose value equals its rate, which keeps the expected numbers
            // easy to read.
            NotaFiscalDeSaidaDTO.TributoDTO tributo(decimal aliquota) => new NotaFiscalDeSaidaDTO.TributoDTO { Aliquota = aliquota, ValorTributo = aliquota };
            var nota = Dados.Nota();
            nota.IsPossuiIbsCbs = true;
            nota.IBSCBSTot = new NotaFiscalDeSaidaDTO.IBSCBSTotDTO
            {
                VBCIBSCBS = 300, GIBS = new NotaFiscalDeSaidaDTO.GIBSDTO { GIBSUF = new NotaFiscalDeSaidaDTO.GIBSUFDTO { VIBSUF = 0.30M }, GIBSMun = new NotaFiscalDeSaidaDTO.GIBSMunDTO(), VIBS = 0.30M },
                GCBS = new NotaFiscalDeSaidaDTO.GCBSDTO { VCBS = 2.70M }
            };
            foreach (var item in nota.Itens)
            {
                item.IbsCbsIs = new NotaFiscalDeSaidaDTO.IbsCbsIsDTO
                {
                    Is = new NotaFiscalDeSaidaDTO.IsDTO
                    {
                        SituacaoTributaria = new SituacaoTributariaDTO { Cst = "000" }, ClasseTributaria = new ClasseTributariaDTO { Codigo = "000001" },
                        ValorBcIs = item.ValorTotal, AliquotaIs = 1, AliquotaIsEspecifica = 0, UTribIs = "UN", QuantidadeTributavelIs = 2, ValorIs = item.ValorTotal / 100
                    },
                    IbsCbs = new NotaFiscalDeSaidaDTO.IbsCbsDTO
                    {
                        SituacaoTributaria = new SituacaoTributariaDTO { Cst = "000", IsIbsCbs = true }, ClasseTributaria = new ClasseTributariaDTO { Codigo = "000001" },
                        IbsCbsRegimeGeral = new NotaFiscalDeSaidaDTO.IbsCbsRegimeGeralDTO { ValorBcIbsCbs = item.ValorTotal, IbsDaUF = tributo(0.1M), IbsDoMunicipio = tributo(0), ValorIbs = 0.1M, Cbs = tributo(0.9M) }
                    }
                };
            }

            // Loads the note before the parameter is set. The last two asserts check that this
            // copy has no IBS/CBS groups even though the DTO is filled.
            var semParametro = Dados.NotaDoLote(Dados.NotaCarregada(nota: nota));
            // The parameter cache is shared across tests, so the finally block must undo this
            // change.
            Cache.ParametroDeSistemaCache.Parametros["IBS_CBS_HABILITADO_NFE"] = "true";
            try
            {
                var infNFe = Dados.NotaDoLote(Dados.NotaCarregada(nota: nota)).Element(Dados.Nfe + "infNFe");
                var item = infNFe.Element(Dados.Nfe + "det");

                Assert.Equal("100.00", Valor(item, "imposto/IBSCBS/gIBSCBS/vBC"));
                // The rate 0.9 is expected with four decimal places, unlike the two used for
                // values.
                Assert.Equal("0.9000", Valor(item, "imposto/IBSCBS/gIBSCBS/gCBS/pCBS"));
                // vIS is 1 percent of the first item: 100 / 100 = 1.00.
                Assert.Equal("1.00", Valor(item, "imposto/IS/vIS"));
                Assert.Equal("300.00", Valor(infNFe, "total/IBSCBSTot/vBCIBSCBS"));
                Assert.Equal("2.70", Valor(infNFe, "total/IBSCBSTot/gCBS/vCBS"));
                Assert.Empty(semParametro.Descendants(Dados.Nfe + "IBSCBS"));
                Assert.Empty(semParametro.Descendants(Dados.Nfe + "IBSCBSTot"));
            }
            finally
            {
                // Clear removes every cached parameter, not only the one set above.
                Cache.ParametroDeSistemaCache.Parametros.Clear();
            }
        }

        [Fact]
        public void CarregaNota_RecusaNotaSemFinalidadeOuItemSemNcm()
        {
            var semFinalidade = Dados.Nota();
            semFinalidade.Finalidade = null;
            var semNcm = Dados.Nota();
            semNcm.Itens[0].ItemDeEstoque.CodigoNcm = null;

            // Assert.Throws<Exception> passes only when the thrown type is exactly Exception, not
            // a subclass. The message must also match word for word.
            Assert.Equal("Finalidade não informada!", Assert.Throws<Exception>(() => Dados.NotaCarregada(nota: semFinalidade)).Message);
            // Items are counted from 1 in the message, so Itens[0] is reported as "Item 1".
            Assert.Equal("Item 1 - Produto 1 sem código NCM!", Assert.Throws<Exception>(() => Dados.NotaCarregada(nota: semNcm)).Message);
        }
    }
}

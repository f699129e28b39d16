/*
 * Builds the inputs the host hands the connector: an issuer, a state registration, a client, a
 * carrier and a two-item note. It also offers helpers that drive a connector through loading,
 * asynchronous transmission, receipt consultation and nfeProc building, and that read back the
 * last note of the batch. Every fixture method returns a new object, so a test may change what it
 * gets without affecting others. Parallel test runs are disabled for the assembly because
 * NovaPastaDeDados writes the static Context.AppDataFolder, which all tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;
using DalroRa.Types.NFe.RetconsReciNFe;
using DataTransfer.DTO;
using MelvaRo.Conector;
using Presentation.Infra.Context;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvaRo.Tests
{
    /// <summary>
    /// What the host application hands the connector: an issuer, its clients and a two-item note,
    /// each test in a data folder of its own.
    /// </summary>
    public static class Dados
    {
        /// <summary>
        /// Elements of notes and replies live in this namespace, so Descendants and Element lookups
        /// must use it or they find nothing.
        /// </summary>
        public static readonly XNamespace Nfe = "http://www.portalfiscal.inf.br/nfe";

        /// <summary>
        /// The PFX is expected beside the test binaries. Both the issuer's NomeCertificadoNFe and
        /// the certificate-store test point at it.
        /// </summary>
        public static string Certificado => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificado-teste.pfx");

        public static void NovaPastaDeDados()
        {
            // A random name under the temp folder, in "N" format (32 hex digits without hyphens),
            // ending with a directory separator. Folders are never reused between runs, and
            // nothing here deletes them.
            Context.AppDataFolder = Path.Combine(Path.GetTempPath(), "melvaro-testes", Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The CNPJ parameter lets the recipient side start a connector as the client company.
        /// Regime defaults to 3.
        /// </summary>
        public static EmpresaDTO Empresa(string cnpj = "11222333000181", int regime = 3)
        {
            return new EmpresaDTO
            {
                CnpjApenasNumeros = cnpj, CodigoRegimeTributario = regime, IsJuridica = true, Nome = "Exemplo", RazaoSocial = "EMPRESA EXEMPLO LTDA",
                Telefone = "(11) 3333-4444", NomeCertificadoNFe = Certificado, EnderecoDaSede = new EmpresaDTO.EnderecoDaSedeDTO { SiglaDoEstado = "SP" }
            };
        }

        /// <summary>
        /// Any uf other than "SP" gets the Curitiba municipality and state code 41, even if the uf
        /// itself is a different state. Only SP and PR are modelled.
        /// </summary>
        public static InscricaoEstadualDTO Inscricao(string ambiente = "Homologação", string modo = "Normal", string uf = "SP")
        {
            return new InscricaoEstadualDTO
            {
                AmbienteNFe = ambiente, ModoNFe = modo,
                Endereco = new InscricaoEstadualDTO.EnderecoDTO
                {
                    Logradouro = "Rua das Flores", Numero = "100", Bairro = "Centro", Cep = "01001-000",
                    Municipio = new InscricaoEstadualDTO.MunicipioDTO
                    {
                        CodigoIbge = uf == "SP" ? "3550308" : "4106902", Nome = uf == "SP" ? "São Paulo" : "Curitiba",
                        UnidadeDaFederacao = new InscricaoEstadualDTO.UnidadeDaFederacaoDTO { Sigla = uf, CodigoIbge = uf == "SP" ? "35" : "41" }
                    }
                }
            };
        }

        /// <summary>
        /// A company in Minas Gerais that is no ICMS contributor.
        /// </summary>
        public static ClienteFornecedorDTO Cliente(string cnpj = "44555666000199")
        {
            // The client has no state registration number and is marked as a non-contributor,
            // which the note's interstate items rely on.
            return new ClienteFornecedorDTO
            {
                Nome = "CLIENTE DESTINO LTDA", Juridica = true, Cnpj = cnpj, IsNaoContribuinteInscricaoEstadual = true,
                Logradouro = "Avenida Afonso Pena", Numero = "1500", Bairro = "Funcionários", Cep = "30130-005", IdMunicipio = 3106200,
                Municipio = new ClienteFornecedorDTO.MunicipioDTO { CodigoIBGE = "3106200", Nome = "Belo Horizonte", SiglaDoEstado = "MG" },
                Pais = new ClienteFornecedorDTO.PaisDTO { CodigoRfb = "1058", Nome = "BRASIL" }
            };
        }

        public static ClienteFornecedorDTO Transportadora()
        {
            // The carrier's municipality has a name and state but no IBGE code in its
            // MunicipioDTO; only IdMunicipio is set.
            return new ClienteFornecedorDTO
            {
                Nome = "TRANSPORTES RAPIDOS LTDA", Juridica = true, Cnpj = "77888999000155", InscricaoEstadual = "110.042.490.114",
                Logradouro = "Rua do Porto", Numero = "10", IdMunicipio = 3550308,
                Municipio = new ClienteFornecedorDTO.MunicipioDTO { Nome = "São Paulo", SiglaDoEstado = "SP" }
            };
        }

        /// <summary>
        /// Item 1 is CST 00 (100.00); item 2 is CST 10 (200.00) whose ST base of 280.00 is by
        /// value-added margin, so its pMVAST is 40.00. Both carry the destination state's ICMS.
        /// </summary>
        public static NotaFiscalDeSaidaDTO Nota(int numero = 1)
        {
            // Quantity is always 2, so the unit value is half the total. ICMS due is valor ×
            // aliquota / 100, and the destination share is valor × (18 − aliquota) / 100. For item
            // 1 (100 at 12%) that gives 12.00 and 6.00, with PIS 1.65 and COFINS 7.60.
            NotaFiscalDeSaidaDTO.ItemDTO item(int id, string cst, decimal valor, decimal aliquota) => new NotaFiscalDeSaidaDTO.ItemDTO
            {
                ItemDeEstoque = new NotaFiscalDeSaidaDTO.ItemDeEstoqueDTO { Id = id, CodigoNcm = "84713012", OrigemMercadoria = "0" },
                Especificacoes = "Produto " + id, CfopSaida = 6102, AbreviaturaDaUnidadeDeMedida = "UN", AbreviaturaDaUnidadeDeMedidaTributavel = "UN",
                Quantidade = 2, QuantidadeTributavel = 2, ValorUnitario = valor / 2, ValorUnitarioDeTributacao = valor / 2, ValorTotal = valor, ValorLiquido = valor,
                CstIcms = cst, ModalidadeBcIcms = 3, ValorBcIcms = valor, AliquotaIcms = aliquota, ValorIcmsDevido = valor * aliquota / 100,
                ValorBcIcmsUfDestino = valor, AliquotaIcmsUfDestino = 18, AliquotaIcmsInterestadual = aliquota, ValorIcmsUfDestino = valor * (18 - aliquota) / 100,
                CstPis = "01", ValorBcPis = valor, AliquotaPis = 1.65M, ValorPis = valor * 0.0165M,
                CstCofins = "01", ValorBcCofins = valor, AliquotaCofins = 7.6M, ValorCofins = valor * 0.076M
            };
            // Item 2 is 200 at 12%, giving ICMS 24.00 and a destination share of 12.00.
            var itemSt = item(2, "10", 200, 12);
            itemSt.ModalidadeBcIcmsSt = Constants.VO.ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo;
            // 280 is 200 raised by a 40% margin, which is where the pMVAST of 40.00 comes from.
            itemSt.ValorBcIcmsSt = 280;
            itemSt.AliquotaIcmsSt = 18;
            // ST is 280 × 18% = 50.40, less the item's own ICMS of 24.00, which leaves 26.40.
            itemSt.ValorIcmsSt = 26.40M;

            var emissao = new DateTime(2026, 12, 18, 10, 0, 0);
            // ValorLiquido is 100 + 200 + 26.40 ST = 326.40. The two installments of 163.20, due
            // at 30 and 60 days, add up to it exactly.
            return new NotaFiscalDeSaidaDTO
            {
                NumeroNotaFiscal = numero, SerieNotaFiscal = "1", DataDeEmissao = emissao, DataDeSaida = emissao,
                NaturezaDeOperacao = new NotaFiscalDeSaidaDTO.NaturezaDeOperacaoDTO { Descricao = "Venda de mercadoria" },
                TipoDeNotaFiscal = 1, Finalidade = Constants.VO.FinalidadeDeNFeVO.Normal.Codigo, IsConsumidorFinal = 1, NumeroDaInscricaoEstadual = "110.042.490.114",
                ValorLiquido = 326.40M, Itens = new List<NotaFiscalDeSaidaDTO.ItemDTO> { item(1, "00", 100, 12), itemSt },
                ModalidadeFrete = 0, PlacaDoVeiculo = "ABC-1234", SiglaDoEstadoDoVeiculo = "SP",
                Volumes = new List<NotaFiscalDeSaidaDTO.VolumeDTO> { new NotaFiscalDeSaidaDTO.VolumeDTO { Quantidade = 2, Especie = "CAIXA", PesoLiquido = 10.5M, PesoBruto = 11 } },
                Duplicatas = new List<NotaFiscalDeSaidaDTO.DuplicataDTO>
                {
                    new NotaFiscalDeSaidaDTO.DuplicataDTO { NumeroParcela = "1", DataVencimento = emissao.AddDays(30), Valor = 163.20M },
                    new NotaFiscalDeSaidaDTO.DuplicataDTO { NumeroParcela = "2", DataVencimento = emissao.AddDays(60), Valor = 163.20M }
                }
            };
        }

        /// <summary>
        /// A connector configured for the issuer with the note loaded.
        /// </summary>
        public static NFeConector NotaCarregada(EmpresaDTO empresa = null, InscricaoEstadualDTO inscricao = null, NotaFiscalDeSaidaDTO nota = null, ClienteFornecedorDTO cliente = null, string contabilista = null)
        {
            // A null argument means the default fixture. The same issuer and registration objects
            // go to both the start and the note load, so the two always agree.
            empresa = empresa ?? Empresa();
            inscricao = inscricao ?? Inscricao();
            var conector = new NFeConector();
            conector.InicializaComponente(empresa, inscricao);
            // Every loaded note uses the carrier fixture. The accountant stays null unless it is
            // given.
            conector.CarregaNota(nota ?? Nota(), empresa, inscricao, cliente ?? Cliente(), Transportadora(), contabilista);
            return conector;
        }

        /// <summary>
        /// Loads the note, transmits it, consults its receipt and builds its nfeProc, as the host
        /// application does.
        /// </summary>
        public static (NFeConector Conector, string Chave, string Protocolo, string NfeProc) Autoriza(NotaFiscalDeSaidaDTO nota = null, ClienteFornecedorDTO cliente = null)
        {
            var conector = NotaCarregada(nota: nota, cliente: cliente);
            // Transmission returns a receipt whose nRec is consulted right away. The test
            // authorizer is expected to answer with the protocol in that consultation.
            var recibo = conector.ConsultaRecibo(conector.TransmiteNFeModoAssincrono().infRec.nRec);
            // Only one note is sent, so the first protocol in the reply belongs to it.
            var protocolo = recibo.protNFe[0].infProt;
            var xmlDoRecibo = new StringWriter();
            // The typed reply is serialized back to XML because GeraXmlEnvioDestinatario takes the
            // receipt as text, together with the sent XML from RecuperaXmlEnvio.
            new XmlSerializer(typeof(TRetConsReciNFe)).Serialize(xmlDoRecibo, recibo);

            // The returned key and protocol number come from the receipt, and the nfeProc is what
            // later tests compare the distribution results against.
            return (conector, protocolo.chNFe, protocolo.nProt, conector.GeraXmlEnvioDestinatario(protocolo.chNFe, conector.RecuperaXmlEnvio(), xmlDoRecibo.ToString()));
        }

        /// <summary>
        /// The NFe element of the note the connector loaded last.
        /// </summary>
        public static XElement NotaDoLote(NFeConector conector)
        {
            // LoteNFe holds the batch text. Parsing it gives the batch root whose children are the
            // notes.
            var lote = XElement.Parse(conector.NFeDataSet.LoteNFe);
            // The cast assumes the last child node is an element. A trailing text or comment node
            // would throw InvalidCastException.
            return (XElement)lote.LastNode;
        }
    }
}

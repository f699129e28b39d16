/*
 * Issues one outbound note in homologation and prints each reply. It builds the issuer, its state
 * registration, a client and a two-item note in memory, then calls the connector in this order:
 * initialize, load the note, transmit asynchronously, query the receipt, build the recipient XML
 * and render the DANFE. Each reply feeds the next call. The receipt number goes to the receipt
 * query, and the first protocol's access key goes to the recipient XML, which then goes to the PDF
 * step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using DalroRa.Types.NFe.RetconsReciNFe;
using DataTransfer.DTO;
using MelvaRo.Conector;
using Presentation.Infra.Context;

namespace Exemplo
{
    /// <summary>
    /// Does the host application's part: issues one note in homologation, from loading it to its
    /// DANFE, and prints what each call gives back.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Path.Combine leaves no trailing separator, so one is appended to make the value a
            // folder prefix; a base of /app/ gives /app/dados/.
            Context.AppDataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados") + Path.DirectorySeparatorChar;

            // CodigoRegimeTributario 3 is RegimeTributarioVO.RegimeNormal, and the certificate is
            // read from next to the executable.
            var empresa = new EmpresaDTO
            {
                CnpjApenasNumeros = "11222333000181", CodigoRegimeTributario = 3, IsJuridica = true, Nome = "Exemplo", RazaoSocial = "EMPRESA EXEMPLO LTDA",
                NomeCertificadoNFe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificado-teste.pfx"),
                EnderecoDaSede = new EmpresaDTO.EnderecoDaSedeDTO { SiglaDoEstado = "SP" }
            };
            // AmbienteNFe must match exactly, accent included, for IsAmbienteNFeHomologacao to be
            // true.
            var inscricaoEstadual = new InscricaoEstadualDTO
            {
                AmbienteNFe = "Homologação", ModoNFe = "Normal",
                Endereco = new InscricaoEstadualDTO.EnderecoDTO
                {
                    Logradouro = "Rua das Flores", Numero = "100", Bairro = "Centro", Cep = "01001-000",
                    Municipio = new InscricaoEstadualDTO.MunicipioDTO
                    {
                        CodigoIbge = "3550308", Nome = "São Paulo", UnidadeDaFederacao = new InscricaoEstadualDTO.UnidadeDaFederacaoDTO { Sigla = "SP", CodigoIbge = "35" }
                    }
                }
            };
            // The city is given twice, as IdMunicipio and as Municipio.CodigoIBGE, and both carry
            // the same IBGE code.
            var cliente = new ClienteFornecedorDTO
            {
                Nome = "CLIENTE EXEMPLO LTDA", Juridica = true, Cnpj = "44555666000199", IsPossuiInscricaoEstadual = true, InscricaoEstadual = "110.042.490.114",
                Logradouro = "Avenida Paulista", Numero = "1000", Bairro = "Bela Vista", Cep = "01310-100", IdMunicipio = 3550308,
                Municipio = new ClienteFornecedorDTO.MunicipioDTO { CodigoIBGE = "3550308", Nome = "São Paulo", SiglaDoEstado = "SP" },
                Pais = new ClienteFornecedorDTO.PaisDTO { CodigoRfb = "1058", Nome = "BRASIL" }
            };
            // Codes follow the VO classes: TipoDeNotaFiscal 1 is Saida, Finalidade 1 is Normal and
            // ModalidadeFrete 9 is SemOcorrenciaDeTransporte. ValorLiquido 350 is the items' sum,
            // 10 × 15 + 5 × 40 = 150 + 200, and Volumes is an empty list rather than null.
            var nota = new NotaFiscalDeSaidaDTO
            {
                NumeroNotaFiscal = 1, SerieNotaFiscal = "1", DataDeEmissao = DateTime.Now, DataDeSaida = DateTime.Now, TipoDeNotaFiscal = 1,
                NaturezaDeOperacao = new NotaFiscalDeSaidaDTO.NaturezaDeOperacaoDTO { Descricao = "Venda de mercadoria" },
                Finalidade = 1, IsConsumidorFinal = 0, NumeroDaInscricaoEstadual = "110.042.490.114", ModalidadeFrete = 9, ValorLiquido = 350,
                Itens = new List<NotaFiscalDeSaidaDTO.ItemDTO> { Item(1, "Caneta azul", 10, 15), Item(2, "Caderno 96 folhas", 5, 40) },
                Volumes = new List<NotaFiscalDeSaidaDTO.VolumeDTO>()
            };

            var conector = new NFeConector();
            // The connector is initialized with the issuer and registration before the note is
            // loaded; the last two arguments of CarregaNota are passed as null.
            conector.InicializaComponente(empresa, inscricaoEstadual);
            conector.CarregaNota(nota, empresa, inscricaoEstadual, cliente, null, null);

            var envio = conector.TransmiteNFeModoAssincrono();
            // Both this print and the receipt query read infRec, so they rely on the reply
            // carrying a receipt number.
            Console.WriteLine($"Transmissão: {envio.cStat} - {envio.xMotivo}; recibo {envio.infRec.nRec}");

            var recibo = conector.ConsultaRecibo(envio.infRec.nRec);
            // Only the first protocol is read, since the lot holds a single note.
            var protocolo = recibo.protNFe[0].infProt;
            Console.WriteLine($"Recibo: {recibo.cStat} - {recibo.xMotivo}");
            Console.WriteLine($"NF-e {protocolo.chNFe}: {protocolo.cStat} - {protocolo.xMotivo}; protocolo {protocolo.nProt}");

            var xmlDoRecibo = new StringWriter();
            // The receipt reply is turned back into XML text because the recipient-XML step takes
            // it as a string, next to the sent XML from RecuperaXmlEnvio.
            new XmlSerializer(typeof(TRetConsReciNFe)).Serialize(xmlDoRecibo, recibo);
            var nfeProc = conector.GeraXmlEnvioDestinatario(protocolo.chNFe, conector.RecuperaXmlEnvio(), xmlDoRecibo.ToString());
            Console.WriteLine($"XML do destinatário: {nfeProc.Length} caracteres");

            // The connector joins paths with backslashes, which MONO_IOMAP reads as '/'.
            Console.WriteLine("DANFE: " + conector.GeraDanfeEmPdf(nfeProc, null).Replace('\\', '/'));
        }

        /// <summary>
        /// Builds an item whose ICMS base equals its line total, taxed at 18%. So 10 × 15 gives a
        /// base of 150 and ICMS of 27, and 5 × 40 gives 200 and 36. Both items share one NCM, CFOP
        /// 5102 and PIS/COFINS code 07.
        /// </summary>
        private static NotaFiscalDeSaidaDTO.ItemDTO Item(int codigo, string descricao, decimal quantidade, decimal valorUnitario)
        {
            var valor = quantidade * valorUnitario;
            return new NotaFiscalDeSaidaDTO.ItemDTO
            {
                ItemDeEstoque = new NotaFiscalDeSaidaDTO.ItemDeEstoqueDTO { Id = codigo, CodigoNcm = "96081000", OrigemMercadoria = "0" },
                Especificacoes = descricao, CfopSaida = 5102, AbreviaturaDaUnidadeDeMedida = "UN", AbreviaturaDaUnidadeDeMedidaTributavel = "UN",
                Quantidade = quantidade, QuantidadeTributavel = quantidade, ValorUnitario = valorUnitario, ValorUnitarioDeTributacao = valorUnitario,
                ValorTotal = valor, ValorLiquido = valor, CstIcms = "00", ModalidadeBcIcms = 3, ValorBcIcms = valor, AliquotaIcms = 18, ValorIcmsDevido = valor * 0.18M,
                CstPis = "07", CstCofins = "07"
            };
        }
    }
}

// Stand-in for the commercial NF-e COM component (NFeX.spdNFeX) and for the state tax authority's
// web services it talks to, neither of which can be had here. It keeps its settings as plain
// properties and plays the authorizer with files: what it receives and authorizes goes to a folder
// "Sefaz" beside the server list file in use, so every NFeConector on this machine sees the same
// notes, events and distribution documents. Each reply is computed from those records; each
// exchange is logged in DiretorioLog. Its DANFE and CC-e PDFs are plain pages made with iTextSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace NFeX
{
    public class spdNFeX : IspdNFeX
    {
        private static readonly XNamespace nfe = "http://www.portalfiscal.inf.br/nfe";
        private static readonly XNamespace wsdlEvento = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4";
        private static readonly XNamespace ds = "http://www.w3.org/2000/09/xmldsig#";
        private const string VersaoDoAplicativo = "SEFAZ-STANDIN-1.0";

        private static readonly Dictionary<string, int> codigosUF = new Dictionary<string, int>
        {
            { "RO", 11 }, { "AC", 12 }, { "AM", 13 }, { "RR", 14 }, { "PA", 15 }, { "AP", 16 }, { "TO", 17 },
            { "MA", 21 }, { "PI", 22 }, { "CE", 23 }, { "RN", 24 }, { "PB", 25 }, { "PE", 26 }, { "AL", 27 },
            { "SE", 28 }, { "BA", 29 }, { "MG", 31 }, { "ES", 32 }, { "RJ", 33 }, { "SP", 35 }, { "PR", 41 },
            { "SC", 42 }, { "RS", 43 }, { "MS", 50 }, { "MT", 51 }, { "GO", 52 }, { "DF", 53 }
        };

        private static readonly Dictionary<string, string> descricoesDeEvento = new Dictionary<string, string>
        {
            { "110110", "Carta de Correcao" }, { "110111", "Cancelamento" }, { "210200", "Confirmacao da Operacao" },
            { "210210", "Ciencia da Operacao" }, { "210220", "Desconhecimento da Operacao" }, { "210240", "Operacao nao Realizada" }
        };

        private string cnpjDaSoftwareHouse;
        private string chaveDaSoftwareHouse;

        public string DiretorioTemplates { get; set; }
        public string NomeCertificado { get; set; }
        public TipoCertificado TipoCertificado { get; set; }
        public Ambiente Ambiente { get; set; }
        public string ArquivoServidoresHom { get; set; }
        public string ArquivoServidoresProd { get; set; }
        public string DiretorioLog { get; set; }
        public string LogotipoEmitente { get; set; }
        public string UF { get; set; }
        public string CNPJ { get; set; }
        public string DiretorioEsquemas { get; set; }
        public bool ValidarEsquemaAntesEnvio { get; set; }
        public string FraseContingencia { get; set; }
        public string FraseHomologacao { get; set; }
        public string ModeloRetrato { get; set; }
        public string ModeloPaisagem { get; set; }
        public string VersaoManual { get; set; }
        public bool AnexarDanfePDF { get; set; }
        public int QtdeCopias { get; set; }
        public bool IgnoreInvalidCertificates { get; set; }
        public bool ImprimirVolume { get; set; }
        public bool ImprimirDuplicata { get; set; }
        public string DiretorioLogErro { get; set; }
        public string DiretorioTemporario { get; set; }
        public ModoOperacaoNFe ModoOperacao { get; set; }
        public bool AtualizarArquivoServidores { get; set; }
        public string IdCSRT { get; set; }
        public string CSRT { get; set; }
        public string UltimoLogEnvio { get; set; }
        public string DiretorioXmlDestinatario { get; set; }
        public bool DanfeSimplificado { get; set; }
        public string DiretorioDownloads { get; set; }
        public bool ConexaoSegura { get; set; }
        public string UltimoLogReciboInutilizacao { get; set; }
        public string HttpLibs { get; set; }

        public void ConfigurarSoftwareHouse(string aCNPJSH, string aKey)
        {
            cnpjDaSoftwareHouse = aCNPJSH;
            chaveDaSoftwareHouse = aKey;
        }

        public int ObterCodigoUF(string aUF)
        {
            return codigosUF.TryGetValue(aUF ?? "", out var codigo) ? codigo : 0;
        }

        /// <summary>
        /// The subject names of the certificates in the current user's personal store.
        /// </summary>
        public string ListarCertificados(string aDelimiter)
        {
            using (var repositorio = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                repositorio.Open(OpenFlags.ReadOnly);
                return string.Join(aDelimiter, repositorio.Certificates.Cast<X509Certificate2>().Select(c => c.Subject));
            }
        }

        /// <summary>
        /// Signs each infNFe (XML-DSig enveloped, C14N, RSA-SHA1) with the certificate of the PFX
        /// file named by NomeCertificado.
        /// </summary>
        public string AssinarNota(string aXML)
        {
            var certificado = new X509Certificate2(NomeCertificado, "", X509KeyStorageFlags.Exportable);
            var documento = new XmlDocument { PreserveWhitespace = true };
            documento.LoadXml(aXML);

            foreach (var infNFe in documento.GetElementsByTagName("infNFe", nfe.NamespaceName).Cast<XmlElement>().ToList())
            {
                var assinatura = new SignedXml(documento) { SigningKey = certificado.PrivateKey };
                assinatura.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
                assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                var referencia = new Reference("#" + infNFe.GetAttribute("Id")) { DigestMethod = SignedXml.XmlDsigSHA1Url };
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);
                assinatura.KeyInfo = new KeyInfo();
                assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.ComputeSignature();
                infNFe.ParentNode.AppendChild(documento.ImportNode(assinatura.GetXml(), true));
            }

            return documento.OuterXml;
        }

        /// <summary>
        /// Receives the lot and processes it at once; the result waits under the receipt number.
        /// </summary>
        public string EnviarNF(string aNumLote, string aLoteNotas, bool aCompactado)
        {
            var protocolos = recebeLote(aNumLote, aLoteNotas, false);
            var recibo = $"{ObterCodigoUF(UF):00}1{proximoNumero("recibo"):000000000000}";
            salva(Path.Combine(pasta("Recibos"), recibo + ".xml"), resposta("retConsReciNFe", "4.00", 104, "Lote processado", new XElement(nfe + "nRec", recibo), protocolos));

            return responde(resposta("retEnviNFe", "4.00", 103, "Lote recebido com sucesso", new XElement(nfe + "infRec", new XElement(nfe + "nRec", recibo), new XElement(nfe + "tMed", 1))), "rec");
        }

        public string EnviarNFSincrono(string aNumLote, string aLoteNota, bool aCompactado)
        {
            var protocolos = recebeLote(aNumLote, aLoteNota, true);
            return responde(resposta("retEnviNFe", "4.00", 104, "Lote processado", protocolos.First()), "rec");
        }

        public string ConsultarRecibo(string aNumRecibo)
        {
            var arquivo = Path.Combine(pasta("Recibos"), aNumRecibo + ".xml");
            var retorno = File.Exists(arquivo)
                ? XElement.Load(arquivo)
                : resposta("retConsReciNFe", "4.00", 106, "Rejeição: Lote não localizado", new XElement(nfe + "nRec", aNumRecibo));

            return responde(retorno, "pro-rec");
        }

        /// <summary>
        /// Joins the note of the sent lot and its protNFe of the receipt reply into an nfeProc,
        /// saved as "key-nfe.xml" in DiretorioXmlDestinatario when aSalvarComo is empty.
        /// </summary>
        public string GerarXMLEnvioDestinatario(string aIdNFe, string aLogEnvLote, string aLogConsRecibo, string aSalvarComo)
        {
            var nota = XElement.Parse(aLogEnvLote, LoadOptions.PreserveWhitespace).DescendantsAndSelf(nfe + "NFe").First(n => chaveDe(n) == aIdNFe);
            var protocolo = XElement.Parse(aLogConsRecibo).DescendantsAndSelf(nfe + "protNFe").First(p => p.Element(nfe + "infProt").Element(nfe + "chNFe").Value == aIdNFe);
            var nfeProc = new XElement(nfe + "nfeProc", new XAttribute("versao", "4.00"), nota, protocolo);

            Directory.CreateDirectory(DiretorioXmlDestinatario);
            var arquivo = string.IsNullOrEmpty(aSalvarComo) ? Path.Combine(DiretorioXmlDestinatario, aIdNFe + "-nfe.xml") : aSalvarComo;
            return salva(arquivo, nfeProc);
        }

        public string CancelarNFeEventoIdLote(string aNotaID, string aNumProtocolo, string aJustificativa, string aDataHoraEvento, int aSequenciaEvento, string aFusoHorario, string aIdLote)
        {
            var nfeProc = notaAutorizada(aNotaID);
            var rejeicao = nfeProc != null && nfeProc.Descendants(nfe + "nProt").First().Value != aNumProtocolo
                ? (222, "Rejeição: Protocolo de Autorização de Uso difere do cadastrado")
                : rejeicaoDoTexto(aJustificativa, "Justificativa");
            var detalhes = new[] { new XElement(nfe + "nProt", aNumProtocolo), new XElement(nfe + "xJust", aJustificativa) };
            var retEvento = registraEvento(aNotaID, "110111", aSequenciaEvento, aNotaID.Substring(6, 14), aDataHoraEvento + aFusoHorario, aNotaID.Substring(0, 2), detalhes, rejeicao);

            return responde(new XElement(wsdlEvento + "nfeResultMsg", loteDeEventos(aIdLote, retEvento)), "ret-can");
        }

        public string EnviarCCe(string aNotaID, string aTextoCorrecao, string aDataHoraEvento, string aOrgao, string aIdLote, int aSequenciaEvento, string aFusoHorario)
        {
            var detalhes = new[] { new XElement(nfe + "xCorrecao", aTextoCorrecao) };
            var retEvento = registraEvento(aNotaID, "110110", aSequenciaEvento, aNotaID.Substring(6, 14), aDataHoraEvento + aFusoHorario, aOrgao, detalhes, rejeicaoDoTexto(aTextoCorrecao, "Correção"));

            return responde(new XElement(wsdlEvento + "nfeResultMsg", loteDeEventos(aIdLote, retEvento)), "ret-cce");
        }

        public string EnviarManifestacaoDestinatario(int aTpEvento, string aNotaID, string aCNPJCPF, string aJustificativa, string aDataHoraEvento, int aSequenciaEvento, string aFusoHorario, string aCOrgao)
        {
            var operacaoNaoRealizada = aTpEvento == 210240;
            var detalhes = operacaoNaoRealizada ? new[] { new XElement(nfe + "xJust", aJustificativa) } : new XElement[0];
            var rejeicao = operacaoNaoRealizada ? rejeicaoDoTexto(aJustificativa, "Justificativa") : null;
            var retEvento = registraEvento(aNotaID, aTpEvento.ToString(), aSequenciaEvento, aCNPJCPF, aDataHoraEvento + aFusoHorario, aCOrgao, detalhes, rejeicao);

            return responde(new XElement(wsdlEvento + "nfeRecepcaoEventoNFResult", loteDeEventos("1", retEvento)), "ret-man");
        }

        /// <summary>
        /// Voids the range unless it holds a number already authorized for that CNPJ, model and
        /// series; on success the procInutNFe is saved in DiretorioXmlDestinatario.
        /// </summary>
        public string InutilizarNF(string aNotaID, string aAno, string aCNPJ, string aModelo, string aSerie, string aNFIni, string aNFFin, string aJustificativa)
        {
            var codigoUF = ObterCodigoUF(UF).ToString("00");
            var numeroInicial = int.Parse(aNFIni);
            var numeroFinal = int.Parse(aNFFin);
            // Only authorized notes on file are checked, so a range that overlaps one voided
            // earlier is voided again, and its file is overwritten when the range is the same; the
            // authorizer rejects a range that is already voided.
            var numeroUtilizado = Directory.GetFiles(pasta("NFe"), "*.xml").Select(Path.GetFileNameWithoutExtension).Any(chave =>
            {
                var numero = int.Parse(chave.Substring(25, 9));
                return chave.Substring(6, 14) == aCNPJ && chave.Substring(20, 2) == aModelo && int.Parse(chave.Substring(22, 3)) == int.Parse(aSerie)
                    && numero >= numeroInicial && numero <= numeroFinal;
            });
            var rejeicao = numeroUtilizado ? (241, "Rejeição: Um número da faixa já foi utilizado") : rejeicaoDoTexto(aJustificativa, "Justificativa");
            var faixa = new object[]
            {
                new XElement(nfe + "cUF", codigoUF), new XElement(nfe + "ano", aAno), new XElement(nfe + "CNPJ", aCNPJ), new XElement(nfe + "mod", aModelo),
                new XElement(nfe + "serie", aSerie), new XElement(nfe + "nNFIni", aNFIni), new XElement(nfe + "nNFFin", aNFFin)
            };
            var retInutNFe = new XElement(nfe + "retInutNFe", new XAttribute("versao", "4.00"),
                new XElement(nfe + "infInut", situacao(rejeicao ?? (102, "Inutilização de número homologado")), faixa,
                    new XElement(nfe + "dhRecbto", agora()), rejeicao == null ? new XElement(nfe + "nProt", numeroDeProtocolo(codigoUF)) : null));
            UltimoLogReciboInutilizacao = registraLog(retInutNFe, "inu");

            if (rejeicao == null)
            {
                var nome = codigoUF + aAno + aCNPJ + aModelo + aSerie.PadLeft(3, '0') + numeroInicial.ToString("000000000") + numeroFinal.ToString("000000000");
                var inutNFe = new XElement(nfe + "inutNFe", new XAttribute("versao", "4.00"),
                    new XElement(nfe + "infInut", new XAttribute("Id", "ID" + nome), new XElement(nfe + "tpAmb", (int)Ambiente), new XElement(nfe + "xServ", "INUTILIZAR"), faixa, new XElement(nfe + "xJust", aJustificativa)));
                Directory.CreateDirectory(DiretorioXmlDestinatario);
                salva(Path.Combine(DiretorioXmlDestinatario, nome + "-inut.xml"), new XElement(nfe + "procInutNFe", new XAttribute("versao", "4.00"), inutNFe, retInutNFe));
            }

            return texto(retInutNFe);
        }

        /// <summary>
        /// The documents of the notes addressed to aCNPJCPF after the NSU given, 50 at most, in NSU
        /// order.
        /// </summary>
        public string ConsultarDistribuicaoDFe(string aCodigoUF, string aCNPJCPF, string aNSU, TipoNSU aTipoNSU)
        {
            var documentos = Directory.GetFiles(pasta("DFe", aCNPJCPF)).OrderBy(d => d).ToList();
            var ultimoNsu = long.Parse(aNSU);
            // aTipoNSU and aCodigoUF are ignored and aNSU is used as a count of files to skip, so
            // a query for one exact NSU gets up to 50 documents after it, while the service's
            // consNSU query returns only that document.
            var lote = documentos.Skip((int)ultimoNsu).Take(50).ToList();

            return responde(retornoDaDistribuicao(ultimoNsu + lote.Count, documentos.Count, lote.Select(arquivo =>
                docZip(Path.GetFileName(arquivo).Substring(0, 15), Path.GetFileName(arquivo).Substring(16), File.ReadAllText(arquivo)))), "ret-dfe");
        }

        /// <summary>
        /// The procNFe of one key, for its issuer or its recipient.
        /// </summary>
        public string ConsultarDistribuicaoDFeChave(string aCodigoUF, string aCNPJCPF, string aChave)
        {
            var nfeProc = notaAutorizada(aChave);
            var interessado = nfeProc != null && (aChave.Substring(6, 14) == aCNPJCPF.PadLeft(14, '0') || destinatarioDe(nfeProc) == aCNPJCPF);
            var documentos = interessado ? new[] { docZip(null, "procNFe_v4.00.xsd", texto(nfeProc)) } : new XElement[0];

            return responde(retornoDaDistribuicao(0, 0, documentos), "ret-dfe");
        }

        public string ExportarDanfe(string aNumLote, string aLoteNotas, string aArquivoModelo, int aFormato, string aExportarParaArquivo)
        {
            geraDanfe(aLoteNotas, aExportarParaArquivo);
            return aExportarParaArquivo;
        }

        public void ExportarPreverDanfe(string aLoteNotas, string aArquivoModelo, string aLocalNomeArquivo)
        {
            geraDanfe(aLoteNotas, aLocalNomeArquivo);
        }

        public void ExportarCCe(string aXmlCCe, string aSalvarComo)
        {
            var procEvento = XElement.Parse(aXmlCCe);
            string valor(string nome) => procEvento.Descendants(nfe + nome).FirstOrDefault()?.Value;

            geraPdf(aSalvarComo, pdf =>
            {
                pdf.Add(new Paragraph("CARTA DE CORREÇÃO ELETRÔNICA", FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 14)));
                pdf.Add(new Paragraph("Chave de acesso da NF-e: " + valor("chNFe")));
                pdf.Add(new Paragraph($"Sequência do evento: {valor("nSeqEvento")}   Data do evento: {valor("dhEvento")}"));
                pdf.Add(new Paragraph("Correção: " + valor("xCorrecao")));
                pdf.Add(new Paragraph($"Protocolo: {valor("nProt")}   Registrado em: {valor("dhRegEvento")}"));
            });
        }

        private List<XElement> recebeLote(string numeroDoLote, string lote, bool sincrono)
        {
            var enviNFe = XElement.Parse(lote, LoadOptions.PreserveWhitespace);
            enviNFe.SetElementValue(nfe + "idLote", numeroDoLote);
            enviNFe.SetElementValue(nfe + "indSinc", sincrono ? 1 : 0);
            UltimoLogEnvio = registraLog(enviNFe, "env-lot");

            return enviNFe.Elements(nfe + "NFe").Select(autoriza).ToList();
        }

        /// <summary>
        /// Authorizes a note whose key it hasn't authorized yet, records it and hands its summary
        /// to the recipient; a key already authorized is rejected.
        /// </summary>
        private XElement autoriza(XElement nota)
        {
            // Only the key is checked here; the signature, the schema and voided numbers are not.
            // A note with a bad signature or a voided number therefore gets cStat 100, where the
            // authorizer rejects it.
            var chave = chaveDe(nota);
            var arquivo = Path.Combine(pasta("NFe"), chave + ".xml");
            var duplicada = File.Exists(arquivo);
            var infProt = new XElement(nfe + "infProt",
                new XElement(nfe + "tpAmb", (int)Ambiente), new XElement(nfe + "verAplic", VersaoDoAplicativo), new XElement(nfe + "chNFe", chave),
                new XElement(nfe + "dhRecbto", agora()), duplicada ? null : new XElement(nfe + "nProt", numeroDeProtocolo(chave)),
                new XElement(nfe + "digVal", nota.Descendants(ds + "DigestValue").FirstOrDefault()?.Value),
                new XElement(nfe + "cStat", duplicada ? 204 : 100), new XElement(nfe + "xMotivo", duplicada ? "Rejeição: Duplicidade de NF-e" : "Autorizado o uso da NF-e"));
            var protNFe = new XElement(nfe + "protNFe", new XAttribute("versao", "4.00"), infProt);

            if (!duplicada)
            {
                var nfeProc = new XElement(nfe + "nfeProc", new XAttribute("versao", "4.00"), nota, protNFe);
                salva(arquivo, nfeProc);
                var emitente = nota.Descendants(nfe + "emit").First();
                distribui(destinatarioDe(nfeProc), "resNFe_v1.01.xsd", new XElement(nfe + "resNFe", new XAttribute("versao", "1.01"),
                    new XElement(nfe + "chNFe", chave), emitente.Element(nfe + "CNPJ"), emitente.Element(nfe + "CPF"), emitente.Element(nfe + "xNome"), emitente.Element(nfe + "IE"),
                    nota.Descendants(nfe + "dhEmi").First(), nota.Descendants(nfe + "tpNF").First(), nota.Descendants(nfe + "vNF").First(),
                    infProt.Element(nfe + "digVal"), infProt.Element(nfe + "dhRecbto"), infProt.Element(nfe + "nProt"), new XElement(nfe + "cSitNFe", 1)));
            }

            return protNFe;
        }

        /// <summary>
        /// Records an accepted event as a procEventoNFe and hands it on: the issuer's events reach
        /// the recipient as a resEvento; the recipient's manifestation reaches it whole, with the
        /// procNFe of the note at its first manifestation. An unknown key or the rejection given
        /// makes it refused.
        /// </summary>
        private XElement registraEvento(string chave, string tipo, int sequencia, string autor, string dataHora, string orgao, XElement[] detalhes, (int, string)? rejeicao)
        {
            // Nothing checks for an event that is already registered: the same key, type and
            // sequence is accepted again, its file is overwritten and an issuer's event is
            // distributed once more, where the authorizer rejects a duplicate event.
            var nfeProc = notaAutorizada(chave);
            rejeicao = nfeProc == null ? (217, "Rejeição: NF-e não consta na base de dados da SEFAZ") : rejeicao;
            var protocolo = rejeicao == null ? numeroDeProtocolo(chave) : null;
            var infEvento = new XElement(nfe + "infEvento",
                situacao(rejeicao ?? (135, "Evento registrado e vinculado a NF-e")), new XElement(nfe + "cOrgao", orgao), new XElement(nfe + "chNFe", chave),
                new XElement(nfe + "tpEvento", tipo), new XElement(nfe + "xEvento", descricoesDeEvento[tipo]), new XElement(nfe + "nSeqEvento", sequencia),
                new XElement(nfe + "dhRegEvento", agora()), protocolo == null ? null : new XElement(nfe + "nProt", protocolo));
            var retEvento = new XElement(nfe + "retEvento", new XAttribute("versao", "1.00"), infEvento);

            if (rejeicao == null)
            {
                var manifestacao = tipo.StartsWith("2102");
                var primeiraManifestacao = manifestacao && !Directory.GetFiles(pasta("Eventos"), chave + "-2102*").Any();
                var evento = new XElement(nfe + "evento", new XAttribute("versao", "1.00"), new XElement(nfe + "infEvento",
                    new XAttribute("Id", $"ID{tipo}{chave}{sequencia:00}"), new XElement(nfe + "cOrgao", orgao), new XElement(nfe + "tpAmb", (int)Ambiente),
                    new XElement(nfe + (autor.Length == 11 ? "CPF" : "CNPJ"), autor), new XElement(nfe + "chNFe", chave), new XElement(nfe + "dhEvento", dataHora),
                    new XElement(nfe + "tpEvento", tipo), new XElement(nfe + "nSeqEvento", sequencia), new XElement(nfe + "verEvento", "1.00"),
                    new XElement(nfe + "detEvento", new XAttribute("versao", "1.00"), new XElement(nfe + "descEvento", descricoesDeEvento[tipo]), detalhes)));
                var procEventoNFe = new XElement(nfe + "procEventoNFe", new XAttribute("versao", "1.00"), evento, retEvento);
                salva(Path.Combine(pasta("Eventos"), $"{chave}-{tipo}-{sequencia}.xml"), procEventoNFe);

                if (manifestacao)
                {
                    distribui(autor, "procEventoNFe_v1.00.xsd", procEventoNFe);
                    if (primeiraManifestacao)
                    {
                        distribui(autor, "procNFe_v4.00.xsd", nfeProc);
                    }
                }
                else
                {
                    distribui(destinatarioDe(nfeProc), "resEvento_v1.01.xsd", new XElement(nfe + "resEvento", new XAttribute("versao", "1.01"),
                        new XElement(nfe + "cOrgao", orgao), new XElement(nfe + "CNPJ", autor), new XElement(nfe + "chNFe", chave), new XElement(nfe + "dhEvento", dataHora),
                        new XElement(nfe + "tpEvento", tipo), new XElement(nfe + "nSeqEvento", sequencia), new XElement(nfe + "xEvento", descricoesDeEvento[tipo]),
                        new XElement(nfe + "dhRecbto", infEvento.Element(nfe + "dhRegEvento").Value), new XElement(nfe + "nProt", protocolo)));
                }
            }

            return retEvento;
        }

        private XElement loteDeEventos(string idLote, XElement retEvento)
        {
            return new XElement(nfe + "retEnvEvento", new XAttribute("versao", "1.00"), new XElement(nfe + "idLote", idLote),
                situacao((128, "Lote de Evento Processado")), retEvento);
        }

        private static (int, string)? rejeicaoDoTexto(string texto, string campo)
        {
            return (texto ?? "").Trim().Length < 15 ? (225, $"Rejeição: Falha no Schema XML: {campo} com menos de 15 caracteres") : ((int, string)?)null;
        }

        private XElement notaAutorizada(string chave)
        {
            var arquivo = Path.Combine(pasta("NFe"), chave + ".xml");
            return File.Exists(arquivo) ? XElement.Parse(File.ReadAllText(arquivo), LoadOptions.PreserveWhitespace) : null;
        }

        private static string chaveDe(XElement nota)
        {
            return nota.Element(nfe + "infNFe").Attribute("Id").Value.Substring(3);
        }

        private static string destinatarioDe(XElement nfeProc)
        {
            var destinatario = nfeProc.Descendants(nfe + "dest").FirstOrDefault();
            return destinatario?.Element(nfe + "CNPJ")?.Value ?? destinatario?.Element(nfe + "CPF")?.Value;
        }

        /// <summary>
        /// Adds a document to what the distribution service holds for a CNPJ/CPF, under its next NSU.
        /// </summary>
        private void distribui(string cnpjCpf, string schema, XElement documento)
        {
            if (string.IsNullOrEmpty(cnpjCpf))
            {
                return;
            }

            var pastaDoInteressado = pasta("DFe", cnpjCpf);
            var nsu = Directory.GetFiles(pastaDoInteressado).Length + 1;
            salva(Path.Combine(pastaDoInteressado, $"{nsu:000000000000000}-{schema}"), documento);
        }

        private XElement docZip(string nsu, string schema, string documento)
        {
            var compactado = new MemoryStream();
            using (var gzip = new GZipStream(compactado, CompressionMode.Compress))
            {
                var bytes = Encoding.UTF8.GetBytes(documento);
                gzip.Write(bytes, 0, bytes.Length);
            }

            return new XElement(nfe + "docZip", nsu == null ? null : new XAttribute("NSU", nsu), new XAttribute("schema", schema), Convert.ToBase64String(compactado.ToArray()));
        }

        private XElement retornoDaDistribuicao(long ultimoNsu, long maximoNsu, IEnumerable<XElement> documentos)
        {
            var lote = documentos.ToList();
            return new XElement(nfe + "retDistDFeInt", new XAttribute("versao", "1.01"),
                situacao(lote.Any() ? (138, "Documento(s) localizado(s)") : (137, "Nenhum documento localizado")),
                new XElement(nfe + "dhResp", agora()), new XElement(nfe + "ultNSU", ultimoNsu.ToString("000000000000000")),
                new XElement(nfe + "maxNSU", maximoNsu.ToString("000000000000000")), lote.Any() ? new XElement(nfe + "loteDistDFeInt", lote) : null);
        }

        private XElement resposta(string elemento, string versao, int cStat, string xMotivo, params object[] conteudo)
        {
            return new XElement(nfe + elemento, new XAttribute("versao", versao), situacao((cStat, xMotivo)),
                new XElement(nfe + "cUF", ObterCodigoUF(UF)), new XElement(nfe + "dhRecbto", agora()), conteudo);
        }

        private object[] situacao((int cStat, string xMotivo) situacao)
        {
            return new object[]
            {
                new XElement(nfe + "tpAmb", (int)Ambiente), new XElement(nfe + "verAplic", VersaoDoAplicativo),
                new XElement(nfe + "cStat", situacao.cStat), new XElement(nfe + "xMotivo", situacao.xMotivo)
            };
        }

        private static string agora()
        {
            return DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
        }

        /// <summary>
        /// A 15-digit protocol number: 1, the state's code of the key, the year and a sequence.
        /// </summary>
        private string numeroDeProtocolo(string chaveOuCodigoUF)
        {
            return $"1{chaveOuCodigoUF.Substring(0, 2)}{DateTime.Now:yy}{proximoNumero("protocolo"):0000000000}";
        }

        private long proximoNumero(string contador)
        {
            var arquivo = Path.Combine(pasta(), contador + ".seq");
            var numero = (File.Exists(arquivo) ? long.Parse(File.ReadAllText(arquivo)) : 0) + 1;
            File.WriteAllText(arquivo, numero.ToString());
            return numero;
        }

        /// <summary>
        /// A folder of the authorizer's records, beside the server list file of the environment in
        /// use.
        /// </summary>
        private string pasta(params string[] subpastas)
        {
            var arquivoDeServidores = Ambiente == Ambiente.akProducao ? ArquivoServidoresProd : ArquivoServidoresHom;
            var caminho = Path.Combine(new[] { Path.GetDirectoryName(arquivoDeServidores.Replace('\\', '/')), "Sefaz" }.Concat(subpastas).ToArray());
            Directory.CreateDirectory(caminho);
            return caminho;
        }

        /// <summary>
        /// Writes the XML to a new file of DiretorioLog and gives its path.
        /// </summary>
        private string registraLog(XElement xml, string tipo)
        {
            Directory.CreateDirectory(DiretorioLog);
            var arquivo = Path.Combine(DiretorioLog, $"{DateTime.Now:yyyyMMddHHmmssfffffff}-{tipo}.xml");
            salva(arquivo, xml);
            return arquivo;
        }

        private string responde(XElement xml, string tipo)
        {
            registraLog(xml, tipo);
            return texto(xml);
        }

        private static string salva(string arquivo, XElement xml)
        {
            var conteudo = texto(xml);
            File.WriteAllText(arquivo, conteudo);
            return conteudo;
        }

        private static string texto(XElement xml)
        {
            return xml.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// One DANFE page for each note in the XML: key, number, parties, items, totals, the
        /// protocol when there is one and the homologation or contingency phrase.
        /// </summary>
        private void geraDanfe(string xml, string arquivo)
        {
            var documento = XElement.Parse(xml);
            var protocolos = documento.Descendants(nfe + "protNFe").ToList();

            geraPdf(arquivo, pdf =>
            {
                foreach (var nota in documento.DescendantsAndSelf(nfe + "NFe"))
                {
                    string valor(XElement pai, string nome) => pai?.Descendants(nfe + nome).FirstOrDefault()?.Value;
                    string parte(string nome)
                    {
                        var grupo = nota.Descendants(nfe + nome).FirstOrDefault();
                        return $"{valor(grupo, "xNome")} - {valor(grupo, "CNPJ") ?? valor(grupo, "CPF")}";
                    }

                    var chave = chaveDe(nota);
                    var protocolo = protocolos.FirstOrDefault(p => valor(p, "chNFe") == chave && valor(p, "cStat") == "100");

                    pdf.NewPage();
                    adicionaLogotipo(pdf);
                    pdf.Add(new Paragraph("DANFE - Documento Auxiliar da Nota Fiscal Eletrônica", FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 14)));
                    if (valor(nota, "tpAmb") == "2") pdf.Add(new Paragraph(FraseHomologacao, FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 12)));
                    if (valor(nota, "tpEmis") != "1") pdf.Add(new Paragraph(FraseContingencia, FontFactory.GetFont(FontFactory.HELVETICA_BOLD, 12)));
                    pdf.Add(new Paragraph($"NF-e nº {valor(nota, "nNF")}   Série {valor(nota, "serie")}   Emissão {valor(nota, "dhEmi")}"));
                    pdf.Add(new Paragraph("Chave de acesso: " + chave));
                    pdf.Add(new Paragraph("Natureza da operação: " + valor(nota, "natOp")));
                    pdf.Add(new Paragraph("Emitente: " + parte("emit")));
                    pdf.Add(new Paragraph("Destinatário: " + parte("dest")));
                    if (protocolo != null) pdf.Add(new Paragraph($"Protocolo de autorização: {valor(protocolo, "nProt")} {valor(protocolo, "dhRecbto")}"));

                    var itens = new PdfPTable(5) { WidthPercentage = 100, SpacingBefore = 10 };
                    foreach (var coluna in new[] { "Código", "Descrição", "Quantidade", "Valor unitário", "Valor total" })
                    {
                        itens.AddCell(coluna);
                    }

                    foreach (var produto in nota.Descendants(nfe + "prod"))
                    {
                        foreach (var campo in new[] { "cProd", "xProd", "qCom", "vUnCom", "vProd" })
                        {
                            itens.AddCell(valor(produto, campo));
                        }
                    }

                    pdf.Add(itens);
                    var total = nota.Descendants(nfe + "ICMSTot").First();
                    pdf.Add(new Paragraph($"Valor dos produtos: {valor(total, "vProd")}   Valor do ICMS: {valor(total, "vICMS")}   Valor do ICMS ST: {valor(total, "vST")}   Valor total da nota: {valor(total, "vNF")}"));
                }
            });
        }

        /// <summary>
        /// The logo file named by LogotipoEmitente, when System.Drawing can open it.
        /// </summary>
        private void adicionaLogotipo(Document pdf)
        {
            try
            {
                // Bitmap opens the path as GDI+ does, the way System.Drawing wrote the file.
                using (var imagem = new System.Drawing.Bitmap(LogotipoEmitente))
                using (var png = new MemoryStream())
                {
                    imagem.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    pdf.Add(iTextSharp.text.Image.GetInstance(png.ToArray()));
                }
            }
            catch (Exception)
            {
            }
        }

        private static void geraPdf(string arquivo, Action<Document> conteudo)
        {
            using (var saida = new FileStream(arquivo, FileMode.Create))
            {
                var pdf = new Document(PageSize.A4);
                PdfWriter.GetInstance(pdf, saida);
                pdf.Open();
                conteudo(pdf);
                pdf.Close();
            }
        }
    }
}

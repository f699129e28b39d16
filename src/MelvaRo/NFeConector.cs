/*
 * Configures the third-party NF-e component and its invoice data set, builds one invoice into the
 * data set field by field, and turns the component's XML replies into ProtocoloNFe, RetEnvEvento
 * and ResumoNFeDTO results. The instance holds state across calls, so the order matters: an
 * InicializaComponente overload runs first, and it unpacks the support files and points the
 * component at them. CarregaNota then fills and saves one invoice in NFeDataSet. TransmiteNota or
 * GeraDanfePreviewEmPdf read that saved batch, and ConsultaRecibo takes the receipt number
 * TransmiteNota returned. Cancelling, correction letters, number voiding, PDF export and
 * distribution queries work only through the configured NFe component and need no invoice in the
 * data set.
 */
using DataTransfer.DTO;
using Infra.TypeExtension;
using NFeDataSetX;
using NFeX;
using Presentation.Infra.Context;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Facilities.classes;

namespace MelvaRo
{
    using Constants.VO;

    /// <summary>
    /// The class has no constructor logic beyond its field initialisers, so an instance is unusable
    /// for any remote call until one of the InicializaComponente overloads has set the environment,
    /// mode, directories and, for signing, the certificate.
    /// </summary>
    public class NFeConector
    {
        /// <summary>
        /// Used only by the ICMS ST branches of CarregaNota, which ask it for the value-added
        /// margin percentage whenever the ST base modality equals MargemValorAgregado.
        /// </summary>
        private readonly IcmsService icmsService = new IcmsService();

        /// <summary>
        /// The component is created once per instance and is reconfigured, not replaced, by each
        /// InicializaComponente call, so settings left by an earlier overload stay in place unless
        /// a later one overwrites them.
        /// </summary>
        public spdNFeX NFe { get; } = new spdNFeX();
        /// <summary>
        /// CarregaNota accumulates one invoice here. TransmiteNota and GeraDanfePreviewEmPdf read
        /// it back through LoteNFe, so they only see what the last CarregaNota saved.
        /// </summary>
        public spdNFeDataSetX NFeDataSet { get; } = new spdNFeDataSetX();
        /// <summary>
        /// Every date-time sent to the services takes this suffix: hours of the local zone's base
        /// offset with fixed ":00" minutes, so an offset of minus three hours gives "-03:00".
        /// BaseUtcOffset ignores daylight saving, and any half-hour part of an offset is dropped.
        /// </summary>
        public string UtcOffset
        {
            get
            {
                return string.Format("{0:00}:00", TimeZoneInfo.Local.BaseUtcOffset.Hours);
            }
        }

        /// <summary>
        /// Makes sure the server lists, schemas and templates that every InicializaComponente
        /// overload points at exist under Context.CaminhoArquivosNFe, unpacking them from NFe.zip
        /// in the application's base directory.
        /// </summary>
        private void verificaArquivos()
        {
            // BaseDirectory may or may not end with a backslash, so one is appended only when
            // missing before "NFe.zip" is joined on.
            string caminhoExterno = (AppDomain.CurrentDomain.BaseDirectory.EndsWith(@"\") ? AppDomain.CurrentDomain.BaseDirectory : AppDomain.CurrentDomain.BaseDirectory + @"\");
            // First run: the NF-e folder is absent and the whole archive is unpacked into
            // AppDataFolder. Later runs only skip this branch if the archive recreates
            // CaminhoArquivosNFe inside that folder.
            if (!Directory.Exists(Context.CaminhoArquivosNFe))
            {
                ZipFile.ExtractToDirectory(caminhoExterno + "NFe.zip", Context.AppDataFolder);
            }
            else
            {
                // The production server list's write time serves as a marker of how old the
                // unpacked copy is. If that file is missing, .NET reports its earliest file time,
                // which is also before the cut-off, so a missing file triggers the refresh too.
                DateTime date = File.GetLastWriteTime(Context.CaminhoArquivosNFe + @"\nfeServidoresProd.ini");
                // An older copy is refreshed entry by entry rather than with ExtractToDirectory,
                // because that call would fail on the files already present.
                if (date < new DateTime(2021, 9, 12))
                {
                    using var zip = ZipFile.OpenRead(caminhoExterno + "NFe.zip");
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Entries with an empty Name are directory entries. They are skipped here,
                        // and their folders are created on demand by the step below.
                        if (!string.IsNullOrEmpty(entry.Name))
                        {
                            // ExtractToFile does not create missing folders, so each entry's
                            // parent directory is created first. The third argument then lets the
                            // extraction overwrite the older file in place.
                            string diretorio = Context.AppDataFolder + Path.GetDirectoryName(entry.FullName);
                            if (!Directory.Exists(diretorio))
                            {
                                Directory.CreateDirectory(diretorio);
                            }
                            entry.ExtractToFile(Context.AppDataFolder + entry.FullName, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the component's operation mode. Only the exact, case-sensitive text "Normal"
        /// gives normal mode; any other value, including null, selects one of the two contingency
        /// services, depending on the issuing state.
        /// </summary>
        private ModoOperacaoNFe selecionaModoOperacao(string modoNFe, string siglaDoEstadoEmissor)
        {
            if (modoNFe == "Normal")
            {
                return ModoOperacaoNFe.moNormal;
            }
            // For example, an issuer in "SP" gets moSVCAN, while "PR", which is absent from the
            // list, falls through to moSVCRS.
            if (estadosSvcNacional.Contains(siglaDoEstadoEmissor))
            {
                return ModoOperacaoNFe.moSVCAN;
            }
            return ModoOperacaoNFe.moSVCRS;
        }
        /// <summary>
        /// States whose contingency traffic goes to the SVCAN service. Every state not listed here
        /// goes to SVCRS when not in normal mode.
        /// </summary>
        private static readonly List<string> estadosSvcNacional = new List<string>
        {
            "AC", "AL", "AP", "MG", "PB", "RJ", "RS", "RR", "RO", "SC", "SE", "SP", "TO", "DF"
        };

        /// <summary>
        /// Turns the operation mode into the tpEmis_B22 value CarregaNota writes: 1 for normal, 6
        /// for SVCAN and 7 for SVCRS. Any other enum value also falls through to 7.
        /// </summary>
        private int selecionaTipoDeEmissao(ModoOperacaoNFe modoDeOperacao)
        {
            switch (modoDeOperacao)
            {
                case ModoOperacaoNFe.moNormal:
                    return 1;
                case ModoOperacaoNFe.moSVCAN:
                    return 6;
                case ModoOperacaoNFe.moSVCRS:
                default:
                    return 7;
            }
        }

        /// <summary>
        /// Writes the logo bytes to a new PNG in the temp folder and returns its full path, which
        /// is then given to NFe.LogotipoEmitente. A null array returns null, so the PDF is exported
        /// with no logo.
        /// </summary>
        private string salvaLogotipo(byte[] logotipo)
        {
            if (logotipo == null)
            {
                return null;
            }

            // Image.FromStream decodes any format GDI+ understands and throws ArgumentException on
            // bytes that are not an image. Saving as PNG below normalises the format for the print
            // template.
            using var stream = new MemoryStream(logotipo);
            using Image imageFile = Image.FromStream(stream);
            string caminho = Path.GetTempPath();
            string fileName = Path.GetRandomFileName().RemoveRight(4) + ".png";

            string diretorio = caminho.Right(2) == @"\" ? caminho + fileName : caminho + @"\" + fileName;

            // Each call creates a new file with a random name. Nothing here deletes the files, so
            // they stay in the temp folder.
            imageFile.Save(diretorio, ImageFormat.Png);

            return diretorio;
        }

        /// <summary>
        /// The lightest setup: environment, operation mode, server lists, directories, print
        /// templates and HTTP libraries only. CNPJ, certificate, UF and the data set's schema and
        /// dictionary stay as the component holds them, so anything needing them relies on an
        /// earlier full overload.
        /// </summary>
        public void InicializaComponente(InscricaoEstadualDTO inscricaoEstadual)
        {
            // This must run before the paths below are assigned, because they point into the
            // folder it unpacks.
            verificaArquivos();

            NFe.ConfigurarSoftwareHouse("00000000000000", "SOFTWARE_HOUSE_TOKEN");
            // Only the exact text "Produção" selects production; any other value, including a
            // differently accented spelling, means the homologation (test) environment.
            NFe.Ambiente = inscricaoEstadual.AmbienteNFe == "Produção" ? Ambiente.akProducao : Ambiente.akHomologacao;
            // The issuer's state decides which contingency service is used when ModoNFe is not
            // "Normal".
            NFe.ModoOperacao = selecionaModoOperacao(inscricaoEstadual.ModoNFe, inscricaoEstadual.Endereco.SiglaDoEstado);
            NFe.ArquivoServidoresHom = Context.CaminhoArquivosNFe + @"\nfeServidoresHom.ini";
            NFe.ArquivoServidoresProd = Context.CaminhoArquivosNFe + @"\nfeServidoresProd.ini";
            NFe.DiretorioEsquemas = Context.CaminhoArquivosNFe + @"\Esquemas";
            NFe.DiretorioLog = Context.CaminhoArquivosNFe + @"\Log\";
            NFe.DiretorioTemplates = Context.CaminhoArquivosNFe + @"\Templates";
            NFe.DiretorioXmlDestinatario = Context.CaminhoArquivosNFe + @"\XmlDestinatario";
            NFe.DiretorioLogErro = Context.CaminhoArquivosNFe + @"\LogErro";
            NFe.DiretorioTemporario = Context.CaminhoArquivosNFe + @"\Temporario";
            NFe.DiretorioDownloads = Context.CaminhoArquivosNFe + @"\Downloads";
            NFe.ModeloRetrato = Context.CaminhoArquivosNFe + @"\Templates\Vm60\Danfe\RetratoLogotipoCentralizado.rtm";
            NFe.ModeloPaisagem = Context.CaminhoArquivosNFe + @"\Templates\Vm60\Danfe\paisagem.rtm";
            NFe.ImprimirVolume = true;
            NFe.HttpLibs = "wininet,sbb";
        }

        /// <summary>
        /// Full setup from the company and one state registration: environment, mode and UF come
        /// from the registration, while CNPJ and the certificate name come from the company. This
        /// overload or the company-only one must run before CarregaNota, signing or sending.
        /// </summary>
        public void InicializaComponente(EmpresaDTO empresa, InscricaoEstadualDTO inscricaoEstadual)
        {
            // The ini, schema and template paths below are only valid after the support files are
            // in place.
            verificaArquivos();

            NFe.ConfigurarSoftwareHouse("00000000000000", "SOFTWARE_HOUSE_TOKEN");
            NFe.Ambiente = inscricaoEstadual.AmbienteNFe == "Produção" ? Ambiente.akProducao : Ambiente.akHomologacao;
            NFe.ModoOperacao = selecionaModoOperacao(inscricaoEstadual.ModoNFe, inscricaoEstadual.Endereco.SiglaDoEstado);
            NFe.AnexarDanfePDF = true;
            NFe.ArquivoServidoresHom = Context.CaminhoArquivosNFe + @"\nfeServidoresHom.ini";
            NFe.ArquivoServidoresProd = Context.CaminhoArquivosNFe + @"\nfeServidoresProd.ini";
            // The CNPJ digits are the identity the component uses for this company's requests, so
            // it must match the certificate named below.
            NFe.CNPJ = empresa.CnpjApenasNumeros;
            NFe.DiretorioEsquemas = Context.CaminhoArquivosNFe + @"\Esquemas";
            NFe.DiretorioLog = Context.CaminhoArquivosNFe + @"\Log\";
            NFe.DiretorioTemplates = Context.CaminhoArquivosNFe + @"\Templates";
            NFe.DiretorioXmlDestinatario = Context.CaminhoArquivosNFe + @"\XmlDestinatario";
            NFe.DiretorioLogErro = Context.CaminhoArquivosNFe + @"\LogErro";
            NFe.DiretorioTemporario = Context.CaminhoArquivosNFe + @"\Temporario";
            NFe.DiretorioDownloads = Context.CaminhoArquivosNFe + @"\Downloads";
            NFe.ModeloRetrato = Context.CaminhoArquivosNFe + @"\Templates\Vm60\Danfe\RetratoLogotipoCentralizado.rtm";
            NFe.ModeloPaisagem = Context.CaminhoArquivosNFe + @"\Templates\Vm60\Danfe\paisagem.rtm";
            NFe.IgnoreInvalidCertificates = false;
            // Together with NomeCertificado, this makes the component load a certificate from a
            // file instead of the Windows store.
            NFe.TipoCertificado = TipoCertificado.ckFile;
            // UF sets which state's servers the component contacts. TransmiteInutilizacaoDeNotas
            // also reads it back to derive the state code for its file name.
            NFe.UF = inscricaoEstadual.Endereco.SiglaDoEstado;
            // With this set, the component checks the signed batch against the schemas in
            // DiretorioEsquemas before sending it.
            NFe.ValidarEsquemaAntesEnvio = true;
            NFe.ImprimirDuplicata = true;
            NFe.VersaoManual = "6.0";
            NFe.DanfeSimplificado = false;
            // Lets the component refresh the server ini files itself. These are the files whose
            // write time verificaArquivos uses to decide whether to unpack the archive again.
            NFe.AtualizarArquivoServidores = true;
            NFe.NomeCertificado = empresa.NomeCertificadoNFe;
            NFe.ConexaoSegura = true;
            NFe.HttpLibs = "wininet,sbb";
            NFe.FraseContingencia = "DANFE em contingência";
            NFe.FraseHomologacao = "SEM VALOR FISCAL";
            NFe.QtdeCopias = 1;
            NFe.ImprimirVolume = true;
            // The schema version and the dictionary decide which field names SetCampo accepts in
            // CarregaNota, such as "vBC_W03".
            NFeDataSet.VersaoEsquema = "pl_009g";
            // This reads DiretorioTemplates, so it must stay after that property is assigned;
            // moving it earlier would build the dictionary path from the old value.
            NFeDataSet.DicionarioXML = NFe.DiretorioTemplates + @"\Conversor\NFeDataSets.xml";
        }

        /// <summary>
        /// Full setup driven only by the company. It is always production and always normal mode,
        /// and UF comes from the head office address. It fits calls made for the company as a
        /// whole, such as distribution queries and recipient manifestations, which use no state
        /// registration.
        /// </summary>
        public void InicializaComponente(EmpresaDTO empresa)
        {
            verificaArquivos();

            NFe.ConfigurarSoftwareHouse("00000000000000", "SOFTWARE_HOUSE_TOKEN");
            // The registration's AmbienteNFe text plays no part here, so a test setting cannot
            // apply through this overload.
            NFe.Ambiente = Ambiente.akProducao;
            // Passing "Normal" makes selecionaModoOperacao return moNormal whatever the head
            // office state is.
            NFe.ModoOperacao = selecionaModoOperacao("Normal", empresa.EnderecoDaSede.SiglaDoEstado);
            NFe.AnexarDanfePDF = true;
            NFe.ArquivoServidoresHom = Context.CaminhoArquivosNFe + @"\nfeServidoresHom.ini";
            NFe.ArquivoServidoresProd = Context.CaminhoArquivosNFe + @"\nfeServidoresProd.ini";
            NFe.CNPJ = empresa.CnpjApenasNumeros;
            NFe.DiretorioEsquemas = Context.CaminhoArquivosNFe + @"\Esquemas";
            NFe.DiretorioLog = Context.CaminhoArquivosNFe + @"\Log\";
            NFe.DiretorioTemplates = Context.CaminhoArquivosNFe + @"\Templates";
            NFe.DiretorioXmlDestinatario = Context.CaminhoArquivosNFe + @"\XmlDestinatario";
            NFe.DiretorioLogErro = Context.CaminhoArquivosNFe + @"\LogErro";
            NFe.DiretorioTemporario = Context.CaminhoArquivosNFe + @"\Temporario";
            NFe.DiretorioDownloads = Context.CaminhoArquivosNFe + @"\Downloads";
            NFe.ModeloRetrato = Context.CaminhoArquivosNFe + @"\Templates\Vm60\Danfe\RetratoLogotipoCentralizado.rtm";
            NFe.ModeloPaisagem = Context.CaminhoArquivosNFe + @"\Templates\Vm60\Danfe\paisagem.rtm";
            NFe.IgnoreInvalidCertificates = false;
            NFe.TipoCertificado = TipoCertificado.ckFile;
            // The head office state is used, so a company registered in several states is always
            // served by its head office state's servers through this overload.
            NFe.UF = empresa.EnderecoDaSede.SiglaDoEstado;
            NFe.ValidarEsquemaAntesEnvio = true;
            NFe.ImprimirDuplicata = true;
            NFe.VersaoManual = "6.0";
            NFe.DanfeSimplificado = false;
            NFe.AtualizarArquivoServidores = true;
            NFe.NomeCertificado = empresa.NomeCertificadoNFe;
            NFe.ConexaoSegura = true;
            NFe.HttpLibs = "wininet,sbb";
            NFe.FraseContingencia = "DANFE em contingência";
            NFe.FraseHomologacao = "SEM VALOR FISCAL";
            NFe.QtdeCopias = 1;
            NFe.ImprimirVolume = true;
            NFeDataSet.VersaoEsquema = "pl_009g";
            NFeDataSet.DicionarioXML = NFe.DiretorioTemplates + @"\Conversor\NFeDataSets.xml";
        }

        /// <summary>
        /// Returns the certificate names the component lists, split on the same '|' separator it
        /// was asked to use. When there are none, an empty string still gives an array holding one
        /// empty entry.
        /// </summary>
        public string[] ListaCertificados()
        {
            string certificados = NFe.ListarCertificados("|");
            return certificados.Split('|');
        }

        /// <summary>
        /// Fills the data set with one complete invoice, in this order: header, references, issuer,
        /// recipient, totals, items, volumes, billing, payment, transport, technician and extra
        /// information, then saves it for TransmiteNota or the preview. Each validation throws a
        /// plain Exception with a Portuguese message, and a throw stops the fill before Salvar, so
        /// that invoice is never saved to the batch.
        /// </summary>
        public void CarregaNota(NotaFiscalDeSaidaDTO nota, EmpresaDTO empresa, InscricaoEstadualDTO inscricaoEstadualDoEmitente, ClienteFornecedorDTO cliente, ClienteFornecedorDTO transportadora, string cnpjCpfDoContabilista)
        {
            // Incluir opens a new invoice record. Every SetCampo call until Salvar at the end
            // writes into it, so it has to come before any field.
            NFeDataSet.Incluir();

            if (nota.Finalidade == null)
            {
                throw new Exception("Finalidade não informada!");
            }
            if (nota.IsConsumidorFinal == null)
            {
                throw new Exception("Opção de consumidor final (sim/não) não realizada!");
            }

            NFeDataSet.SetCampo("Id_A03=");
            NFeDataSet.SetCampo("versao_A02=4.00");
            NFeDataSet.SetCampo("cUF_B02=" + inscricaoEstadualDoEmitente.Endereco.CodigoIbgeMunicipio.Left(2));
            // Random.Next excludes its upper bound, so the numeric code falls between 1 and
            // 99999998. A new Random per call gives a value that depends on the clock.
            NFeDataSet.SetCampo($"cNF_B03={new Random().Next(1, 99999999)}");
            NFeDataSet.SetCampo("natOp_B04=" + nota.DescricaoNaturezaDeOperacao);
            NFeDataSet.SetCampo("mod_B06=55");
            NFeDataSet.SetCampo("serie_B07=" + nota.SerieNotaFiscal);
            NFeDataSet.SetCampo("nNF_B08=" + nota.NumeroNotaFiscal);
            // Emission and exit times use "yyyy-MM-ddTHH:mm:ss" followed by UtcOffset, for example
            // a local time followed by "-03:00".
            NFeDataSet.SetCampo($"dhEmi_B09={nota.DataDeEmissao:yyyy-MM-dd'T'HH:mm:ss}{UtcOffset}");
            NFeDataSet.SetCampo($"dhsaient_B10={nota.DataDeSaida:yyyy-MM-dd'T'HH:mm:ss}{UtcOffset}");
            NFeDataSet.SetCampo($"tpNF_B11={nota.TipoDeNotaFiscal}");
            // 1, 2 or 3, worked out from the recipient's foreign flag and state. See
            // destinoDaOperacao.
            NFeDataSet.SetCampo("idDest_B11a=" + destinoDaOperacao(cliente, inscricaoEstadualDoEmitente));
            NFeDataSet.SetCampo("cMunFG_B12=" + inscricaoEstadualDoEmitente.Endereco.CodigoIbgeMunicipio);
            NFeDataSet.SetCampo("tpImp_B21=1");
            // Reads back the mode set by InicializaComponente, so the emission type always matches
            // the services the component will call.
            NFeDataSet.SetCampo("tpEmis_B22=" + selecionaTipoDeEmissao(NFe.ModoOperacao));
            NFeDataSet.SetCampo("cDV_B23=0");
            // This tracks the registration's AmbienteNFe text, the same value the two
            // registration-based InicializaComponente overloads use to pick the environment:
            // "Produção" gives "1", anything else gives "2".
            NFeDataSet.SetCampo("tpAmb_B24=" + (inscricaoEstadualDoEmitente.AmbienteNFe == "Produção" ? "1" : "2"));
            NFeDataSet.SetCampo($"finNFe_B25={nota.Finalidade}");
            NFeDataSet.SetCampo($"indFinal_B25a={nota.IsConsumidorFinal}");
            NFeDataSet.SetCampo("procEmi_B26=0");
            NFeDataSet.SetCampo("verProc_B27=" + Context.CurrentVersion);
            NFeDataSet.SetCampo("indPres_B25b=9");

            // Contingency invoices must carry the time contingency began plus a reason, so the
            // time is required and the reason is fixed text.
            if (NFe.ModoOperacao != ModoOperacaoNFe.moNormal)
            {
                if (inscricaoEstadualDoEmitente.DataEHoraContingencia == null)
                {
                    throw new Exception("Data e hora da entrada em contingência não informada!");
                }
                NFeDataSet.SetCampo($"dhCont_B28={inscricaoEstadualDoEmitente.DataEHoraContingencia.Value:yyyy-MM-dd'T'HH:mm:ss}{UtcOffset}");
                NFeDataSet.SetCampo("xJust_B29=Problemas de comunicação com a SEFAZ de origem.");
            }

            // An authorised third party for downloading the XML is added only when a document
            // number is given. An empty string is not null and still adds the part.
            if (cnpjCpfDoContabilista != null)
            {
                NFeDataSet.IncluirParte("autXML");
                // The document type is inferred from length alone: 14 characters give a CNPJ, and
                // any other length, for example 11 digits, is sent as a CPF.
                NFeDataSet.SetCampo(cnpjCpfDoContabilista.Length == 14 ? "CNPJ_GA02=" + cnpjCpfDoContabilista : "CPF_GA03=" + cnpjCpfDoContabilista);
                NFeDataSet.SalvarParte("autXML");
            }

            // Each referenced invoice key becomes its own NREF part, opened and saved around one
            // field.
            if (nota.NotasReferenciadas != null && nota.NotasReferenciadas.Any())
            {
                foreach (NotaFiscalDeSaidaDTO.NotaReferenciada notaReferenciada in nota.NotasReferenciadas)
                {
                    NFeDataSet.IncluirParte("NREF");
                    NFeDataSet.SetCampo("refNFe_BA02=" + notaReferenciada.ChaveDeAcesso);
                    NFeDataSet.SalvarParte("NREF");
                }
            }

            // Producer invoices to reference are read, when present, from a text file in the
            // application data folder, and each one is added as an NREF part after the keyed
            // references.
            if (Directory.Exists(Context.AppDataFolder))
            {
                if (File.Exists(Context.AppDataFolder + @"\NFProdutorReferenciada.txt"))
                {
                    // The file holds "name=value" lines. Only the text after the first '=' is
                    // kept, and the names are ignored, so meaning comes from position alone.
                    string[] arquivo = File.ReadAllLines(Context.AppDataFolder + @"\NFProdutorReferenciada.txt");
                    char[] quebrarCampos = new char[] { '=' };
                    List<string> campos = new List<string>();
                    List<List<string>> blocos = new List<List<string>>();
                    int contador = 0;

                    // Every 7 consecutive lines make one block, whatever their names. For example,
                    // 14 lines give two references; 10 lines give one, and the last 3 lines are
                    // dropped because an incomplete group is never added.
                    foreach (string linha in arquivo)
                    {
                        // A line without '=' splits into one element, so reading index 1 throws
                        // IndexOutOfRangeException. Blank lines are not skipped either.
                        string[] linhaSeparada = linha.Split(quebrarCampos);
                        campos.Add(linhaSeparada[1]);
                        contador++;

                        if (contador == 7)
                        {
                            contador = 0;
                            // ToList stores a copy of the current group, and a new list is started
                            // for the next seven values.
                            blocos.Add(campos.ToList());
                            campos = new List<string>();
                        }
                    }

                    // Position decides the field: state code, year-month, CPF, state registration,
                    // model, series and number, in that order.
                    foreach (List<string> bloco in blocos)
                    {
                        NFeDataSet.IncluirParte("NREF");
                        NFeDataSet.SetCampo("cUF_BA11=" + bloco[0]);
                        NFeDataSet.SetCampo("AAMM_BA12=" + bloco[1]);
                        NFeDataSet.SetCampo("CPF_BA14=" + bloco[2]);
                        NFeDataSet.SetCampo("IE_BA15=" + bloco[3]);
                        NFeDataSet.SetCampo("mod_BA16=" + bloco[4]);
                        NFeDataSet.SetCampo("serie_BA17=" + bloco[5]);
                        NFeDataSet.SetCampo("nNF_BA18=" + bloco[6]);
                        NFeDataSet.SalvarParte("NREF");
                    }
                }
            }

            // Zero is treated as "no tax regime set". The same code later chooses between the ICMS
            // detail and the fixed CSOSN.
            if (empresa.CodigoRegimeTributario == 0)
            {
                throw new Exception("Regime tributário do emitente não informado!");
            }
            if (String.IsNullOrEmpty(inscricaoEstadualDoEmitente.Endereco.Logradouro))
            {
                throw new Exception("Endereço do emitente não contém o logradouro!");
            }
            if (String.IsNullOrEmpty(inscricaoEstadualDoEmitente.Endereco.Numero))
            {
                throw new Exception("Endereço do emitente não contém o número!");
            }
            if (String.IsNullOrEmpty(inscricaoEstadualDoEmitente.Endereco.Bairro))
            {
                throw new Exception("Endereço do emitente não contém o bairro!");
            }
            if (String.IsNullOrEmpty(inscricaoEstadualDoEmitente.Endereco.NomeDoMunicipio))
            {
                throw new Exception("Endereço do emitente não contém o município!");
            }
            if (String.IsNullOrEmpty(inscricaoEstadualDoEmitente.Endereco.Cep))
            {
                throw new Exception("Endereço do emitente não contém o CEP!");
            }
            NFeDataSet.SetCampo($"CRT_C21={empresa.CodigoRegimeTributario}");
            // The issuer's document always comes from CnpjApenasNumeros; IsJuridica only decides
            // whether it goes into the CNPJ field or the CPF field.
            NFeDataSet.SetCampo(empresa.IsJuridica ? "CNPJ_C02=" + empresa.CnpjApenasNumeros : "CPF_C02a=" + empresa.CnpjApenasNumeros);
            NFeDataSet.SetCampo("xNome_C03=" + empresa.RazaoSocial);
            NFeDataSet.SetCampo("xFant_C04=" + empresa.Nome);
            NFeDataSet.SetCampo("xLgr_C06=" + inscricaoEstadualDoEmitente.Endereco.Logradouro);
            NFeDataSet.SetCampo("nro_C07=" + inscricaoEstadualDoEmitente.Endereco.Numero);
            NFeDataSet.SetCampo("xBairro_C09=" + inscricaoEstadualDoEmitente.Endereco.Bairro);
            NFeDataSet.SetCampo("cMun_C10=" + inscricaoEstadualDoEmitente.Endereco.CodigoIbgeMunicipio);
            NFeDataSet.SetCampo("xMun_C11=" + inscricaoEstadualDoEmitente.Endereco.NomeDoMunicipio);
            NFeDataSet.SetCampo("UF_C12=" + inscricaoEstadualDoEmitente.Endereco.SiglaDoEstado);
            // The postal code is reduced to digits; for example "12345-678" becomes "12345678".
            NFeDataSet.SetCampo("CEP_C13=" + inscricaoEstadualDoEmitente.Endereco.Cep.RemoveNonNumericChars());
            NFeDataSet.SetCampo("cPais_C14=1058");
            NFeDataSet.SetCampo("xPais_C15=BRASIL");
            if (!String.IsNullOrEmpty(empresa.Telefone))
            {
                NFeDataSet.SetCampo("fone_C16=" + empresa.Telefone.RemoveNonNumericChars());
            }
            // The issuer's state registration is taken from the invoice itself, not from
            // inscricaoEstadualDoEmitente, and is reduced to digits.
            NFeDataSet.SetCampo("IE_C17=" + nota.NumeroDaInscricaoEstadual.RemoveNonNumericChars());

            // A foreign recipient is identified by its InscricaoMunicipal value in the foreign ID
            // field instead of a CNPJ or CPF.
            if (cliente.IsEstrangeiro)
            {
                NFeDataSet.SetCampo("idEstrangeiro_E03a=" + cliente.InscricaoMunicipal);
            }
            else
            {
                // Unlike the issuer, the recipient's CNPJ and CPF are sent as stored, with no
                // removal of punctuation.
                NFeDataSet.SetCampo(cliente.Juridica ? "CNPJ_E02=" + cliente.Cnpj : "CPF_E03=" + cliente.Cpf);
            }

            // In homologation the recipient's name is replaced by the fixed text the test
            // environment expects. This follows the component's current environment, not the tpAmb
            // value written above.
            NFeDataSet.SetCampo("xNome_E04=" + (NFe.Ambiente == Ambiente.akHomologacao ? "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL" : cliente.Nome));

            if (String.IsNullOrEmpty(cliente.Logradouro))
            {
                throw new Exception("Endereço do destinatário não contém o logradouro!");
            }
            NFeDataSet.SetCampo("xLgr_E06=" + cliente.Logradouro);
            if (String.IsNullOrEmpty(cliente.Numero))
            {
                throw new Exception("Endereço do destinatário não contém o número!");
            }
            NFeDataSet.SetCampo("nro_E07=" + cliente.Numero);
            if (!String.IsNullOrEmpty(cliente.Complemento))
            {
                NFeDataSet.SetCampo("xCpl_E08=" + cliente.Complemento);
            }
            if (String.IsNullOrEmpty(cliente.Bairro))
            {
                throw new Exception("Endereço do destinatário não contém o bairro!");
            }
            NFeDataSet.SetCampo("xBairro_E09=" + cliente.Bairro);
            // The municipality is checked through IdMunicipio, but its code, name and state are
            // read from the Municipio object, so that object must be loaded whenever the ID is
            // non-zero.
            if (cliente.IdMunicipio == 0)
            {
                throw new Exception("Endereço do destinatário não contém o município!");
            }
            NFeDataSet.SetCampo("cMun_E10=" + cliente.Municipio.CodigoIBGE);
            NFeDataSet.SetCampo("xMun_E11=" + cliente.Municipio.Nome);
            NFeDataSet.SetCampo("UF_E12=" + cliente.Municipio.SiglaDoEstado);
            // The recipient's postal code is optional, unlike the issuer's.
            if (!String.IsNullOrEmpty(cliente.Cep))
            {
                NFeDataSet.SetCampo("CEP_E13=" + cliente.Cep.RemoveNonNumericChars());
            }
            NFeDataSet.SetCampo("cPais_E14=" + cliente.CodigoRfbDoPais);
            NFeDataSet.SetCampo("xPais_E15=" + cliente.NomeDoPais);
            if (!String.IsNullOrEmpty(cliente.Telefone))
            {
                NFeDataSet.SetCampo("fone_E16=" + cliente.Telefone.RemoveNonNumericChars());
            }

            // The recipient's state registration is sent only when the recipient is flagged as
            // having one.
            if (cliente.IsPossuiInscricaoEstadual)
            {
                NFeDataSet.SetCampo("IE_E17=" + cliente.InscricaoEstadual.RemoveNonNumericChars());
            }

            // The recipient's state-registration indicator: "1" when it has a registration, "2"
            // when exempt, "9" otherwise. Having a registration wins over being exempt if both
            // flags are set.
            if (cliente.IsPossuiInscricaoEstadual)
            {
                NFeDataSet.SetCampo("indIEDest_E16a=1");
            }
            else if (cliente.IsIsentoDeInscricaoEstadual)
            {
                NFeDataSet.SetCampo("indIEDest_E16a=2");
            }
            else
            {
                NFeDataSet.SetCampo("indIEDest_E16a=9");
            }

            // Items marked IsTotal are dropped once here, and this same list feeds both the
            // invoice totals and the item loop, so the totals always sum the exact items sent.
            var itens = nota.Itens.Where(i => !i.IsTotal).ToList();
            // Amounts are formatted with the current culture and then have the comma swapped for a
            // dot. Under a comma-decimal culture 1234.5 becomes "1234,50" and then "1234.50"; the
            // "0.00" pattern has no group separator, so no other commas can appear.
            NFeDataSet.SetCampo("vBC_W03=" + itens.Sum(i => i.ValorBcIcms).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vICMS_W04=" + itens.Sum(i => i.ValorIcmsDevido).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vICMSDeson_W04a=" + itens.Sum(i => i.ValorIcmsDesonerado).ToString("0.00").Replace(",", "."));
            // These interpolated literals are doubles, so the field receives "0", not "0.00".
            NFeDataSet.SetCampo($"vFCP_W04h={0.00}");
            NFeDataSet.SetCampo("vBCST_W05=" + itens.Sum(i => i.ValorBcIcmsSt).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vST_W06=" + itens.Sum(i => i.ValorIcmsSt).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo($"vFCPST_W06a={0.00}");
            NFeDataSet.SetCampo($"vFCPSTRet_W06b={0.00}");
            NFeDataSet.SetCampo("vProd_W07=" + itens.Sum(i => i.ValorTotal).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vFrete_W08=" + itens.Sum(i => i.ValorFrete).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vSeg_W09=" + itens.Sum(i => i.ValorSeguro).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vDesc_W10=" + itens.Sum(i => i.ValorDesconto).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo($"vII_W11={0.00}");
            NFeDataSet.SetCampo("vIPI_W12=" + itens.Sum(i => i.ValorIpi).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo($"vIPIDevol_W12a={0.00}");
            NFeDataSet.SetCampo("vPIS_W13=" + itens.Sum(i => i.ValorPis).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vCOFINS_W14=" + itens.Sum(i => i.ValorCofins).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vOutro_W15=" + itens.Sum(i => i.ValorOutrasDespesas).ToString("0.00").Replace(",", "."));
            // The invoice total is the sum of each item's ValorLiquido. It is not recomputed from
            // the other totals written above.
            NFeDataSet.SetCampo("vNF_W16=" + itens.Sum(i => i.ValorLiquido).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vTotTrib_W16a=" + itens.Sum(i => i.ValorDosTributos).ToString("0.00").Replace(",", "."));

            // Item numbers start at 1 and follow the order of the filtered list, so an IsTotal
            // entry leaves no gap in the numbering.
            int contadorDeItens = 0;
            foreach (NotaFiscalDeSaidaDTO.Item item in itens)
            {
                NFeDataSet.IncluirItem();
                contadorDeItens++;
                // The item number is written before any check, so an item that fails a check below
                // still has its number set when the exception stops the fill.
                NFeDataSet.SetCampo($"nItem_H02={contadorDeItens}");
                if (item.IdItem == null)
                {
                    throw new Exception($"Item {contadorDeItens} - {item.Especificacoes} sem código!");
                }
                NFeDataSet.SetCampo($"cProd_I02={item.IdItem.Value}");
                // An item with no GTIN gets the text "SEM GTIN", used for both the commercial and
                // the taxable barcode fields.
                string gtin = String.IsNullOrEmpty(item.Gtin) ? "SEM GTIN" : item.Gtin;
                NFeDataSet.SetCampo("cEAN_I03=" + gtin);
                // Line breaks become spaces and the text is trimmed before Truncate(120), so a
                // description with a trailing newline is not cut short by it.
                NFeDataSet.SetCampo("xProd_I04=" + item.Especificacoes.Replace("\n", " ").Replace("\r", " ").Trim().Truncate(120));
                if (String.IsNullOrEmpty(item.CodigoNcm))
                {
                    throw new Exception($"Item {contadorDeItens} - {item.Especificacoes} sem código NCM!");
                }
                NFeDataSet.SetCampo("NCM_I05=" + item.CodigoNcm);
                if (!String.IsNullOrEmpty(item.Cest))
                {
                    NFeDataSet.SetCampo("CEST_I05c=" + item.Cest);
                }
                if (item.CodigoBeneficioFiscalUF != null)
                {
                    NFeDataSet.SetCampo("cBenef_I05f=" + item.CodigoBeneficioFiscalUF);
                }
                if (item.CfopSaida == null)
                {
                    throw new Exception($"Item {contadorDeItens} - {item.Especificacoes} sem CFOP de saída!");
                }
                NFeDataSet.SetCampo($"CFOP_I08={item.CfopSaida}");
                NFeDataSet.SetCampo("uCom_I09=" + item.AbreviaturaDaUnidadeDeMedida);
                // Quantities show up to four decimals with no trailing zeros: 2.5 gives "2.5" and
                // 10 gives "10".
                NFeDataSet.SetCampo("qCom_I10=" + item.Quantidade.ToString("0.####").Replace(",", "."));
                // Unit prices keep at least two and up to ten decimals: 7 gives "7.00" and 3.14159
                // gives "3.14159".
                NFeDataSet.SetCampo("vUnCom_I10a=" + item.ValorUnitario.ToString("0.00########").Replace(",", "."));
                NFeDataSet.SetCampo("vProd_I11=" + item.ValorTotal.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("cEANTrib_I12=" + gtin);
                NFeDataSet.SetCampo("uTrib_I13=" + item.AbreviaturaDaUnidadeDeMedidaTributavel);
                NFeDataSet.SetCampo("qTrib_I14=" + item.QuantidadeTributavel.ToString("0.####").Replace(",", "."));
                NFeDataSet.SetCampo("vUnTrib_I14a=" + item.ValorUnitarioDeTributacao.ToString("0.00########").Replace(",", "."));
                // Every item is flagged as counting towards the invoice total. This agrees with
                // vProd_W07 summing all ValorTotal values.
                NFeDataSet.SetCampo("indTot_I17b=1");

                // Freight, insurance, discount and other costs are written per item only when
                // positive. Zero or negative amounts leave the field out, though they still count
                // in the totals above.
                if (item.ValorFrete > 0)
                {
                    NFeDataSet.SetCampo("vFrete_I15=" + item.ValorFrete.ToString("0.00").Replace(",", "."));
                }
                if (item.ValorSeguro > 0)
                {
                    NFeDataSet.SetCampo("vSeg_I16=" + item.ValorSeguro.ToString("0.00").Replace(",", "."));
                }
                if (item.ValorDesconto > 0)
                {
                    NFeDataSet.SetCampo("vDesc_I17=" + item.ValorDesconto.ToString("0.00").Replace(",", "."));
                }
                if (item.ValorOutrasDespesas > 0)
                {
                    NFeDataSet.SetCampo("vOutro_I17a=" + item.ValorOutrasDespesas.ToString("0.00").Replace(",", "."));
                }

                // The approximate tax amount is sent for every item, even zero.
                NFeDataSet.SetCampo("vTotTrib_M02=" + item.ValorDosTributos.ToString("0.00").Replace(",", "."));

                // The PIS and COFINS CSTs and the goods origin are required for every regime; the
                // ICMS CST is required only under the normal regime below.
                if (item.CstPis == null)
                {
                    throw new Exception($"Item {contadorDeItens} - {item.Especificacoes} sem código de situação tributária do PIS!");
                }
                if (item.CstCofins == null)
                {
                    throw new Exception($"Item {contadorDeItens} - {item.Especificacoes} sem código de situação tributária da COFINS!");
                }
                if (item.OrigemMercadoria == null)
                {
                    throw new Exception($"Item {contadorDeItens} - {item.Especificacoes} sem origem da mercadoria!");
                }
                // Origin is written for every regime, so Simples Nacional items carry it alongside
                // their CSOSN.
                NFeDataSet.SetCampo("orig_N11=" + item.OrigemMercadoria);

                // The detailed ICMS group applies only to the normal regime. Simples Nacional
                // items get a fixed CSOSN further down, and any other regime code gets neither.
                if (empresa.CodigoRegimeTributario == RegimeTributarioVO.RegimeNormal.Codigo)
                {
                    if (item.CstIcms == null && empresa.CodigoRegimeTributario == RegimeTributarioVO.RegimeNormal.Codigo)
                    {
                        throw new Exception($"Item {contadorDeItens} - {item.Especificacoes} sem código de situação tributária do ICMS!");
                    }
                    // The CST itself is always written. The switch below then adds the fields that
                    // CST needs, and a CST with no matching case gets only this field.
                    NFeDataSet.SetCampo("CST_N12=" + item.CstIcms);

                    // Each case raises its own error when a required base modality is missing, so
                    // the same item can pass under one CST and fail under another.
                    switch (item.CstIcms)
                    {
                        case "00":
                            if (item.ModalidadeBcIcms == null)
                            {
                                throw new Exception($"Item {contadorDeItens} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS!");
                            }
                            NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                            NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                            break;
                        case "10":
                            if (item.ModalidadeBcIcms == null)
                            {
                                throw new Exception($"Item {contadorDeItens} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS!");
                            }
                            NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                            NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                            if (item.ModalidadeBcIcmsSt == null)
                            {
                                throw new Exception($"Item {contadorDeItens} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS ST!");
                            }
                            NFeDataSet.SetCampo("modBCST_N18=" + item.ModalidadeBcIcmsSt);
                            NFeDataSet.SetCampo("vBCST_N21=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pICMSST_N22=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vICMSST_N23=" + item.ValorIcmsSt.ToString("0.00").Replace(",", "."));
                            // The margin is never read from the item; it is computed by
                            // icmsService from the ICMS base and the ST base. The other ST cases
                            // use the same rule.
                            if (item.ModalidadeBcIcmsSt != null && item.ModalidadeBcIcmsSt == ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo)
                            {
                                decimal margemDeValorAgregado = icmsService.CalculaPercentualDeMargemDeValorAgregado(item.ValorBcIcms, item.ValorBcIcmsSt);
                                NFeDataSet.SetCampo("pMVAST_N19=" + margemDeValorAgregado.ToString("0.00").Replace(",", "."));
                            }
                            break;
                        case "20":
                            // The reduction percentage is derived from the item rather than
                            // stored: total 100 with an ICMS base of 60 gives a difference of 40,
                            // and 40/100×100 = 40, written "40.00".
                            decimal ValorDoDiferidoDoIcms = item.ValorTotal - item.ValorBcIcms;
                            // A zero base or zero total gives 0 and also avoids dividing by zero.
                            // decimal.Round with no digits rounds to a whole percentage, to the
                            // even neighbour at .5.
                            decimal percentualDeDiferimentoIcms = item.ValorBcIcms == 0 || item.ValorTotal == 0 ? 0M : decimal.Round((ValorDoDiferidoDoIcms / item.ValorTotal) * 100);
                            if (item.ModalidadeBcIcms == null)
                            {
                                throw new Exception($"Item {contadorDeItens} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS!");
                            }
                            NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                            NFeDataSet.SetCampo("pRedBC_N14=" + percentualDeDiferimentoIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                            if (item.ValorIcmsDesonerado != 0)
                            {
                                NFeDataSet.SetCampo("vICMSDESON_N28a=" + item.ValorIcmsDesonerado.ToString("0.00").Replace(",", "."));
                                NFeDataSet.SetCampo("motDesICMS_N28=" + item.MotivoDesoneracaoIcms);
                            }
                            break;
                        case "30":
                            NFeDataSet.SetCampo("vBCST_N21=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pICMSST_N22=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vICMSST_N23=" + item.ValorIcmsSt.ToString("0.00").Replace(",", "."));
                            if (item.ModalidadeBcIcmsSt != null && item.ModalidadeBcIcmsSt == ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo)
                            {
                                decimal margemDeValorAgregado = icmsService.CalculaPercentualDeMargemDeValorAgregado(item.ValorBcIcms, item.ValorBcIcmsSt);
                                NFeDataSet.SetCampo("pMVAST_N19=" + margemDeValorAgregado.ToString("0.00").Replace(",", "."));
                            }
                            // Under CST 30 the relief fields are written when a reason exists,
                            // whatever the relieved amount. Under CST 20 the test is instead a
                            // non-zero relieved amount.
                            if (item.MotivoDesoneracaoIcms != null)
                            {
                                NFeDataSet.SetCampo("motDesICMS_N28=" + item.MotivoDesoneracaoIcms);
                                NFeDataSet.SetCampo("vICMSDESON_N28a=" + item.ValorIcmsDesonerado.ToString("0.00").Replace(",", "."));
                            }
                            break;
                        case "51":
                            // CST 51 takes its reduction and deferral percentages directly from
                            // the item. The base modality is optional here.
                            if (item.ModalidadeBcIcms != null)
                            {
                                NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                            }
                            // "0.00##" keeps two to four decimals: 33.3333 gives "33.3333" and 10
                            // gives "10.00".
                            NFeDataSet.SetCampo("pRedBC_N14=" + item.PercReducaoBaseDeCalculoIcms.ToString("0.00##").Replace(",", "."));
                            NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vICMSOp_N16a=" + item.ValorIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pDif_N16b=" + item.PercDiferimentoIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vICMSDif_N16c=" + item.ValorIcmsDiferido.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                            break;
                        case "60":
                            // The difference is divided by the total: total 100 with base 80 gives
                            // 20/100×100 = 20, written "20.00". A zero total gives 0.
                            decimal diferimentoDoIcmsST = item.ValorTotal - item.ValorBcIcms;
                            decimal percentualDeDiferimentoIcmsST = item.ValorTotal == 0 ? 0M : decimal.Round((diferimentoDoIcmsST / item.ValorTotal) * 100);
                            NFeDataSet.SetCampo("vBCSTRet_N26=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pST_N26a=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vICMSSTRet_N27=" + item.ValorIcmsSt.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pRedBCEfet_N34=" + percentualDeDiferimentoIcmsST.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vBCEfet_N35=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pICMSEfet_N36=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vICMSEfet_N37=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                            break;
                        case "70":
                            decimal diferimentoDoIcms = item.ValorTotal - item.ValorBcIcms;
                            // Same derivation as CST 60, dividing by the total: total 150 with
                            // base 100 gives 50/150×100 = 33.
                            decimal percentualDeDiferimentoDoIcms = item.ValorTotal == 0 ? 0M : decimal.Round((diferimentoDoIcms / item.ValorTotal) * 100);
                            if (item.ModalidadeBcIcms != null)
                            {
                                NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                            }
                            NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                            NFeDataSet.SetCampo("pRedBC_N14=" + percentualDeDiferimentoDoIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                            if (item.ModalidadeBcIcmsSt == null)
                            {
                                throw new Exception($"Item {contadorDeItens} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS ST!");
                            }
                            NFeDataSet.SetCampo("modBCST_N18=" + item.ModalidadeBcIcmsSt);
                            NFeDataSet.SetCampo("vBCST_N21=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pICMSST_N22=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vICMSST_N23=" + item.ValorIcmsSt.ToString("0.00").Replace(",", "."));
                            if (item.ModalidadeBcIcmsSt != null && item.ModalidadeBcIcmsSt == ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo)
                            {
                                decimal margemDeValorAgregado = icmsService.CalculaPercentualDeMargemDeValorAgregado(item.ValorBcIcms, item.ValorBcIcmsSt);
                                NFeDataSet.SetCampo("pMVAST_N19=" + margemDeValorAgregado.ToString("0.00").Replace(",", "."));
                            }
                            if (item.MotivoDesoneracaoIcms != null)
                            {
                                NFeDataSet.SetCampo("vICMSDESON_N28a=" + item.ValorIcmsDesonerado.ToString("0.00").Replace(",", "."));
                                NFeDataSet.SetCampo("motDesICMS_N28=" + item.MotivoDesoneracaoIcms);
                            }
                            break;
                        // CST 90 always needs the own-ICMS modality and fields, and adds the ST
                        // group only when the item has ST tax.
                        case "90":
                            if (item.ModalidadeBcIcms == null)
                            {
                                throw new Exception($"Item {contadorDeItens} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS!");
                            }
                            NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                            NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                            // Nothing here checks the ST modality, so an item with ST tax and no
                            // ST modality is sent with an empty modBCST_N18.
                            if (item.ValorIcmsSt > 0)
                            {
                                NFeDataSet.SetCampo("modBCST_N18=" + item.ModalidadeBcIcmsSt);
                                NFeDataSet.SetCampo("vBCST_N21=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                                NFeDataSet.SetCampo("pICMSST_N22=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                                NFeDataSet.SetCampo("vICMSST_N23=" + item.ValorIcmsSt.ToString("0.00").Replace(",", "."));
                                if (item.ModalidadeBcIcmsSt != null && item.ModalidadeBcIcmsSt == ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo)
                                {
                                    decimal margemDeValorAgregado = icmsService.CalculaPercentualDeMargemDeValorAgregado(item.ValorBcIcms, item.ValorBcIcmsSt);
                                    NFeDataSet.SetCampo("pMVAST_N19=" + margemDeValorAgregado.ToString("0.00").Replace(",", "."));
                                }
                            }
                            break;
                    }
                }

                // Simples Nacional items all get the same CSOSN 300, whatever their CST fields
                // hold.
                if (empresa.CodigoRegimeTributario == RegimeTributarioVO.SimplesNacional.Codigo)
                {
                    NFeDataSet.SetCampo("CSOSN_N12a=300");
                }

                // The IPI group is added only when the item has IPI, with a fixed enquadramento
                // code of 999 and a fixed CST of 50; the base is the item's total value.
                if (item.ValorIpi > 0)
                {
                    // The rate is derived to four decimals: IPI 15 on a total of 200 gives
                    // 15/200×100 = 7.5, written "7.5000". A zero total gives 0.
                    decimal aliquotaIpi = item.ValorTotal == 0 ? 0M : decimal.Round((item.ValorIpi / item.ValorTotal) * 100, 4);
                    NFeDataSet.SetCampo("cEnq_O06=999");
                    NFeDataSet.SetCampo("CST_O09=50");
                    NFeDataSet.SetCampo("vBC_O10=" + item.ValorTotal.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pIPI_O13=" + aliquotaIpi.ToString("0.0000").Replace(",", "."));
                    NFeDataSet.SetCampo("vIPI_O14=" + item.ValorIpi.ToString("0.00").Replace(",", "."));
                }

                // CSTs 01 and 02 and every code not listed send base, rate and amount. 03 sends a
                // quantity-based rate, and 04 to 09 send the CST alone.
                switch (item.CstPis)
                {
                    case "01":
                    case "02":
                        NFeDataSet.SetCampo("CST_Q06=" + item.CstPis);
                        NFeDataSet.SetCampo("vBC_Q07=" + item.ValorBcPis.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("pPIS_Q08=" + item.AliquotaPis.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("vPIS_Q09=" + item.ValorPis.ToString("0.00").Replace(",", "."));
                        break;
                    case "03":
                        // The per-unit rate is PIS divided by quantity, rounded and formatted to
                        // four decimals: PIS 1.50 on 4 units gives 0.375, written "0.375".
                        // A zero quantity gives 0.
                        decimal aliquota = item.Quantidade == 0 ? 0M : decimal.Round(item.ValorPis / item.Quantidade, 4);
                        NFeDataSet.SetCampo("CST_Q06=" + item.CstPis);
                        NFeDataSet.SetCampo("qBCProd_Q10=" + item.Quantidade.ToString("0.####").Replace(",", "."));
                        NFeDataSet.SetCampo("vAliqProd_Q11=" + aliquota.ToString("0.####").Replace(",", "."));
                        NFeDataSet.SetCampo("vPIS_Q09=" + item.ValorPis.ToString("0.00").Replace(",", "."));
                        break;
                    case "04":
                    case "05":
                    case "06":
                    case "07":
                    case "08":
                    case "09":
                        NFeDataSet.SetCampo("CST_Q06=" + item.CstPis);
                        break;
                    default:
                        NFeDataSet.SetCampo("CST_Q06=" + item.CstPis);
                        NFeDataSet.SetCampo("vBC_Q07=" + item.ValorBcPis.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("pPIS_Q08=" + item.AliquotaPis.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("vPIS_Q09=" + item.ValorPis.ToString("0.00").Replace(",", "."));
                        break;
                }

                // PIS ST is added only when its amount is positive, independent of the CST chosen
                // above.
                if (item.ValorPisSt > 0)
                {
                    NFeDataSet.SetCampo("vBC_R02=" + item.ValorBcPisSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pPIS_R03=" + item.AliquotaPisSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vPIS_R06=" + item.ValorPisSt.ToString("0.00").Replace(",", "."));
                }

                // Same layout as the PIS switch, but with the COFINS fields and values.
                switch (item.CstCofins)
                {
                    case "01":
                    case "02":
                        NFeDataSet.SetCampo("CST_S06=" + item.CstCofins);
                        NFeDataSet.SetCampo("vBC_S07=" + item.ValorBcCofins.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("pCOFINS_S08=" + item.AliquotaCofins.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("vCOFINS_S11=" + item.ValorCofins.ToString("0.00").Replace(",", "."));
                        break;
                    case "03":
                        // As for PIS, the rate keeps up to four decimals: COFINS 1.50 on 4
                        // units gives "0.375", not "0.38".
                        decimal aliquota = item.Quantidade == 0 ? 0M : decimal.Round(item.ValorCofins / item.Quantidade, 4);
                        NFeDataSet.SetCampo("CST_S06=" + item.CstCofins);
                        NFeDataSet.SetCampo("qBCProd_S09=" + item.Quantidade.ToString("0.####").Replace(",", "."));
                        NFeDataSet.SetCampo("vAliqProd_S10=" + aliquota.ToString("0.####").Replace(",", "."));
                        NFeDataSet.SetCampo("vCOFINS_S11=" + item.ValorCofins.ToString("0.00").Replace(",", "."));
                        break;
                    case "04":
                    case "05":
                    case "06":
                    case "07":
                    case "08":
                    case "09":
                        NFeDataSet.SetCampo("CST_S06=" + item.CstCofins);
                        break;
                    default:
                        NFeDataSet.SetCampo("CST_S06=" + item.CstCofins);
                        NFeDataSet.SetCampo("vBC_S07=" + item.ValorBcCofins.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("pCOFINS_S08=" + item.AliquotaCofins.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("vCOFINS_S11=" + item.ValorCofins.ToString("0.00").Replace(",", "."));
                        break;
                }

                // COFINS ST is added only when its amount is positive.
                if (item.ValorCofinsSt > 0)
                {
                    NFeDataSet.SetCampo("vBC_T02=" + item.ValorBcCofinsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pCOFINS_T03=" + item.AliquotaCofinsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vCOFINS_T06=" + item.ValorCofinsSt.ToString("0.00").Replace(",", "."));
                }

                // SalvarItem closes the record IncluirItem opened. Every item passes both calls,
                // and if any check above throws, the item stays unsaved and the invoice is never
                // saved.
                NFeDataSet.SalvarItem();
            }

            // One VOL part per volume. nota.Volumes is enumerated without a null check, so it must
            // be at least an empty list.
            foreach (NotaFiscalDeSaidaDTO.Volume volume in nota.Volumes)
            {
                NFeDataSet.IncluirParte("VOL");
                // The count and both weights are optional per volume, but the species is always
                // written, even when empty or null.
                if (volume.Quantidade != null)
                {
                    NFeDataSet.SetCampo($"qVol_X27={volume.Quantidade.Value}");
                }
                NFeDataSet.SetCampo("esp_X28=" + volume.Especie);
                if (volume.PesoLiquido.HasValue)
                {
                    NFeDataSet.SetCampo("pesoL_X31=" + volume.PesoLiquido.Value.ToString("0.000").Replace(",", "."));
                }
                if (volume.PesoBruto.HasValue)
                {
                    NFeDataSet.SetCampo("pesoB_X32=" + volume.PesoBruto.Value.ToString("0.000").Replace(",", "."));
                }
                NFeDataSet.SalvarParte("VOL");
            }

            // The billing block appears only when there are instalments. Its number is the invoice
            // number, and its original and net values are both the invoice's ValorLiquido with a
            // zero discount.
            if (nota.Duplicatas != null && nota.Duplicatas.Any())
            {
                NFeDataSet.SetCampo("nFat_Y03=" + nota.NumeroNotaFiscal);
                NFeDataSet.SetCampo("vOrig_Y04=" + nota.ValorLiquido.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo($"vDesc_Y05={0.00}");
                NFeDataSet.SetCampo("vLiq_Y06=" + nota.ValorLiquido.ToString("0.00").Replace(",", "."));
                foreach (NotaFiscalDeSaidaDTO.Duplicata duplicata in nota.Duplicatas)
                {
                    NFeDataSet.IncluirCobranca();
                    // The instalment number is padded to three digits: NumeroParcela "1" gives
                    // "001".
                    NFeDataSet.SetCampo($"nDup_Y08={duplicata.NumeroParcela.ToInt():000}");
                    NFeDataSet.SetCampo($"dVenc_Y09={duplicata.DataVencimento:yyyy-MM-dd}");
                    NFeDataSet.SetCampo("vDup_Y10=" + duplicata.Valor.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SalvarCobranca();
                }
            }
            // Returns and adjustments send payment type 90 with zero value; every other purpose
            // sends type 14 with the invoice's net value.
            int meioDePagamento = nota.Finalidade == FinalidadeDeNFeVO.Devolucao.Codigo || nota.Finalidade == FinalidadeDeNFeVO.Ajuste.Codigo ? 90 : 14;
            decimal valorDoPagamento = nota.Finalidade == FinalidadeDeNFeVO.Devolucao.Codigo || nota.Finalidade == FinalidadeDeNFeVO.Ajuste.Codigo ? 0M : nota.ValorLiquido;
            NFeDataSet.IncluirParte("YA");
            NFeDataSet.SetCampo($"tPag_YA02={meioDePagamento}");
            NFeDataSet.SetCampo("vPag_YA03=" + valorDoPagamento.ToString("0.00").Replace(",", "."));
            NFeDataSet.SalvarParte("YA");
            // The freight modality is checked only here, after items and payment are filled, so a
            // missing modality still discards all that work.
            if (nota.ModalidadeFrete == null)
            {
                throw new Exception("Modalidade de transporte não informada!");
            }
            NFeDataSet.SetCampo($"modFrete_X02={nota.ModalidadeFrete}");
            // When the modality is "no transport", carrier, vehicle and trailer are all left out,
            // even if the invoice holds them.
            if (nota.ModalidadeFrete != ModalidadeFreteVO.SemOcorrenciaDeTransporte.Codigo)
            {
                // A carrier is optional even when there is transport. Its address is sent only
                // when both street and number exist, joined by a space.
                if (transportadora != null)
                {
                    NFeDataSet.SetCampo(transportadora.Juridica ? "CNPJ_X04=" + transportadora.Cnpj : "CPF_X05=" + transportadora.Cpf);
                    NFeDataSet.SetCampo("xNome_X06=" + transportadora.Nome);
                    if (!String.IsNullOrEmpty(transportadora.InscricaoEstadual))
                    {
                        NFeDataSet.SetCampo("IE_X07=" + transportadora.InscricaoEstadual.RemoveNonNumericChars());
                    }
                    if (!String.IsNullOrEmpty(transportadora.Logradouro) && !String.IsNullOrEmpty(transportadora.Numero))
                    {
                        NFeDataSet.SetCampo("xEnder_X08=" + transportadora.Logradouro + " " + transportadora.Numero);
                    }
                    // IdMunicipio above zero is taken as proof that Municipio is loaded, as for
                    // the recipient.
                    if (transportadora.IdMunicipio > 0)
                    {
                        NFeDataSet.SetCampo("xMun_X09=" + transportadora.Municipio.Nome);
                        NFeDataSet.SetCampo("UF_X10=" + transportadora.Municipio.SiglaDoEstado);
                    }
                }
                if (!String.IsNullOrEmpty(nota.PlacaDoVeiculo))
                {
                    // Hyphens are removed from plates: "ABC-1234" becomes "ABC1234".
                    NFeDataSet.SetCampo("placa_X19=" + nota.PlacaDoVeiculo.Replace("-", String.Empty));
                }
                if (!String.IsNullOrEmpty(nota.SiglaDoEstadoDoVeiculo))
                {
                    NFeDataSet.SetCampo("UF_X20=" + nota.SiglaDoEstadoDoVeiculo);
                }
                if (!String.IsNullOrEmpty(nota.PlacaDoReboque))
                {
                    NFeDataSet.SetCampo("placa_X23=" + nota.PlacaDoReboque.Replace("-", String.Empty));
                }
                if (!String.IsNullOrEmpty(nota.SiglaDoEstadoDoReboque))
                {
                    NFeDataSet.SetCampo("UF_X24=" + nota.SiglaDoEstadoDoReboque);
                }
            }

            // Fixed technical-contact block, written with the same values on every invoice.
            NFeDataSet.SetCampo("CNPJ_ZD02=00000000000000");
            NFeDataSet.SetCampo("xContato_ZD04=Contato");
            NFeDataSet.SetCampo("email_ZD05=contato@empresa.example");
            NFeDataSet.SetCampo("fone_ZD06=0000000000");

            // Both additional-information texts have line breaks replaced with spaces and are
            // trimmed. Unlike the description, they are not truncated.
            if (nota.InformacoesAdicionaisFisco != null)
            {
                NFeDataSet.SetCampo("infAdFisco_Z02=" + nota.InformacoesAdicionaisFisco.Replace("\n", " ").Replace("\r", " ").Trim());
            }

            if (nota.InformacoesComplementares != null)
            {
                NFeDataSet.SetCampo("infCpl_Z03=" + nota.InformacoesComplementares.Replace("\n", " ").Replace("\r", " ").Trim());
            }

            // The export block appears only for a foreign recipient on an exit invoice, using the
            // issuer's state and municipality name, truncated to 60 characters.
            if (cliente.IsEstrangeiro && nota.TipoDeNotaFiscal == TipoDeNotaFiscalVO.Saida.Id)
            {
                NFeDataSet.SetCampo("UFSaidaPais_ZA02=" + inscricaoEstadualDoEmitente.Endereco.SiglaDoEstado);
                NFeDataSet.SetCampo("xLocExporta_ZA03=" + inscricaoEstadualDoEmitente.Endereco.NomeDoMunicipio.Truncate(60));
            }

            // Salvar commits the invoice to the batch that LoteNFe returns. Only after this do
            // TransmiteNota and GeraDanfePreviewEmPdf see it.
            NFeDataSet.Salvar();
        }

        /// <summary>
        /// Returns "3" for any foreign recipient. Otherwise it compares Left(2) of the recipient's
        /// and the issuer's IBGE municipality codes and returns "1" when they are equal and "2"
        /// when they differ.
        /// </summary>
        private static string destinoDaOperacao(ClienteFornecedorDTO cliente, InscricaoEstadualDTO inscricaoEstadualDoEmitente)
        {
            if (cliente.IsEstrangeiro)
            {
                return DestinoDaOperacao.Exterior;
            }
            // This is read only for a domestic recipient, so a foreign client's Municipio is never
            // touched here.
            if (cliente.Municipio.CodigoIBGE.Left(2) == inscricaoEstadualDoEmitente.Endereco.CodigoIbgeMunicipio.Left(2))
            {
                return DestinoDaOperacao.Interna;
            }
            return DestinoDaOperacao.Interestadual;
        }

        /// <summary>
        /// Signs and sends the batch CarregaNota saved and returns the receipt number, which
        /// ConsultaRecibo then polls for the actual result.
        /// </summary>
        public string TransmiteNota()
        {
            string ListaDeNotas = NFeDataSet.LoteNFe;
            // Signing uses the certificate configured by InicializaComponente and returns the
            // signed batch that is sent next.
            ListaDeNotas = NFe.AssinarNota(ListaDeNotas);
            // The reply XML overwrites the variable, so only the reply is parsed below.
            ListaDeNotas = NFe.EnviarNF("1", ListaDeNotas, false);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(ListaDeNotas);

            // If the reply carries no nRec element, for example because the batch was refused at
            // once, Item(0) is null and this line throws NullReferenceException.
            return doc.GetElementsByTagName("nRec").Item(0).InnerText;
        }

        /// <summary>
        /// Queries a receipt and maps the reply to a ProtocoloNFe that keeps the raw XML. When the
        /// reply has a per-invoice protocol, the status and reason come from it; otherwise they
        /// come from the reply's top level.
        /// </summary>
        public ProtocoloNFe ConsultaRecibo(string numeroDoRecibo)
        {
            string xml = NFe.ConsultarRecibo(numeroDoRecibo);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            // The XPath queries below can only find the reply's elements through a prefix bound to
            // the NF-e namespace, because the reply uses a default namespace.
            XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable);
            xmlns.AddNamespace("a", @"http://www.portalfiscal.inf.br/nfe");

            // Each branch is chosen by a plain substring test on the raw text. The access key and
            // protocol stay null when their tags do not appear, and the ?. on nProt also gives
            // null if that node is missing.
            return new ProtocoloNFe
            {
                ArquivoXml = xml,
                ChaveDeAcesso = xml.Contains("chNFe") ? doc.SelectSingleNode("/a:retConsReciNFe/a:protNFe/a:infProt/a:chNFe", xmlns).InnerText : null,
                CodigoSituacao = xml.Contains("protNFe") ? doc.SelectSingleNode("/a:retConsReciNFe/a:protNFe/a:infProt/a:cStat", xmlns).InnerText : doc.SelectSingleNode("/a:retConsReciNFe/a:cStat", xmlns).InnerText,
                Motivo = xml.Contains("protNFe") ? doc.SelectSingleNode("/a:retConsReciNFe/a:protNFe/a:infProt/a:xMotivo", xmlns).InnerText : doc.SelectSingleNode("/a:retConsReciNFe/a:xMotivo", xmlns).InnerText,
                NumeroProtocolo = xml.Contains("nProt") ? doc.SelectSingleNode("/a:retConsReciNFe/a:protNFe/a:infProt/a:nProt", xmlns)?.InnerText : null,
            };
        }

        /// <summary>
        /// Returns the invoice XML the component saved under XmlDestinatario as
        /// "&lt;key&gt;-nfe.xml". XmlDocument.Load throws when that file does not exist.
        /// </summary>
        public string ConsultaXml(string chaveDeAcesso)
        {
            // The key is joined straight into the path, so it must be the bare access key.
            string arquivo = Context.CaminhoArquivosNFe + @"\XmlDestinatario\" + chaveDeAcesso + "-nfe.xml";
            XmlDocument doc = new XmlDocument();
            doc.Load(arquivo);
            return doc.InnerXml;
        }

        /// <summary>
        /// Exports a PDF of the given invoice XML to a new temp file named after the current date
        /// and time and returns its path. This overload exports it without the emitter logo.
        /// </summary>
        public string GeraDanfeEmPdf(string arquivoXml)
        {
            // Two calls within the same clock interval can produce the same name, depending on
            // FileNameFacilities, so a second export may overwrite the first.
            string caminhoPdf = Path.GetTempPath() + @"\" + FileNameFacilities.FileNameFromCurrentDateTime() + ".pdf";

            NFe.LogotipoEmitente = null;
            NFe.ExportarDanfe("123", arquivoXml, null, 1, caminhoPdf);

            return caminhoPdf;
        }

        /// <summary>
        /// Same export as the overload above, but the logo comes from the given bytes. Null bytes
        /// give a PDF with no logo.
        /// </summary>
        public string GeraDanfeEmPdf(string arquivoXml, byte[] logotipo)
        {
            string caminhoPdf = Path.GetTempPath() + @"\" + FileNameFacilities.FileNameFromCurrentDateTime() + ".pdf";

            // The logo setting stays on the shared component, so a later export that does not set
            // it reuses this file.
            NFe.LogotipoEmitente = salvaLogotipo(logotipo);
            NFe.ExportarDanfe("123", arquivoXml, null, 1, caminhoPdf);

            return caminhoPdf;
        }

        /// <summary>
        /// Same export, but the caller names the PDF. Re-using a name overwrites the earlier file
        /// in the temp folder.
        /// </summary>
        public string GeraDanfeEmPdf(string arquivoXml, string fileName, byte[] logotipo)
        {
            string caminhoPdf = Path.GetTempPath() + @"\" + 
                fileName + ".pdf";

            NFe.LogotipoEmitente = salvaLogotipo(logotipo);
            NFe.ExportarDanfe("123", arquivoXml, null, 1, caminhoPdf);

            return caminhoPdf;
        }

        /// <summary>
        /// Builds a PDF preview of the invoice CarregaNota saved, signing it first without sending
        /// it, so the preview shows what TransmiteNota would send.
        /// </summary>
        public string GeraDanfePreviewEmPdf(byte[] logotipo)
        {
            string listaDeNotas = NFeDataSet.LoteNFe;
            // The signed batch is used only for the preview; TransmiteNota signs the batch again
            // from LoteNFe.
            listaDeNotas = NFe.AssinarNota(listaDeNotas);

            string caminhoPdf = Path.GetTempPath() + @"\" + FileNameFacilities.FileNameFromCurrentDateTime() + ".pdf";

            NFe.LogotipoEmitente = salvaLogotipo(logotipo);
            // The preview export receives the signed batch text directly, not a file path.
            NFe.ExportarPreverDanfe(listaDeNotas, null, caminhoPdf);

            return caminhoPdf;
        }

        /// <summary>
        /// Exports a correction-letter XML to a PDF in the temp folder with a time-based name and
        /// returns its path.
        /// </summary>
        public string GeraCceEmPdf(string arquivoXml)
        {
            string caminhoPdf = Path.GetTempPath() + @"\" + FileNameFacilities.FileNameFromCurrentDateTime() + ".pdf";
            
            NFe.ExportarCCe(arquivoXml, caminhoPdf);

            return caminhoPdf;
        }

        /// <summary>
        /// Sends a cancellation event for an authorised invoice and returns the event's status and
        /// reason, taken from the event itself when present and otherwise from the batch level.
        /// </summary>
        public ProtocoloNFe CancelaNota(string chaveDeAcesso, string numeroProtocoloSefaz, string justificativa)
        {
            // The local time is formatted without an offset; UtcOffset is passed to the component
            // as a separate argument.
            string dataDeCancelamento = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
            // The batch ID is always 1.
            string xml = NFe.CancelarNFeEventoIdLote(chaveDeAcesso, numeroProtocoloSefaz, justificativa, dataDeCancelamento, 1, UtcOffset, "1");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable);
            xmlns.AddNamespace("a", @"http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4");
            xmlns.AddNamespace("b", @"http://www.portalfiscal.inf.br/nfe");
            // The reply is wrapped in a SOAP result element, so two prefixes are needed: one for
            // the wrapper and one for the NF-e elements inside it.
            return new ProtocoloNFe
            {
                CodigoSituacao = xml.Contains("infEvento") ? doc.SelectSingleNode("/a:nfeResultMsg/b:retEnvEvento/b:retEvento/b:infEvento/b:cStat", xmlns).InnerText : doc.SelectSingleNode("/a:nfeResultMsg/b:retEnvEvento/b:cStat", xmlns).InnerText,
                Motivo = xml.Contains("infEvento") ? doc.SelectSingleNode("/a:nfeResultMsg/b:retEnvEvento/b:retEvento/b:infEvento/b:xMotivo", xmlns).InnerText : doc.SelectSingleNode("/a:nfeResultMsg/b:retEnvEvento/b:xMotivo", xmlns).InnerText
            };
        }

        /// <summary>
        /// Sends a correction letter for an invoice and returns status, reason and protocol. The
        /// caller supplies the state's IBGE code and the sequence number of this correction.
        /// </summary>
        public ProtocoloNFe EnviaCartaDeCorrecao(string chaveDeAcesso, string textoCorrecao, string codigoIBGEDoEstado, int sequencia)
        {
            string dataDoEvento = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
            // The event time is local without an offset, and UtcOffset is passed separately, as in
            // CancelaNota.
            string xml = NFe.EnviarCCe(chaveDeAcesso, textoCorrecao, dataDoEvento, codigoIBGEDoEstado, "123", sequencia, UtcOffset);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNamespaceManager xmlns = new XmlNamespaceManager(doc.NameTable);
            xmlns.AddNamespace("a", @"http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4");
            xmlns.AddNamespace("b", @"http://www.portalfiscal.inf.br/nfe");
            // Status, reason and protocol all take the event-level node when "infEvento" appears
            // in the text, and the batch-level node otherwise.
            return new ProtocoloNFe
            {
                CodigoSituacao = xml.Contains("infEvento") ? doc.SelectSingleNode("/a:nfeResultMsg/b:retEnvEvento/b:retEvento/b:infEvento/b:cStat", xmlns).InnerText : doc.SelectSingleNode("/a:nfeResultMsg/b:retEnvEvento/b:cStat", xmlns).InnerText,
                Motivo = xml.Contains("infEvento") ? doc.SelectSingleNode("/a:nfeResultMsg/b:retEnvEvento/b:retEvento/b:infEvento/b:xMotivo", xmlns).InnerText : doc.SelectSingleNode("/a:nfeResultMsg/b:retEnvEvento/b:xMotivo", xmlns).InnerText,
                NumeroProtocolo = xml.Contains("infEvento") ? doc.SelectSingleNode("/a:nfeResultMsg/b:retEnvEvento/b:retEvento/b:infEvento/b:nProt", xmlns).InnerText : doc.SelectSingleNode("/a:nfeResultMsg/b:retEnvEvento/b:nProt", xmlns).InnerText
            };
        }

        /// <summary>
        /// Voids a range of invoice numbers. It returns status and reason from the component's
        /// receipt log, and the stored voiding XML only when the status is 102.
        /// </summary>
        public ProtocoloNFe TransmiteInutilizacaoDeNotas(InutilizacaoDeNFesDTO inutilizacao)
        {
            // The state code comes from the component's UF, so the overload used in
            // InicializaComponente decides which state is used in the file name.
            string cUF = NFe.ObterCodigoUF(NFe.UF).ToString("00");
            // Right(2) of the year gives its last two digits, which go both into the request and
            // into the file name.
            string ano = inutilizacao.Data.Year.ToString().Right(2);
            // Punctuation is stripped and the document is left-padded to 14 digits, so an 11-digit
            // CPF gets three leading zeros in the file name.
            string cnpjCpf = inutilizacao.CnpjCpf.RemoveNonNumericChars().PadLeft(14, '0');
            string modelo = inutilizacao.ModeloNFe;
            // Series and numbers are padded only for the file name: series "1" becomes "001" and
            // number 45 becomes "000000045". The request itself gets them unpadded.
            string serie = inutilizacao.SerieNFe.PadLeft(3, '0');
            string numeroInicial = inutilizacao.NumeroInicialNFe.ToString("000000000");
            string numeroFinal = inutilizacao.NumeroFinalNFe.ToString("000000000");
            string justificativa = inutilizacao.Justificativa;

            // The returned XML is not used. The result is read from the receipt log file the
            // component records after the call.
            NFe.InutilizarNF(null, ano, cnpjCpf, modelo, inutilizacao.SerieNFe, $"{inutilizacao.NumeroInicialNFe}", $"{inutilizacao.NumeroFinalNFe}", justificativa);

            XmlDocument xmlAutorizado = new XmlDocument();
            // UltimoLogReciboInutilizacao is treated as a path to that log file and loaded from
            // disk.
            xmlAutorizado.Load(NFe.UltimoLogReciboInutilizacao);
            XmlNamespaceManager xmlns = new XmlNamespaceManager(xmlAutorizado.NameTable);
            xmlns.AddNamespace("a", @"http://www.portalfiscal.inf.br/nfe");
            ProtocoloNFe protocoloNFe = new ProtocoloNFe
            {
                CodigoSituacao = xmlAutorizado.SelectSingleNode("/a:retInutNFe/a:infInut/a:cStat", xmlns).InnerText,
                Motivo = xmlAutorizado.SelectSingleNode("/a:retInutNFe/a:infInut/a:xMotivo", xmlns).InnerText
            };

            // Any status other than 102 returns at once, with ArquivoXml left null.
            if (protocoloNFe.CodigoSituacao != "102")
            {
                return protocoloNFe;
            }

            XmlDocument xmlCancelado = new XmlDocument();
            // The file name is built from state code, year, document, model, series and both
            // numbers plus "-inut.xml". It must match the name the component writes, or Load
            // throws.
            string xmlFile = NFe.DiretorioXmlDestinatario + "\\" + cUF + ano + cnpjCpf + modelo + serie + numeroInicial + numeroFinal + "-inut.xml";
            xmlCancelado.Load(xmlFile);
            protocoloNFe.ArquivoXml = xmlCancelado.InnerXml;
            return protocoloNFe;
        }

        /// <summary>
        /// Pages through the invoices issued against cnpjCpf, starting after ultimoNsu, and returns
        /// one summary per access key. Full invoices and invoice summaries become DTOs; any other
        /// document type is skipped.
        /// </summary>
        public List<ResumoNFeDTO> ConsultaDistribuicaoNFes(string cnpjCpf, int idEstado, int ultimoNsu)
        {
            List<ResumoNFeDTO> resumosDasNotas = new List<ResumoNFeDTO>();
            string cUF = idEstado.ToString("00");
            ResumoNFeFactory resumoNFeFactory = new ResumoNFeFactory();

            // Starting the limit at int.MaxValue forces at least one query. Each reply then
            // replaces both bounds, so the loop ends when the last NSU returned reaches the
            // reply's maximum.
            int maxNsu = int.MaxValue;
            while (ultimoNsu < maxNsu)
            {
                // The NSU is sent as 15 zero-padded digits: 120 becomes "000000000000120".
                string strUltimoNsu = ultimoNsu.ToString("000000000000000");
                RetDistDFeInt rdDFe = new RetDistDFeInt(NFe.ConsultarDistribuicaoDFe(cUF, cnpjCpf, strUltimoNsu, TipoNSU.nkUltimo));
                // A rejection throws with its status and reason, and the summaries gathered from
                // earlier pages are lost.
                if (rdDFe.IsRejeicao)
                {
                    throw new Exception($"{rdDFe.CStat} - {rdDFe.XMotivo}");
                }
                // Each page is processed before the bounds move on. For example, starting at 0, a
                // reply with ultNSU 50 and maxNSU 120 leads to a query from 50, and a reply with
                // 120 and 120 ends the loop.
                foreach (RetDistDFeInt.DocZip documentoZip in rdDFe.Lote.DocsZip)
                {
                    // A full invoice is summarised from the processed-invoice schema and a summary
                    // from the summary schema. Both record cnpjCpf and the document's NSU.
                    if (documentoZip.IsNFeCompleta || documentoZip.IsResumoNFe)
                    {
                        ResumoNFeDTO resumoNFe = documentoZip.IsNFeCompleta ? 
                            resumoNFeFactory.CriaResumoUsandoSchemaNFeProc(documentoZip.Documento, cnpjCpf, documentoZip.Nsu) : 
                            resumoNFeFactory.CriaResumoUsandoSchemaResNFe(documentoZip.Documento, cnpjCpf, documentoZip.Nsu);
                        resumosDasNotas.Add(resumoNFe);
                    }
                }
                // The next page starts from the reply's last NSU, not from the largest NSU among
                // its documents.
                ultimoNsu = rdDFe.UltNsu;
                maxNsu = rdDFe.MaxNsu;
            }

            // The same invoice can arrive more than once, for example as a summary and later in
            // full. Only the first occurrence of each key is kept, in the order the pages returned
            // them.
            Dictionary<string, ResumoNFeDTO> resumosDasNotasPorChaveDeAcesso = new Dictionary<string, ResumoNFeDTO>();
            foreach (ResumoNFeDTO resumo in resumosDasNotas)
            {
                if (!resumosDasNotasPorChaveDeAcesso.ContainsKey(resumo.ChaveDeAcesso))
                {
                    resumosDasNotasPorChaveDeAcesso.Add(resumo.ChaveDeAcesso, resumo);
                }
            }

            return resumosDasNotasPorChaveDeAcesso.Values.ToList();
        }

        /// <summary>
        /// Sends the recipient's response event of the given type for an invoice and returns the
        /// parsed reply. The event time is local, with UtcOffset passed separately and a batch ID
        /// of 1.
        /// </summary>
        public RetEnvEvento TransmiteManifestacaoDoDestinatario(int tipoDeManifestacao, string cnpjCpf, string justificativa, string chaveDeAcesso)
        {
            string dataHoraDoEvento = $"{DateTime.Now:yyyy-MM-dd'T'HH:mm:ss}";
            // The raw XML reply is passed unchanged to RetEnvEvento for parsing.
            return new RetEnvEvento(NFe.EnviarManifestacaoDestinatario(tipoDeManifestacao, chaveDeAcesso, cnpjCpf, justificativa, dataHoraDoEvento, 1, UtcOffset, "91"));
        }

        /// <summary>
        /// Fetches one invoice by its access key through the distribution service and returns the
        /// parsed reply. Unlike ConsultaDistribuicaoNFes, it neither throws on rejection nor
        /// filters by document type.
        /// </summary>
        public RetDistDFeInt ConsultaDistribuicaoNFePelaChave(string codigoUF, string cnpjCpf, string chaveDeAcesso)
        {
            return new RetDistDFeInt(NFe.ConsultarDistribuicaoDFeChave(codigoUF, cnpjCpf, chaveDeAcesso));
        }
    }
}
